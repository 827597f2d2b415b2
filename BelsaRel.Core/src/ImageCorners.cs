namespace BelsaRel.Core;

/// <summary>
/// Reads the alpha of a captured frame to tell whether it shows a window with
/// transparent surroundings, and where that window lies.
/// </summary>
public static class ImageCorners
{
    /// <summary>
    /// Whether the top-left pixel of the frame is not effectively opaque. A
    /// window shadow is partially transparent and so is anti-aliased rounding,
    /// so only an alpha of 250 or more counts as covered.
    /// </summary>
    public static bool HasTransparentCorner(PixelFrame frame) =>
        frame.Width > 0 && frame.Height > 0 && frame.Pixels[3] < 250;

    /// <summary>
    /// The bounding box of pixels that still show the window — walking the two
    /// centre lines in from each edge. The whole frame when no opaque pixel is
    /// found.
    /// </summary>
    public static (int X, int Y, int Width, int Height) WindowBounds(PixelFrame frame)
    {
        // Alpha is the fourth byte of each BGRA pixel, and rows are Stride bytes apart.
        bool Opaque(int x, int y) => frame.Pixels[y * frame.Stride + x * 4 + 3] >= 250;

        // Only the two centre lines are probed, so a window whose middle row or column is
        // transparent shows up smaller than it is.
        int middleX = frame.Width / 2, middleY = frame.Height / 2;
        // The right and bottom scans stop at left and top, so a line with a single opaque pixel
        // gives a width or height of 1.
        int left = 0, right = frame.Width - 1, top = 0, bottom = frame.Height - 1;
        while (left <= right && !Opaque(left, middleY)) left++;
        while (right > left && !Opaque(right, middleY)) right--;
        while (top <= bottom && !Opaque(middleX, top)) top++;
        while (bottom > top && !Opaque(middleX, bottom)) bottom--;

        // When the middle row has no opaque pixel, left ends at Width, past right, and the whole
        // frame is returned.
        return left <= right && top <= bottom
            ? (left, top, right - left + 1, bottom - top + 1)
            : (0, 0, frame.Width, frame.Height);
    }
}
