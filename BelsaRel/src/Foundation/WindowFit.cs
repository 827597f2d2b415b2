using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Foundation;

/// <summary>
/// Keeps windows on screen: a window whose frame is not inside the work area of its monitor is moved back inside (<see cref="Fitted"/>), and shrunk when it is
/// larger than the work area.  Runs once per window, after it has loaded.
/// </summary>
public static class WindowFit
{
    /// <summary>8 DIP, kept on every side when a window has to be shrunk to fit.</summary>
    public const double Margin = 8.0;

    private static bool s_started;

    /// <summary>Subscribes <see cref="Fit"/> to every window's <see cref="FrameworkElement.Loaded"/> event.  Safe to call more than once.</summary>
    public static void Start()
    {
        if (s_started)
        {
            return;
        }
        s_started = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, e) =>
        {
            // Only the window's own Loaded event counts, not Loaded raised for an element inside
            // it.
            if (sender is Window window && e.OriginalSource == window)
            {
                // Send priority puts the fit ahead of other queued work, after the current Loaded
                // handlers return.
                window.Dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() => Fit(window)));
            }
        }));
    }

    /// <summary>Display provider for deterministic layout tests; keeps production on the per-monitor API.</summary>
    [ThreadStatic]
    internal static Func<Window, MonitorInfo?>? DisplayForTests;

    /// <summary><paramref name="window"/> moved back within its work area if its current bounds aren't.</summary>
    public static void Fit(Window window)
    {
        // Borderless, maximized and minimized windows are left where they are.
        if (window.WindowStyle == WindowStyle.None || window.WindowState != WindowState.Normal)
        {
            return;
        }
        MonitorInfo? injected = DisplayForTests?.Invoke(window);
        // Under a test folder without an injected display, the real monitors are not consulted.
        if (injected == null && AppInfo.TestFolder != null)
        {
            return;
        }
        IntPtr handle = WindowHelpers.Handle(window);
        if (WindowHelpers.FrameOf(handle) is not { IsEmpty: false, } frame)
        {
            return;
        }
        // The monitor is picked at the frame's horizontal centre, at most 20 px below its top. A
        // 400 px tall frame is tested at top + 20.
        injected ??= MonitorInfo.FromPoint(new Point(frame.X + frame.Width / 2, frame.Y + Math.Min(frame.Height / 2, 20)));
        double scale = VisualTreeHelper.GetDpi(window).DpiScaleX;
        Rectangle fitted = Fitted(frame, injected.WorkArea, scale);
        if (fitted == frame)
        {
            return;
        }
        // Otherwise content sizing could resize the window after it has been placed.
        if (window.SizeToContent != SizeToContent.Manual)
        {
            window.SizeToContent = SizeToContent.Manual;
        }
        // The visible frame lies inside the outer window rectangle; the difference on each side is added back when placing and sizing the window.
        Native.GetWindowRect(handle, out Native.RECT outer);
        int insetLeft = frame.Left - outer.Left;
        int insetTop = frame.Top - outer.Top;
        int insetRight = outer.Right - frame.Right;
        int insetBottom = outer.Bottom - frame.Bottom;
        // A minimum size above the fitted size would block the shrink. Floored so it cannot round
        // back above the fitted size.
        double minWidth = (fitted.Width + insetLeft + insetRight) / scale;
        double minHeight = (fitted.Height + insetTop + insetBottom) / scale;
        if (window.MinWidth > minWidth)
        {
            window.MinWidth = Math.Floor(minWidth);
        }
        if (window.MinHeight > minHeight)
        {
            window.MinHeight = Math.Floor(minHeight);
        }
        WindowHelpers.PlaceAt(window, new Rectangle(fitted.X - insetLeft, fitted.Y - insetTop, fitted.Width + insetLeft + insetRight, fitted.Height + insetTop + insetBottom), window.Topmost);
    }

    /// <summary><paramref name="frame"/> moved back within <paramref name="work"/> (physical px at the given DPI scale), a side larger than the work area
    /// clamped to the work area minus <see cref="Margin"/> on both ends.</summary>
    public static Rectangle Fitted(Rectangle frame, Rectangle work, double scale)
    {
        if (work.Contains(frame))
        {
            return frame;
        }
        // At scale 1.5 the 8 DIP margin is 12 px.
        int margin = (int)Math.Round(Margin * scale);
        // A 2500 px wide frame on a 1920 px work area at scale 1.5 becomes 1920 - 24 = 1896 px.
        // Max keeps the width at least 1.
        int width = frame.Width > work.Width ? Math.Max(1, work.Width - 2 * margin) : frame.Width;
        int height = frame.Height > work.Height ? Math.Max(1, work.Height - 2 * margin) : frame.Height;
        // A shrunk side keeps its centre before being clamped into the work area.
        int x = frame.X + (frame.Width - width) / 2;
        int y = frame.Y + (frame.Height - height) / 2;
        x = Math.Max(work.Left, Math.Min(x, work.Right - width));
        y = Math.Max(work.Top, Math.Min(y, work.Bottom - height));
        return new Rectangle(x, y, width, height);
    }
}
