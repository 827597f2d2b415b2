using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace BelsaRel.Editor;

/// <summary>The editor's one typeface, and text laid out in it at one unit per pixel.</summary>
internal static class TextMetrics
{
    public static FontFamily Family { get; } = new("Segoe UI Variable Text, Segoe UI");

    private static readonly Typeface s_typeface = new(Family, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <summary>The text laid out at <paramref name="size"/>, measured at 96 DPI so a unit is a pixel.</summary>
    public static FormattedText Format(string text, double size, Brush brush) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, s_typeface, Math.Max(size, 1), brush, 1.0);
}
