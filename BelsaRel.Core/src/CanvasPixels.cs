namespace BelsaRel.Core;

/// <summary>
/// The copy of a part of a picture onto a larger canvas - the pixels of the
/// picture are carried onto a canvas with an inset on all four sides.
/// </summary>
public static class CanvasPixels
{
    /// <summary>
    /// A new picture: the given source rectangle at the given inset from the
    /// left and top edge, all the rest filled with the given colour. The
    /// source rectangle may reach outside the picture - only its overlap with
    /// the picture is copied. A negative inset counts as zero.
    /// </summary>
    /// <param name="pixels">The picture in 32-bit pixels, row by row.</param>
    /// <param name="sx">The left edge of the copied rectangle; may be negative.</param>
    /// <param name="sy">The top edge of the copied rectangle; may be negative.</param>
    /// <param name="sw">The width of the copied rectangle; the source width may be fewer.</param>
    /// <param name="sh">The height of the copied rectangle; the source height may be fewer.</param>
    /// <param name="top">The canvas inset on the top edge.</param>
    /// <param name="bottom">The canvas inset on the bottom edge.</param>
    /// <param name="left">The canvas inset on the left edge.</param>
    /// <param name="right">The canvas inset on the right edge.</param>
    /// <param name="fill">The background colour - premultiplied, 32-bit.</param>
    /// <returns>The new picture in the same layout and its size in pixels.</returns>
    /// <remarks>
    /// The copy is ranged by the overlap of the source rectangle and the source
    /// picture. The rest of the canvas is the fill, so each copied pixel is
    /// written once. Each destination row is one block move.
    /// </remarks>
    /// <exception cref="ArgumentException">
    /// When the count of <paramref name="pixels"/> is fewer than the size says.
    /// </exception>
    public static (byte[] Pixels, int Width, int Height) Pad(
        byte[] pixels, int width, int height,
        int sx, int sy, int sw, int sh,
        int top, int bottom, int left, int right,
        uint fill)
    {
        // The overlap of the copied rectangle with the whole source picture,
        // so a negative source edge cannot copy wrapped pixels of the rows
        // above or below in.
        int X(int v) => Math.Clamp(v, 0, width);
        int Y(int v) => Math.Clamp(v, 0, height);
        var srcX0 = X(sx);
        var srcY0 = Y(sy);
        // With Max(sw, 0) the end is never left of the start, so the kept width is never negative.
        // For sx = -5, sw = 20 and width 10, columns 0 to 10 are kept.
        var srcX1 = X(sx + Math.Max(sw, 0));
        var srcY1 = Y(sy + Math.Max(sh, 0));
        var keptWidth = srcX1 - srcX0;
        var keptHeight = srcY1 - srcY0;
        // A negative inset would make the canvas narrower than the kept rectangle and the row
        // copies would overlap.
        top = Math.Max(top, 0);
        bottom = Math.Max(bottom, 0);
        left = Math.Max(left, 0);
        right = Math.Max(right, 0);

        // A kept 100×50 with ten on every side gives 120×70.
        var newWidth = keptWidth + left + right;
        var newHeight = keptHeight + top + bottom;
        // The long product keeps the byte count from overflowing int.
        var result = new byte[(long)newWidth * newHeight * 4];
        // Nothing kept and no insets give an empty picture.
        if (newWidth <= 0 || newHeight <= 0)
        {
            return (result, newWidth, newHeight);
        }

        // A new array is already zero, so a zero fill needs no pass.
        if (fill != 0)
        {
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(result.AsSpan()).Fill(fill);
        }

        // The source offset is row srcY0 + row, column srcX0. The destination is shifted down by
        // top rows and right by left columns.
        for (var row = 0; row < keptHeight; row++)
        {
            // The rows are already in the layout the copy is of - one block
            // move each.
            Buffer.BlockCopy(pixels, ((srcY0 + row) * width + srcX0) * 4,
                result, ((top + row) * newWidth + left) * 4, keptWidth * 4);
        }

        return (result, newWidth, newHeight);
    }

    /// <summary>
    /// A colour in the layout the copy moves - 32-bit, premultiplied.
    /// </summary>
    public static uint Premultiplied(byte a, byte r, byte g, byte b)
    {
        // Adding 127 rounds channel × alpha / 255 to the nearest whole value. 255 × 128 gives
        // (32640 + 127) / 255 = 128, and the result never exceeds 255.
        uint P(byte channel, byte alpha) => (uint)((channel * alpha + 127) / 255);
        // Alpha is in the top eight bits, then red, green and blue.
        return ((uint)a << 24) | (P(r, a) << 16) | (P(g, a) << 8) | P(b, a);
    }
}
