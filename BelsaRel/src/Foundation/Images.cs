/*
 * Moves pixels between Avalonia bitmaps, SkiaSharp bitmaps and raw PixelFrame buffers, and encodes
 * or loads PNG and JPEG data with its resolution kept. ToSkia turns any bitmap into Bgra8888
 * unpremultiplied pixels, and ToBitmap writes a frame back out into a new bitmap. A bitmap's scale
 * travels as its DPI divided by 96. Encode writes the DPI into the encoded bytes through
 * WithPngDpi or WithJpegDpi, and Load reads it back through DpiOf to restore the scale.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using BelsaRel.Core;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace BelsaRel.Foundation;

public static class Images
{
    /// <summary>
    /// Sets the DPI to 96 times scale, so scale 2 gives 192 DPI, and copies row by row because the
    /// locked buffer's RowBytes may differ from the frame's stride.
    /// </summary>
    public static Bitmap ToBitmap(PixelFrame frame, double scale = 1) {
        var bitmap = new WriteableBitmap(
            new Avalonia.PixelSize(frame.Width, frame.Height),
            new Avalonia.Vector(96 * scale, 96 * scale),
            Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        using var buffer = bitmap.Lock();
        for (var y = 0; y < frame.Height; y++)
        {
            Marshal.Copy(frame.Pixels, (y * frame.Stride), buffer.Address + (y * buffer.RowBytes), frame.Stride);
        }
        return bitmap;
    }

    /// <summary>
    /// Reads the whole normalized Skia buffer in one copy of frame.Pixels.Length bytes.
    /// </summary>
    public static PixelFrame ToFrame(Bitmap bitmap) {
        var size = bitmap.PixelSize;
        var frame = new PixelFrame(size.Width, size.Height);
        using var src = ToSkia(bitmap);
        Marshal.Copy(src.GetPixels(), frame.Pixels, 0, frame.Pixels.Length);
        return frame;
    }

    /// <summary>
    /// Inverse of the DPI set by ToBitmap; 144 DPI gives 1.5, and a zero or negative DPI falls back
    /// to 1.
    /// </summary>
    public static double ScaleOf(Bitmap bitmap) =>
        bitmap.Dpi.X > 0 ? bitmap.Dpi.X / 96d : 1;

    public static Bitmap Crop(Bitmap source, Avalonia.PixelRect area) {
        // Clipping to the source bounds keeps every row copy below inside the frame.
        area = area.Intersect(new Avalonia.PixelRect(source.PixelSize));
        var frame = ToFrame(source);
        var target = new PixelFrame(area.Width, area.Height);
        for (var row = 0; row < area.Height; row++)
        {
            // Each source row starts at its row offset plus four bytes per pixel; with X=10 and
            // Y=5 the first copy starts at 5 * Stride + 40.
            Buffer.BlockCopy(frame.Pixels, (area.Y + row) * frame.Stride + area.X * 4, target.Pixels, row * target.Stride, target.Stride);
        }
        // Keeps the source's scale so the crop shows at the same size.
        return ToBitmap(target, ScaleOf(source));
    }

    /// <summary>
    /// Returns a new Bgra8888 unpremultiplied bitmap that the caller must dispose.
    /// </summary>
    public static SKBitmap ToSkia(Bitmap bitmap) {
        var size = bitmap.PixelSize;
        var bgra = new SKBitmap(new SKImageInfo(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        var alpha = bitmap.AlphaFormat switch
        {
            AlphaFormat.Unpremul => SKAlphaType.Unpremul,
            AlphaFormat.Opaque => SKAlphaType.Opaque,
            _ => SKAlphaType.Premul,
        };
        // The intermediate copy mirrors the source's own byte order and alpha so CopyPixels needs
        // no conversion; drawing it onto the cleared target does the conversion.
        var colorType = bitmap.Format == PixelFormat.Rgba8888 ? SKColorType.Rgba8888 : SKColorType.Bgra8888;
        var copy = new SKBitmap(new SKImageInfo(size.Width, size.Height, colorType, alpha));
        try
        {
            bitmap.CopyPixels(new Avalonia.PixelRect(size), copy.GetPixels(), copy.ByteCount, copy.RowBytes);
            using var canvas = new SKCanvas(bgra);
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(copy, 0, 0);
            return bgra;
        }
        finally
        {
            // Only the intermediate is disposed here; the returned bitmap stays alive.
            copy.Dispose();
        }
    }

    public static Bitmap FromSkia(SKBitmap source, double scale = 1) {
        SKBitmap Convert(SKBitmap s) {
            var target = new SKBitmap(new SKImageInfo(s.Width, s.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            using var canvas = new SKCanvas(target);
            canvas.Clear(SKColors.Transparent);
            canvas.DrawBitmap(s, 0, 0);
            return target;
        }
        // A source already in the right layout is still copied, so this using never disposes the
        // caller's bitmap.
        using var bgra = source.ColorType == SKColorType.Bgra8888 && source.AlphaType == SKAlphaType.Unpremul
            ? source.Copy()
            : Convert(source);
        var frame = new PixelFrame(bgra.Width, bgra.Height);
        Marshal.Copy(bgra.GetPixels(), frame.Pixels, 0, frame.Pixels.Length);
        return ToBitmap(frame, scale);
    }

    public static byte[] Encode(Bitmap image, ImageFormat format) {
        using var output = ToSkia(image);
        var dpi = image.Dpi.X > 0 ? image.Dpi.X : 96d;
        // JPEG has no alpha channel, so the image is flattened onto white before encoding at
        // quality 90.
        if (format == ImageFormat.Jpeg)
        {
            using var opaque = new SKBitmap(new SKImageInfo(output.Width, output.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
            using (var canvas = new SKCanvas(opaque))
            {
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(output, 0, 0);
            }
            using var data = SKImage.FromBitmap(opaque).Encode(SKEncodedImageFormat.Jpeg, 90);
            return WithJpegDpi(data.ToArray(), dpi);
        }
        using var png = SKImage.FromBitmap(output).Encode(SKEncodedImageFormat.Png, 100);
        return WithPngDpi(png.ToArray(), dpi);
    }

    public static Bitmap? Load(string path) {
        try
        {
            var data = File.ReadAllBytes(path);
            using var skia = SKBitmap.Decode(data);
            if (skia == null)
            {
                return null;
            }
            // Files without a readable resolution count as 96 DPI; 300 DPI gives scale 3.125, and
            // the scale is clamped to 0.25 through 8.
            var dpi = DpiOf(data) ?? 96;
            return FromSkia(skia, Math.Clamp(dpi / 96.0, 0.25, 8));
        }
        catch
        {
            return null;
        }
    }

    internal static double? DpiOf(byte[] data) {
        // After the PNG signature, chunks start at offset 8, each being length, type, data and
        // CRC, so the next one starts 12 + length bytes later.
        if (data.Length > 33 && data[0] == 0x89 && data[1] == 0x50)
        {
            var offset = 8;
            while (offset + 12 <= data.Length)
            {
                var length = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(offset));
                var type = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);
                // Unit 1 means pixels per metre; the X value times 0.0254 gives DPI, so 3780 gives
                // about 96.
                if (type == "pHYs" && length == 9 && data[offset + 16] == 1)
                {
                    var x = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset + 8));
                    return x * 0.0254;
                }
                // The PNG format places pHYs before the image data, so the scan stops at the first
                // IDAT.
                if (type == "IDAT")
                {
                    break;
                }
                offset += 12 + length;
            }
        }
        // Matches a JFIF APP0 header at the file start; unit byte 13 equal to 1 means dots per
        // inch, and bytes 14 and 15 hold the horizontal density.
        if (data.Length > 18 && data[0] is 0xff && data[1] is 0xd8 && data[2] is 0xff && data[3] is 0xe0
            && System.Text.Encoding.ASCII.GetString(data, 6, 4) == "JFIF" && data[13] == 1)
        {
            return BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(14));
        }
        return null;
    }

    internal static byte[] WithPngDpi(byte[] png, double dpi) {
        // IHDR ends 20 bytes plus its data length into the file (8 signature bytes, then length,
        // type, data and CRC), so the new chunk goes right after it.
        var end = 20 + BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(8));
        // 96 DPI becomes round(3779.5) = 3780 pixels per metre, used for both axes.
        var perMeter = (uint)Math.Round(dpi / 0.0254);
        var chunk = new byte[21];
        BinaryPrimitives.WriteInt32BigEndian(chunk, 9);
        "pHYs"u8.CopyTo(chunk.AsSpan(4));
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8), perMeter);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(12), perMeter);
        chunk[16] = 1;
        // The PNG CRC covers the type and data, the 13 bytes from offset 4.
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(17), Crc32(chunk.AsSpan(4, 13)));
        var result = new byte[png.Length + chunk.Length];
        png.AsSpan(0, end).CopyTo(result);
        chunk.CopyTo(result.AsSpan(end));
        png.AsSpan(end).CopyTo(result.AsSpan(end + chunk.Length));
        return result;
    }

    internal static byte[] WithJpegDpi(byte[] jpeg, double dpi) {
        // Only rewrites a JFIF APP0 header right after the start marker, and edits the array in
        // place.
        if (jpeg.Length > 18 && jpeg[2] == 0xff && jpeg[3] == 0xe0 && System.Text.Encoding.ASCII.GetString(jpeg, 6, 4) == "JFIF")
        {
            // Density is a 16-bit field, so the DPI is rounded and clamped to 1 through 65535.
            var value = (ushort)Math.Clamp(Math.Round(dpi), 1, 65535);
            jpeg[13] = 1;
            BinaryPrimitives.WriteUInt16BigEndian(jpeg.AsSpan(14), value);
            BinaryPrimitives.WriteUInt16BigEndian(jpeg.AsSpan(16), value);
        }
        return jpeg;
    }

    /// <summary>
    /// Lookup table for the reflected CRC-32 polynomial 0xEDB88320 used by PNG chunk checksums.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n => {
        var c = (uint)n;
        for (var k = 0; k < 8; k++)
        {
            c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
        }
        return c;
    }).ToArray();

    /// <summary>
    /// Table-driven CRC-32 with the register preset to all ones and inverted at the end.
    /// </summary>
    private static uint Crc32(ReadOnlySpan<byte> bytes) {
        var c = 0xffffffff;
        foreach (var b in bytes)
        {
            c = CrcTable[(c ^ b) & 0xff] ^ (c >> 8);
        }
        return c ^ 0xffffffff;
    }
}
