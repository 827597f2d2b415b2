using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelsaRel.Editor;

/// <summary>
/// Pure geometry for the cut-out tool
/// </summary>
static class CutOut
{
    public const double ZigzagAmplitude = 5;
    public const double ZigzagStep = 10;

    /// <summary>
    /// The band snapped to whole pixels inside [0, extent]. Both ends are rounded and clamped
    /// separately, so start 10.2 with length 5.7 gives (10, 6). Null when less than a pixel remains
    /// or the band would take the whole extent, since the image can't become empty.
    /// </summary>
    public static (int Start, int Length)? PixelBand(double start, double length, int extent)
    {
        int a = Math.Clamp((int)Geo.Round(start), 0, extent), b = Math.Clamp((int)Geo.Round(start + length), 0, extent);
        return b - a < 1 || b - a >= extent ? null : (a, b - a);
    }

    /// <summary>
    /// Uses the same PixelBand rule as Apply, so the size reported here matches the pixels Apply
    /// returns.
    /// </summary>
    public static (int Width, int Height) SizeAfter(CutEdit cut, int width, int height)
    {
        bool horizontal = cut.Axis == CutAxis.Horizontal;
        if (PixelBand(cut.Start, cut.Length, horizontal ? height : width) is not { } band) return (width, height);
        return horizontal ? (width, height - band.Length) : (width - band.Length, height);
    }

    /// <summary>
    /// The pixels with the band removed; where the seam is not straight, the two sides
    /// are alpha-blended along it by the rendered coverage of the part above the seam
    /// </summary>
    public static (byte[] Pixels, int Width, int Height) Apply(CutEdit cut, byte[] pixels, int width, int height, double scale)
    {
        bool horizontal = cut.Axis == CutAxis.Horizontal;
        if (PixelBand(cut.Start, cut.Length, horizontal ? height : width) is not { } band)
            return (pixels, width, height);
        int newWidth = horizontal ? width : width - band.Length, newHeight = horizontal ? height - band.Length : height;
        var result = new byte[newWidth * newHeight * 4];
        int seamLength = horizontal ? newWidth : newHeight, across = horizontal ? newHeight : newWidth;
        var line = SeamLine(band.Start, seamLength, cut.Seam, scale);
        double lineMin = line.Min(p => p.Y), lineMax = line.Max(p => p.Y);
        // Rows outside [stripStart, stripEnd) lie wholly on one side. Coverage is rendered only
        // for the strip the seam can cross, padded by a pixel each way for anti-aliasing.
        int stripStart = Math.Clamp((int)Math.Floor(lineMin) - 1, 0, across);
        int stripEnd = Math.Clamp((int)Math.Ceiling(lineMax) + 1, 0, across);
        byte[]? coverage = cut.Seam == CutSeam.Straight ? null : SeamCoverage(line, seamLength, stripStart, stripEnd - stripStart);
        // Each row writes only its own destination range, so rows can run in parallel.
        Parallel.For(0, newHeight, y =>
        {
            for (int x = 0; x < newWidth; x++)
            {
                int destination = (y * newWidth + x) * 4;
                // Pixels past the band come from band.Length rows (or columns) further on in the
                // source. Pixels before it keep their coordinates.
                int below = horizontal ? ((y + band.Length) * width + x) * 4 : (y * width + x + band.Length) * 4;
                int above = (y * width + x) * 4;
                // Row runs across the seam and column along it, matching how SeamLine and
                // SeamCoverage lay out their points.
                int row = horizontal ? y : x, column = horizontal ? x : y;
                int cover = coverage is null ? (row < band.Start ? 255 : 0)
                    : row < stripStart ? 255 : row >= stripEnd ? 0 : coverage[(row - stripStart) * seamLength + column];
                if (cover == 255) Buffer.BlockCopy(pixels, above, result, destination, 4);
                else if (cover == 0) Buffer.BlockCopy(pixels, below, result, destination, 4);
                else for (int i = 0; i < 4; i++)
                    result[destination + i] = (byte)((pixels[above + i] * cover + pixels[below + i] * (255 - cover) + 127) / 255);
            }
        });
        return (result, newWidth, newHeight);
    }

    /// <summary>
    /// Coverage of the above part in the strip around the seam: the region between the
    /// rim and the seam line is rendered anti-aliased and its alpha read back per pixel
    /// </summary>
    private static byte[] SeamCoverage(System.Collections.Generic.IReadOnlyList<Point> line, int length, int start, int count)
    {
        // RenderTargetBitmap needs a positive size, so an empty strip returns early.
        var coverage = new byte[Math.Max(count, 0) * length];
        if (count <= 0 || length <= 0) return coverage;
        var geometry = new StreamGeometry();
        using (var c = geometry.Open())
        {
            // The filled polygon runs along the rim at across 0, then back over the seam from its
            // far end. It therefore covers everything on the above side of the seam.
            c.BeginFigure(new Point(0, 0), true, true);
            c.LineTo(new Point(length, 0), false, false);
            for (int i = line.Count - 1; i >= 0; i--) c.LineTo(line[i], false, false);
        }
        geometry.Freeze();
        var layer = new DrawingVisual();
        using (var canvas = layer.RenderOpen())
        {
            // Shifting up by start puts strip row 0 at bitmap row 0.
            canvas.PushTransform(new TranslateTransform(0, -start));
            canvas.DrawGeometry(Brushes.Black, null, geometry);
            canvas.Pop();
        }
        // At 96 DPI one unit is one pixel. A black fill in Pbgra32 leaves the coverage in the
        // alpha byte, at offset 3.
        var target = new RenderTargetBitmap(length, count, 96, 96, PixelFormats.Pbgra32);
        target.Render(layer);
        var flat = new byte[length * count * 4];
        target.CopyPixels(flat, length * 4, 0);
        for (int i = 0; i < coverage.Length; i++) coverage[i] = flat[i * 4 + 3];
        return coverage;
    }

    /// <summary>
    /// The seam as [Along, Across] points from 0 to length. The zigzag
    /// changes direction after every run (5 px either side of the seam, 10 px long)
    /// </summary>
    public static IReadOnlyList<Point> SeamLine(double position, double length, CutSeam seam, double scale)
    {
        // A straight seam is just its two end points.
        if (seam != CutSeam.Zigzag) return [new(0, position), new(length, position)];
        double step = ZigzagStep * scale, amplitude = ZigzagAmplitude * scale;
        var points = new List<Point>();
        for (int i = 0; ; i++)
        {
            double along = i * step;
            // Points alternate one amplitude before and after the seam position, one step apart.
            // With scale 1 and length 25 they are (0, -5), (10, +5) and (20, -5). The run toward
            // 30 is cut halfway, at 25, and ends on the position itself.
            double across = position + (i % 2 == 0 ? -amplitude : amplitude);
            if (along >= length)
            {
                // the ending run is shortened, not stretched - the zigzag keeps its 10 px run length
                if (points.Count > 0 && along > length)
                {
                    var previous = points[^1];
                    double fraction = (length - previous.X) / (along - previous.X);
                    points.Add(new(length, previous.Y + (across - previous.Y) * fraction));
                }
                else points.Add(new(length, across));
                break;
            }
            points.Add(new(along, across));
        }
        return points;
    }

    /// <summary>
    /// Before the band a coordinate is kept, inside it collapses onto start, and past it moves back
    /// by length. With start 100 and length 30, 90 stays 90, 110 becomes 100 and 150 becomes 120.
    /// </summary>
    public static double Map(double v, double start, double length) =>
        v < start ? v : v < start + length ? start : v - length;

    /// <summary>
    /// <paramref name="annotation"/> shifted past the cut, or null if it was inside the removed band
    /// </summary>
    public static Annotation? Shifted(Annotation annotation, CutAxis axis, double start, double length)
    {
        bool horizontal = axis == CutAxis.Horizontal;
        Point shift(Point p) => horizontal ? new(p.X, Map(p.Y, start, length)) : new(Map(p.X, start, length), p.Y);
        Rect moved(Rect r) => Geo.Translated(r, shift(Geo.Center(r)) - Geo.Center(r));
        var bounds = annotation.Bounds;
        // Empty bounds skip the removal test and are shifted like everything else.
        if (!bounds.IsEmpty)
        {
            double lo = horizontal ? bounds.Top : bounds.Left, hi = horizontal ? bounds.Bottom : bounds.Right;
            if (lo >= start && hi <= start + length) return null;
        }
        // Arrows, lines, strokes and boxes map every point, so they may shrink. Stamps, pictures,
        // text and counters move by their centre and keep their size.
        switch (annotation.Shape)
        {
            case ArrowShape arrow:
                return annotation with { Shape = new ArrowShape(shift(arrow.Start), shift(arrow.End), arrow.Control is { } c ? shift(c) : null) };
            case LineShape line:
                return annotation with { Shape = new LineShape(shift(line.Start), shift(line.End)) };
            case StrokeShape stroke:
                return annotation with { Shape = stroke with { Points = [.. stroke.Points.Select(shift)] } };
            case BoxShape box:
                var rect = new Rect(shift(box.Rect.TopLeft), shift(box.Rect.BottomRight));
                // a box squashed to a sliver is gone with the rest of the band
                return (horizontal ? rect.Height : rect.Width) < 1 * annotation.Scale ? null : annotation with { Shape = box with { Rect = rect } };
            case TextShape or CounterShape:
                var center = shift(Geo.Center(bounds));
                return annotation.Translated(center - Geo.Center(bounds));
            case StampShape stamp:
                return annotation with { Shape = stamp with { Rect = moved(stamp.Rect) } };
            case CalloutShape callout:
                // The callout moves with its bubble's centre; the tail point is mapped on its own.
                var bubble = annotation.CalloutBubble;
                var moveTo = shift(Geo.Center(bubble));
                return annotation with { Shape = callout with { Rect = Geo.Translated(callout.Rect, moveTo - Geo.Center(bubble)), Tail = shift(callout.Tail) } };
            case MagnifyShape magnify:
                return annotation with { Shape = new MagnifyShape(moved(magnify.Source), shift(magnify.Center)) };
            case PictureShape picture:
                return annotation with { Shape = picture with { Rect = moved(picture.Rect) } };
            default:
                return annotation;
        }
    }

    /// <summary>
    /// The crop after the cut, or null if it vanished with the band
    /// Coordinates past the cut move up (or left) by its length - the same way annotations
    /// move, so the composition frame keeps surrounding exactly what it surrounded before
    /// </summary>
    public static Rect? ShiftedCrop(Rect? crop, CutAxis axis, double start, double length, double scale)
    {
        if (crop is not { } c) return null;
        var moved = axis == CutAxis.Horizontal
            ? new Rect(new Point(c.Left, Map(c.Top, start, length)), new Point(c.Right, Map(c.Bottom, start, length)))
            : new Rect(new Point(Map(c.Left, start, length), c.Top), new Point(Map(c.Right, start, length), c.Bottom));
        // A crop under 4 * scale on either side is dropped.
        return moved.Width < 4 * scale || moved.Height < 4 * scale ? null : moved;
    }

    /// <summary>
    /// The band between two points pressed in the cut overlay with its start snapped to whole pixels
    /// </summary>
    public static (CutAxis Axis, double Start, double Length) Band(Point origin, Point point, Size size)
    {
        // The axis follows the larger drag distance, and a tie picks horizontal. Ends are rounded,
        // ordered and clamped, so the length is never negative but can be zero.
        bool horizontal = Math.Abs(point.Y - origin.Y) >= Math.Abs(point.X - origin.X);
        double limit = horizontal ? size.Height : size.Width;
        double first = Geo.Round(horizontal ? origin.Y : origin.X), second = Geo.Round(horizontal ? point.Y : point.X);
        double startValue = Math.Clamp(Math.Min(first, second), 0, limit), endValue = Math.Clamp(Math.Max(first, second), 0, limit);
        return (horizontal ? CutAxis.Horizontal : CutAxis.Vertical, startValue, endValue - startValue);
    }

    public static Rect BandRect(CutAxis axis, double start, double length, Size size) =>
        axis == CutAxis.Horizontal ? new(0, start, size.Width, length) : new(start, 0, length, size.Height);
}
