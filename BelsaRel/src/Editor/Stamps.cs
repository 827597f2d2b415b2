using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using BelsaRel.Resources;

namespace BelsaRel.Editor;

/// <summary>The emoji-style stamp library.</summary>
internal static class Stamps
{
    public const string KeyCap = "keycap";

    public static readonly StampEntry[] Entries =
    [
        .. new[] { "checkmark", "cross", "warning", "info", "question", "exclamation", "star", "heart",
                   "thumbs-up", "thumbs-down", "pointer", "hand", "ibeam", "lock", "unlock", "magnifier",
                   "lightbulb", "flag", "pin", "clock" }
            .Select(symbol => new StampEntry(symbol, null)),
        .. new[] { "Ctrl", "Shift", "Enter", "Esc" }.Select(label => new StampEntry(KeyCap, label)),
    ];

    /// <summary>The accessible name for a stamp symbol.</summary>
    public static string Title(string symbol) =>
        symbol switch
        {
            "checkmark" => Strings.Editor_StampCheckmark,
            "cross" => Strings.Editor_StampCross,
            "warning" => Strings.Editor_StampWarning,
            "info" => Strings.Editor_StampInfo,
            "question" => Strings.Editor_StampQuestionMark,
            "exclamation" => Strings.Editor_StampExclamationMark,
            "star" => Strings.Editor_StampStar,
            "heart" => Strings.Editor_StampHeart,
            "thumbs-up" => Strings.Editor_StampThumbsUp,
            "thumbs-down" => Strings.Editor_StampThumbsDown,
            "pointer" => Strings.Editor_StampPointer,
            "hand" => Strings.Editor_StampPointingHand,
            "ibeam" => Strings.Editor_StampTextCursor,
            "lock" => Strings.Editor_StampLock,
            "unlock" => Strings.Editor_StampUnlock,
            "magnifier" => Strings.Editor_StampMagnifyingGlass,
            "lightbulb" => Strings.Editor_StampLightbulb,
            "flag" => Strings.Editor_StampFlag,
            "pin" => Strings.Editor_StampPin,
            "clock" => Strings.Editor_StampClock,
            KeyCap => Strings.Editor_StampKey,
            _ => symbol,
        };

    private static readonly Dictionary<string, Geometry?> s_paths = [];

    /// <summary>The stamp's path data, parsed from its bundled icon file and cached.</summary>
    public static Geometry? PathFor(string symbol)
    {
        lock (s_paths)
        {
            if (s_paths.TryGetValue(symbol, out var cached))
                return cached;

            Geometry? geometry = null;
            // Only lowercase letters and hyphens may form the resource name, so labels such as
            // "Ctrl" never reach the lookup and resolve to null.
            if (Regex.IsMatch(symbol, "^[a-z-]+$"))
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"BelsaRel.Stamps.{symbol}.svg");
                if (stream != null)
                    geometry = Parse(new StreamReader(stream).ReadToEnd());
            }
            // Misses are cached as null too, so a symbol with no icon is looked up only once.
            s_paths[symbol] = geometry;
            return geometry;
        }
    }

    /// <summary>The path data of every <c>d</c> attribute in an icon file, or null when none parse.</summary>
    public static Geometry? Parse(string svg)
    {
        var paths = Regex.Matches(svg, @"\sd=""([^""]*)""").Select(m => m.Groups[1].Value).ToList();
        if (paths.Count == 0)
            return null;

        try
        {
            var group = new GeometryGroup { FillRule = System.Windows.Media.FillRule.EvenOdd };
            foreach (var data in paths)
            {
                // Any path with characters outside this command-and-number set makes the whole
                // icon null, not just that path.
                if (!Regex.IsMatch(data, @"^[MmLlHhVvCcSsQqTtZz0-9eE.,+\-\s]*$"))
                    return null;
                // "F0" selects even-odd fill in the path markup, matching the group's rule.
                group.Children.Add(Geometry.Parse("F0 " + data));
            }
            // Frozen geometry can be shared from the cache across threads and callers.
            group.Freeze();
            return group;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>The stamp's default side for a size step, times the page scale.</summary>
    public static double DefaultSide(double size, double scale) => (24 + size * 6) * scale;

    /// <summary>A key cap's label size for its height.</summary>
    public static double KeyCapFontSize(double height) => Math.Max(height * 0.3, 1);

    /// <summary>A key cap's width: at least square, and wide enough for its label plus padding.</summary>
    public static double KeyCapWidth(string text, double height)
    {
        var measured = TextMetrics.Format(text, KeyCapFontSize(height), Brushes.Black);
        // Example: at height 40 the font is 12; a 30-wide label gives ceil(30 + 20) = 50, which
        // beats the square minimum of 40.
        return Math.Max(height, Math.Ceiling(measured.WidthIncludingTrailingWhitespace + height * 0.5));
    }

    /// <summary>A key cap's face color: white, unless the stroke color is nearly white.</summary>
    public static Color KeyCapFaceColor(Color color) =>
        (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255 > 0.85 ? ColorMath.FromHex(0x1C1C1E) : Colors.White;

    /// <summary>A key cap's face and its top strip, with the strip's corner radius.</summary>
    public static (Geometry Face, Rect Strip, double StripRadius) KeyCapGeometry(Rect rect)
    {
        // Example: a height of 128 gives 2 per unit, so the face is inset 8 on each side and 112
        // tall, and the strip is inset 18 across, 16 down and 84 tall.
        var unit = rect.Height / 64; // one unit of a 64-unit design height
        var face = new Rect(rect.X + 4 * unit, rect.Y + 4 * unit, Math.Max(rect.Width - 8 * unit, 0), 56 * unit);
        var strip = new Rect(rect.X + 9 * unit, rect.Y + 8 * unit, Math.Max(rect.Width - 18 * unit, 0), 42 * unit);

        // The strip lies wholly inside the face, so even-odd fill leaves the strip as a hole and
        // the face draws as a rim around it.
        var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
        // The horizontal corner radius is clamped to half the width.
        if (face.Width > 0 && strip.Width > 0)
        {
            group.Children.Add(new RectangleGeometry(face, Math.Min(11 * unit, face.Width / 2), 11 * unit));
            group.Children.Add(new RectangleGeometry(strip, Math.Min(7 * unit, strip.Width / 2), 7 * unit));
        }
        group.Freeze();
        // This radius matches the one used for the strip above, so a separately drawn strip lines
        // up.
        return (group, strip, Math.Min(7 * unit, strip.Width / 2));
    }
}
