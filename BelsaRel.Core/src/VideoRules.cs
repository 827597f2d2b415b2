/*
 * Checks frame size and rate against fixed macroblock-per-frame and macroblock-per-second limits,
 * and shrinks dimensions to even sizes that fit them.
 */
namespace BelsaRel.Core;

public static class VideoRules
{
    public static bool NeedsHevc(int width, int height, int fps)
    {
        double macroblocks = Math.Ceiling(width / 16.0) * Math.Ceiling(height / 16.0);
        return macroblocks > 36864 ||
               macroblocks * fps > 2073600;
    }

    public static (int Width, int Height, int Fps) H264Fit(int width, int height, int fps)
    {
        fps = Math.Clamp(fps, 1, 60);
        double macroblocks = Math.Ceiling(width / 16.0) * Math.Ceiling(height / 16.0);
        // Macroblocks grow with the square of the scale, hence the root. For example, 7680x4320 at
        // 30 fps gives 129600 blocks and a fit of about 0.533, which becomes 0.523 after the
        // margin and yields 4014x2256.
        double fit = Math.Min(1,
            Math.Sqrt(Math.Min(36864 / macroblocks,
                2073600 / (macroblocks * fps))));
        if (fit < 1) fit *= 0.98;

        var size = EvenSize((int)(width * fit), (int)(height * fit));
        return (size.Width, size.Height, fps);
    }

    public static (int Width, int Height) EvenSize(int width, int height)
        => (Math.Max(2, width / 2 * 2), Math.Max(2, height / 2 * 2));
}
