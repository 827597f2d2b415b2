using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;

namespace BelsaRel.Recording;

/// <summary>
/// Restrict a window's X11 input shape to one rectangle through the X Shape extension, so clicks elsewhere pass through it to the
/// application underneath.
/// </summary>
internal static class InputShape
{
    /// <summary>
    /// One connection is opened on first use and kept; a missing libX11 or unreachable display
    /// leaves 0.
    /// </summary>
    private static readonly Lazy<nint> Display = new(() =>
    {
        try { return XOpenDisplay(0); }
        catch { return 0; }
    });
    /// <summary>
    /// ShapeInput changes only the input region, not what is drawn; ShapeSet replaces that region.
    /// </summary>
    private const int ShapeInput = 2, ShapeSet = 0, Unsorted = 0;

    /// <summary>
    /// Field order and types follow Xlib's XRectangle: two signed and two unsigned 16-bit values.
    /// </summary>
    private struct XRectangle(short x, short y, ushort width, ushort height)
    {
        public short X = x, Y = y;
        public ushort Width = width, Height = height;
    }

    /// <param name="area">The only area that takes input, in the window's own coordinates.</param>
    public static void Set(Window window, PixelRect area)
    {
        var display = Display.Value;
        if (display == 0  // No X display, or no X11 window handle.
            || window.TryGetPlatformHandle()?.Handle is not { } handle || handle == 0) return;
        // Width and height are at least 1, so the window always keeps one pixel that takes input.
        var rectangle = new XRectangle((short)area.X, (short)area.Y, (ushort)Math.Max(1, area.Width), (ushort)Math.Max(1, area.Height));
        // XFlush sends the request at once instead of leaving it queued in Xlib.
        try { XShapeCombineRectangles(display, handle, ShapeInput, 0, 0, ref rectangle, 1, ShapeSet, Unsorted); XFlush(display); }
        catch { }
    }

    [DllImport("libX11.so.6")]
    private static extern nint XOpenDisplay(nint name);

    [DllImport("libX11.so.6")]
    private static extern int XFlush(nint display);

    [DllImport("libXext.so.6")]
    private static extern void XShapeCombineRectangles(nint display, nint window, int destKind, int xOff, int yOff, ref XRectangle rectangles, int count, int op, int ordering);
}
