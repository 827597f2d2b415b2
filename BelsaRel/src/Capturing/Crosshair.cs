namespace BelsaRel.Capturing;

/// <summary>Full-length guide lines through the pointer while an area is being aimed at.</summary>
internal sealed class Crosshair : FrameworkElement
{
    /// <summary>The guides' and the selection outline's blue.</summary>
    public static readonly Color Blue = Color.FromRgb(0x2B, 0x8C, 0xFF);

    private static readonly Pen Line = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(0xC0, Blue.R, Blue.G, Blue.B))), 1));

    private Point? _at;

    /// <summary>Raised whenever what the guides show changes.</summary>
    public event Action? Changed;

    public Crosshair()
    {
        IsHitTestVisible = false;
    }

    public void MoveTo(Point point)
    {
        if (_at == point) return;
        _at = point;
        InvalidateVisual();
        Changed?.Invoke();
    }

    public void Hide()
    {
        if (_at == null) return;
        _at = null;
        InvalidateVisual();
        Changed?.Invoke();
    }

    /// <summary>The pick is over: the guides go and stay gone.</summary>
    public void Stop() => Hide();

    protected override void OnRender(DrawingContext context)
    {
        if (_at is not { } at) return;
        // Half a DIP puts a 1-DIP line on whole pixels at 100 %.
        double x = Math.Floor(at.X) + 0.5, y = Math.Floor(at.Y) + 0.5;
        context.DrawLine(Line, new Point(x, 0), new Point(x, ActualHeight));
        context.DrawLine(Line, new Point(0, y), new Point(ActualWidth, y));
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
