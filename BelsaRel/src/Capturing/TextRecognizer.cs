using System.Runtime.InteropServices.WindowsRuntime;
using BitmapSource = System.Windows.Media.Imaging.BitmapSource;
using FormatConvertedBitmap = System.Windows.Media.Imaging.FormatConvertedBitmap;
using BelsaRel.Core;
using BelsaRel.Resources;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace BelsaRel.Capturing;

/// <summary>
/// Reads what a capture holds, on this PC: machine-readable codes through core's CodeReader, words
/// through Windows' OCR in the signed-in user's languages.
/// </summary>
public static partial class TextRecognizer
{
    /// <summary>
    /// The codes in the picture and what it reads as. Codes win: with any found, the words are
    /// not read at all. Without codes, the OCR's lines, one a line or run together with spaces.
    /// </summary>
    /// <exception cref="TextReaderMissingException">No OCR language is installed for the user's languages.</exception>
    public static async Task<(IReadOnlyList<FoundCode> Codes, CaptureTextResult Result)> ScanAsync(BitmapSource image, bool keepLineBreaks)
    {
        // The pixels are read here, on the thread the picture belongs to; the rest runs on the pool.
        var frame = Pixels(image);
        return await Task.Run(async () =>
        {
            IReadOnlyList<FoundCode> codes = CodeReader.Find(frame);
            if (codes.Count > 0) return (codes, CaptureTextResult.Make(codes.Select(c => c.Text), ""));
            var engine = OcrEngine.TryCreateFromUserProfileLanguages()
                ?? throw new TextReaderMissingException(Strings.Capturing_NoOcrLanguage);
            var lines = await RecognizeAsync(engine, frame);
            return (codes, CaptureTextResult.Make([], string.Join(keepLineBreaks ? Environment.NewLine : " ", lines)));
        });
    }

    /// <summary>The picture as BGRA rows.</summary>
    private static PixelFrame Pixels(BitmapSource image)
    {
        var bgra = image.Format == PixelFormats.Bgra32 ? image : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        var frame = new PixelFrame(bgra.PixelWidth, bgra.PixelHeight);
        bgra.CopyPixels(frame.Pixels, frame.Stride, 0);
        return frame;
    }

    /// <summary>
    /// The text lines, top to bottom. The engine takes images up to a size, so the picture is
    /// read in the strips core's OcrTiling plans (small ones enlarged), and a line is kept only
    /// from the strip whose keep band holds its middle.
    /// </summary>
    private static async Task<List<string>> RecognizeAsync(OcrEngine engine, PixelFrame frame)
    {
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.BmpEncoderId, stream).AsTask();
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)frame.Width, (uint)frame.Height, 96, 96, frame.Pixels);
        await encoder.FlushAsync().AsTask();
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream).AsTask();

        var layout = OcrTiling.For(frame.Width, frame.Height, OcrEngine.MaxImageDimension);
        var lines = new List<string>();
        foreach (var strip in layout.Strips)
        {
            var transform = new BitmapTransform
            {
                ScaledWidth = (uint)layout.Width,
                ScaledHeight = (uint)layout.Height,
                Bounds = new BitmapBounds { X = 0, Y = (uint)strip.Top, Width = (uint)layout.Width, Height = (uint)strip.Height },
                InterpolationMode = BitmapInterpolationMode.Fant,
            };
            using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
                ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage).AsTask();
            var result = await engine.RecognizeAsync(bitmap).AsTask();
            foreach (var line in result.Lines)
            {
                if (line.Words.Count == 0 || string.IsNullOrWhiteSpace(line.Text)) continue;
                double top = line.Words.Min(w => w.BoundingRect.Y), bottom = line.Words.Max(w => w.BoundingRect.Y + w.BoundingRect.Height);
                double middle = strip.Top + (top + bottom) / 2;
                // The band is half-open, so a line on a seam is read from exactly one strip.
                if (middle >= strip.KeepFrom && middle < strip.KeepTo) lines.Add(line.Text);
            }
        }
        return lines;
    }
}
