namespace BelsaRel.Core;

/// <summary>
/// The orientation of an image: a number of right angle turns and an
/// optional horizontal flip.
/// </summary>
/// <remarks>
/// <para>
/// The flip is applied first, then the clockwise turns. Every orientation
/// has an inverse, and two orientations combine with <see cref="Then"/>.
/// </para>
/// </remarks>
public readonly record struct ImageOrientation
{
    /// <param name="quarterTurns">
    /// The number of clockwise right angle turns; a negative value means
    /// counter-clockwise. Any whole number - it is kept within <c>0..3</c>.
    /// </param>
    /// <param name="mirrored">Whether the image is mirrored horizontally.</param>
    public ImageOrientation(int quarterTurns, bool mirrored)
    {
        // C# % keeps the sign of the dividend, so adding 4 before the second % brings negatives
        // into range. -5 % 4 = -1, then 3.
        QuarterTurns = ((quarterTurns % 4) + 4) % 4;
        Mirrored = mirrored;
    }

    /// <summary>The number of clockwise right angle turns; <c>0..3</c>.</summary>
    public int QuarterTurns { get; }

    /// <summary>Whether the image is mirrored horizontally.</summary>
    public bool Mirrored { get; }

    /// <summary>No turn and no flip.</summary>
    public static ImageOrientation Identity => default;

    /// <summary>One clockwise right angle turn.</summary>
    public static ImageOrientation RotateRight => new(1, false);

    /// <summary>One counter-clockwise right angle turn.</summary>
    public static ImageOrientation RotateLeft => new(3, false);

    /// <summary>A horizontal flip.</summary>
    public static ImageOrientation FlipHorizontal => new(0, true);

    /// <summary>A horizontal flip and a half-turn = the vertical one.</summary>
    public static ImageOrientation FlipVertical => new(2, true);

    /// <summary>Whether no correction is needed at all.</summary>
    public bool IsIdentity => QuarterTurns == 0 && !Mirrored;

    /// <summary>Whether the turn swaps the width and the height.</summary>
    public bool SwapsSides => QuarterTurns % 2 == 1;

    /// <summary>The number of degrees the correction is: <c>0</c>, <c>90</c>, <c>180</c> and <c>270</c>.</summary>
    public int Degrees => QuarterTurns * 90;

    /// <summary>The orientation after applying <paramref name="next"/> to the picture.</summary>
    public ImageOrientation Then(ImageOrientation next) => new(
        next.QuarterTurns + (next.Mirrored ? -QuarterTurns : QuarterTurns),
        Mirrored ^ next.Mirrored);

    /// <summary>The orientation undoing this one.</summary>
    public ImageOrientation Inverse => Mirrored ? this : new(-QuarterTurns, false);

    /// <summary>
    /// The state of the image for display: its number of degrees and
    /// the flip, when it has one.
    /// </summary>
    public override string ToString() => Mirrored
        ? $"flipped, {Degrees} degrees"
        : $"{Degrees} degrees";

    /// <summary>
    /// The orientation from the degrees an image has been turned and
    /// whether it has been flipped.
    /// </summary>
    /// <param name="degrees">
    /// The clockwise number of degrees; a multiple of ninety. A value between
    /// is rounded to the nearest one.
    /// </param>
    public static ImageOrientation From(int degrees, bool flipHorizontal, bool flipVertical) =>
        (flipHorizontal ? FlipHorizontal : Identity).Then(flipVertical ? FlipVertical : Identity).Then(new((int)Math.Round(degrees / 90.0, MidpointRounding.AwayFromZero), false));

    /// <summary>The size of an image once corrected - sides are swapped on a turn.</summary>
    public (double Width, double Height) Size(double width, double height) =>
        SwapsSides ? (height, width) : (width, height);

    /// <summary>The size of an image once corrected, in whole pixels.</summary>
    public (int Width, int Height) Size(int width, int height) =>
        SwapsSides ? (height, width) : (width, height);

    /// <summary>
    /// Where a point of the image lands once the orientation is applied.
    /// It takes the size of the image before the correction - the turn
    /// needs both sides.
    /// </summary>
    public (double X, double Y) Map(double x, double y, double width, double height)
    {
        // The flip comes before the turns, as the type's remarks say. Points are continuous, so
        // edge 0 maps to edge width.
        if (Mirrored)
        {
            x = width - x;
        }

        // Each clockwise turn maps (x, y) to (height - y, x) and swaps the sides, so the next turn
        // uses the turned size. In 100×50, (10, 0) becomes (50, 10).
        for (var turn = 0; turn < QuarterTurns; turn++)
        {
            (x, y) = (height - y, x);
            (width, height) = (height, width);
        }

        return (x, y);
    }

    /// <summary>
    /// The rectangle of the original image as it lies on the corrected one.
    /// </summary>
    public (double X, double Y, double Width, double Height) MapRect(
        double x, double y, double w, double h, double width, double height)
    {
        // Opposite corners are mapped; Min and Abs are needed because a turn or flip can make
        // either corner the top-left one.
        var (x1, y1) = Map(x, y, width, height);
        var (x2, y2) = Map(x + w, y + h, width, height);
        return (Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
    }

    /// <summary>
    /// Where a pixel of the image lands once the orientation is applied -
    /// takes the size of the image before the correction.
    /// </summary>
    public (int X, int Y) MapPixel(int x, int y, int width, int height)
    {
        if (Mirrored)
        {
            // Pixel indices run from 0 to width - 1, hence the extra 1. Mirroring column 0 of a
            // 4-wide row gives 3.
            x = width - 1 - x;
        }

        for (var turn = 0; turn < QuarterTurns; turn++)
        {
            (x, y) = (height - 1 - y, x);
            (width, height) = (height, width);
        }

        return (x, y);
    }

    /// <summary>
    /// The pixels, 32-bit each, rearranged by the orientation. The rows are
    /// processed in parallel.
    /// </summary>
    public byte[] Apply(byte[] pixels, int width, int height)
    {
        // The long product keeps a large size from overflowing int in the check.
        if (pixels.Length < (long)width * height * 4)
        {
            throw new ArgumentException("Fewer pixels than the size says.", nameof(pixels));
        }

        var result = new byte[(long)width * height * 4];
        // A zero side gives an empty result and skips the parallel pass.
        if (width <= 0 || height <= 0)
        {
            return result;
        }

        // Only the new width is needed, as the row stride of the destination.
        var (newWidth, _) = Size(width, height);

        // The destination address is linear in the row and the column: the
        // step along a row, the step down a column and the address of the
        // first pixel are computed once, so each pixel is a few additions
        // and a copy of four bytes.
        var origin = MapPixel(0, 0, width, height);
        // The mapping is affine. For one right turn of 4×3, origin (2,0), (1,0) maps to (2,1) and
        // (0,1) to (1,0), so the column step is (0,1) and the row step (-1,0).
        var (ax, ay) = MapPixel(1, 0, width, height);
        var (bx, by) = MapPixel(0, 1, width, height);
        ax -= origin.X;
        ay -= origin.Y;
        bx -= origin.X;
        by -= origin.Y;

        // The mapping is one-to-one, so no two rows write the same destination pixel.
        Parallel.For(0, height, y =>
        {
            // A span cannot be captured by a lambda, so each iteration builds its own views from
            // the arrays.
            var source = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(
                pixels.AsSpan(y * width * 4, width * 4));
            var destination = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(result.AsSpan());
            var rowX = origin.X + bx * y;
            var rowY = origin.Y + by * y;
            for (var x = 0; x < width; x++)
            {
                // Copying a whole uint moves the four bytes together, so the channel order is kept
                // whatever it is.
                destination[(rowY + ay * x) * newWidth + rowX + ax * x] = source[x];
            }
        });
        return result;
    }
}
