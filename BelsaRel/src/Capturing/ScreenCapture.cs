using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using BelsaRel.Core;
using BelsaRel.Foundation;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Capturing;

/// <summary>
/// Reads the desktop's pixels through GDI. The program's own overlays exclude themselves from
/// capture, so the grab sees what lies under them.
/// </summary>
public static class ScreenCapture
{
    /// <summary>
    /// An area of the desktop in physical pixels, as BGRA rows, every pixel opaque; with
    /// <paramref name="cursor"/>, the mouse pointer drawn in where it is.
    /// </summary>
    public static PixelFrame Grab(Rectangle area, bool cursor = false)
    {
        int width = Math.Max(1, area.Width), height = Math.Max(1, area.Height);
        var frame = Paint(width, height, (screen, memory) =>
        {
            // CAPTUREBLT takes layered windows in too: menus and tooltips are often layered.
            Native.BitBlt(memory, 0, 0, width, height, screen, area.X, area.Y, Native.SRCCOPY | Native.CAPTUREBLT);
            if (cursor) DrawCursor(memory, area);
            return true;
        }) ?? throw new InvalidOperationException("The screen could not be read.");
        // GDI leaves the fourth byte undefined (mostly zero); a screen has no transparency.
        for (int index = 3; index < frame.Pixels.Length; index += 4) frame.Pixels[index] = 255;
        return frame;
    }

    /// <summary>
    /// What <paramref name="draw"/> paints (given the screen's DC and a memory DC) into a 32-bit
    /// bitmap of the size, as BGRA rows; null when the bitmap cannot be made or draw gives false.
    /// </summary>
    internal static PixelFrame? Paint(int width, int height, Func<nint, nint, bool> draw)
    {
        var screen = Native.GetDC(0);
        var memory = Native.CreateCompatibleDC(screen);
        // A negative height makes the section top-down, so its rows are in PixelFrame's order.
        var header = new Native.BITMAPINFOHEADER
        {
            Size = Marshal.SizeOf<Native.BITMAPINFOHEADER>(),
            Width = width,
            Height = -height,
            Planes = 1,
            BitCount = 32,
        };
        var section = Native.CreateDIBSection(screen, ref header, 0, out var bits, 0, 0);
        try
        {
            if (section == 0) return null;
            var old = Native.SelectObject(memory, section);
            bool drawn = draw(screen, memory);
            Native.SelectObject(memory, old);
            if (!drawn) return null;
            var frame = new PixelFrame(width, height);
            Marshal.Copy(bits, frame.Pixels, 0, frame.Pixels.Length);
            return frame;
        }
        finally
        {
            if (section != 0) Native.DeleteObject(section);
            Native.DeleteDC(memory);
            Native.ReleaseDC(0, screen);
        }
    }

    /// <summary>The pointer's image at its place in the area, its hotspot on the pointer's position.</summary>
    private static void DrawCursor(nint dc, Rectangle area)
    {
        var info = new Native.CURSORINFO { Size = Marshal.SizeOf<Native.CURSORINFO>() };
        if (!Native.GetCursorInfo(ref info) || (info.Flags & Native.CURSOR_SHOWING) == 0 || info.Cursor == 0) return;
        int hotX = 0, hotY = 0;
        if (Native.GetIconInfo(info.Cursor, out var icon))
        {
            hotX = icon.HotspotX;
            hotY = icon.HotspotY;
            // GetIconInfo hands over copies of the cursor's bitmaps, which the caller deletes.
            if (icon.Mask != 0) Native.DeleteObject(icon.Mask);
            if (icon.Color != 0) Native.DeleteObject(icon.Color);
        }
        Native.DrawIconEx(dc, info.Position.X - hotX - area.X, info.Position.Y - hotY - area.Y, info.Cursor, 0, 0, 0, 0, Native.DI_NORMAL);
    }

    /// <summary>The frame as a frozen bitmap whose DPI is the display's (96 × scale), so it shows at its size in DIPs.</summary>
    public static BitmapSource ToBitmap(PixelFrame frame, double scale)
    {
        double dpi = 96 * scale;
        var bitmap = BitmapSource.Create(frame.Width, frame.Height, dpi, dpi, PixelFormats.Bgra32, null,
            frame.Pixels, frame.Stride);
        bitmap.Freeze();
        return bitmap;
    }
}
