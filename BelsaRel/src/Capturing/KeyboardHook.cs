using System.Windows.Input;
using BelsaRel.Foundation;

namespace BelsaRel.Capturing;

/// <summary>
/// Hears keys however the keyboard is held, through a low-level keyboard hook on the UI thread: a
/// scroll, a countdown or a recording's setup has no window of its own with the focus.
/// </summary>
public sealed class KeyboardHook : IDisposable
{
    /// <summary>Answers a key going down or up (virtual key, down); true swallows it.</summary>
    private readonly Func<int, bool, bool> _key;
    // Kept in a field: the hook calls it from native code, so the delegate must outlive every call.
    private readonly Native.LowLevelKeyboardProc _proc;
    private nint _hook;

    /// <summary>The global shortcut last pressed, for <see cref="ShortcutHeld"/>.</summary>
    internal static HotKey? LastShortcut { get; set; }

    /// <summary>
    /// Whether every key of the global shortcut last pressed is still down: a shortcut holding
    /// Esc must not read as the Esc that backs out of the capture it started.
    /// </summary>
    public static bool ShortcutHeld
    {
        get
        {
            if (LastShortcut is not { } shortcut) return false;
            static bool Down(int key) => (Native.GetAsyncKeyState(key) & 0x8000) != 0;
            var modifiers = shortcut.Modifiers;
            return Down(KeyInterop.VirtualKeyFromKey(shortcut.Key))
                && (!modifiers.HasFlag(ModifierKeys.Control) || Down(0x11))
                && (!modifiers.HasFlag(ModifierKeys.Alt) || Down(0x12))
                && (!modifiers.HasFlag(ModifierKeys.Shift) || Down(0x10))
                && (!modifiers.HasFlag(ModifierKeys.Windows) || Down(0x5B) || Down(0x5C));
        }
    }

    internal KeyboardHook(Func<int, bool, bool> key)
    {
        _key = key;
        _proc = OnKey;
        _hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, _proc, Native.GetModuleHandle(null), 0);
        if (_hook == 0) AppLog.Write("The keyboard hook could not be set: error " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Runs <paramref name="cancel"/> on Escape while <paramref name="when"/> holds (always, without
    /// one). The key goes on to the app in front: it only backs out of what the program started.
    /// </summary>
    public static KeyboardHook OnEscape(Action cancel, Func<bool>? when = null)
    {
        var dispatcher = Dispatcher.CurrentDispatcher;
        return new KeyboardHook((key, down) =>
        {
            if (key != 0x1B || !down || ShortcutHeld || when?.Invoke() == false) return false;
            // Run after the hook returns: the hook must answer quickly or Windows drops it.
            dispatcher.BeginInvoke(cancel);
            return false;
        });
    }

    private nint OnKey(int code, nint message, ref Native.KBDLLHOOKSTRUCT key)
    {
        if (code >= 0)
        {
            int kind = (int)message;
            bool down = kind is Native.WM_KEYDOWN or Native.WM_SYSKEYDOWN;
            bool up = kind is Native.WM_KEYUP or Native.WM_SYSKEYUP;
            bool swallow = false;
            if (down || up)
            {
                try { swallow = _key((int)key.VirtualKey, down); }
                catch (Exception error) { AppLog.Write(error.ToString()); }
            }
            if (swallow) return 1;
        }
        return Native.CallNextHookEx(_hook, code, message, ref key);
    }

    public void Dispose()
    {
        if (_hook == 0) return;
        Native.UnhookWindowsHookEx(_hook);
        _hook = 0;
    }
}
