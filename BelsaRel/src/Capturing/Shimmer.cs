namespace BelsaRel.Capturing;

/// <summary>
/// A band of light that sweeps once across a window's highlight when the pointer comes onto it, so
/// the eye finds which window a click would take.
/// </summary>
internal sealed class Shimmer : FrameworkElement
{
    private static readonly TimeSpan Sweep = TimeSpan.FromMilliseconds(650);

    private nint? _window;
    private Geometry? _region;
    private DateTime _started;
    private double _progress = 1;
    private bool _running;

    /// <summary>Raised on every frame of the sweep.</summary>
    public event Action? Changed;

    public Shimmer()
    {
        IsHitTestVisible = false;
    }

    /// <summary>
    /// The highlight of <paramref name="window"/> is <paramref name="region"/>; a window newly
    /// hovered starts a sweep, the same one only follows its region. Null hides it.
    /// </summary>
    public void Show(nint? window, Geometry? region)
    {
        bool fresh = window != _window;
        _window = window;
        _region = region;
        if (window is null || region is null)
        {
            StopSweep();
            InvalidateVisual();
            return;
        }
        if (fresh)
        {
            _started = DateTime.UtcNow;
            _progress = 0;
            if (!_running)
            {
                _running = true;
                CompositionTarget.Rendering += OnFrame;
            }
        }
        InvalidateVisual();
    }

    public void Stop()
    {
        StopSweep();
        _window = null;
        _region = null;
        InvalidateVisual();
    }

    private void StopSweep()
    {
        if (!_running) return;
        _running = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        _progress = Math.Min(1, (DateTime.UtcNow - _started) / Sweep);
        if (_progress >= 1) StopSweep();
        InvalidateVisual();
        Changed?.Invoke();
    }

    protected override void OnRender(DrawingContext context)
    {
        if (_region is not { } region || _progress >= 1) return;
        var bounds = region.Bounds;
        if (bounds.IsEmpty) return;
        // Eased out: quick at first, settling at the far edge.
        double eased = 1 - Math.Pow(1 - _progress, 3);
        double band = Math.Max(80, bounds.Width * 0.25);
        double x = bounds.Left - band + (bounds.Width + band) * eased;
        var light = new LinearGradientBrush
        {
            StartPoint = new Point(x, bounds.Top),
            EndPoint = new Point(x + band, bounds.Bottom),
            MappingMode = BrushMappingMode.Absolute,
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 0),
                new GradientStop(Color.FromArgb((byte)(90 * (1 - _progress)), 255, 255, 255), 0.5),
                new GradientStop(Color.FromArgb(0, 255, 255, 255), 1),
            },
        };
        context.DrawGeometry(light, null, region);
    }
}
