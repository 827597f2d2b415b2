using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BelsaRel.Editor;

/// <summary>
/// The sampled picture, for the eyedropper to read a colour back from: CopyPixels into a
/// Pbgra32 byte array, one pixel per four bytes, (0,0) at the top-left.
/// </summary>
internal sealed class PixelReader
{
    private readonly byte[] _pixels;
    private readonly int _width;
    private readonly int _height;

    public PixelReader(BitmapSource image)
    {
        // Converting guarantees the four-byte BGRA, premultiplied layout that ColorAt indexes.
        var source = image.Format == PixelFormats.Pbgra32
            ? image : new FormatConvertedBitmap(image, PixelFormats.Pbgra32, null, 0);
        _width = source.PixelWidth;
        _height = source.PixelHeight;
        // The pixels are copied once here. Later changes to the image are not seen.
        _pixels = new byte[_width * _height * 4];
        source.CopyPixels(_pixels, _width * 4, 0);
    }

    /// <summary>The pictured colour under a point, in picture coordinates; null off the
    /// picture, for a NaN point and for a fully transparent pixel.</summary>
    public Color? ColorAt(Point point)
    {
        if (double.IsNaN(point.X) || double.IsNaN(point.Y)) return null;
        // Floor, not a cast, so -0.5 becomes -1 and is rejected rather than read as column 0.
        var x = (int)Math.Floor(point.X);
        var y = (int)Math.Floor(point.Y);
        if (x < 0 || y < 0 || x >= _width || y >= _height) return null;
        var i = (y * _width + x) * 4;
        var alpha = _pixels[i + 3];
        // Pbgra32 is premultiplied: undo it for each channel.
        byte Channel(byte value) => (byte)Math.Min(255, (value * 255 + alpha / 2) / alpha);
        // Channel runs only when alpha is non-zero, so it never divides by zero. Bytes are B, G,
        // R, A, hence i+2 for red.
        return alpha == 0 ? null : Color.FromRgb(Channel(_pixels[i + 2]), Channel(_pixels[i + 1]), Channel(_pixels[i]));
    }
}
