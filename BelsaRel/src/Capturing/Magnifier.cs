using System.Globalization;
using System.Windows.Media.Imaging;
using BelsaRel.Core;
using Drawing = System.Drawing;

namespace BelsaRel.Capturing;

/// <summary>
/// A loupe beside the pointer: the pixels around it, enlarged with a grid, the one under the
/// pointer outlined, and its position below.
/// </summary>
internal sealed class Magnifier : FrameworkElement
{
    /// <summary>Pixels across the loupe; odd, so one sits in the middle.</summary>
    private const int Span = 15;
    private const double Zoom = 8;
    private const double ReadoutHeight = 22;

    /// <summary>The loupe's size, readout included, in DIPs.</summary>
    public static Size Extent { get; } = new(Span * Zoom, Span * Zoom + ReadoutHeight);

    private static readonly Pen Grid = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(0x28, 0x80, 0x80, 0x80))), 1));
    private static readonly Pen Middle = Frozen(new Pen(Brushes.White, 1.5));
    private static readonly Pen MiddleOuter = Frozen(new Pen(Brushes.Black, 3.5));
    private static readonly Pen Rim = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(0xC0, 0xFF, 0xFF, 0xFF))), 2));
    private static readonly Brush ReadoutBack = Frozen(new SolidColorBrush(Color.FromArgb(0xE0, 0x20, 0x20, 0x20)));

    private readonly Func<Drawing.Rectangle, PixelFrame>? _source;
    private readonly TranslateTransform _place = new();
    private BitmapSource? _pixels;
    private string _readout = "";
    private bool _stopped;

    /// <summary>Raised whenever the loupe moves or shows other pixels.</summary>
    public event Action? Changed;

    /// <param name="source">Where the pixels come from (a still picture of the desktop); null reads the live screen.</param>
    public Magnifier(Func<Drawing.Rectangle, PixelFrame>? source)
    {
        _source = source;
        IsHitTestVisible = false;
        Visibility = Visibility.Collapsed;
        RenderTransform = _place;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
    }

    /// <param name="corner">The loupe's top left on the canvas, in DIPs.</param>
    /// <param name="pixel">The desktop pixel under the pointer, in physical pixels.</param>
    public void MoveTo(Point corner, Drawing.Point pixel, string readout)
    {
        if (_stopped) return;
        var area = new Drawing.Rectangle(pixel.X - Span / 2, pixel.Y - Span / 2, Span, Span);
        try
        {
            var frame = _source?.Invoke(area) ?? ScreenCapture.Grab(area);
            _pixels = ScreenCapture.ToBitmap(frame, 1);
        }
        catch (Exception)
        {
            // A read that fails (the desktop switched, say) leaves the loupe with its last pixels.
        }
        _readout = readout;
        _place.X = corner.X;
        _place.Y = corner.Y;
        Visibility = Visibility.Visible;
        InvalidateVisual();
        Changed?.Invoke();
    }

    public void Hide()
    {
        if (Visibility != Visibility.Visible) return;
        Visibility = Visibility.Collapsed;
        Changed?.Invoke();
    }

    /// <summary>The pick is over: no more reads of the screen.</summary>
    public void Stop()
    {
        _stopped = true;
        Hide();
    }

    protected override void OnRender(DrawingContext context)
    {
        if (_pixels is null) return;
        double side = Span * Zoom;
        var loupe = new Rect(0, 0, side, side);
        context.PushClip(new RectangleGeometry(loupe, 6, 6));
        context.DrawImage(_pixels, loupe);
        for (int i = 1; i < Span; i++)
        {
            context.DrawLine(Grid, new Point(i * Zoom, 0), new Point(i * Zoom, side));
            context.DrawLine(Grid, new Point(0, i * Zoom), new Point(side, i * Zoom));
        }
        var middle = new Rect(Span / 2 * Zoom, Span / 2 * Zoom, Zoom, Zoom);
        context.DrawRectangle(null, MiddleOuter, middle);
        context.DrawRectangle(null, Middle, middle);
        context.Pop();
        context.DrawRoundedRectangle(null, Rim, loupe, 6, 6);

        var text = new FormattedText(_readout, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 11, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        var back = new Rect(0, side + 4, side, ReadoutHeight - 4);
        context.DrawRoundedRectangle(ReadoutBack, null, back, 4, 4);
        context.DrawText(text, new Point((side - text.Width) / 2, back.Y + (back.Height - text.Height) / 2));
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
