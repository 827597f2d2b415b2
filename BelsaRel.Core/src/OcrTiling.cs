namespace BelsaRel.Core;

/// <summary>
/// The OCR engine limits the size of a single image, so tall captures are
/// fed as vertical strips instead, overlapping so no line falls on a seam
/// in both neighbours. Small captures are recognized at 2x for accuracy.
/// </summary>
public static class OcrTiling
{
    /// <summary>Widest image handed to the engine.</summary>
    public const int Widest = 5200;
    /// <summary>Tallest image handed to the engine.</summary>
    public const int Tallest = 2600;
    /// <summary>Strip overlap in scaled pixels.</summary>
    public const int Overlap = 160;
    public const int MaxStrips = 40;

    public static Layout For(int width, int height, double maxDimension)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        // Only captures under 2500×1500 are doubled. The factor is then lowered so the scaled
        // width stays within the widest limit. For example, width 10400 gives factor 0.5.
        var factor = height < 1500 && width < 2500 ? 2d : 1d;
        var widest = Math.Min(maxDimension, Widest);
        if (width * factor > widest) factor = widest / width;
        var scaledWidth = Math.Max(1, (int)Math.Round(width * factor));
        var scaledHeight = Math.Max(1, (int)Math.Round(height * factor));

        var strips = new List<Strip>();
        var tallest = (int)Math.Min(maxDimension, Tallest);
        if (scaledHeight <= tallest)
        {
            strips.Add(new Strip(0, scaledHeight, 0, scaledHeight));
        }
        else
        {
            // Each strip owns rows up to the middle of its overlap with the next one. With scaled
            // height 6000 and tallest 2600, strips start at 0, 2440 and 3400 and own 0–2520,
            // 2520–4960 and 4960–6000.
            var stride = tallest - Overlap;
            var keepFrom = 0;
            var top = 0;
            // Once MaxStrips strips exist the loop stops, and rows below the last KeepTo belong to
            // no strip.
            while (strips.Count < MaxStrips)
            {
                var final = top + tallest >= scaledHeight;
                // The final strip is aligned to the bottom, so its overlap with the previous strip
                // may be wider.
                if (final) top = scaledHeight - tallest;
                var keepTo = final ? scaledHeight : top + tallest - Overlap / 2;
                strips.Add(new Strip(top, tallest, keepFrom, keepTo));
                keepFrom = keepTo;
                if (final) break;
                top += stride;
            }
        }
        return new Layout(factor, scaledWidth, scaledHeight, strips);
    }

    /// <param name="Top">Strip offset in scaled pixels.</param>
    /// <param name="Height">Strip height in scaled pixels.</param>
    /// <param name="KeepFrom">First scaled row this strip owns.</param>
    /// <param name="KeepTo">Scaled row up to which this strip owns boxes.</param>
    public readonly record struct Strip(int Top, int Height, int KeepFrom, int KeepTo);
    public sealed record Layout(double Factor, int Width, int Height, IReadOnlyList<Strip> Strips);
}
