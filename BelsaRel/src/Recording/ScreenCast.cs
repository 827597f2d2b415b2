using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using BelsaRel.Foundation;
using BelsaRel.Platform;
using Microsoft.Win32.SafeHandles;
using Tmds.DBus.Protocol;

namespace BelsaRel.Recording;

/// <summary>
/// The ScreenCast portal: picks what to record and hands back a PipeWire remote
/// that cannot reach anything the user did not select.
/// </summary>
internal sealed class ScreenCast : IAsyncDisposable
{
    const string Interface = "org.freedesktop.portal.ScreenCast";

    public enum Source : uint
    {
        /// <summary>
        /// The values are portal bit flags, used both as the "types" request and to test
        /// AvailableSourceTypes.
        /// </summary>
        Monitor = 1, Window = 2,
    }
    /// <summary>Portal cursor modes: hidden, or drawn into the image.</summary>
    const uint CursorHidden = 1, CursorEmbedded = 2;
    /// <summary>persist_mode 2: a grant the user gave once stays, so the next recording reaches the same monitor with no prompt.</summary>
    const uint PersistUntilRevoked = 2;

    readonly string _session;
    IDisposable? _closedWatch;
    bool _closed;

    /// <summary>The desktop may end a session on its own; the node goes with it.</summary>
    public event Action? Closed;
    public Source Kind { get; }
    /// <summary>The PipeWire node of the granted stream.</summary>
    public uint Node { get; }
    /// <summary>The portal's restricted PipeWire socket.</summary>
    public SafeFileHandle Remote { get; }
    /// <summary>True when the portal agreed to put the cursor into the image.</summary>
    public bool ShowsCursor { get; }
    /// <summary>The monitor actually granted — normally the one asked for, but the portal may have granted another.</summary>
    public MonitorInfo? Monitor { get; }

    ScreenCast(string session, Source kind, uint node, SafeFileHandle remote, bool cursor, MonitorInfo? monitor)
    {
        _session = session; Kind = kind; Node = node; Remote = remote; ShowsCursor = cursor; Monitor = monitor;
    }

    /// <summary>
    /// This is only valid until DisposeAsync disposes Remote.
    /// </summary>
    public int Descriptor => (int)Remote.DangerousGetHandle();

    public static async Task<bool> IsAvailableAsync()
    {
        try
        {
            var types = Bus.AsInt64(await Bus.GetPropertyAsync("org.freedesktop.portal.Desktop", "/org/freedesktop/portal/desktop", Interface, "AvailableSourceTypes"));
            // Only monitor capture is required here. Any failure, such as no portal or no session
            // bus, counts as unavailable.
            return (types & (long)Source.Monitor) != 0;
        }
        catch { return false; }
    }

    public static async Task<ScreenCast?> OpenAsync(Source kind, MonitorInfo? monitor, bool cursor, CancellationToken cancel = default)
    {
        // Monitor requests need a non-null monitor. Window casts never use or store a restore
        // token.
        var token = kind == Source.Monitor ? RestoreTokens.Get(monitor!.Name) : null;
        var cast = await OpenOnceAsync(kind, monitor, cursor, token, cancel);
        // A grant for a monitor that has since gone is worthless. The portal does not say so — it quietly grants a different monitor — so a restore that came back wrong is thrown away and the user is asked afresh.
        if (token != null && kind == Source.Monitor && cast.Monitor is { } got && got.Name != monitor!.Name)
        {
            await cast.DisposeAsync();
            // The stale token is dropped before the retry. The retry passes no token, so there is
            // at most one retry, and its result is returned whatever monitor it carries.
            RestoreTokens.Set(monitor!.Name, null);
            cast = await OpenOnceAsync(kind, monitor, cursor, null, cancel);
        }
        return cast;
    }

    static async Task<ScreenCast> OpenOnceAsync(Source kind, MonitorInfo? monitor, bool cursor, string? token, CancellationToken cancel)
    {
        var created = Bus.Unwrap((await Portal.RequestAsync(Interface, "CreateSession",
            "a{sv}", null, new Dictionary<string, VariantValue>
            {
                ["session_handle_token"] = Portal.NewToken(),
            }, cancel))["session_handle"]);
        // The session handle may arrive as an object path or as a plain string.
        var session = created.Type == VariantValueType.ObjectPath ? created.GetObjectPathAsString() : created.GetString();
        SafeFileHandle? remote = null;
        try
        {
            uint modes = CursorHidden | CursorEmbedded;
            try { modes = (uint)Bus.AsInt64(await Bus.GetPropertyAsync("org.freedesktop.portal.Desktop", "/org/freedesktop/portal/desktop", Interface, "AvailableCursorModes")); }
            catch { /* older portal: assume hidden and embedded */ }
            // If a cursor is wanted but only hidden mode (1) is offered, hidden is used and
            // ShowsCursor reports false.
            var cursorMode = cursor && (modes & CursorEmbedded) != 0 ? CursorEmbedded : CursorHidden;

            var selection = new Dictionary<string, VariantValue>
            {
                ["types"] = VariantValue.UInt32((uint)kind),
                ["multiple"] = VariantValue.Bool(false),
                ["cursor_mode"] = VariantValue.UInt32(cursorMode),
            };
            if (kind == Source.Monitor)
            {
                selection["persist_mode"] = VariantValue.UInt32(PersistUntilRevoked);
                if (token != null) selection["restore_token"] = VariantValue.String(token);
            }
            // The portal expects CreateSession, then SelectSources, then Start, then
            // OpenPipeWireRemote, all on the same session.
            await Portal.RequestAsync(Interface, "SelectSources", "oa{sv}",
                (ref MessageWriter w) => { w.WriteObjectPath(session); }, selection, cancel);

            var started = await Portal.RequestAsync(Interface, "Start", "osa{sv}",
                (ref MessageWriter w) => { w.WriteObjectPath(session); w.WriteString(""); }, null, cancel);

            var streams = Bus.Unwrap(started["streams"]);
            // "multiple" was false, so only the first stream is used. Each stream is a node id and
            // a property dictionary.
            if (streams.Count < 1) throw new InvalidOperationException(Resources.Strings.Recording_DidNotStart);
            var stream = streams.GetItem(0);
            var node = stream.GetItem(0).GetUInt32();
            var properties = stream.GetItem(1).GetDictionary<string, VariantValue>();

            // The portal may answer with another monitor than the one asked for. Record the grant under the monitor the stream actually carries, so the next session restores the grant it was given.
            MonitorInfo? granted = null;
            if (kind == Source.Monitor)
            {
                granted = Match(properties, monitor!);
                // The portal may omit a token. The old token for the granted monitor is then kept.
                if (started.TryGetValue("restore_token", out var fresh))
                    RestoreTokens.Set(granted.Name, Bus.Unwrap(fresh).GetString());
            }

            remote = await Bus.CallAsync<SafeFileHandle>("org.freedesktop.portal.Desktop", "/org/freedesktop/portal/desktop", Interface, "OpenPipeWireRemote",
                "oa{sv}",
                (ref MessageWriter w) => { w.WriteObjectPath(session); w.WriteDictionary(new Dictionary<string, VariantValue>()); },
                static (Tmds.DBus.Protocol.Message m, object? _) => m.GetBodyReader().ReadHandle<SafeFileHandle>());
            if (remote == null || remote.IsInvalid) throw new InvalidOperationException(Resources.Strings.Recording_DidNotStart);
            var cast = new ScreenCast(session, kind, node, remote!, cursorMode == CursorEmbedded, granted);
            await cast.WatchClosedAsync();
            return cast;
        }
        catch
        {
            remote?.Dispose();
            await CloseSessionAsync(session);
            throw;
        }
    }

    /// <summary>
    /// Which monitor a stream belongs to, by where it sits and how large it is.
    /// Position and size arrive in whichever scale the portal chose, and we cannot
    /// tell it; both are tried and the nearest monitor wins.
    /// </summary>
    static MonitorInfo Match(Dictionary<string, VariantValue> properties, MonitorInfo requested)
    {
        var monitors = MonitorInfo.All();
        // With one monitor, that monitor is the answer. Without a size there is nothing to match
        // on, so the request stands.
        if (monitors.Count == 1 || !properties.TryGetValue("size", out var sizeValue)) return monitors.Count == 1 ? monitors[0] : requested;
        var size = Bus.Unwrap(sizeValue);
        var width = size.GetItem(0).GetInt32();
        var height = size.GetItem(1).GetInt32();
        var x = 0;
        var y = 0;
        if (properties.TryGetValue("position", out var positionValue))
        {
            var position = Bus.Unwrap(positionValue);
            x = position.GetItem(0).GetInt32();
            y = position.GetItem(1).GetInt32();
        }

        MonitorInfo? best = null;
        double bestDistance = double.MaxValue;
        // Each monitor is tried at scale 1 and at its own scale. The distance sums the gaps in x,
        // y, width and height. For example, a 1280×720 stream at 0,0 against a 2560×1440 monitor
        // at scale 2 scores 2000 at scale 1 and 0 at scale 2. On a tie, the earlier match is kept.
        foreach (var monitor in monitors)
            foreach (var scale in new[] { 1.0, monitor.Scale })
            {
                var rect = new PixelRect(
                    (int)System.Math.Round(x * scale), (int)System.Math.Round(y * scale),
                    (int)System.Math.Round(width * scale), (int)System.Math.Round(height * scale));
                var distance = System.Math.Abs(rect.X - monitor.Bounds.X) + System.Math.Abs(rect.Y - monitor.Bounds.Y)
                             + System.Math.Abs(rect.Width - monitor.Bounds.Width) + System.Math.Abs(rect.Height - monitor.Bounds.Height);
                if (distance < bestDistance) { bestDistance = distance; best = monitor; }
            }
        // The portal may grant another monitor than the one asked for; record under the grant's own name rather than the request's.
        return best ?? requested;
    }

    async Task WatchClosedAsync()
    {
        try
        {
            _closedWatch = await Bus.Session.WatchSignalAsync(null,
                _session, "org.freedesktop.portal.Session", "Closed",
                notification =>
                {
                    // The end of the watch itself is not a close.
                    if (notification.IsCompletion) return;
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Closed runs on the UI thread at most once, and not after the session has
                        // been marked closed.
                        if (_closed) return;
                        _closed = true;
                        Closed?.Invoke();
                    });
                });
        }
        catch { /* no signal: recording runs to its own stop */ }
    }

    public async ValueTask DisposeAsync()
    {
        // The watch is dropped first, so closing the session here cannot raise Closed from this
        // instance.
        _closedWatch?.Dispose();
        _closedWatch = null;
        // A session the desktop already ended is not closed again.
        if (!_closed)
        {
            _closed = true;
            await CloseSessionAsync(_session);
        }
        Remote.Dispose();
    }

    static async Task CloseSessionAsync(string session)
    {
        try { await Bus.CallAsync("org.freedesktop.portal.Desktop", session, "org.freedesktop.portal.Session", "Close"); }
        catch { /* gone already */ }
    }

    /// <summary>The grants the user has already given, by monitor name, so a recording does not ask again.</summary>
    static class RestoreTokens
    {
        /// <summary>
        /// The file holds one line per monitor, the name and the token separated by a tab.
        /// </summary>
        static string FilePath => System.IO.Path.Combine(AppInfo.SettingsFolder, "screencast-token");

        public static string? Get(string display) => Read().TryGetValue(display, out var value) ? value : null;

        public static void Set(string display, string? token)
        {
            // Set reads and rewrites the whole file. A null token removes the entry.
            var all = Read();
            if (token == null) all.Remove(display); else all[display] = token;
            try
            {
                System.IO.Directory.CreateDirectory(AppInfo.SettingsFolder);
                System.IO.File.WriteAllLines(FilePath, System.Linq.Enumerable.Select(all, entry => entry.Key + "\t" + entry.Value));
            }
            catch { /* a lost grant costs one prompt */ }
        }

        static Dictionary<string, string> Read()
        {
            var grants = new Dictionary<string, string>();
            try
            {
                if (!System.IO.File.Exists(FilePath)) return grants;
                foreach (var line in System.IO.File.ReadAllLines(FilePath))
                {
                    // Splitting at the last tab keeps names that contain tabs. A line with no tab
                    // or an empty name is skipped, and a later duplicate name wins.
                    var tab = line.LastIndexOf('\t');
                    if (tab > 0) grants[line[..tab]] = line[(tab + 1)..];
                }
            }
            catch { /* corrupt grant file: ask again */ }
            return grants;
        }
    }
}
