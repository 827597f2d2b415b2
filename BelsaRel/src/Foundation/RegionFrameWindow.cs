using System.Windows;
using System.Windows.Media;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Foundation;

/// <summary>
/// What stays on screen while the recording runs: which part is being recorded
/// (so you can see what you are capturing) and a live rectangle of the rest,
/// since nothing else was visibly recording.
///
/// One transparent window per monitor, the way the overlay works, because a
/// HwndSource window is one physical rectangle and cannot be drawn on another
/// monitor's screen at all. Every window excludes itself from capture, so it
/// appears on the recorded monitor too yet never in the recording.
/// </summary>
public sealed class RegionFrameWindow : Window
{
    public enum FrameStyle { Dimmed, Recording }

    private readonly MonitorInfo _monitor;
    private readonly FrameView _view;

    /// <summary>
    /// The region uses the same physical-pixel coordinates as monitor.Bounds.
    /// </summary>
    public RegionFrameWindow(MonitorInfo monitor, Rectangle region, FrameStyle style)
    {
        _monitor = monitor;
        WindowStyle = WindowStyle.None;
        // WPF only allows a transparent window together with WindowStyle.None, set just above.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // Showing the frame does not take focus from the window being recorded.
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;

        // DIPs within the monitor, which is what the view draws in.
        var inDip = new Rect(
            (region.X - monitor.Bounds.X) / monitor.Scale,
            (region.Y - monitor.Bounds.Y) / monitor.Scale,
            region.Width / monitor.Scale,
            region.Height / monitor.Scale);

        // With a monitor at Bounds.X 1920 and Scale 1.5, a region at X 2220 sits at (2220 − 1920)
        // / 1.5 = 200 DIPs in the view.
        _view = new FrameView(inDip) { Appearance = style };
        Content = _view;

        SourceInitialized += (_, _) =>
        {
            // These calls need the window handle, which first exists at SourceInitialized.
            WindowHelpers.MakeClickThrough(this);
            WindowHelpers.ExcludeFromCapture(this);
            // PlaceAt locks the overlay's monitor-relative coordinates to this
            // screen's DPI, so it must run after SourceInitialized.
            WindowHelpers.PlaceAt(this, _monitor.Bounds, physical: true);
        };
    }

    public FrameStyle Appearance
    {
        get => _view.Appearance;
        // Appearance is a plain property, so the view has to be told to redraw.
        set { _view.Appearance = value; _view.InvalidateVisual(); }
    }

    private sealed class FrameView : System.Windows.FrameworkElement
    {
        private readonly Rect _region;

        public FrameView(Rect region) { _region = region; }

        public FrameStyle Appearance { get; set; }

        protected override void OnRender(DrawingContext context)
        {
            // A 2-DIP pen is centred on its path, so an edge 2 DIPs out covers 1 to 3 DIPs outside
            // the region and never the region's own pixels.
            var outline = Rect.Inflate(_region, 2, 2);
            switch (Appearance)
            {
                case FrameStyle.Dimmed:
                    // EvenOdd turns the inner rectangle into a hole, leaving only the outside
                    // tinted.
                    var outside = new GeometryGroup { FillRule = FillRule.EvenOdd };
                    outside.Children.Add(new RectangleGeometry(new Rect(RenderSize)));
                    // The hole reaches the outer edge of the stroke at 3 DIPs, so the tint meets
                    // the line without covering the region.
                    outside.Children.Add(new RectangleGeometry(Rect.Inflate(_region, 3, 3)));
                    context.DrawGeometry(new SolidColorBrush(Color.FromArgb(72, 0, 0, 0)), null, outside);
                    context.DrawRectangle(null, new Pen(new SolidColorBrush(WindowHelpers.AccentColor), 2), outline);
                    break;

                case FrameStyle.Recording:
                    // No fill at all: the part being recorded must stay clean,
                    // and a second tint would read as a dimming layer there.
                    var dash = new Pen(new SolidColorBrush(Color.FromRgb(232, 17, 35)), 2)
                    {
                        // Dash lengths are multiples of the pen width: 4 × 2 = 8 DIPs drawn and
                        // 2.5 × 2 = 5 DIPs of gap.
                        DashStyle = new DashStyle(new[] { 4.0, 2.5 }, 0),
                    };
                    context.DrawRectangle(null, dash, outline);
                    break;
            }
        }
    }
}
