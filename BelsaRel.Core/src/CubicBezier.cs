namespace BelsaRel.Core;

/// <summary>
/// Courbe d'accélération de Bézier cubique, à la manière de cubic-bezier() en CSS :
/// les extrémités sont (0, 0) et (1, 1), les points de contrôle (X1, Y1) et (X2, Y2).
/// </summary>
public readonly record struct CubicBezier(double X1, double Y1, double X2, double Y2)
{
    /// <summary>Arrivée de la capture : départ rapide, longue décélération.</summary>
    public static CubicBezier SlideIn { get; } = new(0.16, 1.00, 0.30, 1.00);

    /// <summary>Départ de la capture : décollage lent, fin nette.</summary>
    public static CubicBezier SlideOut { get; } = new(0.50, 0.00, 0.75, 0.00);

    /// <summary>Décélération en fin de course.</summary>
    public static CubicBezier EaseOut { get; } = new(0.00, 0.00, 0.58, 1.00);

    public double Ease(double time)
    {
        // Times outside [0, 1] are pinned to the end points.
        if (time <= 0) return 0;
        if (time >= 1) return 1;
        return Coordinate(ParameterFor(time), Y1, Y2);
    }

    /// <summary>
    /// This is the Bézier polynomial with end points 0 and 1, expanded in powers of t. At t = 0.5
    /// it gives 0.375·(p1 + p2) + 0.125.
    /// </summary>
    private static double Coordinate(double t, double p1, double p2) =>
        (((1 + 3 * p1 - 3 * p2) * t + (3 * p2 - 6 * p1)) * t + 3 * p1) * t;

    private static double Slope(double t, double p1, double p2) =>
        (3 * (1 + 3 * p1 - 3 * p2) * t + 2 * (3 * p2 - 6 * p1)) * t + 3 * p1;

    /// <summary>Paramètre dont l'abscisse vaut x : Newton, puis dichotomie en secours.</summary>
    private double ParameterFor(double x)
    {
        // Newton starts at t = x. It gives up when the slope is nearly flat.
        var t = x;
        for (var i = 0; i < 8; i++)
        {
            var error = Coordinate(t, X1, X2) - x;
            if (Math.Abs(error) < 1e-7) return t;
            var slope = Slope(t, X1, X2);
            if (Math.Abs(slope) < 1e-6) break;
            t -= error / slope;
        }
        // Bisection assumes x rises with t. This holds when X1 and X2 lie in [0, 1], as in all
        // three presets.
        var low = 0.0;
        var high = 1.0;
        t = x;
        while (high - low > 1e-7)
        {
            var value = Coordinate(t, X1, X2);
            if (Math.Abs(value - x) < 1e-7) return t;
            if (value < x) low = t; else high = t;
            t = (low + high) / 2;
        }
        return t;
    }
}
