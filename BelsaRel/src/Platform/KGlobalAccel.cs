using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BelsaRel.Foundation;
using Tmds.DBus.Protocol;

namespace BelsaRel.Platform;

/// <summary>
/// KGlobalAccel, org.kde.kglobalaccel on /kglobalaccel, interface org.kde.KGlobalAccel.
///
/// An action's id is the string array ("belsarel-capture", action, "BelsaRel Capture", friendly name).
/// A press arrives as the component's globalShortcutPressed signal, whose first two
/// strings are the component and the action.
/// </summary>

public sealed class KGlobalAccel : IDisposable
{
    const string Service = "org.kde.kglobalaccel";
    const string ObjectPath = "/kglobalaccel";
    const string Interface = "org.kde.KGlobalAccel";

    /// <summary>
    /// Capture's KGlobalAccel component. It is registered before its object path is asked
    /// for, so the path exists when the signal is watched.
    /// </summary>
    public const string Component = "belsarel-capture";
    const string ComponentName = "BelsaRel Capture";

    const uint SetPresent = 0x2;
    const uint NoAutoloading = 0x4;

    System.IDisposable? _watch;
    public event Action<string>? Pressed;
    /// <summary>
    /// Actions already registered over this connection; RegisterAsync skips them.
    /// </summary>
    readonly System.Collections.Generic.HashSet<string> _registered = new();

    KGlobalAccel() { }

    /// <summary>
    /// Null if KGlobalAccel isn't on the bus or the component cannot be set up; the caller
    /// then runs without the shortcut.
    /// </summary>
    public static async Task<KGlobalAccel?> ConnectAsync()
    {
        // No bus calls beyond the ownership check when the service is absent.
        if (!await Desktop.HasKGlobalAccelAsync()) return null;
        var accel = new KGlobalAccel();
        try
        {
            // Registering a placeholder action creates the component, so getComponent below has a
            // path to return.
            await accel.RegisterAsync("_belsarel", ComponentName);
            // The component's object path, from which the signal is watched.
            var componentPath = await Bus.CallAsync(Service, ObjectPath, Interface, "getComponent", "s", (ref MessageWriter w) => w.WriteString(Component),
                (Message m, object? _) => m.GetBodyReader().ReadObjectPathAsString());
            accel._watch = await Bus.Session.WatchSignalAsync(Service, componentPath, "org.kde.kglobalaccel.Component", "globalShortcutPressed",
                (Message m, object? _) => { var r = m.GetBodyReader(); return (r.ReadString(), r.ReadString()); },
                (Notification<(string context, string action)> m) =>
                {
                    // Only presses for this component raise Pressed. The handler runs on the
                    // SynchronizationContext current when the watch is set up.
                    if (m.HasValue && m.Value.context == Component) accel.Pressed?.Invoke(m.Value.action);
                }, SynchronizationContext.Current);
            return accel;
        }
        catch (Exception ex)
        {
            App.Log(ex);
            accel.Dispose();
            // A shortcut is not worth losing the tool over, except when asked about.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "--diagnose") >= 0) throw;
            return null;
        }
    }

    /// <summary>
    /// The four strings, in order: component id, action id, component friendly name, action
    /// friendly name.
    /// </summary>
    static void WriteActionId(ref MessageWriter w, string action, string friendly)
        => w.WriteArray(new[] { Component, action, ComponentName, friendly });

    async Task RegisterAsync(string action, string friendly)
    {
        // A repeated registration is a no-op until UnregisterAsync removes the action.
        if (!_registered.Add(action)) return;
        await Bus.CallAsync(Service, ObjectPath, Interface, "doRegister", "as", (ref MessageWriter w) => WriteActionId(ref w, action, friendly));
    }

    /// <summary>
    /// Replaces the action's keys with the Qt key codes of <paramref name="key"/>, or with none,
    /// passing SetPresent and NoAutoloading. True when no key was asked for or when KGlobalAccel
    /// assigned one of the codes.
    /// </summary>
    public async Task<bool> SetAsync(string action, string friendly, HotKey? key)
    {
        await RegisterAsync(action, friendly);
        // No key means an empty list, which clears the action's keys.
        var variants = key.HasValue ? QtKeys.Variants(key.Value) : System.Array.Empty<int>();
        // A key with no Qt code cannot be bound; the action stays registered, but its keys are
        // left as they were.
        if (key.HasValue && variants.Length == 0) return false;
        var assignedCodes = await Bus.CallAsync(Service, ObjectPath, Interface, "setShortcutKeys", "asa(ai)u",
            (ref MessageWriter w) =>
            {
                WriteActionId(ref w, action, friendly);
                var keys = w.WriteArrayStart(DBusType.Struct);
                // Each shortcut is a struct holding four ints: the key code first, then zeros.
                foreach (var v in variants) { w.WriteStructureStart(); w.WriteArray(new[] { v, 0, 0, 0 }); }
                w.WriteArrayEnd(keys);
                w.WriteUInt32(SetPresent | NoAutoloading);
            },
            (Message m, object? _) =>
            {
                var r = m.GetBodyReader();
                var assigned = new List<int>();
                // The reply is a(ai): the keys KGlobalAccel actually assigned. The first int of
                // each entry is taken, and zeros are dropped.
                for (var end = r.ReadArrayStart(DBusType.Struct); r.HasNext(end);)
                {
                    r.AlignStruct();
                    var ints = r.ReadArrayOfInt32();
                    if (ints.Length > 0 && ints[0] != 0) assigned.Add(ints[0]);
                }
                return assigned;
            });
        // Any one variant counts as success; a Shift chord asks for two codes, and either may be
        // the one assigned.
        return key is null || System.Linq.Enumerable.Any(variants, assignedCodes.Contains);
    }

    public async Task UnregisterAsync(string action)
    {
        // Removed locally first, so a later SetAsync registers the action again even if this bus
        // call fails.
        _registered.Remove(action);
        try { await Bus.CallAsync(Service, ObjectPath, Interface, "unregister", "ss", (ref MessageWriter w) => { w.WriteString(Component); w.WriteString(action); }); }
        catch { /* going away anyway */ }
    }

    /// <summary>
    /// Only stops watching for presses; registered actions stay with KGlobalAccel.
    /// </summary>
    public void Dispose()
    {
        _watch?.Dispose();
        _watch = null;
    }
}
