using System.Runtime.InteropServices;
using BelsaRel.Foundation;

namespace BelsaRel.Recording;

/// <summary>
/// Pictures as top-down BGRA bytes (4 per pixel, no row padding): the pointer drawn into a picture,
/// and pictures resized or laid over one another.
/// </summary>
internal static class ScreenPixels
{
    /// <summary>Draws the pointer into a picture whose top-left is at (originX, originY) on the desktop.
    /// Only a patch around the pointer goes through GDI.</summary>
    public static void PaintCursor(byte[] bgra, int width, int height, int originX, int originY)
    {
        const int Patch = 96;
        var info = new Native.CURSORINFO { Size = Marshal.SizeOf<Native.CURSORINFO>() };
        if (!Native.GetCursorInfo(ref info) || (info.Flags & Native.CURSOR_SHOWING) == 0 || info.Cursor == 0) return;
        var (hotX, hotY) = Hotspot(info.Cursor);
        var left = Math.Clamp(info.Position.X - hotX - originX, 0, Math.Max(0, width - 1));
        var top = Math.Clamp(info.Position.Y - hotY - originY, 0, Math.Max(0, height - 1));
        var w = Math.Min(Patch, width - left);
        var h = Math.Min(Patch, height - top);
        if (w <= 0 || h <= 0) return;
        var dc = Native.CreateCompatibleDC(0);
        var dib = Dib(dc, w, h, out var bits);
        var old = Native.SelectObject(dc, dib);
        try
        {
            for (var y = 0; y < h; y++)
                Marshal.Copy(bgra, ((top + y) * width + left) * 4, bits + y * w * 4, w * 4);
            Native.DrawIconEx(dc, info.Position.X - hotX - originX - left, info.Position.Y - hotY - originY - top,
                info.Cursor, 0, 0, 0, 0, Native.DI_NORMAL);
            for (var y = 0; y < h; y++)
                Marshal.Copy(bits + y * w * 4, bgra, ((top + y) * width + left) * 4, w * 4);
        }
        finally
        {
            Native.SelectObject(dc, old);
            Native.DeleteObject(dib);
            Native.DeleteDC(dc);
        }
    }

    private static (int, int) Hotspot(nint cursor)
    {
        if (!Native.GetIconInfo(cursor, out var icon)) return (0, 0);
        // GetIconInfo hands over copies of the masks, which are the caller's to free.
        if (icon.Mask != 0) Native.DeleteObject(icon.Mask);
        if (icon.Color != 0) Native.DeleteObject(icon.Color);
        return (icon.HotspotX, icon.HotspotY);
    }

    private static nint Dib(nint dc, int width, int height, out nint bits)
    {
        // A negative height makes the rows run top-down, as the byte arrays do.
        var header = new Native.BITMAPINFOHEADER
        {
            Size = Marshal.SizeOf<Native.BITMAPINFOHEADER>(), Width = width, Height = -height, Planes = 1, BitCount = 32,
        };
        return Native.CreateDIBSection(dc, ref header, 0, out bits, 0, 0);
    }

    /// <summary>
    /// A smaller (or equal) copy: each target pixel is the average of the source pixels it covers.
    /// A larger target samples the nearest source pixel.
    /// </summary>
    public static byte[] Resize(byte[] source, int width, int height, int toWidth, int toHeight)
    {
        if (toWidth == width && toHeight == height) return source;
        var target = new byte[toWidth * toHeight * 4];
        for (var y = 0; y < toHeight; y++)
        {
            var y0 = (int)((long)y * height / toHeight);
            var y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * height / toHeight));
            for (var x = 0; x < toWidth; x++)
            {
                var x0 = (int)((long)x * width / toWidth);
                var x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * width / toWidth));
                int b = 0, g = 0, r = 0, a = 0, n = 0;
                for (var sy = y0; sy < y1; sy++)
                    for (var sx = x0; sx < x1; sx++)
                    {
                        var i = (sy * width + sx) * 4;
                        b += source[i]; g += source[i + 1]; r += source[i + 2]; a += source[i + 3]; n++;
                    }
                var t = (y * toWidth + x) * 4;
                target[t] = (byte)(b / n); target[t + 1] = (byte)(g / n); target[t + 2] = (byte)(r / n); target[t + 3] = (byte)(a / n);
            }
        }
        return target;
    }

    /// <summary>
    /// Lays a picture into a box of the target (nearest source pixel). With <paramref name="blend"/>
    /// its premultiplied alpha is laid over what is there; without, it replaces it.
    /// </summary>
    public static void Draw(byte[] target, int width, int height, byte[] source, int sourceWidth, int sourceHeight,
        double x, double y, double w, double h, bool blend)
    {
        if (w <= 0 || h <= 0 || sourceWidth <= 0 || sourceHeight <= 0) return;
        int left = Math.Max(0, (int)Math.Round(x)), top = Math.Max(0, (int)Math.Round(y));
        int right = Math.Min(width, (int)Math.Round(x + w)), bottom = Math.Min(height, (int)Math.Round(y + h));
        for (var ty = top; ty < bottom; ty++)
        {
            var sy = Math.Clamp((int)((ty - y) * sourceHeight / h), 0, sourceHeight - 1);
            for (var tx = left; tx < right; tx++)
            {
                var sx = Math.Clamp((int)((tx - x) * sourceWidth / w), 0, sourceWidth - 1);
                int s = (sy * sourceWidth + sx) * 4, t = (ty * width + tx) * 4;
                if (!blend)
                {
                    target[t] = source[s]; target[t + 1] = source[s + 1]; target[t + 2] = source[s + 2]; target[t + 3] = 255;
                    continue;
                }
                var rest = 255 - source[s + 3];
                if (rest == 255) continue;
                target[t] = (byte)(source[s] + target[t] * rest / 255);
                target[t + 1] = (byte)(source[s + 1] + target[t + 1] * rest / 255);
                target[t + 2] = (byte)(source[s + 2] + target[t + 2] * rest / 255);
            }
        }
    }
}
