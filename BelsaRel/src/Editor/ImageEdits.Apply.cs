/*
 * Runs a list of image edits over premultiplied Pbgra32 pixels. Apply reads the image into a
 * PixelBuffer once and passes it through each edit in order. Cut, orientation and canvas edits
 * return a new buffer that may have a new size. Erase, move, clear and smart edits change the
 * bytes of the current buffer. SizeAfter follows the same size changes without touching pixels,
 * and SmartFilled and SurroundingColor work out the fill data and fill colours that the edits use.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelsaRel.Core;

namespace BelsaRel.Editor;

internal static class ImageEdits
{
    public static byte[] Pixels(BitmapSource image)
    {
        // Pixels are always premultiplied Pbgra32, four bytes per pixel, rows packed with no
        // padding.
        var source = image.Format == PixelFormats.Pbgra32 ? image : new FormatConvertedBitmap(image, PixelFormats.Pbgra32, null, 0);
        var pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
        source.CopyPixels(pixels, source.PixelWidth * 4, 0);
        return pixels;
    }

    public static BitmapSource Image(byte[] pixels, int width, int height, double dpiX = 96, double dpiY = 96)
    {
        var image = BitmapSource.Create(width, height, dpiX, dpiY, PixelFormats.Pbgra32, null, pixels, width * 4);
        image.Freeze();
        return image;
    }

    public static BitmapSource Apply(IReadOnlyCollection<ImageEdit> edits, BitmapSource image, double scale = 1)
    {
        // With no edits, the input image itself is returned, not a frozen copy.
        if (edits.Count == 0) return image;
        var buffer = new PixelBuffer(Pixels(image), image.PixelWidth, image.PixelHeight);
        foreach (var edit in edits)
            buffer = Apply(edit, buffer, scale);
        // A DPI of zero or less is replaced by 96, so the result keeps the source DPI only when
        // that value is usable.
        return Image(buffer.Pixels, buffer.Width, buffer.Height, image.DpiX > 0 ? image.DpiX : 96, image.DpiY > 0 ? image.DpiY : 96);
    }

    public static PixelBuffer Apply(ImageEdit edit, PixelBuffer buffer, double scale)
    {
        if (edit is CutEdit cut)
        {
            var (pixels, width, height) = CutOut.Apply(cut, buffer.Pixels, buffer.Width, buffer.Height, scale);
            return new PixelBuffer(pixels, width, height);
        }
        if (edit is OrientEdit orient)
            return orient.Apply(buffer);
        if (edit is CanvasEdit canvas)
            return canvas.Apply(buffer);
        // Any other edit keeps the size and changes the buffer's bytes, so the same buffer is
        // returned.
        ApplyInPlace(edit, buffer.Pixels, buffer.Width, buffer.Height);
        return buffer;
    }

    /// <summary>
    /// Must stay in step with Apply. Edits that are changed in place leave the size as it is.
    /// </summary>
    public static (int Width, int Height) SizeAfter(IEnumerable<ImageEdit> edits, int width, int height)
    {
        foreach (var edit in edits)
        {
            (width, height) = edit is CutEdit cut ? CutOut.SizeAfter(cut, width, height)
                : edit is OrientEdit orient ? orient.Orientation.Size(width, height)
                : edit is CanvasEdit canvas ? canvas.SizeAfter(width, height)
                : (width, height);
        }
        return (width, height);
    }

    private static void ApplyInPlace(ImageEdit edit, byte[] pixels, int width, int height)
    {
        switch (edit)
        {
            case EraseEdit erase:
                Erase(erase, pixels, width, height);
                return;
            case MoveEdit { Source: var source, Offset: var offset, Fill: var fill }:
            {
                var sourcePixels = PixelRect(source);
                var clipped = Clip(sourcePixels, width, height);
                // The source block is copied before Fill overwrites the source area, otherwise the
                // moved pixels would already be filled.
                var block = Copy(pixels, width, clipped);
                Fill(pixels, width, height, sourcePixels, fill);
                // The block is pasted at the clipped source position plus the rounded offset, with
                // the clipped size, so its row length matches the copied block.
                if (!clipped.IsEmpty) Paste(pixels, width, height, block, new(clipped.X + (int)Geo.Round(offset.X), clipped.Y + (int)Geo.Round(offset.Y), clipped.Width, clipped.Height));
                return;
            }
            case ClearEdit { Rect: var rect, Fill: var fill }:
                Fill(pixels, width, height, PixelRect(rect), fill);
                return;
            case SmartFillEdit smart:
                PasteStraight(pixels, width, height, smart.Pixels, PixelRect(smart.Rect));
                return;
            case SmartMoveEdit(var source, var offset, var fill):
            {
                var sourcePixels = PixelRect(source);
                var clipped = Clip(sourcePixels, width, height);
                var block = Copy(pixels, width, clipped);
                // The vacated area is repainted from the stored fill pixels before the copied
                // block is pasted back at its new position.
                PasteStraight(pixels, width, height, fill, PixelRect(source));
                if (!clipped.IsEmpty) Paste(pixels, width, height, block, new(clipped.X + (int)Geo.Round(offset.X), clipped.Y + (int)Geo.Round(offset.Y), clipped.Width, clipped.Height));
                return;
            }
        }
    }

    /// <summary>
    /// Converts premultiplied BGRA to straight-alpha RGBA for SmartFill.Fill, then swaps R and B
    /// back so the result is straight BGRA. Fully transparent pixels stay all zero. The returned
    /// rect is the clipped pixel zone, not the requested rect. An empty zone gives Rect.Empty with
    /// a 0×0 block.
    /// </summary>
    public static SmartFillEdit SmartFilled(Rect rect, PixelBuffer image)
    {
        var zone = Clip(PixelRect(rect), image.Width, image.Height);
        if (zone.IsEmpty) return new(Rect.Empty, new(0, 0, []));
        var premultiplied = image.Pixels;
        var straight = new byte[premultiplied.Length];
        for (var i = 0; i < premultiplied.Length; i += 4)
        {
            var alpha = premultiplied[i + 3];
            if (alpha == 255)
            {
                straight[i] = premultiplied[i + 2];
                straight[i + 1] = premultiplied[i + 1];
                straight[i + 2] = premultiplied[i];
            }
            else if (alpha > 0)
            {
                straight[i] = Straight(premultiplied[i + 2], alpha);
                straight[i + 1] = Straight(premultiplied[i + 1], alpha);
                straight[i + 2] = Straight(premultiplied[i], alpha);
            }
            straight[i + 3] = alpha;
        }
        var filled = SmartFill.Fill(straight, image.Width, image.Height, zone.X, zone.Y, zone.Width, zone.Height).Pixels;
        for (var i = 0; i < filled.Length; i += 4) (filled[i], filled[i + 2]) = (filled[i + 2], filled[i]);
        return new(new(zone.X, zone.Y, zone.Width, zone.Height), new(zone.Width, zone.Height, filled));
    }

    /// <summary>
    /// Undoes premultiplication and caps the result at 255. For example, value 100 with alpha 128
    /// gives round(199.2) = 199.
    /// </summary>
    static byte Straight(byte value, byte alpha)
        => (byte)Math.Min(255, Geo.Round(value * 255.0 / alpha));

    /// <summary>
    /// Replaces pixels rather than blending them, premultiplying each straight channel as it is
    /// written. Nothing happens if the block size does not match the target exactly.
    /// </summary>
    static void PasteStraight(byte[] pixels, int width, int height, FilledPixels filled, Int32Rect target)
    {
        var block = filled.Bgra;
        if (target.IsEmpty || filled.Width != target.Width || filled.Height != target.Height || block.Length != target.Width * target.Height * 4) return;
        var clipped = Clip(target, width, height);
        if (clipped.IsEmpty) return;
        for (var y = clipped.Y; y < clipped.Y + clipped.Height; y++)
        {
            // The source index starts at the clipped row and column inside the block, because
            // target may begin outside the image.
            var source = ((y - target.Y) * target.Width + clipped.X - target.X) * 4;
            var destination = (y * width + clipped.X) * 4;
            for (var x = 0; x < clipped.Width; x++)
            {
                var alpha = block[source + 3];
                pixels[destination] = Premultiply(block[source], alpha);
                pixels[destination + 1] = Premultiply(block[source + 1], alpha);
                pixels[destination + 2] = Premultiply(block[source + 2], alpha);
                pixels[destination + 3] = alpha;
                source += 4;
                destination += 4;
            }
        }
    }

    public static Int32Rect PixelRect(Rect r)
        => r.IsEmpty ? Int32Rect.Empty : new((int)Geo.Round(r.X), (int)Geo.Round(r.Y), (int)Geo.Round(r.Width), (int)Geo.Round(r.Height));

    /// <summary>
    /// Gives the overlap with the image, or Empty when there is none. For example, (-5, 10, 20, 10)
    /// on a 12×15 image becomes (0, 10, 12, 5).
    /// </summary>
    static Int32Rect Clip(Int32Rect r, int width, int height)
    {
        var x1 = Math.Max(r.X, 0);
        var y1 = Math.Max(r.Y, 0);
        var x2 = Math.Min(r.X + r.Width, width);
        var y2 = Math.Min(r.Y + r.Height, height);
        return x2 > x1 && y2 > y1 ? new(x1, y1, x2 - x1, y2 - y1) : Int32Rect.Empty;
    }

    static byte[] Copy(byte[] pixels, int width, Int32Rect r)
    {
        if (r.IsEmpty) return [];
        var block = new byte[r.Width * r.Height * 4];
        for (var y = 0; y < r.Height; y++)
            Buffer.BlockCopy(pixels, ((r.Y + y) * width + r.X) * 4, block, y * r.Width * 4, r.Width * 4);
        return block;
    }

    /// <summary>
    /// The block's row length is target.Width. offsetX and offsetY skip the block columns and rows
    /// that fall before the image edge.
    /// </summary>
    static void Paste(byte[] pixels, int width, int height, byte[] block, Int32Rect target)
    {
        var clipped = Clip(target, width, height);
        if (clipped.IsEmpty) return;
        var offsetX = clipped.X - target.X;
        var offsetY = clipped.Y - target.Y;
        for (var y = 0; y < clipped.Height; y++)
            Buffer.BlockCopy(block, ((offsetY + y) * target.Width + offsetX) * 4, pixels, ((clipped.Y + y) * width + clipped.X) * 4, clipped.Width * 4);
    }

    static void Fill(byte[] pixels, int width, int height, Int32Rect rect, System.Windows.Media.Color color)
    {
        var clipped = Clip(rect, width, height);
        if (clipped.IsEmpty) return;
        var alpha = color.A;
        var blue = Premultiply(color.B, alpha);
        var green = Premultiply(color.G, alpha);
        var red = Premultiply(color.R, alpha);
        for (var y = clipped.Y; y < clipped.Y + clipped.Height; y++)
        {
            var destination = (y * width + clipped.X) * 4;
            for (var i = 0; i < clipped.Width; i++)
            {
                pixels[destination] = blue;
                pixels[destination + 1] = green;
                pixels[destination + 2] = red;
                pixels[destination + 3] = alpha;
                destination += 4;
            }
        }
    }

    /// <summary>
    /// Adds 127 before dividing, so the result is rounded rather than cut off. For example, 200
    /// with alpha 128 gives 25727 / 255 = 100.
    /// </summary>
    static byte Premultiply(byte channel, byte alpha) => (byte)((channel * alpha + 127) / 255);

    static void Erase(EraseEdit erase, byte[] pixels, int width, int height)
    {
        // A single point becomes a round dab. Two or more points are smoothed into a path and
        // widened with round caps and joins.
        if (erase.Points.Length == 0 || erase.Width <= 0) return;
        Geometry geometry;
        if (erase.Points.Length == 1)
            geometry = new EllipseGeometry(erase.Points[0], erase.Width / 2, erase.Width / 2);
        else
        {
            var pen = new Pen(Brushes.Black, erase.Width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            geometry = Renderer.SmoothPath(erase.Points).GetWidenedPathGeometry(pen);
        }
        var bounds = geometry.Bounds;
        if (bounds.IsEmpty) return;
        // The box is extended by one pixel before the bounds and grown by three, so anti-aliased
        // edges and the floor and ceiling rounding stay inside the rendered mask.
        var box = Clip(new((int)Math.Floor(bounds.X) - 1, (int)Math.Floor(bounds.Y) - 1, (int)Math.Ceiling(bounds.Width) + 3, (int)Math.Ceiling(bounds.Height) + 3), width, height);
        if (box.IsEmpty) return;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The geometry is drawn shifted so that the box's top-left corner lands at the mask's
            // origin.
            dc.PushTransform(new TranslateTransform(-box.X, -box.Y));
            dc.DrawGeometry(Brushes.Black, null, geometry);
            dc.Pop();
        }
        var target = new RenderTargetBitmap(box.Width, box.Height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var mask = new byte[box.Width * box.Height * 4];
        target.CopyPixels(mask, box.Width * 4, 0);
        for (var y = 0; y < box.Height; y++)
            for (var x = 0; x < box.Width; x++)
            {
                var a = mask[(y * box.Width + x) * 4 + 3];
                if (a == 0) continue;
                var destination = ((box.Y + y) * width + box.X + x) * 4;
                // All four channels, including alpha, are scaled by the same amount, so the pixel
                // stays validly premultiplied. For example, mask alpha 255 clears the pixel fully.
                var hidden = 255 - a;
                for (var channel = 0; channel < 4; channel++)
                    pixels[destination + channel] = (byte)((pixels[destination + channel] * hidden + 127) / 255);
            }
    }

    /// <summary>
    /// Finds the most common premultiplied colour in a band round the selection that is about scale
    /// pixels wide. With no selection, it uses the image border. If the band cannot grow outward
    /// because the selection fills the image, it uses the selection's inner edge. It returns
    /// straight-alpha colour, white when no pixel is sampled, and transparent black when the chosen
    /// colour has alpha 0.
    /// </summary>
    public static System.Windows.Media.Color SurroundingColor(Rect rect, byte[] pixels, int width, int height, double scale)
    {
        var selection = Clip(PixelRect(rect), width, height);
        var band = Math.Max(1, (int)Geo.Round(scale));
        var whole = new Int32Rect(0, 0, width, height);
        Int32Rect ring;
        Int32Rect hole;
        if (selection.IsEmpty)
        {
            ring = whole;
            hole = Inset(whole, band);
        }
        else
        {
            ring = Clip(new(selection.X - band, selection.Y - band, selection.Width + band * 2, selection.Height + band * 2), width, height);
            hole = selection;
            if (ring == selection)
            {
                ring = selection;
                hole = Inset(selection, band);
            }
        }
        var counts = new Dictionary<uint, int>();
        var colors = new List<uint>();
        for (var y = ring.Y; y < ring.Y + ring.Height; y++)
        for (var x = ring.X; x < ring.X + ring.Width; x++)
        {
            // Pixels inside the hole are skipped, so only the band is counted.
            if (!hole.IsEmpty && x >= hole.X && x < hole.X + hole.Width && y >= hole.Y && y < hole.Y + hole.Height) continue;
            var i = (y * width + x) * 4;
            // The key packs red, green, blue and alpha into one value, so colours count as the
            // same only when all four bytes match.
            var key = (uint)pixels[i + 2] << 24 | (uint)pixels[i + 1] << 16 | (uint)pixels[i] << 8 | pixels[i + 3];
            if (counts.TryGetValue(key, out var count))
                counts[key] = count + 1;
            else
            {
                counts[key] = 1;
                colors.Add(key);
            }
        }
        if (colors.Count == 0) return System.Windows.Media.Colors.White;
        var best = colors[0];
        // The test is strictly greater, so on a tie the colour found first, in row order, wins.
        foreach (var key in colors)
            if (counts[key] > counts[best]) best = key;
        var red = (byte)(best >> 24);
        var green = (byte)(best >> 16);
        var blue = (byte)(best >> 8);
        var alpha = (byte)best;
        byte Straight(byte channel) => (byte)Math.Min(255, Geo.Round(channel * 255.0 / alpha));
        return alpha == 0
            ? System.Windows.Media.Color.FromArgb(0, 0, 0, 0)
            : System.Windows.Media.Color.FromArgb(alpha, Straight(red), Straight(green), Straight(blue));
    }

    /// <summary>
    /// Returns Empty when shrinking by the given amount on each side leaves no width or no height.
    /// </summary>
    static Int32Rect Inset(Int32Rect r, int by)
    {
        var width = r.Width - by * 2;
        var height = r.Height - by * 2;
        return width > 0 && height > 0 ? new(r.X + by, r.Y + by, width, height) : Int32Rect.Empty;
    }
}
