using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Recording;
using BelsaRel.Resources;
using Microsoft.Win32;

namespace BelsaRel.Editor;

/// <summary>
/// Builds a two-frame before/after GIF from the editor's picture: the picture
/// before the markup first, then the finished shot.
/// </summary>
internal static class BeforeAfterGif
{
    /// <summary>The two frames, both drawn at the frame size the options pick for the larger picture.</summary>
    public static (PixelFrame First, PixelFrame Second) Frames(EditorDocument document, BeforeAfterShow show)
    {
        // FirstAdded takes the document's own pair of pictures and stretches each to fit. Any
        // other choice pairs the unmarked picture with the rendered shot at their own sizes.
        var added = show == BeforeAfterShow.FirstAdded ? document.FirstAndAddedPictures() : null;
        var (picture, rendered) = added ?? (document.PictureWithoutMarkup(), document.RenderedImage());
        // Both frames share one canvas, the larger of each side. For example, 800×600 and 1280×900
        // give 1280×900.
        var width = Math.Max(picture.PixelWidth, rendered.PixelWidth);
        var height = Math.Max(picture.PixelHeight, rendered.PixelHeight);
        var (frameWidth, frameHeight) = BeforeAfterGifOptions.FrameSize(width, height);
        return (
            Draw(picture, width, height, frameWidth, frameHeight, added is not null),
            Draw(rendered, width, height, frameWidth, frameHeight, added is not null));
    }

    /// <summary>One frame, <paramref name="picture"/> centred on white.</summary>
    private static PixelFrame Draw(BitmapSource picture, int width, int height, int frameWidth, int frameHeight, bool fit = false)
    {
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, frameWidth, frameHeight));
            // The transform maps that canvas onto the frame size the options chose. It is skipped
            // when the two sizes are equal.
            var scaled = frameWidth != width || frameHeight != height;
            if (scaled)
            {
                context.PushTransform(new ScaleTransform((double)frameWidth / width, (double)frameHeight / height));
            }

            // The fit scale keeps the aspect ratio. For a 1000×800 canvas and a 500×500 picture it
            // is min(2, 1.6) = 1.6, which draws 800×800 at left 100, top 0. Max(…, 1) stops a
            // zero-sized picture from dividing by zero.
            var fitScale = fit ? Math.Min((double)width / Math.Max(picture.PixelWidth, 1), (double)height / Math.Max(picture.PixelHeight, 1)) : 1;
            var drawWidth = picture.PixelWidth * fitScale;
            var drawHeight = picture.PixelHeight * fitScale;
            // Flooring puts the picture's corner on a whole pixel.
            var left = Math.Floor((width - drawWidth) / 2);
            var top = Math.Floor((height - drawHeight) / 2);
            context.DrawImage(picture, new Rect(left, top, drawWidth, drawHeight));
            if (scaled)
            {
                context.Pop();
            }
        }

        // At 96 DPI one unit is one pixel. The white fill makes every pixel opaque, so the
        // premultiplied format stores the plain colour.
        var target = new RenderTargetBitmap(frameWidth, frameHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var frame = new PixelFrame(frameWidth, frameHeight);
        target.CopyPixels(frame.Pixels, frame.Stride, 0);
        return frame;
    }

    /// <summary>Writes the two frames as a GIF with the options' delay and looping.</summary>
    public static void Write(string path, PixelFrame first, PixelFrame second, BeforeAfterGifOptions options)
    {
        // Both frames share one delay, in hundredths of a second.
        var delay = options.DelayHundredths;
        var frames = new (PalettedImage, int)[]
        {
            (GifPalette.Quantize(first.Pixels, first.Width, first.Height), delay),
            (GifPalette.Quantize(second.Pixels, second.Width, second.Height), delay),
        };
        Recording.GifWriter.WritePaletted(path, frames, options.Loop);
    }

    /// <summary>
    /// Writes the GIF on a worker thread, <paramref name="path"/> the caller's
    /// pick, so a slow disk does not stall the picture while it happens.
    /// </summary>
    public static async Task SaveAsync(EditorDocument document, BeforeAfterGifOptions options, string path)
    {
        // The frames are drawn on the calling thread, where the document and its bitmaps live.
        // Only quantizing and writing run on the worker.
        var (first, second) = Frames(document, options.Show);
        await Task.Run(() => Write(path, first, second, options));
    }

    /// <summary>Asks where to save the GIF; null when the dialog is cancelled.</summary>
    internal static Func<Window, string, string?> AskForPath { get; set; } = (owner, name) =>
    {
        var dialog = new SaveFileDialog
        {
            FileName = name,
            DefaultExt = "gif",
            AddExtension = true,
            Filter = Strings.Recording_SaveFilterGif + "|*.gif",
            InitialDirectory = SaveLocation.EnsureFolder(),
        };
        // A cancelled dialog and a closed dialog both return null.
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    };
}
