namespace BelsaRel.Core;

// Pure geometry behind the edge styles, kept out of the presentation layer so it can be unit-tested.
public static class EdgeGeometry
{
    /// <summary>
    /// Midpoints round away from zero, so 2.5 becomes 3, not the default 2.
    /// </summary>
    private static double Round(double v) => Math.Round(v, MidpointRounding.AwayFromZero);

    // Closed polyline of a rectangle with ragged borders on the torn sides, walking clockwise,
    // deterministically seeded by the size so each screenshot keeps a stable edge.
    public static IReadOnlyList<(double X, double Y)> TornOutline(
        double x, double y, double width, double height, TornSides sides)
    {
        // Sizes are rounded first, so widths of 800.4 and 799.6 give the same edge.
        uint seed = (uint)Round(width) * 73856093u ^ (uint)Round(height) * 19349663u;
        double Next()
        {
            // xorshift32 so the edge is deterministic for a given size.
            seed ^= seed << 13;
            seed ^= seed >> 17;
            seed ^= seed << 5;
            // Result lies in [0, 1).
            return seed / 4294967296.0;
        }

        // A zero state would make xorshift return zero forever.
        if (seed == 0u)
        {
            seed = 0x9E3779B9;
        }

        // Tooth size is 3% of the shorter side, held within 4 to 12. 300 by 200 gives 6, and 1000
        // by 1000 gives 12.
        var teeth = Math.Min(Math.Max(Round(Math.Min(width, height) * 0.03), 4d), 12d);
        bool[] active =
        [
            sides == TornSides.All,
            sides is TornSides.All or TornSides.Right,
            sides == TornSides.Bottom || sides == TornSides.All,
            sides is TornSides.All or TornSides.Left,
        ];
        (double X, double Y)[] corner =
        [
            (x, y), (x + width, y), (x + width, y + height), (x, y + height),
        ];
        (double X, double Y)[] step =
        [
            (1, 0), (0, 1), (-1, 0), (0, -1),
        ];
        (double X, double Y)[] outward =
        [
            (0, 1), (-1, 0), (0, -1), (1, 0),
        ];
        double[] length = [width, height, width, height];
        var points = new List<(double X, double Y)>();
        for (var k = 0; k < 4; k++)
        {
            var c = corner[k];
            if (!active[k])
            {
                // A torn previous side already ended at this corner, so the plain corner is added
                // only after an untorn side.
                if (!active[(k + 3) % 4])
                {
                    points.Add(c);
                }

                continue;
            }

            var first = Next();
            points.Add((c.X + outward[k].X * teeth * (0.25 + 0.75 * first),
                c.Y + outward[k].Y * teeth * (0.25 + 0.75 * first)));
            // Each step advances 0.5 to 1.5 teeth with t capped at the side length, so the side
            // ends at the next corner. A side of zero or negative length gets only its first
            // point.
            for (var t = 0d; t < length[k]; )
            {
                var run = Next();
                var jitter = Next();
                t = Math.Min(t + teeth * (0.5 + run), length[k]);
                // Depth ranges from 0.25 to 1 tooth.
                var depth = teeth * (0.25 + 0.75 * jitter);
                points.Add((c.X + step[k].X * t + outward[k].X * depth,
                    c.Y + step[k].Y * t + outward[k].Y * depth));
            }
        }

        return points;
    }

    // 8% of the narrower side, rounded, but never under 4 px: the alpha band depth for every fade.
    public static double FadeWidth(double width, double height) =>
        Math.Max(4d, Round(Math.Min(width, height) * 0.08));

    // Display-space quad of a leaning screenshot card, in clockwise order from the top-left.
    // Tilting left raises the left edge's corners, tilting right the right edge's; 'medium' doubles the lean.
    public static (double X, double Y)[] PerspectiveCorners(
        double x0, double y0, double width, double height, bool tiltLeft, bool medium)
    {
        // For example, 200 by 100, not medium: yStep 6, xStep 8. Both sides are inset by 4, and
        // the tilted edge is 12 shorter than the other.
        var yStep = height * (medium ? 0.12 : 0.06);
        var xStep = width * (medium ? 0.08 : 0.04);
        var right = x0 + width;
        var bottom = y0 + height;
        return tiltLeft
            ? [(x0 + xStep / 2, y0 + yStep), (right - xStep / 2, y0), (right - xStep / 2, bottom), (x0 + xStep / 2, bottom - yStep)]
            : [(x0 + xStep / 2, y0), (right - xStep / 2, y0 + yStep), (right - xStep / 2, bottom - yStep), (x0 + xStep / 2, bottom)];
    }

    // Image coordinates (u, v in [0, 1] across the card) mapped into the quad; paired with an affine
    // triangle fan to rasterize the leaning card.
    public static (double X, double Y) Project((double X, double Y)[] quad, double u, double v)
    {
        var (a, b, c, d, e, f, g, h) = SquareToQuad(quad);
        // For a parallelogram g and h are zero and the map is affine. (0,0), (1,0), (1,1) and
        // (0,1) land on quad corners 0 to 3.
        var denominator = g * u + h * v + 1;
        return ((a * u + b * v + c) / denominator, (d * u + e * v + f) / denominator);
    }

    // The projective map that takes the unit square onto the quad's four corners.
    public static (double A, double B, double C, double D, double E, double F, double G, double H)
        SquareToQuad((double X, double Y)[] q)
    {
        // Both sums are zero exactly when the quad is a parallelogram, which needs no projective
        // terms.
        var sumX = q[0].X - q[1].X + q[2].X - q[3].X;
        var sumY = q[0].Y - q[1].Y + q[2].Y - q[3].Y;
        double g = 0, h = 0;
        if (sumX != 0 || sumY != 0)
        {
            var dx1 = q[1].X - q[2].X;
            var dx2 = q[3].X - q[2].X;
            var dy1 = q[1].Y - q[2].Y;
            var dy2 = q[3].Y - q[2].Y;
            // den is zero when q[1], q[2] and q[3] are collinear, so the quad must not be
            // degenerate.
            var den = dx1 * dy2 - dx2 * dy1;
            g = (sumX * dy2 - dx2 * sumY) / den;
            h = (dx1 * sumY - sumX * dy1) / den;
        }

        return (
            q[1].X - q[0].X + g * q[1].X,
            q[3].X - q[0].X + h * q[3].X,
            q[0].X,
            q[1].Y - q[0].Y + g * q[1].Y,
            q[3].Y - q[0].Y + h * q[3].Y,
            q[0].Y,
            g,
            h);
    }
}
