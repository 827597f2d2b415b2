using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Capturing;

/// <summary>
/// The self-timer's countdown: the seconds left, large, in the middle of the screen the pointer is
/// on. A click on it (or, through the coordinator, Esc or the same shortcut) takes it back.
/// </summary>
public sealed class SelfTimer
{
    private readonly int _seconds;
    private int _left;
    private bool _ended;
    private DispatcherTimer? _tick;
    private Window? _window;
    private TextBlock? _count;

    /// <summary>The command that runs when the countdown runs out.</summary>
    public CaptureAction Action { get; }

    /// <summary>Raised once: true when the countdown ran out, false when it was cancelled.</summary>
    public event Action<bool>? Ended;

    public SelfTimer(int seconds, CaptureAction action)
    {
        _seconds = seconds;
        Action = action;
    }

    public void Start()
    {
        if (_ended || _tick != null) return;
        _left = _seconds;
        Show();
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) =>
        {
            _left--;
            if (_left <= 0) End(true);
            else if (_count != null) _count.Text = _left.ToString();
        };
        _tick.Start();
    }

    public void Cancel() => End(false);

    private void End(bool completed)
    {
        if (_ended) return;
        _ended = true;
        if (_tick != null) Hide();
        Ended?.Invoke(completed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Hide()
    {
        _tick?.Stop();
        if (_window != null) WindowClosing.CloseSafely(_window);
        _window = null;
    }

    private void Show()
    {
        _count = new TextBlock
        {
            Text = _left.ToString(),
            FontSize = 64,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var hint = new TextBlock
        {
            Text = Strings.SelfTimer_ClickToCancel,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromArgb(0xC0, 0xFF, 0xFF, 0xFF)),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var badge = new Border
        {
            Width = 160,
            Height = 160,
            CornerRadius = new CornerRadius(80),
            Background = new SolidColorBrush(Color.FromArgb(0xD0, 0x1C, 0x1C, 0x1C)),
            Cursor = Cursors.Hand,
            Child = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _count, hint } },
        };
        badge.MouseLeftButtonUp += (_, _) => Cancel();
        _window = WindowHelpers.Floating(badge);
        _window.Width = _window.Height = 160;
        var monitor = MonitorInfo.UnderCursor;
        int side = (int)Math.Round(160 * monitor.Scale);
        _window.SourceInitialized += (_, _) =>
        {
            WindowHelpers.MakeSeeThrough(_window);
            WindowHelpers.MakeNoActivate(_window);
            // The countdown must not be in the screenshot it counts down to.
            WindowHelpers.ExcludeFromCapture(_window);
            WindowHelpers.PlaceAt(_window, new Rectangle(monitor.Bounds.X + (monitor.Bounds.Width - side) / 2,
                monitor.Bounds.Y + (monitor.Bounds.Height - side) / 2, side, side), topmost: true, exact: true);
        };
        _window.Show();
    }
}
