using System.Runtime.InteropServices;
using System.Windows.Interop;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Foundation;

/// <summary>Win32 touches on WPF windows: placing in physical pixels, click-through, no-activate, capture exclusion, foreground.</summary>
public static class WindowHelpers
{
    /// <summary>The window's handle, made now if it has none yet.</summary>
    public static nint Handle(this Window window) => new WindowInteropHelper(window).EnsureHandle();

    /// <summary>Physical pixels per DIP where the element is shown.</summary>
    public static double Scale(this Visual visual) => VisualTreeHelper.GetDpi(visual).DpiScaleX;

    /// <summary>The app's accent, as the theme resources hold it.</summary>
    public static Color AccentColor =>
        Application.Current?.TryFindResource("AccentFillColorDefaultBrush") is SolidColorBrush brush ? brush.Color : AppAccent.Light;

    /// <summary>Under tests, windows are presented off screen and never take the foreground.</summary>
    public static bool PresentsOffScreen => AppInfo.TestFolder != null;

    /// <summary>
    /// A borderless, see-through, topmost window off screen that never comes into the taskbar or
    /// takes the focus when shown: the toasts, badges and panels that float over the desktop.
    /// </summary>
    public static Window Floating(object content) => new()
    {
        WindowStyle = WindowStyle.None,
        AllowsTransparency = true,
        Background = Brushes.Transparent,
        ShowInTaskbar = false,
        ShowActivated = false,
        Topmost = true,
        ResizeMode = ResizeMode.NoResize,
        Left = -10000,
        Top = -10000,
        Content = content,
    };

    /// <summary>
    /// Places the window at <paramref name="bounds"/>: physical pixels, or DIPs when
    /// <paramref name="physical"/> is false. <paramref name="exact"/> places it a second time, since
    /// moving onto a display of another DPI makes Windows resize it on the way.
    /// </summary>
    public static void PlaceAt(Window window, Rectangle bounds, bool topmost = false, bool physical = true, bool exact = false)
    {
        if (!physical)
        {
            window.Left = bounds.X;
            window.Top = bounds.Y;
            window.Width = bounds.Width;
            window.Height = bounds.Height;
            window.Topmost = topmost;
            return;
        }
        var handle = Handle(window);
        // A window WPF already keeps topmost stays so; HWND_NOTOPMOST would take that from it.
        var after = topmost || window.Topmost ? Native.HWND_TOPMOST : Native.HWND_NOTOPMOST;
        for (var pass = 0; pass < (exact ? 2 : 1); pass++)
            Native.SetWindowPos(handle, after, bounds.X, bounds.Y, bounds.Width, bounds.Height, Native.SWP_NOACTIVATE);
    }

    /// <summary>The window's rectangle on the desktop, in physical pixels.</summary>
    public static Rectangle PixelBounds(this Window window) =>
        Native.GetWindowRect(Handle(window), out var rect) ? rect.ToRectangle() : Rectangle.Empty;

    /// <summary>The visible frame without the invisible resize borders, or empty.</summary>
    public static Rectangle FrameOf(nint handle)
    {
        if (Native.DwmGetWindowAttribute(handle, DWMWA_EXTENDED_FRAME_BOUNDS, out var frame, Marshal.SizeOf<Native.RECT>()) == 0)
            return frame.ToRectangle();
        return Native.GetWindowRect(handle, out var outer) ? outer.ToRectangle() : Rectangle.Empty;
    }

    /// <summary>Clicks pass through the window to whatever is below.</summary>
    public static void MakeClickThrough(Window window) =>
        AddStyle(window, Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED | Native.WS_EX_TOOLWINDOW);

    /// <summary>
    /// The window's transparent background shows what lies under it (the DWM frame drawn over the
    /// whole client area), without WPF's slower layered windows; left out of Alt+Tab, the taskbar
    /// and Peek's look through the windows.
    /// </summary>
    public static void MakeSeeThrough(Window window)
    {
        if (HwndSource.FromHwnd(Handle(window))?.CompositionTarget is { } target) target.BackgroundColor = Colors.Transparent;
        var whole = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        DwmExtendFrameIntoClientArea(Handle(window), ref whole);
        AddStyle(window, Native.WS_EX_TOOLWINDOW);
        int on = 1;
        Native.DwmSetWindowAttribute(Handle(window), DWMWA_EXCLUDED_FROM_PEEK, ref on, sizeof(int));
    }

    /// <summary>Clicking the window does not take the focus from the app in front.</summary>
    public static void MakeNoActivate(Window window) => AddStyle(window, Native.WS_EX_NOACTIVATE);

    /// <summary>Screenshots and recordings, ours included, do not see the window.</summary>
    public static void ExcludeFromCapture(Window window) => Native.SetWindowDisplayAffinity(Handle(window), Native.WDA_EXCLUDEFROMCAPTURE);

    /// <summary>Brings the window to the front with the keyboard, even from a background process.</summary>
    public static bool TakeForeground(nint window)
    {
        var foreground = Native.GetForegroundWindow();
        if (foreground == window) return true;
        var theirs = Native.GetWindowThreadProcessId(foreground, out _);
        var ours = GetCurrentThreadId();
        var attached = theirs != ours && AttachThreadInput(ours, theirs, true);
        try
        {
            return Native.SetForegroundWindow(window);
        }
        finally
        {
            if (attached) AttachThreadInput(ours, theirs, false);
        }
    }

    /// <summary>Shows the window, restored and in front; under tests, off screen and without the focus.</summary>
    public static void Present(this Window window)
    {
        if (PresentsOffScreen)
        {
            window.ShowActivated = false;
            window.Left = window.Top = -32000;
            window.Show();
            return;
        }
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
        TakeForeground(Handle(window));
    }

    private static void AddStyle(Window window, long styles)
    {
        var handle = Handle(window);
        var style = Native.GetWindowLongPtr(handle, Native.GWL_EXSTYLE).ToInt64();
        Native.SetWindowLongPtr(handle, Native.GWL_EXSTYLE, new nint(style | styles));
    }

    private const int DWMWA_EXCLUDED_FROM_PEEK = 12;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    [StructLayout(LayoutKind.Sequential)]
    private struct MARGINS
    {
        public int Left, Right, Top, Bottom;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(nint window, ref MARGINS inset);

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
