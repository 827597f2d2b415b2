using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelsaRel.Core;
using BelsaRel.Resources;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace BelsaRel.Capturing;

/// <summary>A recognized word and its box in image pixels.</summary>
public sealed record RecognizedWord(string Text, Rect Box);

/// <summary>A recognized line: its text, its box in image pixels and its words.</summary>
public sealed record RecognizedLine(string Text, Rect Box, IReadOnlyList<RecognizedWord> Words);

/// <summary>
/// Lines and words with their boxes, for the editor's smart tools, and codes with their boxes,
/// read with Windows OCR and the core code reader.
/// </summary>
public static partial class TextRecognizer
{
    /// <summary>
    /// The text lines in the image, in the user's OCR language, with boxes in the image's pixels.
    /// Large images are read in overlapping strips; small ones at twice their size.
    /// </summary>
    public static async Task<IReadOnlyList<RecognizedLine>> RecognizeLinesAsync(BitmapSource image)
    {
        OcrEngine engine = OcrEngine.TryCreateFromUserProfileLanguages()
            ?? throw new TextReaderMissingException(Strings.Capturing_NoOcrLanguage);
        OcrTiling.Layout layout = OcrTiling.For(image.PixelWidth, image.PixelHeight, OcrEngine.MaxImageDimension);
        BitmapSource scaled = layout.Factor == 1 ? image
            : new TransformedBitmap(image, new ScaleTransform(layout.Factor, layout.Factor));
        if (scaled.CanFreeze && !scaled.IsFrozen) scaled.Freeze();
        int width = Math.Min(layout.Width, scaled.PixelWidth), height = Math.Min(layout.Height, scaled.PixelHeight);

        var lines = new List<RecognizedLine>();
        foreach (OcrTiling.Strip strip in layout.Strips)
        {
            int top = Math.Clamp(strip.Top, 0, height), rows = Math.Min(strip.Height, height - top);
            if (rows <= 0) continue;
            var part = new FormatConvertedBitmap(new CroppedBitmap(scaled, new Int32Rect(0, top, width, rows)), PixelFormats.Pbgra32, null, 0);
            var pixels = new byte[width * rows * 4];
            part.CopyPixels(pixels, width * 4, 0);
            using SoftwareBitmap bitmap = SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), BitmapPixelFormat.Bgra8, width, rows, BitmapAlphaMode.Premultiplied);
            OcrResult result = await engine.RecognizeAsync(bitmap);
            foreach (Windows.Media.Ocr.OcrLine line in result.Lines)
            {
                var words = line.Words.Select(word => new RecognizedWord(word.Text, new Rect(
                    word.BoundingRect.X / layout.Factor, (word.BoundingRect.Y + top) / layout.Factor,
                    word.BoundingRect.Width / layout.Factor, word.BoundingRect.Height / layout.Factor))).ToList();
                if (words.Count == 0) continue;
                Rect box = words.Select(w => w.Box).Aggregate(Rect.Union);
                // A line belongs to the strip that owns the row through its middle, so lines in an
                // overlap are read once.
                double middle = (box.Y + box.Height / 2) * layout.Factor;
                if (middle < strip.KeepFrom || middle >= strip.KeepTo) continue;
                lines.Add(new RecognizedLine(line.Text, box, words));
            }
        }
        return lines;
    }

    /// <summary>The QR codes and barcodes in the image, each with its box in the image's pixels.</summary>
    public static IReadOnlyList<LocatedCode> LocateCodes(BitmapSource image, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        var source = image.Format == PixelFormats.Bgra32 ? image : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        var pixels = new byte[source.PixelWidth * source.PixelHeight * 4];
        source.CopyPixels(pixels, source.PixelWidth * 4, 0);
        var codes = CodeReader.Locate(new PixelFrame(source.PixelWidth, source.PixelHeight, pixels), cancel);
        cancel.ThrowIfCancellationRequested();
        return codes;
    }
}
