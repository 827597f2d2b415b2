using Avalonia;
using SkiaSharp;

namespace BelsaRel.Editor;

/// <summary>
/// Owns the three paths, and Dispose releases all of them.
/// </summary>
internal sealed class ArrowGeometry : IDisposable
{
    public required SKPath Outline { get; init; }
    public required SKPath Shaft { get; init; }
    public double ShaftWidth { get; init; }
    public required SKPath Heads { get; init; }
    public double HeadLength { get; init; }
    public double HeadHalfWidth { get; init; }

    public void Dispose()
    {
        Outline.Dispose();
        Shaft.Dispose();
        Heads.Dispose();
    }

    public static ArrowGeometry? Make(Point start, Point end, Point? control, ArrowStyle style, double width, double scale)
    {
        Point[] Head(Point tip, Point direction, double length, double halfWidth)
        {
            // The direction is a unit vector pointing into the tip. The barbs sit halfWidth either
            // side of the point that is length behind the tip, in the order barb, tip, barb.
            Point trailing = new(tip.X - direction.X * length, tip.Y - direction.Y * length);
            return
            [
                new Point(trailing.X - direction.Y * halfWidth, trailing.Y + direction.X * halfWidth),
                tip,
                new Point(trailing.X + direction.Y * halfWidth, trailing.Y - direction.X * halfWidth),
            ];
        }

        Point c = control ?? new Point((start.X + end.X) / 2, (start.Y + end.Y) / 2);
        // A straight arrow needs one segment. A curved one is cut into 48 chords so their summed
        // length comes close to the arc length.
        int segments = control is null ? 1 : 48;
        Point[] curve = new Point[segments + 1];
        for (int i = 0; i <= segments; i++)
            curve[i] = ArrowShape.CurvePoint(start, c, end, (double)i / segments);

        // A running sum: lengths[i] is the distance along the chords up to curve[i], and
        // lengths[0] stays 0.
        double[] lengths = new double[curve.Length];
        for (int i = 1; i < curve.Length; i++)
            lengths[i] = lengths[i - 1] + Geo.DistanceTo(curve[i], curve[i - 1]);
        double total = lengths[^1];

        Point PointAt(double distance)
        {
            // Clamped to the ends of the curve.
            double d = Math.Min(Math.Max(distance, 0), total);
            int i = 1;
            while (i < lengths.Length - 1 && lengths[i] < d) i++;
            double span = lengths[i] - lengths[i - 1];
            double f = span > 0 ? (d - lengths[i - 1]) / span : 0;
            return new Point(curve[i - 1].X + (curve[i].X - curve[i - 1].X) * f, curve[i - 1].Y + (curve[i].Y - curve[i - 1].Y) * f);
        }

        Point DirectionAt(double distance)
        {
            // The derivative of the quadratic, zero when the curve collapses to a point.
            double t = Parameter(distance, lengths);
            double dx = 2 * (1 - t) * (c.X - start.X) + 2 * t * (end.X - c.X);
            double dy = 2 * (1 - t) * (c.Y - start.Y) + 2 * t * (end.Y - c.Y);
            double length = Math.Max(Math.Sqrt(dx * dx + dy * dy), 0.0001);
            return new Point(dx / length, dy / length);
        }

        // An arrow no longer than one scaled unit gets no geometry, and the caller receives null.
        if (total <= 1.0 * scale) return null;

        bool pointsBothWays = style == ArrowStyle.Double;
        // With width 3 and scale 1 the head is max(13.2, 13) = 13.2 long, unless the arrow is
        // short. A single arrow caps it at 70% of the length, so a total of 10 gives 7. A double
        // arrow caps it at 40%, so the two heads never meet.
        double headLength = Math.Min(total * (pointsBothWays ? 0.4 : 0.7), Math.Max(width * 4.4, 13.0 * scale));
        double headHalfWidth = headLength * 0.6;
        // The shaft's sides stop 84% of a head length back from each tip, so they join the head
        // inside its outline.
        double reach = headLength * 0.84;
        // A tapered shaft widens from its tail towards the head.
        bool taper = style == ArrowStyle.Tapered;
        double trailing = style == ArrowStyle.Tapered ? Math.Max(width * 0.2, 0.7 * scale) : width * 0.3;
        double atHead = taper ? width * 0.62 : width * 0.3;
        double shaftWidth = taper ? width * 0.8 : width;
        double shaftStart = pointsBothWays ? reach : 0;
        double shaftEnd = total - reach;

        int steps = control is null ? 1 : 32;
        List<Point> left = new(), right = new(), spine = new();
        for (int i = 0; i <= steps; i++)
        {
            double f = (double)i / steps;
            double d = shaftStart + (shaftEnd - shaftStart) * f;
            Point p = PointAt(d);
            Point dir = DirectionAt(d);
            // The half-width grows linearly from the trailing value at the tail to the head value
            // at f = 1.
            double half = trailing + (atHead - trailing) * f;
            left.Add(new Point(p.X - dir.Y * half, p.Y + dir.X * half));
            right.Add(new Point(p.X + dir.Y * half, p.Y - dir.X * half));
            spine.Add(p);
        }

        Point[] headA = Head(end, DirectionAt(total), headLength, headHalfWidth);
        Point back = DirectionAt(0);
        Point[] headB = pointsBothWays ? Head(start, new Point(-back.X, -back.Y), headLength, headHalfWidth) : [];

        // The outline runs along the left side, round the head at the end and back along the right,
        // taking in the head at the start when there is one.
        List<Point> outline = new();
        if (pointsBothWays)
        {
            outline.Add(headB[1]);
            outline.Add(headB[2]);
        }
        outline.AddRange(left);
        outline.AddRange(headA);
        // The right side is walked backwards so the outline forms one loop.
        for (int i = right.Count - 1; i >= 0; i--) outline.Add(right[i]);
        if (pointsBothWays)
            outline.Add(headB[0]);

        // The shaft follows the spine and stops half a head short of each tip.
        List<Point> shaftPoints = new() { pointsBothWays ? PointAt(headLength * 0.5) : spine[0] };
        for (int i = 1; i < spine.Count - 1; i++) shaftPoints.Add(spine[i]);
        shaftPoints.Add(PointAt(total - headLength * 0.5));

        SKPath heads = Closed(headA);
        if (pointsBothWays) heads.AddPath(Closed(headB));

        return new ArrowGeometry
        {
            Outline = Closed(outline),
            Shaft = Open(shaftPoints),
            ShaftWidth = shaftWidth,
            Heads = heads,
            HeadLength = headLength,
            HeadHalfWidth = headHalfWidth,
        };
    }

    /// <summary>
    /// Maps a distance along the curve to the curve parameter, treating the samples as equally
    /// spaced in it. Halfway through the tenth of 48 segments gives 9.5 / 48.
    /// </summary>
    private static double Parameter(double distance, double[] lengths)
    {
        int segments = lengths.Length - 1;
        double total = lengths[^1];
        if (segments <= 0 || total <= 0) return 0;

        int i = 1;
        while (i < segments && lengths[i] < distance) i++;
        double span = lengths[i] - lengths[i - 1];
        double f = span > 0 ? Math.Min(Math.Max((distance - lengths[i - 1]) / span, 0), 1) : 0;
        return ((i - 1) + f) / segments;
    }

    /// <summary>
    /// Needs at least one point.
    /// </summary>
    private static SKPath Open(IReadOnlyList<Point> points)
    {
        SKPath path = new();
        path.MoveTo(Renderer.Sk(points[0]));
        for (int i = 1; i < points.Count; i++)
            path.LineTo(Renderer.Sk(points[i]));
        return path;
    }

    private static SKPath Closed(IReadOnlyList<Point> points)
    {
        SKPath path = Open(points);
        path.Close();
        return path;
    }
}
