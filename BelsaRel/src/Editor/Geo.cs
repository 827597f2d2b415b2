using System.Windows;

namespace BelsaRel.Editor;

/// <summary>
/// Small geometry helpers shared across the editor.
/// </summary>
internal static class Geo
{
    /// <summary>Rounds a double half-away-from-zero.</summary>
    public static double Round(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>Center point of a rectangle.</summary>
    public static Point Center(this Rect r) => new(r.X + r.Width / 2.0, r.Y + r.Height / 2.0);

    /// <summary>Shrinks a rectangle by <paramref name="dx"/>/<paramref name="dy"/> on each side;
    /// empty if it would invert.</summary>
    public static Rect Inset(this Rect r, double dx, double dy)
    {
        // Empty is returned untouched so its infinite size never enters the arithmetic.
        if (r.IsEmpty) return r;
        var width = r.Width - dx * 2;
        var height = r.Height - dy * 2;
        // A 10x10 rectangle inset by 3 is 4x4 at +3. Inset by 6 it is empty. A negative inset
        // grows it.
        return width < 0 || height < 0 ? Rect.Empty : new Rect(r.X + dx, r.Y + dy, width, height);
    }

    /// <summary>The rectangle moved by <paramref name="delta"/>; size unchanged, empty stays empty.</summary>
    public static Rect Translated(this Rect r, Vector delta) =>
        r.IsEmpty ? r : new Rect(r.X + delta.X, r.Y + delta.Y, r.Width, r.Height);

    /// <summary>Expands the rectangle outward to whole pixels (floor the near edges, ceiling the
    /// far edges).</summary>
    public static Rect Integral(this Rect r)
    {
        if (r.IsEmpty) return r;
        var x = Math.Floor(r.X);
        var y = Math.Floor(r.Y);
        // (1.2, 2.5, 3, 1) becomes x 1 and y 2, with right 4.2 rounded up to 5 (width 4) and
        // bottom 3.5 rounded up to 4 (height 2).
        return new Rect(x, y, Math.Ceiling(r.Right) - x, Math.Ceiling(r.Bottom) - y);
    }

    /// <summary>Distance between two points.</summary>
    public static double DistanceTo(this Point p, Point q) => (p - q).Length;

    public static Point Midpoint(Point a, Point b) => new((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);

    /// <summary>Distance from a point to a segment.</summary>
    public static double DistanceToSegment(this Point p, Point a, Point b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double lengthSq = dx * dx + dy * dy;
        // A zero-length segment is a point, and this guards the division below.
        if (lengthSq <= 0) return p.DistanceTo(a);
        // Clamping t to [0, 1] keeps the nearest point on the segment rather than on its infinite
        // line.
        double t = Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSq, 0, 1);
        return p.DistanceTo(new Point(a.X + t * dx, a.Y + t * dy));
    }

    /// <summary>Snaps a point's angle around origin to whole 45 degree steps, keeping its distance.</summary>
    public static Point Snapped45(this Point p, Point origin)
    {
        double dx = p.X - origin.X, dy = p.Y - origin.Y;
        double radius = Math.Sqrt(dx * dx + dy * dy);
        // At the origin the angle is undefined, so the point is kept.
        if (radius <= 0) return p;
        const double step = Math.PI / 4; // 45 degrees
        // (10, 4) at about 21.8° snaps to 0°, giving (10.77, 0) with the radius kept. An exact
        // 22.5° tie rounds away from zero.
        double angle = Round(Math.Atan2(dy, dx) / step) * step;
        return new Point(origin.X + Math.Cos(angle) * radius, origin.Y + Math.Sin(angle) * radius);
    }

    /// <summary>Constrains a point to the square spanned with origin (max-dimension length, keeping quadrant) —
    /// the shift "perfect square" gesture for the rectangle tools.</summary>
    public static Point Squared(this Point p, Point origin)
    {
        double dx = p.X - origin.X, dy = p.Y - origin.Y;
        double side = Math.Max(Math.Abs(dx), Math.Abs(dy));
        // A zero offset counts as positive. Origin (0, 0) with (-3, 5) gives (-5, 5).
        return new Point(origin.X + (dx < 0 ? -side : side), origin.Y + (dy < 0 ? -side : side));
    }

    /// <summary>Axis-aligned bounds of a point set.</summary>
    public static Rect BoundingBox(IReadOnlyList<Point> points)
    {
        // This returns a zero-sized rectangle at the origin, not Rect.Empty.
        if (points.Count == 0) return default;
        // The bounds are seeded from the first point, which the loop then revisits harmlessly.
        double minX = points[0].X, minY = points[0].Y, maxX = minX, maxY = minY;
        foreach (var p in points)
        {
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
        }
        return new Rect(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>Closest distance from a point to a polyline.</summary>
    public static double PolylineDistance(Point p, IReadOnlyList<Point> points)
    {
        // With no points every distance comparison against a threshold fails.
        if (points.Count == 0) return double.MaxValue;
        if (points.Count == 1) return p.DistanceTo(points[0]);
        double best = double.MaxValue;
        for (int i = 1; i < points.Count; i++) best = Math.Min(best, p.DistanceToSegment(points[i - 1], points[i]));
        return best;
    }

    /// <summary>The scale that fits a size into bounds, capped at a maximum.</summary>
    public static double ScaleToFit(this Size size, Size bounds, double maxScale)
    {
        // A zero or negative size would divide by zero. Otherwise 200x100 into 100x100 with a cap
        // of 1 gives 0.5.
        if (size.Width <= 0 || size.Height <= 0) return 1;
        return Math.Min(maxScale, Math.Min(bounds.Width / size.Width, bounds.Height / size.Height));
    }
}
