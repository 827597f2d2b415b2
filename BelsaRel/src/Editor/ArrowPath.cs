using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace BelsaRel.Editor;

/// <summary>
/// Computes shapes for the arrow tool from its start, its end and an optional control point.
/// With a control point the arrow follows the quadratic Bezier through start and end, and
/// without one it is straight. The result holds the filled outline, the centre line and the
/// arrowhead(s).
///
/// Everything is in image coordinates; callers map it onto their surface.
/// </summary>
internal sealed class ArrowPath
{
    /// <summary>Number of samples along the curve used to measure its length.</summary>
    private const int CurveSamples = 48;

    /// <summary>Edge points per outline corridor used for the filled arrow.</summary>
    private const int OutlinePoints = 32;

    /// <summary>Length of a drawn dash.</summary>
    public const double DashLength = 3;

    /// <summary>Length of the gap between dashes.</summary>
    public const double GapLength = 2;

    /// <summary>
    /// Both triangle corners lie 0.6 head lengths to either side, so the head base is 1.2 head
    /// lengths wide.
    /// </summary>
    private ArrowPath(Geometry outline, Geometry shaft, double shaftWidth, Geometry heads, double headLength, double headHalfWidth)
    {
        Outline = outline;
        Shaft = shaft;
        ShaftWidth = shaftWidth;
        Heads = heads;
        HeadLength = headLength;
        HeadHalfWidth = headHalfWidth;
    }

    /// <summary>The closed outline: the stroked arrow, ready to be filled.</summary>
    public Geometry Outline { get; }

    /// <summary>The central line of the arrow, ending halfway into its head(s).</summary>
    public Geometry Shaft { get; }

    /// <summary>Stroke width along the shaft.</summary>
    public double ShaftWidth { get; }

    /// <summary>The arrowhead(s) as closed triangles.</summary>
    public Geometry Heads { get; }

    /// <summary>Shared length of the arrowheads along their axis, in image units.</summary>
    public double HeadLength { get; }

    /// <summary>Half of the head base, perpendicular to the arrow's axis, in image units.</summary>
    public double HeadHalfWidth { get; }

    /// <summary>Point of the curve at `t` in [0, 1].</summary>
    public static Point CurvePoint(Point s, Point c, Point e, double t)
    {
        // Quadratic Bezier in Bernstein form: (1-t)²·s + 2(1-t)t·c + t²·e, so t = 0 gives s and t
        // = 1 gives e.
        var u = 1 - t;
        return new Point(
            u * u * s.X + 2 * u * t * c.X + t * t * e.X,
            u * u * s.Y + 2 * u * t * c.Y + t * t * e.Y);
    }

    /// <summary>Control point for a new arrow: the chord's midpoint, pushed sideways by a fifth of the chord's length.</summary>
    public static Point DefaultControl(Point start, Point end)
    {
        var length = Geo.DistanceTo(start, end);
        var mid = Geo.Midpoint(start, end);
        // A zero-length chord has no direction to push along, so the midpoint is returned instead
        // of dividing by zero.
        if (length <= 0)
            return mid;

        // (nx, ny) is the unit chord direction and (ny, -nx) its perpendicular; for (0,0) to
        // (10,0) this gives the control (5, -2).
        var nx = (end.X - start.X) / length;
        var ny = (end.Y - start.Y) / length;
        return new Point(mid.X + ny * length * 0.2, mid.Y - nx * length * 0.2);
    }

    /// <summary>Control point whose curve runs through the given point as its midpoint.</summary>
    public static Point ControlThrough(Point start, Point end, Point point)
    {
        // At t = 0.5 the curve is (s + 2c + e) / 4 = (mid + c) / 2, so solving for c gives 2·point
        // - mid.
        var mid = Geo.Midpoint(start, end);
        return new Point(2 * point.X - mid.X, 2 * point.Y - mid.Y);
    }

    /// <summary>
    /// Points of a line polyline - just the two ends for a straight arrow, and
    /// OutlinePoints + 1 points sampled along the whole quadratic otherwise.
    /// Used to hit-test the arrow as a thick open stroke.
    /// </summary>
    public static Point[] Points(Point start, Point end, Point? control)
    {
        if (control is not { } c)
            return [start, end];

        var points = new Point[OutlinePoints + 1];
        for (var i = 0; i <= OutlinePoints; i++)
        {
            points[i] = CurvePoint(start, c, end, (double)i / OutlinePoints);
        }
        return points;
    }

    /// <summary>
    /// Head length for a given shape length and width, in image units: proportional to the
    /// width with a scaled minimum, but never more than a share of the arrow's length
    /// (a smaller share when there are two heads).
    /// </summary>
    public static double HeadLengthFor(double length, double width, double scale, bool twoHeads)
        => Math.Min(length * (twoHeads ? 0.4 : 0.7), Math.Max(width * 4.4, 13 * scale));

    /// <summary>
    /// Everything the arrow tool shows, in image units, for a straight arrow (`control` being
    /// <c>null</c>) or a curved one. Null when the curve is no longer than one scaled unit.
    /// </summary>
    public static ArrowPath? Make(Point start, Point end, Point? control, ArrowStyle style, double width, double scale)
    {
        // A head as a triangle: the tip, and the base corners `length` back along `vk`,
        // `halfWidth` to either side.
        static Point[] Head(Point tip, Vector vk, double length, double halfWidth)
        {
            // (-vk.Y, vk.X) is vk turned a quarter, so the first corner sits on the same side as
            // the `first` corridor edge and the outline keeps one winding.
            var baseCenter = new Point(tip.X - vk.X * length, tip.Y - vk.Y * length);
            return [
                new Point(baseCenter.X - vk.Y * halfWidth, baseCenter.Y + vk.X * halfWidth),
                tip,
                new Point(baseCenter.X + vk.Y * halfWidth, baseCenter.Y - vk.X * halfWidth),
            ];
        }

        // With the midpoint as control the quadratic is a straight line at even speed, so one
        // segment and the derivative stay exact for straight arrows.
        var c = control ?? Geo.Midpoint(start, end);
        var samples = control is null ? 1 : CurveSamples;
        var curve = new Point[samples + 1];
        for (var i = 0; i <= samples; i++)
            curve[i] = CurvePoint(start, c, end, (double)i / samples);

        // Cumulative arc length per sample: lengths[0] is 0 and lengths[^1] is the total.
        var lengths = new double[curve.Length];
        for (var i = 1; i < curve.Length; i++)
            lengths[i] = lengths[i - 1] + Geo.DistanceTo(curve[i], curve[i - 1]);
        var total = lengths[^1];
        // Walks the polyline by arc length, clamped to [0, total]; a zero-length segment yields
        // its start point.
        Point PointAt(double distance)
        {
            var d = Math.Clamp(distance, 0, total);
            var i = 1;
            while (i < lengths.Length - 1 && lengths[i] < d) i++;
            var segment = lengths[i] - lengths[i - 1];
            var t = segment > 0 ? (d - lengths[i - 1]) / segment : 0;
            return new Point(
                curve[i - 1].X + (curve[i].X - curve[i - 1].X) * t,
                curve[i - 1].Y + (curve[i].Y - curve[i - 1].Y) * t);
        }
        // Unit tangent from the Bezier derivative at the matching parameter; the 1e-4 floor keeps
        // a degenerate curve from dividing by zero.
        Vector DirectionAt(double distance)
        {
            var t = Parameter(distance, lengths);
            var dx = 2 * (1 - t) * (c.X - start.X) + 2 * t * (end.X - c.X);
            var dy = 2 * (1 - t) * (c.Y - start.Y) + 2 * t * (end.Y - c.Y);
            var m = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1e-4);
            return new Vector(dx / m, dy / m);
        }
        if (total <= 1 * scale)
            return null;

        var doubleHead = style == ArrowStyle.Double;
        var headLength = HeadLengthFor(total, width, scale, doubleHead);
        // The corridor stops 0.84 head lengths before the tip, in front of the base at 1.0, so the
        // head triangle covers the joint.
        var headHalfWidth = headLength * 0.6;
        var corridorInset = headLength * 0.84;

        // The outline corridor: half-widths interpolated linearly in image units from the
        // back of the arrow to the head.
        var tapered = style == ArrowStyle.Tapered;
        // Tapered arrows start thin, at least 0.7 scaled units per side, and widen toward the
        // head; the others keep 0.3·width per side.
        var width1 = style == ArrowStyle.Tapered
            ? Math.Max(width * 0.2, 0.7 * scale)
            : width * 0.3;
        var width2 = tapered ? width * 0.62 : width * 0.3;
        var shaftWidth = tapered ? width * 0.8 : width;

        // The corridor starts behind the back head (if any) and ends in front of the head.
        var pstart = doubleHead ? corridorInset : 0.0;
        var pend = total - corridorInset;

        // A straight corridor needs only its two ends.
        var steps = control is null ? 1 : OutlinePoints;
        var first = new List<Point>();
        var second = new List<Point>();
        var spine = new List<Point>();
        for (var i = 0; i <= steps; i++)
        {
            var t = (double)i / steps;
            var u = pstart + (pend - pstart) * t;
            var point = PointAt(u);
            var v = DirectionAt(u);
            var half = width1 + (width2 - width1) * t;
            // `first` and `second` lie on opposite sides of the centre point, offset by the
            // current half-width.
            first.Add(new Point(point.X - v.Y * half, point.Y + v.X * half));
            second.Add(new Point(point.X + v.Y * half, point.Y - v.X * half));
            spine.Add(point);
        }

        var head = Head(end, DirectionAt(total), headLength, headHalfWidth);
        var head2 = doubleHead ? Head(start, -DirectionAt(0), headLength, headHalfWidth) : [];

        // The second edge is walked back from head to tail so the outline is one non-crossing
        // loop.
        second.Reverse();
        var outline = new List<Point>();
        // With its direction reversed, head2 is [second-side corner, tip, first-side corner], so
        // the tip and first-side corner open the loop and the other corner closes it.
        if (doubleHead)
            outline.AddRange([head2[1], head2[2]]);
        outline.AddRange(first);
        outline.AddRange(head);
        outline.AddRange(second);
        if (doubleHead)
            outline.Add(head2[0]);

        // Starts at the tail or halfway into the back head, drops the corridor ends and stops
        // halfway into the front head; a straight arrow keeps two points.
        var shaft = new List<Point> { doubleHead ? PointAt(headLength * 0.5) : spine[0] };
        shaft.AddRange(spine.Skip(1).SkipLast(1));
        shaft.Add(PointAt(total - headLength * 0.5));
        var shaftGeometry = new StreamGeometry();
        using (var shaftContext = shaftGeometry.Open())
        {
            shaftContext.BeginFigure(shaft[0], isFilled: false, isClosed: false);
            shaftContext.PolyLineTo([.. shaft.Skip(1)], isStroked: true, isSmoothJoin: true);
        }
        // Freezing makes the geometry read-only, so it can be shared and drawn without change
        // tracking.
        shaftGeometry.Freeze();

        var heads = Polygon(doubleHead ? [head, head2] : [head]);

        return new ArrowPath(Polygon([outline]), shaftGeometry, shaftWidth, heads, headLength, headHalfWidth);
    }

    private static Geometry Polygon(IEnumerable<IReadOnlyList<Point>> figures)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            foreach (var figure in figures)
            {
                // Every figure needs a first point; head2 is empty only when it is not passed in.
                context.BeginFigure(figure[0], isFilled: true, isClosed: true);
                context.PolyLineTo([.. figure.Skip(1)], isStroked: true, isSmoothJoin: true);
            }
        }

        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// The curve parameter `t` at the given arc length, read from the table of lengths
    /// sampled at even steps of `t`.
    /// </summary>
    private static double Parameter(double distance, double[] lengths)
    {
        // Assumes the table was sampled at even steps of t; an empty or zero-length table gives 0.
        var steps = lengths.Length - 1;
        var total = lengths[^1];
        if (steps <= 0 || total <= 0)
            return 0;

        var i = 1;
        while (i < steps && lengths[i] < distance) i++;
        var segment = lengths[i] - lengths[i - 1];
        var t = segment > 0 ? Math.Clamp((distance - lengths[i - 1]) / segment, 0, 1) : 0;
        // With 48 steps, a distance 25% into segment i = 10 gives (9 + 0.25) / 48; distances past
        // either end clamp to 0 or 1.
        return (i - 1 + t) / steps;
    }
}
