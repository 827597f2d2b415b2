namespace BelsaRel.Core;

/// <summary>
/// The canvas added around a picture - the margin on each of the four sides.
/// </summary>
/// <remarks>
/// Values are in points, on all four sides separately.
/// </remarks>
/// <param name="Top">The upper inset.</param>
/// <param name="Bottom">The bottom inset.</param>
/// <param name="Left">The left inset.</param>
/// <param name="Right">The right inset.</param>
public readonly record struct CanvasInsets(double Top, double Bottom, double Left, double Right)
{
    /// <summary>The largest inset on one side, in points.</summary>
    public const double Maximum = 4000;

    /// <summary>The step of the switcher, in points.</summary>
    public const double Step = 10;

    /// <summary>Neither side shown - no canvas.</summary>
    public static CanvasInsets None => default;

    /// <summary>All four sides by the same amount.</summary>
    public static CanvasInsets All(double value) => new(value, value, value, value);

    /// <summary>A value sanitised into the interval a side can be of.</summary>
    /// <remarks>
    /// The value is rounded to a whole number; a value that is not finite
    /// becomes zero.
    /// </remarks>
    public static double Clamp(double value) => double.IsFinite(value)
        ? Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), 0, Maximum)
        : 0;

    /// <summary>All four sides sanitised; the preference may carry anything.</summary>
    public CanvasInsets Clamped => new(Clamp(Top), Clamp(Bottom), Clamp(Left), Clamp(Right));

    /// <summary>Whether nothing is added on any side - the picture keeps its frame size.</summary>
    public bool IsEmpty => Top <= 0 && Bottom <= 0 && Left <= 0 && Right <= 0;

    /// <summary>Whether all four sides are the same - one value is enough for the switcher.</summary>
    public bool IsUniform => Top == Bottom && Bottom == Left && Left == Right;

    /// <summary>Points on all four sides in pixels with the given scale.</summary>
    /// <remarks>
    /// Each side is rounded from its own value.
    /// </remarks>
    public (int Top, int Bottom, int Left, int Right) Pixels(double scale)
    {
        // Clamp rounds to whole points before scaling, so 12.3 points at scale 1.5 become 12, then
        // 18 pixels. A side never exceeds Maximum times the scale, and a non-finite side becomes
        // zero.
        int P(double points) => (int)Math.Round(Clamp(points) * scale, MidpointRounding.AwayFromZero);
        return (P(Top), P(Bottom), P(Left), P(Right));
    }

    /// <summary>The value moved in steps of the switcher - sanitised into its limits.</summary>
    /// <remarks>
    /// The value is first rounded to a whole step, so a stepped value is
    /// always a multiple of the step no matter where it came from.
    /// </remarks>
    public static double Stepped(double value, int steps) =>
        Clamp(Math.Round(value / Step, MidpointRounding.AwayFromZero) * Step + steps * Step);
}
