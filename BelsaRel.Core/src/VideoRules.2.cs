namespace BelsaRel.Core;

/// <summary>
/// Decisions about a recording's geometry.
///
/// H.264 (level 5.2) allows 36 864 16x16 macroblocks a frame and 2 073 600 a
/// second. Fitting by block count and rate together keeps the display's own
/// aspect while scaling a recording down until it stays H.264-playable.
/// </summary>
public static class VideoRules
{
    public static bool NeedsHevc(int width, int height, int fps)
    {
        // Partial blocks count in full: 1920x1080 is 120 x 68 = 8 160 blocks.
        double blocks = Math.Ceiling(width / 16d) * Math.Ceiling(height / 16d);
        return blocks > 36864 || blocks * fps > 2073600;
    }

    public static (int Width, int Height, int Fps) H264Fit(int width, int height, int fps)
    {
        // The fit assumes at most 60 fps, so a higher rate is clamped down before the size is
        // worked out.
        fps = Math.Clamp(fps, 1, 60);
        double blocks = Math.Ceiling(width / 16d) * Math.Ceiling(height / 16d);
        // Block count falls with the square of the scale, hence the square root. 7680x4320 is 129
        // 600 blocks, giving a ratio of about 0.53 before the margin.
        double ratio = Math.Min(1, Math.Sqrt(Math.Min(36864 / blocks, 2073600 / (blocks * fps))));
        if (ratio < 1) ratio *= 0.98;               // settle just under, never over, after rounding
        // The cast drops the fraction, so the size only ever rounds down.
        var (w, h) = EvenSize((int)(width * ratio), (int)(height * ratio));
        return (w, h, fps);
    }

    /// <summary>
    /// Odd sizes are rounded down to even, never below 2, to suit 4:2:0 chroma.
    /// </summary>
    public static (int Width, int Height) EvenSize(int width, int height) =>
        (Math.Max(2, width / 2 * 2), Math.Max(2, height / 2 * 2));
}
