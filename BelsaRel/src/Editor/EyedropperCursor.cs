using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelsaRel.Editor;

/// <summary>
/// The eyedropper's custom cursor: the eyedropper glyph with its tip as the hot spot. A WPF
/// cursor comes from a mouse-cursor-file (.cur) stream, which carries its own pixel hot spot.
/// The cursor is rasterised black with a white halo so it reads on any backdrop, then packed
/// into a .cur file by hand as a single 32-bit image carrying the .cur hot-spot header fields.
/// </summary>
internal static class EyedropperCursor
{
    /// <summary>
    /// Keyed by pixel size, so DPI scales that round to the same size share one cursor. A fallback
    /// cursor is stored here too, so a failed build is never retried.
    /// </summary>
    private static readonly Dictionary<int, Cursor> s_made = new();

    /// <summary>The cursor for a DPI scale, cached per pixel size (32-128px).</summary>
    public static Cursor For(double scale)
    {
        // Scale 1.5 gives 48px, 0.75 gives 24 and is raised to 32, and 5 gives 160 and is capped
        // at 128.
        var size = Math.Clamp((int)Math.Round(32 * scale), 32, 128);
        if (s_made.TryGetValue(size, out var cursor))
            return cursor;

        // Any failure while building or parsing the .cur data gives the cross cursor instead.
        try
        {
            cursor = new Cursor(new MemoryStream(CursorFile(size, out _)));
        }
        catch
        {
            // A cursor that fails to load must not lose the tool its cross.
            cursor = Cursors.Cross;
        }

        s_made[size] = cursor;
        return cursor;
    }

    /// <summary>A size x size .cur file with the icon's tip as its hot spot: a 32-bit image
    /// (straight BGRA rows bottom-up, then the AND mask) behind the icon directory header,
    /// whose entry holds the hot spot.</summary>
    public static byte[] CursorFile(int size, out Point hotSpot)
    {
        Pen Outline(Brush brush, double width)
            => new(brush, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round,
                                   LineJoin = PenLineJoin.Round };

        // The glyph is drawn in a 32-unit space and enlarged 1.4 times. At 32px that is 1.4, and
        // at 64px it is 2.8.
        var scale = size / 32.0 * 1.4;
        var tip = Icons.EyedropperTip;
        // The hot spot must use the same scale as the drawing so it lands on the tip. It is
        // rounded because the header stores whole pixels.
        hotSpot = new Point(Math.Round(tip.X * scale), Math.Round(tip.Y * scale));

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // This scales every drawing call up to the Pop below. The two must stay paired.
            dc.PushTransform(new ScaleTransform(scale, scale));
            var bulbGeometry = Geometry.Parse(Icons.EyedropperBulb);
            var tubeGeometry = new GeometryGroup();
            tubeGeometry.Children.Add(Geometry.Parse(Icons.EyedropperCollar));
            tubeGeometry.Children.Add(Geometry.Parse(Icons.EyedropperTube));

            // White halo first, then the glyph in black.
            var halo = Outline(Brushes.White, 3.4);
            // The halo pen is 1.8 units wider than the glyph pen, so 0.9 units of white show past
            // each black edge. It must be drawn before the black.
            dc.DrawGeometry(Brushes.White, halo, bulbGeometry);
            dc.DrawGeometry(null, halo, tubeGeometry);
            var glyph = Outline(Brushes.Black, 1.6);
            dc.DrawGeometry(Brushes.Black, null, bulbGeometry);
            dc.DrawGeometry(null, glyph, tubeGeometry);
            dc.Pop();
        }

        // At 96 DPI one drawing unit is one pixel, so the bitmap is exactly size x size.
        var target = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var pixels = new byte[size * size * 4];
        target.CopyPixels(pixels, size * 4, 0);

        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // 32px gives 4 bytes per row and 48px gives 8, because each row is one bit per pixel
        // padded to 4 bytes.
        var maskRow = (size + 31) / 32 * 4;      // AND mask rows, 32-bit aligned
        // At 32px this is 40 + 4096 + 128 = 4264 bytes.
        var imageSize = 40 + pixels.Length + maskRow * size;
        w.Write((short)0); w.Write((short)2); w.Write((short)1);       // IconHeader: cursor, 1 entry
        // The directory stores width and height as a byte, with 0 meaning 256.
        w.Write((byte)(size >= 256 ? 0 : size)); w.Write((byte)(size >= 256 ? 0 : size)); // 256 stored as 0
        w.Write((byte)0); w.Write((byte)0);                            // colours: none / reserved
        w.Write((short)hotSpot.X); w.Write((short)hotSpot.Y);          // .cur hot spot
        // The image starts at byte 22: a 6-byte header plus one 16-byte directory entry.
        w.Write(imageSize); w.Write(22);                               // image size, offset to it
        // The height is doubled because it counts the colour image and the AND mask stacked
        // together.
        w.Write(40); w.Write(size); w.Write(size * 2);                 // BITMAPINFOHEADER
        w.Write((short)1); w.Write((short)32); w.Write(0); w.Write(0); // planes, 32bpp, uncompressed
        w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        for (var y = size - 1; y >= 0; y--)                            // rows bottom-up
            for (var x = 0; x < size; x++)
            {
                // The rendered buffer is top-down, so its index is computed from y even though
                // rows are written bottom-up.
                var i = (y * size + x) * 4;
                // With alpha 128, a premultiplied channel of 64 becomes (16320 + 64) / 128 = 128.
                var a = pixels[i + 3];
                // The XOR image is BGRA NOT premultiplied: the rendered pixels are, so each colour
                // channel is unpremultiplied (rounded to nearest) back to straight colour.
                for (var c = 0; c < 3; c++)
                    w.Write(a == 0 ? (byte)0 : (byte)Math.Min(255, (pixels[i + c] * 255 + a / 2) / a));
                w.Write(a);                                            // alpha for the 32-bit icon format
            }
        // A clear mask leaves transparency to the alpha channel alone.
        w.Write(new byte[maskRow * size]);                             // AND mask: all clear
        w.Flush();
        return ms.ToArray();
    }
}
