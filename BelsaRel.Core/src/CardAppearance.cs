namespace BelsaRel.Core;

// The thumbnail's position as it appears and as it fades, worked out on its own so the
// window and the clock that drives both stay with the platform.
public sealed class CardAppearance
{
    public const double StandardSeconds = 0.45;
    /// <summary>
    /// Set by the first Advance, so the clock starts at the first drawn frame, not at Begin.
    /// </summary>
    private double? _start;

    public CardAppearance(double from, double to, double seconds, Func<double, double> easing)
    {
        _ease = easing;
        From = from;
        To = to;
        Seconds = seconds;
        // Starts at From, fully transparent.
        Current = new Frame(from, 0);
    }

    // Decelerates into place, which is what makes a slide feel physical - the
    // curve from (0.16, 1, 0.3, 1).
    public static double FadeIn(double t) => CubicBezier(0.16, 1, 0.3, 1, t);

    // Ease-out, for what is being put away.
    public static double EaseOut(double t) => CubicBezier(0, 0, 0.58, 1, t);

    public static CardAppearance Standard(double edgeOffset) =>
        new(edgeOffset, 0, StandardSeconds, FadeIn);

    /// <summary>
    /// The offset stays at 0; only alpha rises, over 0.25 seconds.
    /// </summary>
    public static CardAppearance Fade() => new(0, 0, 0.25, EaseOut);

    // Already arrived, for a caller that shows the card without the slide.
    public static CardAppearance Shown()
    {
        // Zero length. FinishNow leaves it at offset 0, alpha 1 and Done.
        var a = new CardAppearance(0, 0, 0, t => t);
        a.FinishNow();
        return a;
    }

    /// <summary>Where it starts.</summary>
    public double From { get; }

    /// <summary>Where it ends.</summary>
    public double To { get; }

    /// <summary>How long it takes, in seconds.</summary>
    public double Seconds { get; }

    public Phase State { get; private set; } = Phase.Ready;

    /// <summary>How far through it is. Monotonic.</summary>
    public double Progress { get; private set; }

    public Frame Current { get; private set; }

    /// <summary>
    /// Starts it. Asking to begin again does not restart it.
    /// </summary>
    public Frame Begin()
    {
        // Only a fresh card starts. Once Done, Begin leaves it Done.
        if (State == Phase.Ready)
        {
            State = Phase.Appearing;
        }

        return Current;
    }

    public Frame Advance(double now)
    {
        // Nothing moves before Begin, or after Done or Cancel.
        if (State != Phase.Appearing)
        {
            return Current;
        }

        double start = _start ??= now;
        // The 0.01 floor avoids dividing by zero for a zero-length card. With 0.45 seconds, 0.225
        // seconds in gives t = 0.5.
        double t = Math.Clamp((now - start) / Math.Max(0.01, Seconds), 0, 1);
        Draw(t);
        if (Progress >= 1)
        {
            State = Phase.Done;
        }

        return Current;
    }

    /// <summary>Jumps straight to the end.</summary>
    public Frame FinishNow()
    {
        // After Cancel the state is already Done, so the card stays where it stopped.
        if (State == Phase.Done)
        {
            return Current;
        }

        Draw(1);
        State = Phase.Done;
        return Current;
    }

    /// <summary>Stops it where it is.</summary>
    public void Cancel() => State = Phase.Done;

    private readonly Func<double, double> _ease;

    private void Draw(double t)
    {
        // A clock stepping backwards never moves the card back.
        Progress = Math.Max(Progress, t);
        // At the end the exact value 1 is used, not the curve's approximation. The clamp keeps any
        // easing in range.
        double e = Progress >= 1 ? 1 : Math.Clamp(_ease(Progress), 0, 1);
        var drawn = new Frame(Progress >= 1 ? To : From + (To - From) * e, e);
        // The fade is monotonic too.
        Current = drawn with { Alpha = Math.Max(Current.Alpha, drawn.Alpha) };
    }

    // A cubic Bezier with endpoints (0,0) and (1,1), evaluated at x, which is time.
    // The curve is parametrised the other way - x on the curve is not the parameter -
    // so Newton's method finds the parameter, with bisection as the fallback for a
    // control point far enough out that the slope flattens.
    public static double CubicBezier(double x1, double y1, double x2, double y2, double x)
    {
        static double Curve(double a, double b, double t)
        {
            double u = 1 - t;
            // For FadeIn at t = 0.5, x is 0.2975 and y is 0.875. That is seven eighths of the way
            // in under a third of the time.
            return (3 * u * u * t * a) + (3 * u * t * t * b) + (t * t * t);
        }

        static double Slope(double a, double b, double t)
        {
            double u = 1 - t;
            return (3 * u * u * a) + (6 * u * t * (b - a)) + (3 * t * t * (1 - b));
        }

        if (x <= 0)
        {
            return 0;
        }

        if (x >= 1)
        {
            return 1;
        }

        // Newton starts from s = x and stops within 1e-7 of x.
        double s = x;
        for (int i = 0; i < 8; i++)
        {
            double d = Curve(x1, x2, s) - x;
            if (Math.Abs(d) < 1e-7)
            {
                return Curve(y1, y2, s);
            }

            double k = Slope(x1, x2, s);
            if (Math.Abs(k) < 1e-6)
            {
                break;
            }

            s -= d / k;
        }

        // Reached when Newton meets a flat slope or misses within 8 steps. Bisection relies on x
        // rising with s, which holds when x1 and x2 lie within 0 to 1.
        double lo = 0, hi = 1;
        s = x;
        for (int i = 0; i < 40; i++)
        {
            double d = Curve(x1, x2, s);
            if (Math.Abs(d - x) < 1e-7)
            {
                break;
            }

            if (d < x)
            {
                lo = s;
            }
            else
            {
                hi = s;
            }

            s = (lo + hi) / 2;
        }

        return Curve(y1, y2, s);
    }

    public enum Phase
    {
        /// <summary>Nothing built yet, or built and waiting to be seen.</summary>
        Ready,

        /// <summary>On screen and travelling.</summary>
        Appearing,

        /// <summary>Nothing more is coming.</summary>
        Done,
    }

    /// <summary>Position and visibility together.</summary>
    public readonly record struct Frame(double Offset, double Alpha);
}
