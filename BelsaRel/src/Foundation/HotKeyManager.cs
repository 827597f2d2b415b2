using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Interop;
using BelsaRel.Capturing;

namespace BelsaRel.Foundation;

/// <summary>
/// The global shortcuts: each chord in Preferences.Shortcuts is registered with Windows on a
/// message-only window and runs its command. They are registered again whenever the shortcuts
/// change; a chord another program already holds is a conflict the settings page shows.
/// </summary>
public sealed class HotKeyManager
{
    public static HotKeyManager Shared { get; } = new();

    private readonly Dictionary<int, CaptureAction> _registered = new();
    private readonly HashSet<CaptureAction> _conflicts = new();
    private HwndSource? _window;
    private Action<CaptureAction>? _perform;
    private Preferences? _preferences;

    /// <summary>The commands whose chord could not be registered: another program has it.</summary>
    public IReadOnlyCollection<CaptureAction> Conflicts => _conflicts;

    /// <summary>Raised when the set of conflicts has changed.</summary>
    public event Action? ConflictsChanged;

    private HotKeyManager()
    {
    }

    /// <summary>Registers the shortcuts; a press runs <paramref name="perform"/> with its command on the UI thread.</summary>
    public void Start(Preferences preferences, Action<CaptureAction> perform)
    {
        if (_window != null) return;
        _perform = perform;
        _preferences = preferences;
        // HWND_MESSAGE (-3) as the parent makes a message-only window: never shown, it only
        // receives WM_HOTKEY.
        _window = new HwndSource(new HwndSourceParameters("BelsaRel shortcuts") { ParentWindow = -3, WindowStyle = 0 });
        _window.AddHook(OnMessage);
        preferences.PropertyChanged += OnPreferenceChanged;
        Register();
    }

    /// <summary>Lets go of every shortcut, at quitting.</summary>
    public void Stop()
    {
        if (_window == null) return;
        if (_preferences != null) _preferences.PropertyChanged -= OnPreferenceChanged;
        Unregister();
        _window.RemoveHook(OnMessage);
        _window.Dispose();
        _window = null;
    }

    private void OnPreferenceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Preferences.Shortcuts)) Register();
    }

    /// <summary>Registers the shortcuts again from the preferences, after <see cref="Unregister"/>.</summary>
    public void Register()
    {
        if (_window == null || _preferences == null) return;
        Unregister();
        var before = _conflicts.ToHashSet();
        _conflicts.Clear();
        int id = 1;
        foreach (var (action, key) in _preferences.Shortcuts)
        {
            if (!key.IsValid) continue;
            uint modifiers = Native.MOD_NOREPEAT
                | (key.Modifiers.HasFlag(ModifierKeys.Alt) ? Native.MOD_ALT : 0)
                | (key.Modifiers.HasFlag(ModifierKeys.Control) ? Native.MOD_CONTROL : 0)
                | (key.Modifiers.HasFlag(ModifierKeys.Shift) ? Native.MOD_SHIFT : 0)
                | (key.Modifiers.HasFlag(ModifierKeys.Windows) ? Native.MOD_WIN : 0);
            if (Native.RegisterHotKey(_window.Handle, id, modifiers, (uint)KeyInterop.VirtualKeyFromKey(key.Key)))
                _registered[id++] = action;
            else
                _conflicts.Add(action);
        }
        if (!before.SetEquals(_conflicts)) ConflictsChanged?.Invoke();
    }

    /// <summary>Lets go of every shortcut, while a shortcut box takes a chord.</summary>
    public void Unregister()
    {
        if (_window == null) return;
        foreach (var id in _registered.Keys) Native.UnregisterHotKey(_window.Handle, id);
        _registered.Clear();
    }

    private nint OnMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message != Native.WM_HOTKEY || !_registered.TryGetValue((int)wParam, out var action)) return 0;
        handled = true;
        KeyboardHook.LastShortcut = _preferences?.ShortcutFor(action);
        // Run after the message is answered: a capture starts windows and dialogs of its own.
        Dispatcher.CurrentDispatcher.BeginInvoke(() => _perform?.Invoke(action));
        return 0;
    }
}
