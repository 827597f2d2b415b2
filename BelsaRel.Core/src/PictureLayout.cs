namespace BelsaRel.Core;

/// <summary>
/// The sizes of a picture shown on screen and of a window shown beside it.
/// </summary>
public static class PictureLayout
{
    /// <summary>
    /// The longest side of a picture in points before the screen scale is applied.
    /// </summary>
    public const double MaximumSide = 4000;

    /// <summary>
    /// The size of a picture in points - its pixels divided by its scale,
    /// the longer side limited to <see cref="MaximumSide"/>, then multiplied
    /// by the screen scale.
    /// </summary>
    /// <remarks>
    /// Both sides are rounded to whole numbers and are at least one.
    /// </remarks>
    public static (double Width, double Height) Size(int pixelWidth, int pixelHeight, double pictureScale, double scale)
    {
        // An empty or negative size gives (0, 0), the one case not raised to at least one.
        if (pixelWidth <= 0 || pixelHeight <= 0)
        {
            return (0, 0);
        }

        // A picture scale that is not positive or not finite counts as 1.
        var divisor = pictureScale > 0 && double.IsFinite(pictureScale) ? pictureScale : 1;
        var width = pixelWidth / divisor;
        var height = pixelHeight / divisor;
        var side = Math.Max(width, height);
        // Both sides shrink by the same factor; 10000×5000 pixels at scale 1 become 4000×2000
        // before the screen scale.
        if (side > MaximumSide)
        {
            width *= MaximumSide / side;
            height *= MaximumSide / side;
        }

        // A very thin picture still gets one point on its short side.
        return (Math.Max(1, Math.Round(width * scale, MidpointRounding.AwayFromZero)),
            Math.Max(1, Math.Round(height * scale, MidpointRounding.AwayFromZero)));
    }

    /// <summary>
    /// The layout of a window shown beside a picture of the given size: the
    /// width with the scaled gap added, the offset past the picture and the
    /// gap, and - when the picture is taller than the window - how far it rises
    /// above the window, the last two in whole points.
    /// </summary>
    /// <remarks>
    /// The returned height is zero; only the width grows by the gap.
    /// </remarks>
    public static (double Width, double Height, int Gap, int Rise) Beside(
        double width, double height, double pictureWidth, double pictureHeight, double scale)
    {
        // The gap is rounded after scaling, so scale 1.5 gives 30.
        var gap = Math.Round(Gap * scale, MidpointRounding.AwayFromZero);
        // The offset is rounded up, so 30 + 200.4 gives 231.
        var gapPixels = (int)Math.Ceiling(gap + pictureWidth);
        // The rise is zero when the picture is no taller than the window.
        var risePixels = (int)Math.Max(0, Math.Ceiling(pictureHeight - height));

        return (width + gap, 0, gapPixels, risePixels);
    }

    /// <summary>The gap between the picture and the window, in points.</summary>
    public const double Gap = 20;
}
