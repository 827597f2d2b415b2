using System.Collections.Immutable;
using Avalonia;
using Avalonia.Media;
using SkiaSharp;

namespace BelsaRel.Editor;

/// Device-space edits of the screenshot's bitmap (right-angle turns, flips, canvas
/// and crop changes, and the Cut Out strokes). They change the bitmap's geometry
/// and its points; shape annotations ride along through <see cref="PointMap"/>.
internal static class ImageEditing {
    /// <summary>The image after one edit.</summary>
    public static SKImage Apply(SKImage image, ImageEdit edit, double scale) {
        // Cut Out strokes draw themselves, and geometry edits can change the bitmap's size, so
        // neither uses the same-size copy below.
        if (edit is CutOut stroke) return stroke.Apply(image, scale);
        if (edit is RotateEdit or FlipEdit or CanvasEdit or CropEdit) return Geometry(image, edit);

        using var surface = SKSurface.Create(new SKImageInfo(image.Width, image.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // Src copies the pixels exactly, alpha included, rather than blending them over the
        // cleared surface.
        using (var copy = new SKPaint { BlendMode = SKBlendMode.Src })
            canvas.DrawImage(image, 0, 0, copy);

        switch (edit) {
            case EraseEdit erase when erase.Points.Length > 0:
                // The Clear blend mode makes every covered pixel fully transparent.
                using (var paint = new SKPaint { IsAntialias = true, BlendMode = SKBlendMode.Clear, StrokeWidth = (float)erase.Width, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round }) {
                    // A lone point is cleared as a dot whose diameter is the stroke width, the
                    // same size as a round-capped stroke.
                    if (erase.Points.Length == 1) {
                        paint.Style = SKPaintStyle.Fill;
                        canvas.DrawCircle(Renderer.Sk(erase.Points[0]), (float)(erase.Width / 2), paint);
                    } else {
                        paint.Style = SKPaintStyle.Stroke;
                        using var strokePath = Renderer.SmoothPath(erase.Points);
                        canvas.DrawPath(strokePath, paint);
                    }
                }
                break;
            case MoveEdit move: {
                // The source is clamped to the bitmap. If nothing of it lies inside, the bitmap
                // stays as copied.
                var region = SKRectI.Round(Renderer.Sk(move.Source));
                region.Intersect(new SKRectI(0, 0, image.Width, image.Height));
                if (region.Width <= 0 || region.Height <= 0) break;
                // The moved pixels are taken from the unedited image, so the fill drawn over the
                // vacated region below never gets into them.
                using var moved = image.Subset(region);
                using (var copy = new SKPaint { BlendMode = SKBlendMode.Src })
                using (var fill = new SKPaint { BlendMode = SKBlendMode.Src, Color = Renderer.Sk(move.Fill) }) {
                    // The vacated region takes the fill, with any generated background drawn over it.
                    canvas.DrawRect(region, fill);
                    if (move.Patch is { } patch) DrawPatch(canvas, patch, region);
                    // This is drawn last at a whole-pixel position, so the moved pixels cover the
                    // fill where the two overlap. Src keeps their transparent pixels transparent.
                    if (moved is not null) canvas.DrawImage(moved, (float)Math.Round(region.Left + move.Offset.X), (float)Math.Round(region.Top + move.Offset.Y), copy);
                }
                break;
            }
            case ClearEdit clear: {
                // Fills an area with one colour.
                using var paint = new SKPaint { BlendMode = SKBlendMode.Src, Color = Renderer.Sk(clear.Fill) };
                canvas.DrawRect(SKRectI.Round(Renderer.Sk(clear.Rect)), paint);
                break;
            }
            // A generated background when the edit names one, otherwise the smart fill's image.
            case SmartFillEdit smart: {
                var region = SKRectI.Round(Renderer.Sk(smart.Rect));
                region.Intersect(new SKRectI(0, 0, image.Width, image.Height));
                // A named background that draws takes the place of the smart fill.
                if (region.Width <= 0 || region.Height <= 0 || DrawPatch(canvas, smart.Patch, region)) break;
                using var fill = SmartFilling.FillImage(image, region);
                using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
                canvas.DrawImage(fill, region.Left, region.Top, paint);
                break;
            }
        }
        return surface.Snapshot();
    }

    /// Draws a named generated background at a device rect; false when there is none.
    private static bool DrawPatch(SKCanvas canvas, string name, SKRectI rect) {
        var patch = EditorImages.Image(name);
        if (patch is null) return false;
        using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
        // The background is stretched to the rect with nearest sampling.
        canvas.DrawImage(patch, SKRect.Create(rect.Left, rect.Top, rect.Width, rect.Height), new SKSamplingOptions(SKFilterMode.Nearest), paint);
        return true;
    }

    /// Applies a geometry edit to the bitmap: a re-sized bitmap with `edit` as its matrix.
    private static SKImage Geometry(SKImage image, ImageEdit edit) {
        var width = image.Width; var imageH = image.Height;
        // Example: a 1920x1080 image becomes 1080x1920 after a turn. A CanvasEdit with Left and
        // Right both 20 makes it 1960 wide. Negative borders shrink it, down to no less than 1.
        var (newW, newH) = edit switch {
            RotateEdit => (imageH, width),
            CropEdit crop => (Math.Max(1, (int)Math.Round(crop.Rect.Width)), Math.Max(1, (int)Math.Round(crop.Rect.Height))),
            CanvasEdit change => (Math.Max(1, width + change.Left + change.Right), Math.Max(1, imageH + change.Top + change.Bottom)),
            _ => (width, imageH)
        };
        using var surface = SKSurface.Create(new SKImageInfo(newW, newH, SKColorType.Bgra8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);
        using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
        switch (edit) {
            // Only Turns == 1 turns right, and any other value turns left, the same as PointMap.
            // (x, y) lands on (imageH - y, x).
            case RotateEdit right when right.Turns == 1:
                canvas.Translate(imageH, 0); canvas.RotateDegrees(90); break;
            case RotateEdit:
                // (x, y) lands on (y, width - x).
                canvas.Translate(0, width); canvas.RotateDegrees(-90); break;
            case FlipEdit { Horizontal: true }:
                canvas.Translate(width, 0); canvas.Scale(-1, 1); break;
            case FlipEdit:
                canvas.Translate(0, imageH); canvas.Scale(1, -1); break;
            case CropEdit crop:
                // The crop origin is rounded the same way as in PointMap, so annotations stay on
                // their pixels.
                canvas.Translate(-(float)Math.Round(crop.Rect.X), -(float)Math.Round(crop.Rect.Y)); break;
            case CanvasEdit change:
                // The new border takes its colour before the original bitmap is drawn on top.
                using (var fill = new SKPaint { BlendMode = SKBlendMode.Src, Color = Renderer.Sk(change.Fill) })
                    canvas.DrawRect(0, 0, newW, newH, fill);
                // The border fill above is drawn before this translate, so it covers the whole new
                // canvas.
                canvas.Translate(change.Left, change.Top); break;
        }
        // Every transform here is a right-angle turn, a flip or a whole-pixel shift, so nearest
        // sampling copies pixels without blurring them.
        canvas.DrawImage(image, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), paint);
        return surface.Snapshot();
    }

    // Maps a point of the image before the edit to where it lands in the edited image.
    public static Func<Point, Point> PointMap(ImageEdit edit, double w, double h) => edit switch {
        RotateEdit { Turns: 1 } => p => new Point(h - p.Y, p.X), // 90° right: clockwise in screen y-down space.
        RotateEdit => p => new Point(p.Y, w - p.X), // 90° left: counter-clockwise.
        FlipEdit { Horizontal: true } => p => new Point(w - p.X, p.Y),
        FlipEdit => p => new Point(p.X, h - p.Y),
        CanvasEdit change => p => new Point(p.X + change.Left, p.Y + change.Top), // shifts by the added left and top border
        CropEdit crop => p => new Point(p.X - Math.Round(crop.Rect.X), p.Y - Math.Round(crop.Rect.Y)), // Points outside the crop land outside the new bounds.
        _ => p => p
    };

    /// Moves one annotation through a geometry edit with `map`: points (arrow, line, stroke,
    /// counter, callout tail, magnifier centre) go through the map, a box becomes the span of
    /// its mapped corners, and fixed-size parts (text, stamp, picture, callout bubble,
    /// magnifier source) move with their centre.
    public static Annotation Remap(Annotation annotation, Func<Point, Point> map) {
        // This is the shift of the centre, for parts that keep their size and only move.
        Vector Moved(Point centre) => map(centre) - centre;
        // After a turn or flip, the mapped corners can swap places, so the box is rebuilt from
        // their span.
        Rect Corners(Rect r) => Geo.Span(map(r.TopLeft), map(r.BottomRight));
        var shape = annotation.Shape switch {
            ArrowShape arrow => arrow with { Start = map(arrow.Start), End = map(arrow.End), Control = arrow.Control is { } c ? map(c) : null },
            LineShape line => line with { Start = map(line.Start), End = map(line.End) },
            StrokeShape { Points: var points } stroke => stroke with { Points = [.. points.Select(map)] },
            BoxShape box => box with { Rect = Corners(box.Rect) },
            TextShape text => text with { Origin = text.Origin + Moved(annotation.Bounds.Center) },
            CounterShape counter => counter with { Center = map(counter.Center) },
            StampShape stamp => stamp with { Rect = Geo.Translated(stamp.Rect, Moved(stamp.Rect.Center)) },
            CalloutShape callout => callout with {
                Rect = Geo.Translated(callout.Rect, Moved(Layouts.Callout(annotation, callout).bubble.Center)),
                Tail = map(callout.Tail)
            },
            MagnifyShape magnifier => magnifier with { Source = Geo.Translated(magnifier.Source, Moved(magnifier.Source.Center)), Center = map(magnifier.Center) },
            PictureShape picture => picture with { Rect = Geo.Translated(picture.Rect, Moved(picture.Rect.Center)) },
            _ => annotation.Shape
        };
        // Only the shape changes, and every other field of the annotation is kept.
        return annotation with { Shape = shape };
    }
    /// The most common colour just outside `selection` in the device bitmap (about one
    /// scale-sized band around it), for filling the area a move leaves behind; white when
    /// nothing lies outside.
    public static Color SurroundingColor(SKImage image, Rect selection, double scale) {
        // The band is at least one device pixel wide.
        var pad = Math.Max(1, (int)Math.Round(scale));
        var inner = SKRectI.Round(Renderer.Sk(selection));
        inner.Intersect(new SKRectI(0, 0, image.Width, image.Height));
        var outer = new SKRectI(inner.Left - pad, inner.Top - pad, inner.Right + pad, inner.Bottom + pad);
        outer.Intersect(new SKRectI(0, 0, image.Width, image.Height));
        // When the selection covers the whole bitmap there is no ring outside it. The band just
        // inside its edge is sampled instead.
        if (outer == inner) inner = new SKRectI(inner.Left + pad, inner.Top + pad, inner.Right - pad, inner.Bottom - pad);
        if (outer.Width <= 0 || outer.Height <= 0) return Colors.White;

        // Four bytes per pixel, matching Bgra8888.
        var pixels = new byte[outer.Width * outer.Height * 4];
        // The array is pinned so ReadPixels can write into it through a pointer. It is freed even
        // if the read throws.
        var handle = System.Runtime.InteropServices.GCHandle.Alloc(pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        // Unpremul keeps the colour channels from being scaled down by alpha.
        try { image.ReadPixels(new SKImageInfo(outer.Width, outer.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul), handle.AddrOfPinnedObject(), outer.Width * 4, outer.Left, outer.Top); }
        finally { handle.Free(); }

        // Each colour keeps its count and the order in which it was first seen.
        var votes = new Dictionary<uint, (int Count, int First)>();
        var first = 0;
        for (var y = outer.Top; y < outer.Bottom; y++)
            for (var x = outer.Left; x < outer.Right; x++) {
                if (x >= inner.Left && x < inner.Right && y >= inner.Top && y < inner.Bottom) continue;
                var at = ((y - outer.Top) * outer.Width + (x - outer.Left)) * 4;
                var pixel = BitConverter.ToUInt32(pixels, at); // BGRA read as one little-endian word: alpha in the high byte, blue in the low one
                // `first` only advances the first time a colour appears.
                var (count, seen) = votes.TryGetValue(pixel, out var v) ? v : (0, first++);
                votes[pixel] = (count + 1, seen);
            }
        if (votes.Count == 0) return Colors.White;
        // Ties go to the colour met first in a row-by-row scan, so the result doesn't depend on
        // dictionary order.
        var winner = votes.OrderByDescending(p => p.Value.Count).ThenBy(p => p.Value.First).First().Key;
        return Color.FromArgb((byte)(winner >> 24), (byte)(winner >> 16), (byte)(winner >> 8), (byte)winner);
    }
}
