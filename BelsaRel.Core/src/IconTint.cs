namespace BelsaRel.Core;

/// <summary>
/// Darkens near-white, low-saturation pixels in a BGRA32 buffer. Saturated pixels are kept,
/// and pixels matching the selection blue are never recolored. Neither are near-white pixels
/// directly below a kept blue region.
/// </summary>
public static class IconTint
{
    public static void Darken(byte[] bgra, int width)
    {
        // Width must be positive; bytes past the last full row are ignored.
        var height = bgra.Length / 4 / width;
        // Reads come from this copy, so pixels already darkened never change the saturation or
        // blue tests of later pixels.
        var source = (byte[])bgra.Clone();
        var marked = new bool[width * height];

        // The gray target depends on each pixel's own brightness, and the blue channel keeps
        // a small cast so the shadow doesn't turn flat gray.
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var i = (y * width + x) * 4;
                var blue = source[i] / 255.0;
                var green = source[i + 1] / 255.0;
                var red = source[i + 2] / 255.0;
                var max = Math.Max(red, Math.Max(green, blue));
                var min = Math.Min(red, Math.Min(green, blue));
                var saturation = max == 0 ? 0 : (max - min) / max;
                // Low-saturation pixels blend toward gray; saturated pixels pass through unchanged.
                var strength = Math.Clamp(1 - (saturation - 0.05) / 0.07, 0, 1);
                // Near-white pixels directly below a marked pixel extend the marked region.
                var fromAbove = blue >= red && min >= 0.96 && y > 0 && marked[i / 4 - width];
                if (IsSelectionBlue(source, i) || fromAbove)
                {
                    marked[i / 4] = true;
                    continue;
                }
                if (strength == 0) continue;
                // Pure white (max 1) targets 0.16, about 41; max 0.9 targets 0.21. Alpha is never
                // written.
                var target = 0.16 + (1 - max) * 0.5;
                // Pixels already at or below their target are dark and stay as they are.
                if (target >= max) continue;
                bgra[i] = ToByte(blue + (target + 0.012 - blue) * strength);
                bgra[i + 1] = ToByte(green + (target - green) * strength);
                bgra[i + 2] = ToByte(red + (target - red) * strength);
            }
        }
    }

    // Matches opaque, bright pixels where blue is the dominant channel and its lead over the
    // weaker of red and green stays within a moderate band.
    private static bool IsSelectionBlue(byte[] bgra, int i)
    {
        var blue = bgra[i];
        var green = bgra[i + 1];
        var red = bgra[i + 2];
        if (bgra[i + 3] < 255 || blue < green || blue < red || blue < 200) return false;
        // For example, blue 255 with the weaker channel at 200 gives 55/255, about 0.22, which is
        // kept.
        var lead = (double)(blue - Math.Min(red, green)) / blue;
        return lead is >= 0.08 and <= 0.45;
    }

    private static byte ToByte(double value) => (byte)Math.Round(255 * Math.Clamp(value, 0, 1));
}
