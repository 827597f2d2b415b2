using System.Globalization;

namespace BelsaRel.Core;

/// <summary>
/// Turns a stream of key presses into the line of text the overlay shows.
/// </summary>
/// <remarks>
/// Typed text keeps accumulating while the overlay is still showing; a pause
/// longer than <see cref="DisplayTime"/> starts a new line. A shortcut replaces
/// what was on screen, and the same shortcut pressed again while it is showing
/// counts up instead of repeating itself.
/// </remarks>
public sealed class KeystrokeFormatter
{
    /// <summary>The longest line of typed text the overlay keeps.</summary>
    public const int MaximumLength = 24;

    /// <summary>How long the overlay stays up after the last key.</summary>
    public static readonly TimeSpan DisplayTime = TimeSpan.FromSeconds(1.2);

    // Keys that are only ever a modifier, never a keystroke of their own.
    private static readonly HashSet<int> ModifierKeys = [0x10, 0x11, 0x12, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C, 0x14, 0x90, 0x91];
    // Keys that count as shortcuts in shortcut mode.
    private static readonly HashSet<int> SpecialKeys = [0x0D, 0x09, 0x1B, 0x08, 0x2E, 0x25, 0x26, 0x27, 0x28];
    private static readonly Dictionary<int, string> Glyphs = new()
    {
        [0x0D] = "↵", [0x09] = "⇥", [0x1B] = "⎋", [0x08] = "⌫", [0x2E] = "⌦",
        [0x25] = "←", [0x26] = "↑", [0x27] = "→", [0x28] = "↓",
        [0x24] = "↖", [0x23] = "↘", [0x21] = "⇞", [0x22] = "⇟",
    };

    private string _typing;
    private string _shortcut;
    private int _count;
    private DateTime _lastShown = DateTime.MinValue;

    public KeystrokeFormatter(KeystrokeMode mode) => Mode = mode;
    public KeystrokeMode Mode { get; }

    /// <summary>
    /// The text to show, or null when this key adds nothing.
    /// </summary>
    public string Press(KeyPress key, DateTime now)
    {
        // Modifiers arrive as presses of their own; showing them would wipe the line before the
        // real key arrives.
        if (ModifierKeys.Contains(key.VirtualKey)) return null;

        // Control+Alt is AltGr on many keyboard layouts, so a Ctrl+Alt press
        // that resolves to text is typing and does not count as modified.
        bool altGr = key.Ctrl && key.Alt && !key.Win && Printable(key.Characters) != null;
        // Shift is left out, so Shift+A is typed text rather than a shortcut.
        bool modified = (key.Ctrl || key.Alt || key.Win) && !altGr;

        // Any key with a modifier, and the function keys, are shortcuts —
        // ⌘C, Ctrl+Q. In shortcut mode so are the special keys, and nothing
        // else is shown.
        string display;
        // 0x70 to 0x87 are F1 to F24, which count as shortcuts even with no modifier held.
        if (Mode == KeystrokeMode.Shortcut && !(modified || SpecialKeys.Contains(key.VirtualKey) || key.VirtualKey is >= 0x70 and <= 0x87))
            return null;
        else if (Mode == KeystrokeMode.Shortcut || modified || key.VirtualKey is >= 0x70 and <= 0x87)
            display = Shortcut(key.Combination, now);
        else if (TypedText(key) is { } typed)
            display = Append(typed, now);
        else
            return null;

        // Only a press that shows something moves the timer, so skipped keys never keep the
        // overlay alive.
        _lastShown = now;
        return display;
    }

    /// <summary>A repeated shortcut counts up in place rather than filling the line with itself.</summary>
    private string Shortcut(string combination, DateTime now)
    {
        // A shortcut pressed straight after typing starts again at 1, even when it matches the
        // last shortcut.
        if (IsShowing(now) && _typing is null && _shortcut == combination)
        {
            _count++;
            // For example, the third Ctrl+S inside the display time shows "Ctrl+S ×3".
            return $"{combination} ×{_count}";
        }
        _typing = null;
        _shortcut = combination;
        _count = 1;
        return combination;
    }

    /// <summary>
    /// Text keeps accumulating while the overlay is still showing, trimmed to
    /// its last <see cref="MaximumLength"/> characters.
    /// </summary>
    private string Append(string typed, DateTime now)
    {
        // After a pause longer than DisplayTime, the earlier text is dropped instead of being
        // extended.
        string line = IsShowing(now) && _typing is not null ? _typing + typed : typed;
        // The oldest characters go: with 24 already kept, one more key drops the first one.
        if (line.Length > MaximumLength)
            line = line[^MaximumLength..];
        _typing = line;
        _shortcut = null;
        return line;
    }

    private bool IsShowing(DateTime now) => now - _lastShown <= DisplayTime;

    /// <summary>
    /// The key's glyph for keys that have one (Return, Tab, the arrows),
    /// otherwise the printable part of what it typed.
    /// </summary>
    private static string TypedText(KeyPress key) =>
        Glyphs.TryGetValue(key.VirtualKey, out string glyph) ? glyph : Printable(key.Characters);

    /// <summary>
    /// The characters without control, surrogate, format, private-use and
    /// unassigned ones; null when nothing is left.
    /// </summary>
    private static string Printable(string characters)
    {
        // Surrogates are removed one by one, so an emoji typed as a pair vanishes entirely.
        string line = new(characters.Where(c => !char.IsControl(c) && !char.IsSurrogate(c)
            && char.GetUnicodeCategory(c) is not UnicodeCategory.Format and not UnicodeCategory.PrivateUse and not UnicodeCategory.OtherNotAssigned).ToArray());
        // Null lets Press ignore a key that typed only control characters.
        return line.Length == 0 ? null : line;
    }

    /// <summary>
    /// One key press. Named so a test reads as what is being pressed rather
    /// than as seven anonymous fields in an order nobody remembers.
    /// </summary>
    /// <param name="VirtualKey">Windows virtual-key code.</param>
    /// <param name="Combination">The shortcut text to show for the press.</param>
    /// <param name="Characters">What the key typed.</param>
    public readonly record struct KeyPress(
        int VirtualKey,
        bool Ctrl,
        bool Alt,
        bool Shift,
        bool Win,
        string Combination,
        string Characters);
}
