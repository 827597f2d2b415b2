/*
 * Renders a stamp into a 48×48 bitmap for a palette swatch with Stamps.Draw and draws its optional
 * text label on top; each result is cached by symbol, text and color.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace BelsaRel.Editor;

/// <summary>Palette swatches for stamps, drawn with the same code that draws them on the canvas.</summary>
internal static class StampImages
{
    /// <summary>
    /// Only Get adds entries and none are removed, so one bitmap is kept for each distinct
    /// combination.
    /// </summary>
    private static readonly Dictionary<(string, string?, Color), Bitmap> s_made = [];

    public static Bitmap Get(string symbol, string? text, Color color)
    {
        if (s_made.TryGetValue((symbol, text, color), out var cached)) return cached;
        using var surface = new SKBitmap(new SKImageInfo(48, 48, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(surface);
        canvas.Clear(SKColors.Transparent);

        var sk = Renderer.Sk(color);
        // Key stamps use a wide 48×26 band centred vertically; other symbols fill the square minus
        // a 2-pixel margin.
        var rect = Stamps.IsKey(symbol) ? new Rect(0, 12, 48, 26) : new Rect(2, 2, 44, 44);
        Stamps.Draw(canvas, new StampShape(symbol, rect, text), sk);
        if (text is not null)
        {
            var label = text;
            var (face, _) = Layouts.KeyFace(rect);
            using var font = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold),
                (float)Math.Min(Layouts.KeyFontSize(rect.Height) * 1.3, 11));
            using var paint = new SKPaint { IsAntialias = true, Color = sk };
            var width = font.MeasureText(label);
            // Centred on the key face by the measured width; adding 0.35 of the font size to the
            // centre lowers the baseline so the letters sit near the middle.
            canvas.DrawText(label, (float)(face.Center.X - width / 2), (float)(face.Center.Y + font.Size * 0.35), font, paint);
        }
        return s_made[(symbol, text, color)] = Foundation.Images.FromSkia(surface);
    }
}
