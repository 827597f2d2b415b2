using Point = System.Windows.Point; // Shadows global::System.Drawing.Point; editor geometry is in DIPs.

namespace BelsaRel.Editor;

/// <summary>Toolbar's standard stroke thicknesses (px, = DIPs) and the allowed range.</summary>
internal static class SizePresets
{
    /// <summary>
    /// Kept in ascending order; IndexOf returns a position in this array.
    /// </summary>
    public static readonly double[] Values = [2, 4, 6, 9];
    public const double Minimum = 1;
    public const double Maximum = 30;

    /// <summary>Index of the preset equal to <paramref name="size"/> (within rounding), or <c>-1</c> for a non-standard value.</summary>
    public static int IndexOf(double size) => Array.FindIndex(Values, value => Math.Abs(value - size) < 0.001);

    /// <summary>The size rounded and clamped to the range <see cref="Minimum"/> to <see cref="Maximum"/>.</summary>
    public static double Clamp(double size) => Math.Clamp(Geo.Round(size), Minimum, Maximum);
}

/// <summary>A straight line from <see cref="Start"/> to <see cref="End"/>.</summary>
internal sealed record LineShape(Point Start, Point End) : AnnotationShape;

/// <summary>An arrow from <see cref="Start"/> to <see cref="End"/>, with an optional <see cref="Control"/> point.</summary>
internal sealed record ArrowShape(Point Start, Point End, Point? Control = null) : AnnotationShape;
