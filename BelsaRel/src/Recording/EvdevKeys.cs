using Avalonia.Input;

namespace BelsaRel.Recording;

/// <summary>Translation from evdev codes — the ones the kernel reports for a key — into virtual key codes
/// and into the key names already used elsewhere, so hotkey parsing does not need a third key vocabulary.</summary>
internal static class EvdevKeys
{
    /// <summary>
    /// These codes are also used as keys in the table below. They are public so callers can
    /// recognise modifier presses.
    /// </summary>
    public const int LeftCtrl = 29, RightCtrl = 97, LeftShift = 42, RightShift = 54, LeftAlt = 56, RightAlt = 100, LeftMeta = 125, RightMeta = 126;

    /// <summary>Windows virtual key code by evdev code.
    /// Digits and letters share their codes, punctuation is laid out as on a US keyboard, and the
    /// numeric keypad keeps its own codes: "Ctrl+KP_8" and "Ctrl+8" are different hotkeys.</summary>
    static Dictionary<int, int> Build()
    {
        // Codes 28 and 96 both map to 0x0D, and NamedKey names both Enter, so the two Enter keys
        // make the same hotkey.
        var keys = new Dictionary<int, int>
        {
            [1] = 0x1B, [11] = 0x30, [12] = 0xBD, [13] = 0xBB, [14] = 0x08, [15] = 0x09,
            [16] = 0x51, [17] = 0x57, [18] = 0x45, [19] = 0x52, [20] = 0x54, [21] = 0x59, [22] = 0x55,
            [23] = 0x49, [24] = 0x4F, [25] = 0x50, [26] = 0xDB, [27] = 0xDD, [28] = 0x0D, [LeftCtrl] = 0xA2,
            [30] = 0x41, [31] = 0x53, [32] = 0x44, [33] = 0x46, [34] = 0x47, [35] = 0x48, [36] = 0x4A,
            [37] = 0x4B, [38] = 0x4C, [39] = 0xBA, [40] = 0xDE, [41] = 0xC0, [LeftShift] = 0xA0,
            [43] = 0xDC, [44] = 0x5A, [45] = 0x58, [46] = 0x43, [47] = 0x56, [48] = 0x42, [49] = 0x4E, [50] = 0x4D,
            [51] = 0xBC, [52] = 0xBE, [53] = 0xBF, [RightShift] = 0xA1, [55] = 0x6A, [LeftAlt] = 0xA4,
            [57] = 0x20, [58] = 0x14, [69] = 0x90, [70] = 0x91,
            [71] = 0x67, [72] = 0x68, [73] = 0x69, [74] = 0x6D, [75] = 0x64, [76] = 0x65, [77] = 0x66,
            [78] = 0x6B, [79] = 0x61, [80] = 0x62, [81] = 0x63, [82] = 0x60, [83] = 0x6E,
            [86] = 0xE2, [87] = 0x7A, [88] = 0x7B, [96] = 0x0D, [RightCtrl] = 0xA3, [98] = 0x6F,
            [99] = 0x2C, [RightAlt] = 0xA5, [102] = 0x24, [103] = 0x26, [104] = 0x21, [105] = 0x25,
            [106] = 0x27, [107] = 0x23, [108] = 0x28, [109] = 0x22, [110] = 0x2D, [111] = 0x2E,
            [119] = 0x13, [LeftMeta] = 0x5B, [RightMeta] = 0x5C, [127] = 0x5D,
        };
        // Code 2 maps to 0x31 and code 10 to 0x39. Code 11 comes from the table above, outside
        // this run.
        for (var i = 0; i < 9; i++)
            keys[2 + i] = 0x31 + i;                                   // KEY_1..KEY_9
        // The run stops at F10 (68 maps to 0x79) because F11 and F12 are at codes 87 and 88, which
        // are in the table.
        for (var i = 0; i < 10; i++)
            keys[59 + i] = 0x70 + i;                                  // KEY_F1..KEY_F10
        // Code 183 maps to 0x7C and code 194 to 0x87.
        for (var i = 0; i < 12; i++)
            keys[183 + i] = 0x7C + i;                                 // KEY_F13..KEY_F24
        return keys;
    }

    static readonly Dictionary<int, int> VirtualKeys = Build();

    /// <summary>
    /// Codes missing from the table return 0.
    /// </summary>
    public static int VirtualKey(int code) => VirtualKeys.TryGetValue(code, out var vk) ? vk : 0;

    /// <summary>Symbolic key for a key that has one — navigation, keypad digits, function — without depending on
    /// the keyboard layout.</summary>
    static Key? NamedKey(int code) => code switch
    {
        28 or 96 => Key.Enter, 1 => Key.Escape, 14 => Key.Back, 15 => Key.Tab, 57 => Key.Space,
        >= 59 and <= 68 => Key.F1 + (code - 59), 87 => Key.F11, 88 => Key.F12,
        >= 183 and <= 194 => Key.F13 + (code - 183),
        102 => Key.Home, 103 => Key.Up, 104 => Key.PageUp, 105 => Key.Left, 106 => Key.Right,
        107 => Key.End, 108 => Key.Down, 109 => Key.PageDown, 110 => Key.Insert, 111 => Key.Delete,
        119 => Key.Pause, 99 => Key.PrintScreen, 82 => Key.NumPad0, 79 => Key.NumPad1, 80 => Key.NumPad2, 81 => Key.NumPad3,
        75 => Key.NumPad4, 76 => Key.NumPad5, 77 => Key.NumPad6, 71 => Key.NumPad7, 72 => Key.NumPad8,
        73 => Key.NumPad9,
        _ => null,
    };

    /// <summary>Human name of a captured shortcut. Keys the configuration vocabulary has no name for —
    /// letters, digits, punctuation — are labelled with the character the keyboard layout produces for
    /// them, so the field reads as the user's own keyboard reads rather than as key codes.</summary>
    public static string Combination(int code, bool ctrl, bool alt, bool shift, bool win, string? baseCharacter)
    {
        // Modifiers are always listed in the order Ctrl, Alt, Shift, Meta, whatever order they
        // were pressed.
        var parts = new List<string>();
        if (ctrl) parts.Add(Resources.Strings.Key_Ctrl);
        if (alt) parts.Add(Resources.Strings.Key_Alt);
        if (shift) parts.Add(Resources.Strings.Key_Shift);
        if (win) parts.Add(Resources.Strings.Key_Meta);
        // A named key comes first. Next is the layout character, upper-cased, unless it is empty
        // or a control character. The last fallback is the virtual key read as a character: code
        // 30 with no character gives 0x41, which is "A".
        var main = NamedKey(code) is { } key ? BelsaRel.Foundation.HotKey.KeyName(key)
            : baseCharacter is { Length: > 0 } symbol && !char.IsControl(symbol[0]) ? symbol.ToUpperInvariant()
            : ((char)VirtualKey(code)).ToString();
        parts.Add(main);
        return string.Join("+", parts);
    }
}
