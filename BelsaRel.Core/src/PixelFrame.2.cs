namespace BelsaRel.Core;

/// <summary>
/// A captured frame as plain BGRA bytes.
///
/// Keeping frames as plain bytes lets the pixel logic be tested with
/// synthetic pixels and no capture session.
/// </summary>
public sealed class PixelFrame
{
    public PixelFrame(int width, int height, byte[] pixels)
    {
        // A larger buffer is accepted, but Stride still assumes rows are packed with no padding.
        if (pixels.Length < width * height * 4)
            throw new ArgumentException("Pixel buffer is smaller than width * height * 4.", nameof(pixels));
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    /// <summary>
    /// Width * height * 4 is int arithmetic and can overflow for very large frames.
    /// </summary>
    public PixelFrame(int width, int height) : this(width, height, new byte[width * height * 4]) { }

    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }
    public int Stride => Width * 4;

    /// <summary>
    /// Copies rows [start, start+count) into a new frame.
    /// </summary>
    public PixelFrame CopyRows(int start, int count)
    {
        // Rows that fall outside the source make BlockCopy throw rather than give a short frame.
        var output = new PixelFrame(Width, count);
        Buffer.BlockCopy(Pixels, start * Stride, output.Pixels, 0, count * Stride);
        return output;
    }

    /// <summary>Copies pieces top-to-bottom into one frame; they must share a width.</summary>
    public static PixelFrame Stack(IReadOnlyList<PixelFrame> pieces)
    {
        // An empty list throws here. Pieces are packed without a check on their width.
        var output = new PixelFrame(pieces[0].Width, pieces.Sum(p => p.Height));
        int at = 0;
        foreach (var piece in pieces)
        {
            Buffer.BlockCopy(piece.Pixels, 0, output.Pixels, at, piece.Height * piece.Stride);
            at += piece.Height * piece.Stride;
        }
        return output;
    }

    /// <summary>Nearest-neighbour scale so the width is at most the given value.</summary>
    public PixelFrame ScaledToWidth(int width)
    {
        // Returns the same instance with no copy, so a caller that writes to the result also
        // writes to the source.
        if (width >= Width) return this;
        double ratio = (double)width / Width;
        // Height never drops below 1: 1000x3 scaled to width 100 gives 100x1.
        int outHeight = Math.Max(1, (int)Math.Round(Height * ratio));
        var output = new PixelFrame(width, outHeight);
        for (int y = 0; y < outHeight; y++)
        {
            // Min keeps the index inside the source when dividing by the ratio rounds upward.
            int sourceY = Math.Min(Height - 1, (int)(y / ratio));
            for (int x = 0; x < width; x++)
            {
                int sourceX = Math.Min(Width - 1, (int)(x / ratio));
                Buffer.BlockCopy(Pixels, sourceY * Stride + sourceX * 4, output.Pixels, y * output.Stride + x * 4, 4);
            }
        }
        return output;
    }
}
