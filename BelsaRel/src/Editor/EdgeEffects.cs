using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BelsaRel.Core;

namespace BelsaRel.Editor;

/// <summary>
/// In-image effects that change the shape of the cutout rather than its colours
/// Everything here is pure geometry - no rendering, no device reads
/// </summary>
internal sealed record EdgeEffects(TornSides? Torn = null, bool Fade = false,
    Tilt? Perspective = null, TiltAmount PerspectiveAmount = TiltAmount.Small)
{
    /// <summary>true when no effect is set</summary>
    public bool IsEmpty => Torn is null && !Fade && Perspective is null;

    /// <summary>
    /// Edge depth in DIP: 3% of the short side, 4..12 - grows with the capture like
    /// the other steps, never thinner than a usable tear or taller than stays sane
    /// </summary>
    public static double TornDepth(Size size) => Math.Min(Math.Max(Geo.Round(Math.Min(size.Width, size.Height) * 0.03), 4), 12);

    /// <summary>
    /// The cutout's outline as a polygon: the sides chosen by <paramref name="sides"/>
    /// become a rough walk of points inset by a pseudo-random part of the depth, the
    /// others stay straight. Deterministic (seeded by the size): the same rect gives the
    /// same shape on every render. Points run clockwise around the rect
    /// </summary>
    public static IReadOnlyList<Point> TornOutline(Rect rect, TornSides sides)
    {
        // Seeded only by the rounded size, so the outline doesn't change when the rect moves.
        var generator = new Random((int)Geo.Round(rect.Width), (int)Geo.Round(rect.Height));
        // A 200 x 500 rect gets depth 6; from a short side of 400 up, the depth stays at 12.
        double depth = TornDepth(rect.Size);
        // Sides run top, right, bottom, left. Any value other than Bottom or Right roughens all
        // four.
        bool[] roughen = sides switch
        {
            TornSides.Bottom => new[] { false, false, true, false },
            TornSides.Right => new[] { false, true, false, false },
            _ => new[] { true, true, true, true },
        };
        var corners = new[] { new Point(rect.Left, rect.Top), new Point(rect.Right, rect.Top), new Point(rect.Right, rect.Bottom), new Point(rect.Left, rect.Bottom) };
        var along = new[] { new Vector(1, 0), new Vector(0, 1), new Vector(-1, 0), new Vector(0, -1) };
        var inwards = new[] { new Vector(0, 1), new Vector(-1, 0), new Vector(0, -1), new Vector(1, 0) };
        var lengths = new[] { rect.Width, rect.Height, rect.Width, rect.Height };
        var points = new List<Point>();
        Point At(int side, double t, double o) => corners[side] + along[side] * t + inwards[side] * o;
        for (int side = 0; side < 4; side++)
        {
            // A straight side adds its start corner only after another straight side. A rough side
            // before it has already ended at that corner, inset, and the outline continues from
            // that point instead.
            if (!roughen[side]) { if (!roughen[(side + 3) % 4]) points.Add(corners[side]); continue; }
            double length = lengths[side], t = 0;
            // Every rough point is inset by between a quarter and all of the depth, so it never
            // lies on the rect's edge.
            points.Add(At(side, 0, depth * (0.25 + 0.75 * generator.Next())));
            while (t < length)
            {
                // Steps are 0.5 to 1.5 depths long. The last one is clamped so the side ends
                // exactly at the next corner.
                t = Math.Min(t + depth * (0.5 + generator.Next()), length);
                points.Add(At(side, t, depth * (0.25 + 0.75 * generator.Next())));
            }
        }
        return points;
    }

    /// <summary>
    /// Torn outline in PIXELS: computed in DIP and scaled, so it has the same shape at any scale
    /// </summary>
    public static IReadOnlyList<Point> TornOutlinePixels(Rect content, TornSides sides, double scale)
    {
        // Working in DIP keeps the seed and depth the same at every scale.
        var rect = new Rect(content.X / scale, content.Y / scale, content.Width / scale, content.Height / scale);
        return [.. TornOutline(rect, sides).Select(p => new Point(p.X * scale, p.Y * scale))];
    }

    /// <summary>
    /// Fade-edge width: 8% of the short side, at least 4 DIP
    /// </summary>
    public static double FadeWidth(Size size) => Math.Max(4, Geo.Round(Math.Min(size.Width, size.Height) * 0.08));

    /// <summary>
    /// The fade mask's alpha at a point: 0 at every edge of the rect, 1 from the fade
    /// width inward, ramping linearly in between. In a corner the two ramps multiply:
    /// the corner still fades, softly
    /// </summary>
    public static double FadeAlpha(Point p, Rect rect)
    {
        // A 300 x 200 rect gives 16, while a 30 DIP short side gives 2.4, raised to 4. At a point
        // half the width in from both edges of a corner the alpha is 0.5 * 0.5 = 0.25, and outside
        // the rect it is 0.
        double width = FadeWidth(rect.Size);
        double Ramp(double distance) => Math.Min(Math.Max(distance / width, 0), 1);
        return Ramp(p.X - rect.Left) * Ramp(rect.Right - p.X) * Ramp(p.Y - rect.Top) * Ramp(rect.Bottom - p.Y);
    }

    /// <summary>
    /// How far the far edge is inset, as fractions of the height and the width
    /// </summary>
    public static (double Down, double Right) PerspectiveAmounts(TiltAmount amount) =>
        amount == TiltAmount.Medium ? (0.12, 0.08) : (0.06, 0.04);

    /// <summary>
    /// Corners run top-left, top-right, bottom-right, bottom-left, the order Homography maps from
    /// unit (0,0), (1,0), (1,1), (0,1). Both sides move in by half the inward amount, and the far
    /// side is shortened by inset at both ends. Medium on 400 x 200 puts x at 16 and 384, with the
    /// far side running from 24 to 176.
    /// </summary>
    public static Point[] PerspectiveQuad(Rect rect, Tilt tilt, TiltAmount amount)
    {
        var (down, across) = PerspectiveAmounts(amount);
        double inset = rect.Height * down, inward = rect.Width * across;
        return tilt == Tilt.Right
            ? [new(rect.Left + inward / 2, rect.Top), new(rect.Right - inward / 2, rect.Top + inset),
                new(rect.Right - inward / 2, rect.Bottom - inset), new(rect.Left + inward / 2, rect.Bottom)]
            : [new(rect.Left + inward / 2, rect.Top + inset), new(rect.Right - inward / 2, rect.Top),
                new(rect.Right - inward / 2, rect.Bottom), new(rect.Left + inward / 2, rect.Bottom - inset)];
    }

    /// <summary>
    /// Deterministic xorshift in [0,1), seeded by a size
    /// </summary>
    public struct Random
    {
        private uint _state;

        public Random(int width, int height)
        {
            uint seed = (uint)(width * 73856093 ^ height * 19349663);
            // A zero state stays zero under xorshift forever, so a zero seed is replaced.
            _state = seed == 0 ? 0x9E3779B9u : seed;
        }

        public double Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            // Dividing by 2^32 keeps the result below 1.
            return _state / 4294967296.0;
        }
    }
}

/// <summary>
/// A projective transform from a unit rectangle onto a convex quadrilateral: each
/// destination pixel finds its source position with an inverse perspective divide
/// and is bilinearly sampled
/// </summary>
internal sealed class Homography
{
    private readonly Rect _rect;
    private readonly double _a, _b, _c, _d, _e, _f, _g, _h;
    private readonly double[] _inverse;

    public Homography(Rect rect, IReadOnlyList<Point> quad)
    {
        _rect = rect;
        var (p0, p1, p2, p3) = (quad[0], quad[1], quad[2], quad[3]);
        double dx1 = p1.X - p2.X, dx2 = p3.X - p2.X, dx3 = p0.X - p1.X + p2.X - p3.X;
        double dy1 = p1.Y - p2.Y, dy2 = p3.Y - p2.Y, dy3 = p0.Y - p1.Y + p2.Y - p3.Y;
        double g = 0, h = 0;
        // When dx3 and dy3 are both zero the quad is a parallelogram: g and h stay zero and the
        // map is affine.
        if (dx3 != 0 || dy3 != 0)
        {
            double denominator = dx1 * dy2 - dx2 * dy1;
            g = (dx3 * dy2 - dx2 * dy3) / denominator;
            h = (dx1 * dy3 - dx3 * dy1) / denominator;
        }
        _a = p1.X - p0.X + g * p1.X;
        _b = p3.X - p0.X + h * p3.X;
        _c = p0.X;
        _d = p1.Y - p0.Y + g * p1.Y;
        _e = p3.Y - p0.Y + h * p3.Y;
        _f = p0.Y;
        _g = g;
        _h = h;
        // The adjugate of [[a,b,c],[d,e,f],[g,h,1]] equals the inverse times the determinant. The
        // perspective divide in Unit cancels that factor.
        _inverse =
        [
            _e - _f * _h, _c * _h - _b, _b * _f - _c * _e,
            _f * _g - _d, _a - _c * _g, _c * _d - _a * _f,
            _d * _h - _e * _g, _b * _g - _a * _h, _a * _e - _b * _d,
        ];
    }

    public Point Apply(Point p)
    {
        // The point is first taken to the rect's unit coordinates.
        double u = (p.X - _rect.X) / _rect.Width, v = (p.Y - _rect.Y) / _rect.Height;
        double divisor = _g * u + _h * v + 1;
        return new((_a * u + _b * v + _c) / divisor, (_d * u + _e * v + _f) / divisor);
    }

    /// <summary>
    /// Destination coordinates -> unit source coordinates; NaN where the divide has
    /// no finite answer
    /// </summary>
    public (double x, double y) Unit(double x, double y)
    {
        var m = _inverse;
        double divisor = m[6] * x + m[7] * y + m[8];
        return divisor == 0 ? (double.NaN, double.NaN)
            : ((m[0] * x + m[1] * y + m[2]) / divisor, (m[3] * x + m[4] * y + m[5]) / divisor);
    }

    /// <summary>
    /// Destination rows are independent; pixels that map outside the source stay transparent
    /// </summary>
    public byte[] Warp(byte[] flat, int flatWidth, int flatHeight, double resolution, Point origin, int width, int height)
    {
        var result = new byte[width * height * 4];
        // The raster size the rect covers at this resolution.
        double flatW = _rect.Width * resolution, flatH = _rect.Height * resolution;
        System.Threading.Tasks.Parallel.For(0, height, row =>
        {
            // Each destination pixel is sampled at its centre, in the rect's units.
            double y = origin.Y + (row + 0.5) / resolution;
            for (int column = 0; column < width; column++)
            {
                double x = origin.X + (column + 0.5) / resolution;
                var (sx, sy) = Unit(x, y);
                // The small margin past 0..1 lets edge pixels blend with the transparent texels
                // outside, so warped edges stay soft. NaN fails every comparison and is skipped.
                if (!(sx > -0.01 && sx < 1.01 && sy > -0.01 && sy < 1.01)) continue;
                // Subtracting 0.5 puts texel centres on whole numbers for the bilinear weights.
                double fx = sx * flatW - 0.5, fy = sy * flatH - 0.5;
                int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
                double tx = fx - x0, ty = fy - y0;
                int o = (row * width + column) * 4;
                for (int channel = 0; channel < 4; channel++)
                {
                    double top = Texel(flat, flatWidth, flatHeight, x0, y0, channel) * (1 - tx)
                        + Texel(flat, flatWidth, flatHeight, x0 + 1, y0, channel) * tx;
                    double bottom = Texel(flat, flatWidth, flatHeight, x0, y0 + 1, channel) * (1 - tx)
                        + Texel(flat, flatWidth, flatHeight, x0 + 1, y0 + 1, channel) * tx;
                    result[o + channel] = (byte)Math.Clamp((int)(top * (1 - ty) + bottom * ty + 0.5), 0, 255);
                }
            }
        });
        return result;
    }

    // transparent outside the raster, not clamped: samples past the edge fade out
    private static int Texel(byte[] pixels, int width, int height, int x, int y, int channel)
        => x < 0 || y < 0 || x >= width || y >= height ? 0 : pixels[(y * width + x) * 4 + channel];
}
