using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BelsaRel.Core;
using BelsaRel.Foundation;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.QuickAccess;

// One run of the capture animation. Start returns one of these; call Finish once the
// capture has been saved:
//   var flight = CaptureFlight.Start(...);
//   SaveScreenshot();
//   flight?.Finish();
//
// The animation is drawn in a borderless, click-through window that covers the screen.
// One window is made ahead of time and kept hidden off screen, so that pressing the
// shortcut does not have to wait for it. It is only reused when it is free (on the UI
// thread, not closing, no run of its own going on); otherwise a new one is made and
// closed after the run.
internal sealed class CaptureFlight
{
    // When true the window shows up in screen captures.
    public static bool ShownInCaptures { get; set; }

    public static Func<bool> AnimationEffects { get; set; }
        = () => SystemParameters.ClientAreaAnimation;

    // When on, the window lets every click through to the apps under it.
    public static bool ClickThroughAllApps { get; set; } = true;

    // The window kept around for reuse, or null.
    private static FlightWindow? s_ready;
    private readonly FlightWindow _window;

    // Timestamp of the moment the animation was requested.
    private readonly long _requested;

    private double _progress;

    private CaptureFlight(FlightWindow window, long requested)
    {
        _window = window;
        _requested = requested;
    }

    public event Action? Landed;
    public bool HasLanded { get; private set; }
    public bool IsOver { get; internal set; }
    public TimeSpan StartDelay { get; private set; }
    public long LandedAt { get; private set; }
    // How far along the movement is, from 0 to 1.
    public double Progress => Volatile.Read(ref _progress);
    public int Frames { get; internal set; }
    public TimeSpan FrameTime { get; internal set; }
    public TimeSpan LongestFrame { get; internal set; }

    // The capture has been saved: the animation can end.
    public void Finish() => _window.Finish(this);

    internal void Moving() => StartDelay = Stopwatch.GetElapsedTime(_requested);

    internal void Report(double progress) => Volatile.Write(ref _progress, progress);

    internal void Land()
    {
        // Land can be reached from Tick, Finish, End and Closed. This guard makes Landed fire at
        // most once per flight.
        if (HasLanded) return;
        HasLanded = true;
        LandedAt = Stopwatch.GetTimestamp();
        Landed?.Invoke();
    }

    // Keeps a window made and ready, from before the shortcut comes in
    public static void Prepare()
    {
        var w = s_ready;
        if (w is not null && w.Dispatcher.CheckAccess() && w.IsUsable) return;
        // If making the window fails, no spare is kept and Start makes one on demand.
        try { w = new FlightWindow(false); w.MakeHandle(); s_ready = w; }
        catch { s_ready = null; }
    }

    public static void Release()
    {
        var w = Ready();
        if (w is null) return;
        s_ready = null;
        WindowClosing.CloseSafely(w);
    }

    // Keeps a window ready only when the animation can be seen, and releases it while
    // "none" is picked.
    public static void KeepReady(Preferences preferences)
    {
        if (preferences.CaptureAnimation == CaptureAnimation.None) Release();
        else Dispatcher.CurrentDispatcher.BeginInvoke(Prepare, DispatcherPriority.ApplicationIdle);
        preferences.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(preferences.CaptureAnimation)) return;
            if (preferences.CaptureAnimation == CaptureAnimation.None) Release();
            else Dispatcher.CurrentDispatcher.BeginInvoke(Prepare, DispatcherPriority.ApplicationIdle);
        };
    }

    // The window kept for reuse, if any.
    internal static Window? ReadyWindow => s_ready;

    // Only hands the window over if it really is free: on the UI thread, not closing and no
    // animation of its own running on it already.
    private static FlightWindow? Ready()
    {
        var w = s_ready;
        return w is not null && w.Dispatcher.CheckAccess() && w.IsUsable && !w.Busy ? w : null;
    }

    // source / cardPicture / cardFrame are in physical pixels and converted to DIPs
    // measured from the window's top left.
    public static CaptureFlight? Start(CaptureAnimation animation, BitmapSource picture,
        Rectangle covers, MotionRect source, MotionRect cardPicture, MotionRect cardFrame,
        bool cardOnRight)
    {
        long requested = Stopwatch.GetTimestamp();
        // Null means no animation. Every shown caller path then uses ?. on the result.
        if (animation == CaptureAnimation.None
            || covers.Width <= 0 || covers.Height <= 0
            || source.Width < 2 || source.Height < 2
            || cardPicture.Width < 2 || cardPicture.Height < 2) return null;

        var spare = Ready();
        // A window made here is closed when its run ends, never kept as the spare.
        var window = spare ?? new FlightWindow(closeAfter: true);
        var flight = new CaptureFlight(window, requested);
        try { window.Fly(flight, animation, picture, covers, source, cardPicture, cardFrame, cardOnRight); return flight; }
        catch
        {
            window.Abandon();
            // A spare whose run failed is dropped so that it is not handed out again.
            if (window == s_ready) s_ready = null;
            return null;
        }
        finally
        {
            // A spare is requested only when none was handed over. Prepare keeps any spare that is
            // still usable, even one busy with its own run.
            if (spare is null && window.Dispatcher.CheckAccess())
                window.Dispatcher.BeginInvoke(Prepare, DispatcherPriority.ApplicationIdle);
        }
    }
}

// A window painted by the animation. One shot uses it once; while the preference is on,
// one is kept here between shootings so that pressing the shortcut does not mean making it.
internal sealed class FlightWindow : Window
{
    /// <summary>
    /// Parks the hidden window off every screen, 1×1, until it is next used.
    /// </summary>
    private static readonly Rectangle Parked = new(-32000, -32000, 1, 1);
    private const int WM_NCHITTEST = 0x0084, HTTRANSPARENT = -1;
    private const int WM_STYLECHANGING = 0x007C;
    private const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;

    private readonly bool _closeAfter;
    private CaptureFlight? _flight;
    private MotionStage? _stage;
    private Stopwatch? _clock;
    private EventHandler? _frame;
    private bool _closed, _clickThrough;
    private int _framesSinceLanding;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmFlush();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint key, byte alpha, uint flags);

    public bool Busy => _flight is not null;
    public bool IsUsable => !_closed && !WindowClosing.IsClosingOrClosed(this);

    public FlightWindow(bool closeAfter)
    {
        _closeAfter = closeAfter;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; ShowActivated = false; Topmost = true; Focusable = false;
        Background = Brushes.Transparent;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = Parked.X; Top = Parked.Y; Width = 1; Height = 1;
        SourceInitialized += (_, _) => Setup();
        Closed += (_, _) =>
        {
            // This makes IsUsable false, so neither Prepare nor Ready hands out this window again.
            _closed = true;
            StopTicking();
            // Closed while it is running, the flight would never land by itself and
            // whoever waits on Landed would wait forever.
            if (_flight is { } flight) { _flight = null; flight.Land(); flight.IsOver = true; }
        };
    }

    // Makes the handle now so that the window can be handed over quickly when it is needed.
    public void MakeHandle() => new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();

    private void Setup()
    {
        var handle = WindowHelpers.Handle(this);
        WindowHelpers.MakeSeeThrough(this);
        WindowHelpers.MakeNoActivate(this);
        // Turns off the DWM's own show and hide transitions, so they don't stack with the
        // animation.
        int off = 1;
        Native.DwmSetWindowAttribute(handle, DWMWA_TRANSITIONS_FORCEDISABLED, ref off, sizeof(int));
        // This and ClickThroughAllApps are read once, when the handle is made. A later change only
        // applies to windows made after it.
        if (!CaptureFlight.ShownInCaptures) WindowHelpers.ExcludeFromCapture(this);
        System.Windows.Interop.HwndSource.FromHwnd(handle)?.AddHook(Filter);
        WindowHelpers.PlaceAt(this, Parked, true);

        if (!CaptureFlight.ClickThroughAllApps) return;
        _clickThrough = true;
        long style = Native.GetWindowLongPtr(handle, Native.GWL_EXSTYLE).ToInt64();
        Native.SetWindowLongPtr(handle, Native.GWL_EXSTYLE, new IntPtr(style | Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED));
        // A WS_EX_LAYERED window is not drawn until its layered attributes are set. Alpha 255
        // keeps it fully opaque.
        _ = SetLayeredWindowAttributes(handle, 0, 255, Native.LWA_ALPHA);
    }

    private IntPtr Filter(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // HTTRANSPARENT only passes the click to windows of the same thread. Click-through for
        // other apps comes from the extended styles set in Setup.
        if (message == WM_NCHITTEST) { handled = true; return new IntPtr(HTTRANSPARENT); }
        // lParam points to a STYLESTRUCT whose new-style field sits at offset 4. OR-ing the flags
        // back in means a change to the extended style can never remove click-through.
        if (message == WM_STYLECHANGING && _clickThrough && wParam.ToInt64() == Native.GWL_EXSTYLE)
        {
            // Keeps the click-through styles when something tries to drop them.
            int styles = System.Runtime.InteropServices.Marshal.ReadInt32(lParam, 4);
            System.Runtime.InteropServices.Marshal.WriteInt32(lParam, 4, (int)(styles | Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED));
            handled = true;
        }
        return IntPtr.Zero;
    }

    // Plays the animation. The covered rectangle and all the sources are in physical pixels;
    // the window is moved onto that rectangle and everything is then turned into DIPs
    // measured from its top left.
    public void Fly(CaptureFlight flight, CaptureAnimation animation, BitmapSource picture,
        Rectangle covers, MotionRect source,
        MotionRect cardPicture, MotionRect cardFrame, bool cardOnRight)
    {
        _flight = flight;
        // Resets per-run state so a reused window starts again with the skipped first frame.
        _clock = null; _framesSinceLanding = 0;
        // The handle has to exist before the window can be placed. For a reused window it already
        // exists.
        MakeHandle();
        WindowHelpers.PlaceAt(this, covers, true);
        // Scale is read after moving onto the covered area, so it is the scale of that monitor. At
        // 1.5 with covers.X 1920, a source X of 2070 becomes 100 DIPs.
        double scale = WindowHelpers.Scale(this);
        MotionRect Local(MotionRect r) => new((r.X - covers.X) / scale, (r.Y - covers.Y) / scale,
                                              r.Width / scale, r.Height / scale);
        var input = new MotionInput(new MotionRect(0, 0, covers.Width / scale, covers.Height / scale),
                                    Local(source), Local(cardPicture), Local(cardFrame), cardOnRight,
                                    picture.PixelWidth, picture.PixelHeight);

        _stage = new MotionStage(picture, animation, input, false, null);
        Content = _stage;
        _frame = (_, _) => Tick();
        CompositionTarget.Rendering += _frame;
        // A reused window was hidden by End, so it is shown again here.
        if (!IsVisible) Show();
    }

    private void Tick()
    {
        if (_stage is null || _flight is not { } flight) return;
        long now = Stopwatch.GetTimestamp();
        // The first tick only creates the clock and draws progress 0. Timing starts on the next
        // tick, so the first frame's setup cost is not counted as movement.
        if (_clock is null) { _clock = new(); _stage.Show(0); return; } // The first frame is skipped

        // The clock is not running only on the second tick, so StartDelay is set once, from the
        // request to the first moving frame.
        if (!_clock.IsRunning) { _clock.Start(); flight.Moving(); }

        double elapsed = _clock.Elapsed.TotalSeconds;
        double duration = _stage.Duration;
        bool done = false;

        if (!flight.HasLanded)
        {
            // Progress is clamped at 1. With a 0.4 s duration and a late 0.5 s tick it is 1, and
            // the flight lands on that same tick.
            double progress = Math.Min(1, elapsed / duration);
            _stage.Show(progress);
            flight.Report(progress);
            if (elapsed >= duration) flight.Land();
        }
        else if (++_framesSinceLanding >= 2)
        {
            // Two frames after landing: wait for the DWM to present, then end.
            DwmFlush();
            done = true;
        }

        // Frame stats leave out the skipped first frame. Each stamp covers only this tick's work,
        // including DwmFlush.
        flight.Frames++;
        var stamp = Stopwatch.GetElapsedTime(now);
        flight.FrameTime += stamp;
        if (stamp > flight.LongestFrame) flight.LongestFrame = stamp;
        if (done) End();
    }

    // Called by CaptureFlight.Finish.
    public void Finish(CaptureFlight flight)
    {
        // A Finish for an earlier flight is ignored, since a reused window may already be running
        // a newer one.
        if (flight != _flight) return;
        flight.Land();
        End();
    }

    public void Abandon()
    {
        var flight = _flight;
        End();
        flight?.Land();
    }

    private void End()
    {
        StopTicking();
        var flight = _flight;
        _flight = null;
        _stage = null;
        Content = null;
        // Skips hiding or closing once the window is closing or closed.
        if (IsUsable)
        {
            if (_closeAfter) WindowClosing.CloseSafely(this);
            else
            {
                Hide();
                // A failed park is ignored; the window is already hidden.
                try { WindowHelpers.PlaceAt(this, Parked, true); } catch { }
            }
        }
        // Lands before marking the flight over, so Landed has run by the time IsOver is true.
        if (flight is not null) { flight.Land(); flight.IsOver = true; }
    }

    private void StopTicking()
    {
        if (_frame is not null) CompositionTarget.Rendering -= _frame;
        _frame = null;
    }
}
