using System;
using Avalonia.Input;
using BelsaRel.Foundation;

namespace BelsaRel.Platform;

/// <summary>
/// Avalonia.Input.Key → Qt key code, as KGlobalAccel's setShortcutKeys wants it.
/// </summary>
public static class QtKeys
{
    // Qt::KeyboardModifier, as KGlobalAccel expects them ORed into the key code.
    const int ShiftModifier = 0x0200_0000;
    /// <summary>
    /// Modifier bits sit above every key code: F24 is 0x0100_0047 and Shift starts at 0x0200_0000,
    /// so ORing them never collides.
    /// </summary>
    const int ControlModifier = 0x0400_0000;
    const int AltModifier = 0x0800_0000;
    const int MetaModifier = 0x1000_0000;
    const int KeypadModifier = 0x2000_0000;

    /// <summary>
    /// The Qt key codes a shortcut could identify itself by: its combined code first and,
    /// for a Shift chord whose key has a shifted symbol, that symbol with the other
    /// modifiers but without Shift.
    /// </summary>
    public static int[] Variants(HotKey key)
    {
        // 0 means the key has no Qt code, and the empty result makes SetAsync return false.
        var combined = Combined(key);
        if (combined == 0) return Array.Empty<int>();
        if (key.Modifiers.HasFlag(KeyModifiers.Shift) && EvdevKey(key.Key) is uint code && Xkb.Shifted(code) is char shifted)
        {
            // Shift is dropped and Control, Alt and Meta are kept; a shifted symbol '!' with
            // Control gives 0x21 | 0x0400_0000 = 0x0400_0021.
            var unshifted = char.ToUpperInvariant(shifted)
                | (key.Modifiers.HasFlag(KeyModifiers.Control) ? ControlModifier : 0)
                | (key.Modifiers.HasFlag(KeyModifiers.Alt) ? AltModifier : 0)
                | (key.Modifiers.HasFlag(KeyModifiers.Meta) ? MetaModifier : 0);
            // When both codes are equal, only one is returned, so the same code is never sent
            // twice.
            if (unshifted != combined) return new[] { combined, unshifted };
        }
        return new[] { combined };
    }

    /// <summary>
    /// The key's evdev code (linux/input-event-codes.h), from which QtKeys derives the symbols
    /// it asks Xkb about; null for keys that have no shifted symbol to offer.
    /// </summary>
    static uint? EvdevKey(Key key) => key switch
    {
        // KEY_1..KEY_9, KEY_0, KEY_MINUS, KEY_EQUAL, KEY_COMMA, KEY_DOT.
        >= Key.D1 and <= Key.D9 => 2u + (uint)(key - Key.D1),
        Key.D0 => 11u,
        Key.OemMinus => 12u,
        Key.OemPlus => 13u,
        Key.OemComma => 51u,
        Key.OemPeriod => 52u,
        _ => null,
    };

    /// <summary>
    /// A key's Qt code with its modifiers ORed in; keypad digits carry the keypad modifier.
    /// </summary>
    public static int Combined(HotKey key)
    {
        // 0 is returned before any modifiers are added, so an unmapped key stays recognisable as
        // 0.
        var code = Code(key.Key);
        if (code == 0) return 0;
        // Keypad digits share 0x30–0x39 with the top row; only this bit tells them apart, so
        // NumPad5 gives 0x2000_0035.
        var modifiers = key.Key is >= Key.NumPad0 and <= Key.NumPad9 ? KeypadModifier : 0;
        if (key.Modifiers.HasFlag(KeyModifiers.Shift)) modifiers |= ShiftModifier;
        if (key.Modifiers.HasFlag(KeyModifiers.Control)) modifiers |= ControlModifier;
        if (key.Modifiers.HasFlag(KeyModifiers.Alt)) modifiers |= AltModifier;
        if (key.Modifiers.HasFlag(KeyModifiers.Meta)) modifiers |= MetaModifier;
        // For example, Ctrl+Shift+A gives 0x41 | 0x0200_0000 | 0x0400_0000 = 0x0600_0041.
        return code | modifiers;
    }

    /// <summary>The Qt key code for an Avalonia Key, 0 if the key has none.</summary>
    public static int Code(Key key) => key switch
    {
        >= Key.A and <= Key.Z => 0x41 + (key - Key.A),
        >= Key.D0 and <= Key.D9 => 0x30 + (key - Key.D0),
        >= Key.NumPad0 and <= Key.NumPad9 => 0x30 + (key - Key.NumPad0),
        >= Key.F1 and <= Key.F24 => 0x0100_0030 + (key - Key.F1),
        Key.Escape => 0x0100_0000, Key.Tab => 0x0100_0001, Key.Back => 0x0100_0003, Key.Enter => 0x0100_0004,
        Key.Insert => 0x0100_0006, Key.Delete => 0x0100_0007, Key.Pause => 0x0100_0008, Key.PrintScreen => 0x0100_0009,
        Key.Home => 0x0100_0010, Key.End => 0x0100_0011, Key.Left => 0x0100_0012, Key.Up => 0x0100_0013,
        Key.Right => 0x0100_0014, Key.Down => 0x0100_0015, Key.PageUp => 0x0100_0016, Key.PageDown => 0x0100_0017,
        Key.Space => 0x20,
        Key.OemMinus => 0x2D, Key.OemPlus => 0x3D, Key.OemComma => 0x2C, Key.OemPeriod => 0x2E,
        _ => 0,
    };
}
