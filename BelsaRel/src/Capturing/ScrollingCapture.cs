using System.Runtime.CompilerServices;
using System.Windows.Controls;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using Drawing = System.Drawing;

namespace BelsaRel.Capturing;

/// <summary>
/// A capture taller than the screen: the region is read again and again while its page scrolls
/// (by the user, or by itself with auto-scroll), and core's ScrollStitcher joins what each read
/// revealed. Done stitches and delivers; cancelling throws it away. Either way done runs once.
/// </summary>
public sealed class ScrollingCapture
{
    private readonly MonitorInfo _monitor;
    private readonly Drawing.Rectangle _bounds;
    private readonly Action<Capture?> _done;
    private readonly ScrollStitcher _stitcher = new();
    private bool _started;
    private bool _ended;

    private DispatcherTimer? _tick;
    private RegionFrameWindow? _frame;
    private Window? _panel;
    private TextBlock? _status;
    private TextBlock? _size;
    private Button? _auto;
    private System.Windows.Controls.Image? _preview;
    private AutoScrollPolicy? _policy;

    /// <param name="bounds">The region, in physical desktop pixels on <paramref name="monitor"/>.</param>
    /// <param name="done">Gets the stitched capture, or null when it was thrown away or nothing was read.</param>
    public ScrollingCapture(MonitorInfo monitor, Drawing.Rectangle bounds, Action<Capture?> done)
    {
        _monitor = monitor;
        _bounds = bounds;
        _done = done;
    }

    /// <summary>What a read's outcome tells the user (null: the note stays), and whether it ends the capture.</summary>
    internal static (string? Status, bool Finishes) Judge(ScrollStitcher.Outcome outcome) => outcome switch
    {
        ScrollStitcher.Outcome.Started => (Strings.Capturing_ScrollDownSlowly, false),
        ScrollStitcher.Outcome.Appended => (Strings.Capturing_ScrollKeepScrolling, false),
        ScrollStitcher.Outcome.NoMatch => (Strings.Capturing_ScrollLostTrack, false),
        // The stitched picture cannot grow any longer: it is delivered as it is.
        ScrollStitcher.Outcome.LimitReached => (Strings.Capturing_ScrollLimitReached, true),
        _ => (null, false),
    };

    /// <summary>Shows the region's frame and the panel, reads the region once, then on every tick.</summary>
    public void Start()
    {
        if (_started || _ended) return;
        _started = true;
        ShowUi();
        Read();
        _tick = new DispatcherTimer { Interval = AutoScrollPolicy.Interval };
        _tick.Tick += (_, _) => Read();
        _tick.Start();
        if (Preferences.Shared.AutoScrollImmediately) StartAuto();
    }

    /// <summary>Stitches what was read and delivers it.</summary>
    public void Finish()
    {
        if (_ended) return;
        _ended = true;
        if (_started) CloseUi();
        var result = _stitcher.Result();
        _done(result == null ? null : Picture(result));
    }

    /// <summary>Throws the capture away: done gets null.</summary>
    public void Cancel()
    {
        if (_ended) return;
        _ended = true;
        if (_started) CloseUi();
        _done(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Capture Picture(PixelFrame result) =>
        new(ScreenCapture.ToBitmap(result, _monitor.Scale), _monitor.Scale) { Region = _bounds };

    private void Read()
    {
        if (_ended) return;
        PixelFrame frame;
        try { frame = ScreenCapture.Grab(_bounds); }
        catch (Exception error)
        {
            AppLog.Write("Scrolling capture: the region could not be read: " + error.Message);
            return;
        }
        var outcome = _stitcher.Add(frame);
        var (status, finishes) = Judge(outcome);
        if (status != null && _status != null) _status.Text = status;
        if (_size != null) _size.Text = string.Format(Strings.Capturing_ScrollSize, _stitcher.Width, _stitcher.Height);
        if (outcome is ScrollStitcher.Outcome.Started or ScrollStitcher.Outcome.Appended && _preview != null
            && _stitcher.Preview() is { } preview)
            _preview.Source = ScreenCapture.ToBitmap(preview, 1);
        if (finishes)
        {
            Finish();
            return;
        }
        if (_policy != null) Steer(outcome);
    }

    /// <summary>One auto-scroll step: what the policy makes of this read and of the pointer.</summary>
    private void Steer(ScrollStitcher.Outcome outcome)
    {
        var now = DateTime.UtcNow;
        if (outcome == ScrollStitcher.Outcome.Appended) _policy!.Progressed(now);
        else if (outcome == ScrollStitcher.Outcome.NoMatch && _policy!.LostTrack(now) is { } back)
        {
            // Back up a little so the next read overlaps what was stitched last.
            Wheel(back);
            return;
        }
        var cursor = MonitorInfo.Cursor;
        var decision = _policy!.Tick(now, (cursor.X, cursor.Y));
        switch (decision.Kind)
        {
            case AutoScrollPolicy.Kind.Pause:
                StopAuto(Strings.Capturing_AutoScrollPaused);
                break;
            case AutoScrollPolicy.Kind.Finish:
                Finish();
                break;
            default:
                Wheel(-decision.Amount);
                break;
        }
    }

    private void StartAuto()
    {
        if (_ended) return;
        // The wheel goes to the window under the pointer, so the pointer is put in the region.
        var centre = new Drawing.Point(_bounds.X + _bounds.Width / 2, _bounds.Y + _bounds.Height / 2);
        Native.SetCursorPos(centre.X, centre.Y);
        _policy = new AutoScrollPolicy(_bounds.Height, (centre.X, centre.Y), DateTime.UtcNow);
        if (_status != null) _status.Text = Strings.Capturing_AutoScrolling;
        if (_auto != null) _auto.Content = Strings.Capturing_AutoScrollPause;
    }

    private void StopAuto(string status)
    {
        _policy = null;
        if (_status != null) _status.Text = status;
        if (_auto != null) _auto.Content = Strings.Capturing_AutoScroll;
    }

    /// <summary>Turns the mouse wheel by an amount in wheel units: negative scrolls down.</summary>
    private static void Wheel(double amount)
    {
        var input = new Native.INPUT
        {
            Type = Native.INPUT_MOUSE,
            Mouse = new Native.MOUSEINPUT { MouseData = (int)Math.Round(amount), Flags = Native.MOUSEEVENTF_WHEEL },
        };
        Native.SendInput(1, [input], System.Runtime.InteropServices.Marshal.SizeOf<Native.INPUT>());
    }

    private void ShowUi()
    {
        _frame = new RegionFrameWindow(_monitor, _bounds, RegionFrameWindow.FrameStyle.Dimmed);
        _frame.Show();

        _status = new TextBlock { Text = Strings.Capturing_ScrollDownSlowly, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Palette.Text };
        _size = new TextBlock { FontSize = 12, Foreground = Palette.SecondaryText, Margin = new Thickness(0, 2, 0, 0) };
        _preview = new System.Windows.Controls.Image { Width = 66, Height = 120, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0) };
        _auto = new Button { Content = Strings.Capturing_AutoScroll, ToolTip = Strings.Capturing_AutoScrollTooltip, MinWidth = 96, Margin = new Thickness(0, 0, 8, 0) };
        _auto.Click += (_, _) =>
        {
            if (_policy != null) StopAuto(Strings.Capturing_AutoScrollPaused);
            else StartAuto();
        };
        var done = new Button { Content = Strings.Common_Done, MinWidth = 72, Margin = new Thickness(0, 0, 8, 0) };
        if (Application.Current?.TryFindResource("AccentButtonStyle") is Style accent) done.Style = accent;
        done.Click += (_, _) => Finish();
        var cancel = new Button { Content = Strings.Common_Cancel, MinWidth = 72 };
        cancel.Click += (_, _) => Cancel();

        var text = new StackPanel { Children = { _status, _size } };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0), Children = { _auto, done, cancel } };
        var column = new StackPanel { Children = { text, buttons } };
        var row = new DockPanel();
        DockPanel.SetDock(_preview, Dock.Left);
        row.Children.Add(_preview);
        row.Children.Add(column);
        _panel = WindowHelpers.Floating(new Border
        {
            Child = row,
            Background = Palette.Panel,
            BorderBrush = Palette.PanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12, 14, 12),
        });
        _panel.SizeToContent = SizeToContent.WidthAndHeight;
        _panel.SourceInitialized += (_, _) =>
        {
            WindowHelpers.MakeSeeThrough(_panel);
            WindowHelpers.MakeNoActivate(_panel);
            // The panel can sit over the region: it must not end up in the stitched picture.
            WindowHelpers.ExcludeFromCapture(_panel);
        };
        // Beside the region once measured, inside the work area.
        _panel.Loaded += (_, _) =>
        {
            _panel.SizeToContent = SizeToContent.Manual;
            var size = new Drawing.Size((int)Math.Ceiling(_panel.ActualWidth * _monitor.Scale), (int)Math.Ceiling(_panel.ActualHeight * _monitor.Scale));
            var corner = PanelPlacement.Place(_bounds, size, _monitor.WorkArea, (int)Math.Round(12 * _monitor.Scale), (int)Math.Round(8 * _monitor.Scale));
            WindowHelpers.PlaceAt(_panel, new Drawing.Rectangle(corner, size), topmost: true, exact: true);
        };
        _panel.Show();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CloseUi()
    {
        _tick?.Stop();
        _tick = null;
        _policy = null;
        if (_panel != null) WindowClosing.CloseSafely(_panel);
        if (_frame != null) WindowClosing.CloseSafely(_frame);
        _panel = null;
        _frame = null;
    }
}
