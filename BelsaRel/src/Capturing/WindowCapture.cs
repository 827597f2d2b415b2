using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using BelsaRel.Core;
using BelsaRel.Foundation;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Capturing;

/// <summary>
/// A window's own picture, as the window draws itself, whatever covers it on screen; with a
/// soft shadow around it when asked.
/// </summary>
public static class WindowCapture
{
    /// <summary>Room the shadow takes on every side, in DIPs.</summary>
    private const double ShadowRoom = 24;

    /// <summary>
    /// The window's picture cut to its visible frame; null when the window is gone or minimized,
    /// or draws nothing for another program (some accelerated windows give back black).
    /// </summary>
    public static Capture? Capture(WindowInfo window, bool shadow)
    {
        if (Native.IsIconic(window.Handle) || !Native.GetWindowRect(window.Handle, out var outer)) return null;
        var whole = outer.ToRectangle();
        var frame = WindowHelpers.FrameOf(window.Handle);
        if (whole.Width <= 0 || whole.Height <= 0 || frame.IsEmpty) return null;
        var pixels = Print(window.Handle, whole);
        if (pixels == null) return null;
        // The window rectangle includes the invisible resize borders; the visible frame is cut out.
        var visible = Rectangle.Intersect(frame, whole);
        if (visible.IsEmpty) return null;
        var cut = new PixelFrame(visible.Width, visible.Height);
        for (int row = 0; row < visible.Height; row++)
            Buffer.BlockCopy(pixels.Pixels, ((visible.Y - whole.Y + row) * pixels.Width + (visible.X - whole.X)) * 4,
                cut.Pixels, row * cut.Stride, cut.Stride);
        for (int index = 3; index < cut.Pixels.Length; index += 4) cut.Pixels[index] = 255;
        var scale = MonitorInfo.FromPoint(new System.Drawing.Point(visible.X + visible.Width / 2, visible.Y + visible.Height / 2)).Scale;
        var image = ScreenCapture.ToBitmap(cut, scale);
        return new Capture(shadow ? Shadowed(image, scale) : image, scale) { Region = visible };
    }

    /// <summary>The window as PrintWindow draws it into a bitmap of its whole rectangle; null when it draws nothing.</summary>
    private static PixelFrame? Print(nint handle, Rectangle whole)
    {
        // PW_RENDERFULLCONTENT asks DWM for the composed window, which is what makes
        // accelerated and modern windows come out at all.
        var frame = ScreenCapture.Paint(whole.Width, whole.Height, (_, memory) => Native.PrintWindow(handle, memory, Native.PW_RENDERFULLCONTENT));
        if (frame == null) return null;
        // All black, alpha aside: the window gave nothing to draw with.
        for (int index = 0; index < frame.Pixels.Length; index++)
            if (index % 4 != 3 && frame.Pixels[index] != 0) return frame;
        return null;
    }

    /// <summary>The picture on a transparent margin with a soft shadow below it, at the same scale.</summary>
    private static BitmapSource Shadowed(BitmapSource image, double scale)
    {
        double width = image.PixelWidth / scale, height = image.PixelHeight / scale;
        var visual = new DrawingVisual
        {
            Effect = new DropShadowEffect { BlurRadius = 28, ShadowDepth = 6, Direction = 270, Opacity = 0.45, Color = Colors.Black },
        };
        using (var context = visual.RenderOpen())
            context.DrawImage(image, new Rect(ShadowRoom, ShadowRoom, width, height));
        int pixelWidth = (int)Math.Round((width + 2 * ShadowRoom) * scale);
        int pixelHeight = (int)Math.Round((height + 2 * ShadowRoom) * scale);
        var target = new RenderTargetBitmap(pixelWidth, pixelHeight, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }
}
