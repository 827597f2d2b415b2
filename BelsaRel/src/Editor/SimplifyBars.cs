using System.Windows;
using System.Windows.Media;

namespace BelsaRel.Editor;

/// <summary>
/// The bar drawn over a line of text: full width of the line's box, the ink sampled from the line's
/// own pixels, the paper as its fill.
/// </summary>
internal static class SimplifyBars
{
    public const double Opacity = 0.4;

    /// <summary>
    /// Thickness is 55% of the line's pixel height, at least 2 px. A 20 px line at scale 2 (Height
    /// 40) gives 11 px, or 22 in scaled units.
    /// </summary>
    public static Rect Bar(Rect rect, double scale)
    {
        double thickness = Math.Max(2, Geo.Round(rect.Height / scale * 0.55)) * scale;
        // The bar is centred vertically on the line box.
        return new Rect(rect.X, rect.Y + rect.Height / 2 - thickness / 2, rect.Width, thickness);
    }

    /// <summary>A line's box in image space, padded by a pixel and clamped to the image.</summary>
    public static Rect LineRect(Rect box, Rect image, double scale)
    {
        Rect padded = Geo.Integral(Geo.Inset(new Rect(
            box.X / scale, box.Y / scale, box.Width / scale, box.Height / scale), -1, -1));
        // Returns Rect.Empty when the padded box falls wholly outside the image.
        return Rect.Intersect(new Rect(
            padded.X * scale, padded.Y * scale, padded.Width * scale, padded.Height * scale), image);
    }

    /// <summary>
    /// The two colors of a line: paper = the most common 16-level color bin inside the box, ink = the
    /// most common bin at least 6 steps off that paper.
    /// </summary>
    public static (Color Ink, Color Paper) InkAndPaper(PixelBuffer image, Rect rect)
    {
        Color paper;
        Color fallback = ColorMath.FromHex(0x1C1C1E);
        Int32Rect pixels = ImageEdits.PixelRect(rect);
        int ox = Math.Max(pixels.X, 0), oy = Math.Max(pixels.Y, 0);
        // The sampled area is clamped to the buffer, so reads never leave the pixel array.
        int ex = Math.Min(pixels.X + pixels.Width, image.Width), ey = Math.Min(pixels.Y + pixels.Height, image.Height);

        // With nothing to sample, the result is dark ink on white paper.
        if (pixels.IsEmpty || ex <= ox || ey <= oy) return (fallback, Colors.White);

        // Counts and channel sums per 16-level bin, on un-premultiplied RGB.
        var counts = new Dictionary<int, int>();
        var sums = new Dictionary<int, (long R, long G, long B)>();
        // First-seen order, together with the strict > in TopBin, makes ties go to the earliest
        // bin found.
        var order = new List<int>();
        byte[] pixelBytes = image.Pixels;

        for (int y = oy; y < ey; y++)
        for (int x = ox; x < ex; x++)
        {
            // Four bytes per pixel in B, G, R, A order, with rows exactly Width·4 bytes.
            int i = (y * image.Width + x) * 4;
            int a = pixelBytes[i + 3];
            // Pixels under half opacity are skipped, which also keeps the division below from
            // hitting zero alpha.
            if (a < 128) continue;

            // The channels are un-premultiplied and capped at 255 against rounding overshoot.
            int r = Math.Min(pixelBytes[i + 2] * 255 / a, 255), g = Math.Min(pixelBytes[i + 1] * 255 / a, 255), b = Math.Min(pixelBytes[i] * 255 / a, 255);
            // This is a 12-bit key of 4 bits per channel. For example, r=200, g=16, b=255 gives
            // 0xC1F.
            int bin = (r >> 4) << 8 | (g >> 4) << 4 | (b >> 4);

            if (counts.TryGetValue(bin, out int count)) counts[bin] = count + 1;
            else { counts[bin] = 1; order.Add(bin); }

            (long R, long G, long B) sum = sums.GetValueOrDefault(bin);
            sums[bin] = (sum.R + r, sum.G + g, sum.B + b);
        }

        int? TopBin(IEnumerable<int> bins)
        {
            int? best = null;
            int bestCount = 0;
            foreach (int bin in bins) if (counts[bin] > bestCount) { best = bin; bestCount = counts[bin]; }
            return best;
        }

        Color Average(int bin)
        {
            (long R, long G, long B) sum = sums[bin];
            double count = counts[bin];
            // The colour is the average of the real pixels in the bin, not the bin's centre.
            return Color.FromRgb(Clamp(sum.R / count), Clamp(sum.G / count), Clamp(sum.B / count));
        }

        // If every pixel was skipped as transparent, the fallback pair is returned.
        if (TopBin(order) is { } paperBin) paper = Average(paperBin);
        else return (fallback, Colors.White);

        // Distance is the sum of per-channel level gaps. Paper 0xFFF against 0xDDE is 2+2+1 = 5,
        // which is not distinct.
        bool distinct(int bin) => Distance(bin, paperBin) >= 6;

        if (TopBin(order.Where(distinct)) is { } inkBin) return (Average(inkBin), paper);

        // A flat region: ink is whichever end of the luminance (Rec. 601) axis is farther from paper.
        double luma = (0.299 * paper.R + 0.587 * paper.G + 0.114 * paper.B) / 255.0;
        // Light paper gets the dark fallback ink, and dark paper gets white ink.
        return ((luma > 0.5 ? fallback : Colors.White), paper);
    }

    public static IReadOnlyList<Annotation> Annotations(
        IReadOnlyList<OcrLine> lines, PixelBuffer image, double scale, Rect imageRect)
    {
        var annotations = new List<Annotation>();

        foreach (var line in lines)
        {
            Rect rect = LineRect(line.Box, imageRect, scale);
            // Lines under 2 px in either dimension are skipped.
            if (rect.IsEmpty || rect.Width < 2 * scale || rect.Height < 2 * scale) continue;

            var (ink, paper) = InkAndPaper(image, rect);
            annotations.Add(new Annotation(
                new BoxShape(BoxKind.TextBar, rect, paper), ink,
                5, false, TextStyle.Plain, scale));
        }

        return annotations;
    }

    internal static byte Clamp(double v) => (byte)Math.Clamp(Geo.Round(v), 0, 255);

    internal static int Distance(int a, int b) =>
        Math.Abs((a >> 8 & 0xF) - (b >> 8 & 0xF)) + Math.Abs((a >> 4 & 0xF) - (b >> 4 & 0xF)) + Math.Abs((a & 0xF) - (b & 0xF));
}

// A stamp in the palette: its symbol and an optional label.
internal sealed record StampEntry(string Symbol, string? Text)
{
    public bool IsKeyCap => Symbol == Stamps.KeyCap;

    /// <summary>
    /// Only a null Text falls back to the symbol's title. An empty Text is kept as it is.
    /// </summary>
    public string Title => Text ?? Stamps.Title(Symbol);
}
