using System;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using BelsaRel.Foundation;

namespace BelsaRel.Editor;

/// <summary>
/// Sets text with Avalonia and rasterises it into a transparent picture, together with the offset
/// that places the picture relative to the point the caller anchors it at.
/// </summary>
internal static class TextPictures
{
    /// <summary>
    /// An unwrapped line, drawn inside a margin and offset by the text's padding.
    /// </summary>
    public static TextPicture? Text(string text, double fontSize, Avalonia.Media.Color color)
    {
        using var formatted = TextMetrics.Format(text, fontSize, ColorMath.Brush(color));
        var extent = TextMetrics.TextSize(text, fontSize);
        // Font size 20 gives a margin of 6, so a 100×24 extent becomes a 112×36 picture (the casts
        // truncate).
        var margin = Math.Ceiling(fontSize * 0.3);
        var image = Rasterize((int)(extent.Width + margin * 2), (int)(extent.Height + margin * 2),
            context => context.DrawText(formatted, new Point(margin, margin)));
        if (image == null)
        {
            return null;
        }
        // The text sits margin pixels inside the picture, so the margin comes off the padding
        // offset to keep the text where the padding puts it.
        var padding = TextMetrics.Padding(fontSize);
        return new TextPicture(image, padding.Width - margin, padding.Height - margin);
    }

    /// <summary>
    /// A paragraph wrapped to a given width and centred within it.
    /// </summary>
    public static TextPicture? Wrapped(string text, double fontSize, Avalonia.Media.Color color, double width)
    {
        var wrapped = TextMetrics.Wrap(text, fontSize, width);
        using var formatted = TextMetrics.Format(wrapped, fontSize, ColorMath.Brush(color));
        // Keeps the wrap width positive when the given width is zero or negative.
        formatted.MaxTextWidth = Math.Max(width, 1);
        formatted.TextAlignment = TextAlignment.Center;
        var extent = TextMetrics.TextSize(wrapped, fontSize);
        var margin = Math.Ceiling(fontSize * 0.3);
        // The full given width is used, not the text's extent, so centring spans that width.
        var image = Rasterize((int)Math.Ceiling(width + margin * 2), (int)(extent.Height + margin * 2),
            context => context.DrawText(formatted, new Point(margin, margin)));
        return image == null ? null : new TextPicture(image, -margin, -margin);
    }

    /// <summary>
    /// A short label, trailing whitespace included in its width, placed so that the middle of its
    /// box is the anchor point.
    /// </summary>
    public static TextPicture? Centered(string text, double fontSize, Avalonia.Media.Color color)
    {
        using var formatted = TextMetrics.Format(text, fontSize, ColorMath.Brush(color));
        var margin = Math.Ceiling(fontSize * 0.3);
        // Trailing spaces count toward the width, so a label ending in a space is centred on its
        // whole box.
        var width = Math.Ceiling(formatted.WidthIncludingTrailingWhitespace);
        var height = Math.Ceiling(formatted.Height);
        var image = Rasterize((int)(width + margin * 2), (int)(height + margin * 2),
            context => context.DrawText(formatted, new Point(margin, margin)));
        // Width 40, height 20 and margin 6 give a 52×32 picture offset by (-26, -16), which puts
        // the middle of the text box on the anchor.
        return image == null ? null : new TextPicture(image, -width / 2 - margin, -height / 2 - margin);
    }

    /// <summary>
    /// A counter's numeral in bold, sized from the counter's diameter (smaller past nine) and
    /// centred on the bounds of its ink.
    /// </summary>
    public static TextPicture? Counter(int number, double diameter, Avalonia.Media.Color color)
    {
        // Diameter 30 gives a size of 16.5 up to nine and 13.8 from ten.
        using var formatted = TextMetrics.Format(number.ToString(CultureInfo.InvariantCulture),
            diameter * (number > 9 ? 0.46 : 0.55), ColorMath.Brush(color), TextMetrics.BoldTypeface);
        // The geometry is built at the origin only to find where the ink lies; its bounds can
        // start away from (0, 0).
        var geometry = formatted.BuildGeometry(new Point());
        if (geometry == null)
        {
            return null;
        }
        var bounds = geometry.Bounds;
        if (!Geo.HasArea(bounds))
        {
            return null;
        }
        // A 2-pixel border on each side, hence the 4; drawing at (2 - X, 2 - Y) moves the ink's
        // corner to (2, 2).
        var image = Rasterize((int)Math.Ceiling(bounds.Width + 4), (int)Math.Ceiling(bounds.Height + 4),
            context => context.DrawText(formatted, new Point(2 - bounds.X, 2 - bounds.Y)));
        return image == null ? null : new TextPicture(image, -(bounds.Width / 2 + 2), -(bounds.Height / 2 + 2));
    }

    private static SKImage? Rasterize(int width, int height, Action<DrawingContext> draw)
    {
        // An empty or negative size yields no picture.
        if (width <= 0 || height <= 0)
        {
            return null;
        }
        try
        {
            // At 96 DPI one drawing unit is one pixel.
            using var target = new RenderTargetBitmap(new PixelSize(width, height), new Vector(96, 96));
            // True clears the target so the picture starts transparent; the context is closed
            // before the pixels are read.
            using (var context = target.CreateDrawingContext(true))
            {
                using var text = context.PushTextOptions(new TextOptions { TextRenderingMode = TextRenderingMode.Antialias });
                draw(context);
            }
            using var bitmap = Read(target);
            // The pixels are copied, so the bitmap can be disposed once this returns.
            return SKImage.FromPixelCopy(bitmap.Info, bitmap.GetPixels(), bitmap.RowBytes);
        }
        catch
        {
            // Any drawing or reading failure means no picture, which every caller returns as null.
            return null;
        }
    }

    /// <summary>
    /// Reads the rendered pixels into an <see cref="SKBitmap"/>, falling back to a PNG round trip
    /// when the direct read fails. The caller disposes the bitmap it gets back.
    /// </summary>
    private static SKBitmap Read(RenderTargetBitmap target)
    {
        try
        {
            return Images.ToSkia(target);
        }
        catch
        {
            using var buffer = new System.IO.MemoryStream();
            target.Save(buffer, PngBitmapEncoderOptions.Default);
            // A failed decode throws, which Rasterize turns into null.
            return SKBitmap.Decode(buffer.ToArray()) ?? throw new InvalidOperationException("The text could not be drawn.");
        }
    }
}
