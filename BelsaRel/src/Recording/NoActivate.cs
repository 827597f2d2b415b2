using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace BelsaRel.Recording;

// On X11 the window manager gives focus according to WM_HINTS.input. Set it
// to false before the window maps so the window doesn't steal focus.
internal static class NoActivate
{
    const string LibX11 = "libX11.so.6";

    // libX11 loads lazily on first use.
    [DllImport(LibX11)] static extern nint XOpenDisplay(nint name);
    [DllImport(LibX11)] static extern nint XGetWMHints(nint display, nint window);
    [DllImport(LibX11)] static extern nint XAllocWMHints();
    [DllImport(LibX11)] static extern int XSetWMHints(nint display, nint window, nint hints);
    [DllImport(LibX11)] static extern int XFree(nint data);
    [DllImport(LibX11)] static extern int XFlush(nint display);

    /// <summary>
    /// One display connection opened on first use and kept. If libX11 or the X server is missing it
    /// stays 0, and Apply does nothing.
    /// </summary>
    static readonly Lazy<nint> Display = new(() =>
    {
        try { return XOpenDisplay(0); } catch { return 0; }
    });

    const int InputHint = 1;         // XWMHints.flags input-hint bit
    const int FlagsOffset = 0;       // c_long flags
    const int InputOffset = 8;       // Bool input (x86_64 layout)

    public static void Apply(Window window)
    {
        var display = Display.Value;
        nint xid;
        // Without a native handle there is no X window to hint yet.
        if (display == 0 || (xid = window.TryGetPlatformHandle()?.Handle ?? 0) == 0) return;
        try
        {
            // Existing hints are read first so their other fields survive.
            var hints = XGetWMHints(display, xid);
            if (hints == 0) hints = XAllocWMHints();
            if (hints == 0) return;
            // Adds the input flag and keeps the flags already set.
            Marshal.WriteInt64(hints, FlagsOffset, Marshal.ReadInt64(hints, FlagsOffset) | InputHint);
            Marshal.WriteInt32(hints, InputOffset, 0);
            XSetWMHints(display, xid, hints);
            XFree(hints);
            // Xlib buffers requests, so flush to send the hints before the window maps.
            XFlush(display);
        }
        catch { /* libX11 missing: leave the hints as they are */ }
    }
}
