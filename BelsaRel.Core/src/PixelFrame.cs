/*
 * Stores an image as a flat row-major buffer of four bytes per pixel, and can cut it into row
 * bands, stack bands back into one frame, or shrink it by nearest-neighbour sampling.
 */
namespace BelsaRel.Core;

public sealed class PixelFrame
{
    public int Width { get; }
    public int Height { get; }
    public byte[] Pixels { get; }

    public PixelFrame(int width, int height, byte[] pixels)
    {
        // Only a minimum size is enforced, so a longer buffer is accepted and kept as given.
        if (pixels.Length < width * height * 4)
        {
            throw new ArgumentException("Pixel buffer is smaller than width * height * 4.", nameof(pixels));
        }

        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public PixelFrame(int width, int height)
        : this(width, height, new byte[width * height * 4])
    {
    }

    public int Stride => Width * 4;

    public PixelFrame CopyRows(int start, int count)
    {
        var piece = new PixelFrame(Width, count);
        // Rows are contiguous, so the band is a single block copy.
        Buffer.BlockCopy(Pixels, start * Stride, piece.Pixels, 0, count * Stride);
        return piece;
    }

    public static PixelFrame Stack(IReadOnlyList<PixelFrame> pieces)
    {
        // The width comes from the first piece, so the list must not be empty and every piece must
        // share that width.
        var frame = new PixelFrame(pieces[0].Width, pieces.Sum(piece => piece.Height));
        var offset = 0;
        foreach (var piece in pieces)
        {
            Buffer.BlockCopy(piece.Pixels, 0, frame.Pixels, offset, piece.Height * piece.Stride);
            offset += piece.Height * piece.Stride;
        }

        return frame;
    }

    public PixelFrame ScaledToWidth(int width)
    {
        if (width >= Width)
        {
            // This returns the same instance rather than a copy when no shrink is needed.
            return this;
        }

        var ratio = (double)width / Width;
        var height = Math.Max(1, (int)Math.Round(Height * ratio));
        var scaled = new PixelFrame(width, height);
        for (var y = 0; y < height; y++)
        {
            // For example, 1000 to 500 wide gives a ratio of 0.5, so output row 3 samples source
            // row 6.
            var sourceY = Math.Min(Height - 1, (int)(y / ratio));
            for (var x = 0; x < width; x++)
            {
                var sourceX = Math.Min(Width - 1, (int)(x / ratio));
                Buffer.BlockCopy(Pixels, sourceY * Stride + sourceX * 4,
                    scaled.Pixels, y * scaled.Stride + x * 4, 4);
            }
        }

        return scaled;
    }
}
