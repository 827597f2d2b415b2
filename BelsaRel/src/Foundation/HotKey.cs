using System.Windows.Input;
using BelsaRel.Resources;

namespace BelsaRel.Foundation;

/// <summary>A key chord such as Ctrl+Alt+Shift+4, as a global shortcut or a menu's gesture text.</summary>
public readonly record struct HotKey(ModifierKeys Modifiers, Key Key)
{
    /// <summary>A real key with at least one modifier, or a function key alone; a modifier key is no key of its own.</summary>
    public bool IsValid => Key is not (Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System)
        && (Modifiers != ModifierKeys.None || Key is >= Key.F1 and <= Key.F24 || Key == Key.Snapshot);

    /// <summary>Modifiers always in the order Ctrl, Alt, Shift, Win: "Ctrl+Alt+Shift+4".</summary>
    public override string ToString()
    {
        var parts = new List<string>();
        if (Modifiers.HasFlag(ModifierKeys.Control)) parts.Add(Strings.Key_Ctrl);
        if (Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add(Strings.Key_Alt);
        if (Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add(Strings.Key_Shift);
        if (Modifiers.HasFlag(ModifierKeys.Windows)) parts.Add(Strings.Key_Win);
        parts.Add(KeyName(Key));
        return string.Join("+", parts);
    }

    /// <summary>The name a keyboard shows for a key: "4" for D4, "Num 4", "PgUp", "A".</summary>
    public static string KeyName(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
        >= Key.NumPad0 and <= Key.NumPad9 => Strings.Key_NumPad + " " + (key - Key.NumPad0),
        Key.Back => Strings.Key_Backspace,
        Key.Delete => Strings.Key_Delete,
        Key.Down => Strings.Key_Down,
        Key.Up => Strings.Key_Up,
        Key.Left => Strings.Key_Left,
        Key.Right => Strings.Key_Right,
        Key.End => Strings.Key_End,
        Key.Home => Strings.Key_Home,
        Key.Enter => Strings.Key_Enter,
        Key.Escape => Strings.Key_Esc,
        Key.Insert => Strings.Key_Insert,
        Key.PageDown => Strings.Key_PageDown,
        Key.PageUp => Strings.Key_PageUp,
        Key.Pause => Strings.Key_Pause,
        Key.Snapshot => Strings.Key_PrintScreen,
        Key.Space => Strings.Key_Space,
        Key.Tab => Strings.Key_Tab,
        Key.OemPlus => "+",
        Key.OemMinus => "-",
        Key.OemComma => ",",
        Key.OemPeriod => ".",
        _ => key.ToString(),
    };
}
