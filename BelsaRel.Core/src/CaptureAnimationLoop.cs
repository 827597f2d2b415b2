namespace BelsaRel.Core;

/// <summary>
/// The loop a demonstration plays: a rest on the capture, a drag and a pause, then a
/// flight to each of three spots in turn with a hold on each.
/// </summary>
public static class CaptureAnimationLoop
{
    /// <summary>The demonstration frame the loop is laid out over, in pixels.</summary>
    public const double Width = 800;
    public const double Height = 500;

    /// <summary>
    /// How long one flight takes with the standard move animation.
    /// </summary>
    public const double StandardSeconds = 0.45;

    /// <summary>
    /// The window on the desk: the shot at the loop's middle spot.
    /// </summary>
    public static MotionRect Window => Shots[1];

    /// <summary>
    /// A 112-pixel-wide card at the bottom left or right of the frame, as tall as the
    /// shot's proportions give at that width, between 56 and 100 pixels.
    /// </summary>
    public static MotionRect CardFor(MotionRect shot, bool right)
    {
        // Examples: a 452×160 shot gives 39.6, raised to 56; 478×373 gives about 87; 800×500 gives
        // 70.
        var cardHeight = System.Math.Max(56, System.Math.Min(100, 112 * shot.Height / shot.Width));
        var cardX = right ? 664.0 : 24.0;
        // The bottom edge sits at 476, 24 pixels above the frame's bottom, matching the 24-pixel
        // side margins: 664 + 112 = 776.
        return new MotionRect(cardX, 476 - cardHeight, 112, cardHeight);
    }

    /// <summary>The seconds the loop's flights take: a quarter second under reduced motion.</summary>
    public static double FlightSeconds(CaptureAnimation animation, bool reducedMotion)
    {
        // Reduced motion overrides every animation; Standard uses its own flight time instead of
        // the animation table's.
        return reducedMotion ? 0.25 : animation == CaptureAnimation.Standard ? StandardSeconds : CaptureMotion.Duration(animation, false);
    }

    public enum Phase
    {
        Rest,
        Drag,
        Pause,
        Fly,
        Hold,
        Hover,
    }

    /// <summary>One full pass of the rest loop, in seconds.</summary>
    public static double LoopSeconds(double flight)
    {
        return Steps(flight).Sum(s => s.Seconds);
    }

    /// <summary>
    /// Spot indexes Shots, with -1 for none. The fixed steps total 4.8 s, plus three flights: 6.15
    /// s with the standard flight.
    /// </summary>
    private static (Phase Phase, int Spot, double Seconds)[] Steps(double flight)
    {
        return
        [
            (Phase.Rest, -1, 0.35),
            (Phase.Drag, 0, 0.7),
            (Phase.Pause, 0, 0.15),
            (Phase.Fly, 0, flight),
            (Phase.Hold, 0, 0.9),
            (Phase.Hover, 1, 0.6),
            (Phase.Fly, 1, flight),
            (Phase.Hold, 1, 0.9),
            (Phase.Fly, 2, flight),
            (Phase.Hold, 2, 1.2),
        ];
    }

    /// <summary>
    /// Which part of the rest loop a moment is in, its spot where one applies (-1
    /// when the capture is at rest), and how far through that part the moment is (0
    /// to 1). Moments outside the loop wrap around it.
    /// </summary>
    public static (Phase Phase, int Spot, double Fraction) At(double seconds, double flight)
    {
        var steps = Steps(flight);
        var total = steps.Sum(s => s.Seconds);
        // C#'s % keeps the sign of the dividend, so negative moments are shifted into range.
        var left = seconds % total;
        if (left < 0)
        {
            left += total;
        }

        foreach (var step in steps)
        {
            // A zero-length step is never entered, so a zero flight skips the Fly steps entirely.
            if (left < step.Seconds)
            {
                return (step.Phase, step.Spot, step.Seconds <= 0 ? 1 : left / step.Seconds);
            }

            left -= step.Seconds;
        }

        // Only reached through rounding in the subtractions or a NaN moment.
        return (Phase.Hold, 2, 1);
    }

    /// <summary>
    /// The shot at each of the loop's three spots: a wide one, the window, and the
    /// full frame.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<MotionRect> Shots { get; } =
    [
        new(174, 132, 452, 160),
        new(161, 61, 478, 373),
        new(0, 0, 800, 500),
    ];
}
