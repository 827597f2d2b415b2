/*
 * Holds a straight-alpha BGRA pixel block and caches its PNG encoding and whether any pixel has
 * alpha below 255, both worked out on first use. FromPng turns stored PNG bytes back into such a
 * block, and Equals compares size and every byte.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelsaRel.Editor;

internal sealed class FilledPixels : IEquatable<FilledPixels>
{
    /// <summary>
    /// Both caches start as null and are filled once, because Bgra is never replaced after
    /// construction.
    /// </summary>
    bool? _transparent;
    byte[]? _png;

    public FilledPixels(int width, int height, byte[] bgra)
    {
        Width = width;
        Height = height;
        Bgra = bgra;
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Bgra { get; }
    public bool HasTransparency => _transparent ??= AnyClear(Bgra);
    public byte[] Png => _png ??= Encode();

    byte[] Encode()
    {
        var encoder = new PngBitmapEncoder();
        // The stride is Width * 4 because Bgra32 uses four bytes per pixel. For example, a
        // 3-pixel-wide row takes 12 bytes.
        encoder.Frames.Add(BitmapFrame.Create(BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgra32, null, Bgra, Width * 4)));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    public static FilledPixels? FromPng(byte[] png, int width, int height)
    {
        // Returns null when the size is not positive, when the decoded size differs from the
        // expected one, or when decoding throws anything other than OutOfMemoryException.
        if (width <= 0 || height <= 0) return null;
        try
        {
            using var stream = new MemoryStream(png);
            BitmapSource image = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            if (image.PixelWidth != width || image.PixelHeight != height) return null;
            // Other pixel formats are converted to Bgra32 so that Bgra keeps one layout.
            if (image.Format != PixelFormats.Bgra32) image = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
            var pixels = new byte[width * height * 4];
            image.CopyPixels(pixels, width * 4, 0);
            // The given PNG bytes become the cached Png, so Png returns them without encoding the
            // pixels again.
            return new(width, height, pixels) { _png = png };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    public bool Equals(FilledPixels? other)
        => ReferenceEquals(this, other) || (other is not null && Width == other.Width && Height == other.Height && Bgra.AsSpan().SequenceEqual(other.Bgra));
    public override bool Equals(object? obj) => Equals(obj as FilledPixels);
    /// <summary>
    /// Only the array length is hashed, so objects that Equals finds equal always get the same
    /// hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Width, Height, Bgra.Length);
    static bool AnyClear(byte[] pixels)
    {
        for (var i = 3; i < pixels.Length; i += 4)
            if (pixels[i] < 255) return true;
        return false;
    }
}
