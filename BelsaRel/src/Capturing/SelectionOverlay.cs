using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using System.Windows.Input;
using System.Windows.Interop;

namespace BelsaRel.Capturing;

/// <summary>The WPF window that covers one monitor.</summary>
/// <remarks>
/// Programmatic visuals rather than XAML: there is one geometry to draw, so the
/// dimmed frozen screen with a clear hole is a handful of <see cref="DrawingContext"/>
/// calls, and the <see cref="Magnifier"/> and <see cref="Crosshair"/> only exist
/// when the session actually calls for them.
/// </remarks>
internal sealed class OverlayWindow : Window
{
    private const int WM_KEYDOWN = 256;
    /// <summary>
    /// Keys pressed while Alt is held arrive as WM_SYSKEYDOWN, so both messages are checked.
    /// </summary>
    private const int WM_SYSKEYDOWN = 260;
    private const int VK_ESCAPE = 27;
    private const int VK_SPACE = 32;
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_NOACTIVATE = 0x08000000;

    private readonly SelectionCanvas _canvas;
    private readonly SelectionSession _session;

    public MonitorInfo Monitor { get; }
    public nint Handle { get; private set; }

    public OverlayWindow(MonitorInfo monitor, SelectionSession session)
    {
        Monitor = monitor;
        _session = session;

        WindowStyle   = WindowStyle.None;
        ResizeMode    = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // The overlay does not take focus when shown; the keyboard comes only through
        // TakeKeyboard.
        ShowActivated = false;
        Topmost       = true;
        Background    = Brushes.Transparent;

        _canvas = new SelectionCanvas(monitor, session);
        Content = _canvas;

        SourceInitialized += (_, _) =>
        {
            WindowHelpers.MakeSeeThrough(this);
            WindowHelpers.MakeNoActivate(this);
            WindowHelpers.ExcludeFromCapture(this);
            WindowHelpers.PlaceAt(this, monitor.Bounds, exact: true);
            Handle = WindowHelpers.Handle(this);
            HwndSource.FromHwnd(Handle)?.AddHook(OnMessage);
        };

        // Reaching Closed without Confirm/Escape/Finish means the session is over either way.
        Closed += (_, _) =>
        {
            // Once this is set, TakeKeyboard always returns false.
            IsClosed = true;
            _canvas.Stop();
            session.Finish(new SelectionSession.Outcome.Cancelled());
        };
    }

    public bool IsClosed { get; private set; }

    /// <summary>
    /// Gives this window the keyboard: clears its no-activate style and hands the
    /// handle to <paramref name="activate"/>.
    /// </summary>
    public bool TakeKeyboard(Func<nint, bool> activate)
    {
        // Handle stays zero until SourceInitialized, so a call made before then returns false.
        if (Handle == IntPtr.Zero || IsClosed) return false;
        long ex = Native.GetWindowLongPtr(Handle, GWL_EXSTYLE).ToInt64();
        // A window with WS_EX_NOACTIVATE is not activated by clicks, so the style is cleared
        // before activate runs; the other extended-style bits are kept.
        Native.SetWindowLongPtr(Handle, GWL_EXSTYLE, new IntPtr(ex & ~WS_EX_NOACTIVATE));
        return activate(Handle);
    }

    /// <summary>
    /// Every key the overlay answers: Escape ends the session, Space (not its
    /// auto-repeat) toggles between area and window mode.
    /// </summary>
    private IntPtr OnMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        bool down = message is WM_KEYDOWN or WM_SYSKEYDOWN;
        if (down)
        {
            int key = wParam.ToInt32();
            // Bit 30 of a key message's lParam is the previous key state, set when the key was
            // already down, so it marks auto-repeat; Escape acts on repeats too, Space does not.
            bool repeat = (lParam.ToInt64() & 1L << 30) != 0;
            if (key == VK_ESCAPE) { handled = true; _session.Escape("the overlay"); }
            else if (key == VK_SPACE)
            {
                handled = true;
                if (!repeat) _session.ToggleMode();
            }
        }
        return IntPtr.Zero;
    }

    public void Stop() => _canvas.Stop();
    public void Redraw() => _canvas.Redraw();
    public void ModeChanged() => _canvas.ModeChanged();

    public void EndDrag() => _canvas.EndDrag();

    public void PointerAt(System.Drawing.Point cursor) => _canvas.PointerAt(cursor);

    /// <summary>Whether the magnifier is visible right now, for tests.</summary>
    internal bool ShowsMagnifierNow => _canvas.ShowsMagnifierNow;
}

/// <summary>The interactive overlay for one monitor.</summary>
internal sealed class SelectionCanvas : FrameworkElement
{
    private readonly MonitorInfo _monitor;
    private readonly SelectionSession _session;
    private readonly Crosshair? _crosshair;
    private readonly Magnifier? _magnifier;
    private System.Windows.Point? _dragOrigin;
    private System.Windows.Point? _dragPoint;

    public SelectionCanvas(MonitorInfo monitor, SelectionSession session)
    {
        _monitor = monitor;
        _session = session;
        Focusable = false;

        // Children are drawn in list order above what OnRender paints, so the shimmer sits lowest
        // and the magnifier, added last, on top.
        _layers.Add(_shimmer);
        if (session.ShowsCrosshair) _layers.Add(_crosshair = new());
        if (session.ShowsMagnifier) _layers.Add(_magnifier = new(session.MagnifierReads));
        foreach (var layer in _layers) AddVisualChild(layer);

        _shimmer.Changed += InvalidateVisual;
        if (_crosshair is not null) _crosshair.Changed += InvalidateVisual;
        if (_magnifier is not null) _magnifier.Changed += InvalidateVisual;

        UpdateCursor();
    }

    /// <summary>
    /// Field initialisers run before the constructor body, so these already exist when the
    /// constructor adds the layers even though they are declared after it.
    /// </summary>
    private readonly Shimmer _shimmer = new();
    private readonly List<FrameworkElement> _layers = [];
    private readonly Color _accent = WindowHelpers.AccentColor;

    public void Redraw() { InvalidateVisual(); UpdateShimmer(); }


    private double Scale => _monitor.Scale;

    public void ModeChanged()
    {
        // A mode change drops any drag in progress.
        _dragOrigin = null;
        _dragPoint = null;
        UpdateCursor();
        InvalidateVisual();
        UpdateGuides();
        UpdateShimmer();
    }

    public void Stop()
    {
        _shimmer.Stop();
        _crosshair?.Stop();
        _magnifier?.Stop();
        InvalidateVisual();
    }

    /// <summary>Whether the magnifier is visible right now: a test asks, it does not poke.</summary>
    internal bool ShowsMagnifierNow => _magnifier is { Visibility: Visibility.Visible };

    /// <summary>
    /// The mouse, reported in physical screen coordinates: a point on another
    /// monitor is ignored, one on this monitor moves the guides.
    /// </summary>
    public void PointerAt(System.Drawing.Point cursor)
    {
        if (!_monitor.Bounds.Contains(cursor)) return;
        // Physical screen pixels to this canvas's DIPs: bounds X 1920, cursor X 2220, scale 1.5
        // gives 200.
        _pointer = new System.Windows.Point((cursor.X - _monitor.Bounds.X) / Scale, (cursor.Y - _monitor.Bounds.Y) / Scale);
        UpdateGuides();
    }

    private void UpdateCursor() => Cursor = _session.CurrentMode == SelectionSession.Mode.Window
        ? Cursors.Hand
        : Cursors.Cross;

    // ----- Area -----

    private Rect? Selection => _dragOrigin is { } o && _dragPoint is { } p ? new Rect(o, p) : null;

    /// <summary>
    /// The inverse of PointerAt, rounded to whole pixels: 200 DIP at scale 1.5 on bounds X 1920
    /// gives 2220.
    /// </summary>
    private System.Drawing.Point ToPhysical(Point p) =>
        new(_monitor.Bounds.X + (int)Math.Round(p.X * Scale),
            _monitor.Bounds.Y + (int)Math.Round(p.Y * Scale));

    // ----- FrameworkElement plumbing -----

    private System.Windows.Point? _pointer;

    protected override int VisualChildrenCount => _layers.Count;
    protected override Visual GetVisualChild(int index) => _layers[index];

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var layer in _layers) layer.Measure(availableSize);
        // The canvas asks for no size of its own and fills whatever the window arranges it to.
        return new(0, 0);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The magnifier gets its fixed extent and moves by MoveTo; every other layer covers the
        // whole canvas.
        foreach (var layer in _layers) layer.Arrange(ReferenceEquals(layer, _magnifier)
            ? new Rect(Magnifier.Extent)
            : new Rect(finalSize));
        // The highlight depends on the render size, so the shimmer follows each arrange.
        UpdateShimmer();
        return finalSize;
    }

    private void UpdateShimmer()
    {
        var window = _session.CurrentMode == SelectionSession.Mode.Window ? _session.HoveredWindow : null;
        // The shimmer runs only in window mode over a hovered window.
        _shimmer.Show(window?.Handle, window is null ? null : Highlight()?.Region);
    }

    /// <summary>What the guides show for the session's <em>current</em> state.</summary>
    private void UpdateGuides()
    {
        InvalidateVisual();
        bool area = _session.CurrentMode == SelectionSession.Mode.Area;

        if (_crosshair is not null)
        {
            // The crosshair shows only in area mode, before a drag starts.
            if (area && _pointer is { } at && Selection is null) _crosshair.MoveTo(at);
            else _crosshair.Hide();
        }

        if (_magnifier is not null)
        {
            if (area && _pointer is { } at)
            {
                // Whole physical pixels under the pointer, as the readout shows them.
                int px = (int)Math.Floor(at.X * Scale), py = (int)Math.Floor(at.Y * Scale);

                // The magnifier sits 24 DIP below and right of the pointer, and flips to the other
                // side on each axis where it would come within 8 DIP of the edge.
                var corner = new System.Windows.Point(at.X + 24, at.Y + 24);
                if (corner.X + Magnifier.Extent.Width > ActualWidth - 8) corner.X = at.X - 24 - Magnifier.Extent.Width;
                if (corner.Y + Magnifier.Extent.Height > ActualHeight - 8) corner.Y = at.Y - 24 - Magnifier.Extent.Height;

                _magnifier.MoveTo(corner, new System.Drawing.Point(_monitor.Bounds.X + px, _monitor.Bounds.Y + py),
                    $"{px}, {py}");
            }
            else _magnifier.Hide();
        }
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        _pointer = p;

        if (_dragOrigin is { } origin && e.LeftButton == MouseButtonState.Pressed
                                      && _session.CurrentMode == SelectionSession.Mode.Area)
        {
            var clamped = Clamp(p);

            // Shift pins the swipe to a square.
            if ((Native.GetAsyncKeyState(0x10) & 0x8000) != 0)
            {
                // The side is the longer of the two spans, and the signs keep the drag's
                // direction: origin (100,100) and pointer (160,130) give (160,160). The second
                // clamp keeps the corner on the canvas.
                double side = Math.Max(Math.Abs(clamped.X - origin.X), Math.Abs(clamped.Y - origin.Y));
                clamped = Clamp(new(origin.X + Math.Sign(clamped.X - origin.X) * side,
                                    origin.Y + Math.Sign(clamped.Y - origin.Y) * side));
            }

            _dragPoint = clamped;
            InvalidateVisual();
        }

        // Hover is tracked in both modes, in physical coordinates.
        _session.UpdateHover(ToPhysical(p));
        UpdateGuides();
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        _pointer = null;
        UpdateGuides();
    }

    /// <summary>
    /// A press: in window mode it picks the window under the cursor, in area mode
    /// it puts down the anchor of the drag.
    /// </summary>
    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        // The session hears of every press, before the mode decides what it does.
        _session.OverlayPressed();
        if (_session.CurrentMode == SelectionSession.Mode.Window)
        {
            _session.ClickInWindowMode(_monitor, ToPhysical(e.GetPosition(this)));
            return;
        }

        _dragOrigin = Clamp(e.GetPosition(this));
        _dragPoint = _dragOrigin;
        // Capture keeps moves and the release coming while the pointer is off this window.
        CaptureMouse();
        InvalidateVisual();
        UpdateGuides();
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        // No anchor means the press was in window mode or the drag already ended.
        if (_dragOrigin is null)
        {
            _session.ButtonReleased();
            return;
        }
        EndDrag();
    }

    /// <summary>
    /// The release of an area drag: a selection at least 4 physical pixels each
    /// way finishes the session, a smaller one is dropped.
    /// </summary>
    public void EndDrag()
    {
        // The mode and null checks make a second call, or a call in window mode, do nothing; the
        // drag is cleared before the session is told.
        if (_session.CurrentMode != SelectionSession.Mode.Area || Selection is not { } selection) return;
        _dragOrigin = null;
        _dragPoint = null;
        double scale = Scale;
        // At least 4 physical pixels each way: 3 DIP at scale 1.5 is 4.5 and passes, 2 DIP is 3
        // and is dropped.
        if (selection.Width * scale >= 4 && selection.Height * scale >= 4)
        {
            // Rounded to whole physical pixels relative to this monitor, without its bounds
            // offset: X 10.3 DIP at 1.5 becomes 15.
            var integer = new Int32Rect((int)Math.Round(selection.X * scale), (int)Math.Round(selection.Y * scale),
                (int)Math.Round(selection.Width * scale), (int)Math.Round(selection.Height * scale));
            _session.FinishArea(_monitor, integer);
        }
        else
        {
            // Too small to be an area: the same rule whether it was a click or a swipe.
            InvalidateVisual();
            UpdateGuides();
        }
    }

    protected override void OnMouseRightButtonDown(System.Windows.Input.MouseButtonEventArgs e) =>
        _session.Finish(new SelectionSession.Outcome.Cancelled());

    private Point Clamp(Point p) => new(Math.Clamp(p.X, 0, ActualWidth), Math.Clamp(p.Y, 0, ActualHeight));

    protected override void OnRender(DrawingContext context)
    {
        // WPF needs something to hit-test on.
        context.DrawRectangle(Brushes.Transparent, null, new(RenderSize));

        if (_session.Frozen?.Picture(_monitor) is { } frozen) context.DrawImage(frozen, new(RenderSize));

        if (_session.CurrentMode == SelectionSession.Mode.Area) DrawArea(context);
        else DrawWindowHighlight(context);

        // The hint shows only on the monitor under the pointer, and not during a drag.
        if (_session.Hint is { } hint && _session.HoveredMonitor?.DeviceName == _monitor.DeviceName
                                      && Selection is null)
            Pill.Draw(context, this, hint, new(ActualWidth / 2, 64), true);
    }

    private void DrawDim(DrawingContext context, Geometry? clear)
    {
        var view = new Rect(RenderSize);
        if (clear is null) { context.DrawRectangle(Dim, null, view); return; }
        context.DrawGeometry(Dim, null, new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(view), clear));
    }

    private void DrawArea(DrawingContext context)
    {
        if (Selection is not { } selection) { DrawDim(context, null); return; }
        DrawDim(context, new RectangleGeometry(selection));
        // Inflating by half the 1 DIP pen width puts the outline just outside the selection rather
        // than over its edge pixels.
        context.DrawRectangle(null, SelectionPen, Rect.Inflate(selection, 0.5, 0.5));

        // The label gives the size in physical pixels, and moves inside above the bottom edge when
        // it would fall within 16 DIP of the canvas bottom.
        string size = $"{Math.Round(selection.Width * Scale)} × {Math.Round(selection.Height * Scale)}";
        var anchor = new Point(selection.X + selection.Width / 2, selection.Bottom + 18);
        if (anchor.Y > ActualHeight - 16) anchor.Y = selection.Bottom - 18;
        Pill.Draw(context, this, size, anchor, false);
    }

    private void DrawWindowHighlight(DrawingContext context)
    {
        if (Highlight() is not (var clear, var rect, var centre)) { DrawDim(context, null); return; }
        var fill = new SolidColorBrush(Color.FromArgb(70, _accent.R, _accent.G, _accent.B));
        var stroke = new Pen(new SolidColorBrush(Color.FromArgb(230, _accent.R, _accent.G, _accent.B)), 2);
        DrawDim(context, clear);
        context.DrawGeometry(fill, stroke, clear);

        // The name label appears only on highlights wider than 160 and taller than 80 DIP; the
        // size it shows is the frame's, in physical pixels.
        if (_session.HoveredWindow is { } window && rect.Width > 160 && rect.Height > 80)
        {
            string name = window.ProcessName.Length > 0 ? window.ProcessName : Strings.Capturing_UnnamedWindow;
            Pill.Draw(context, this, $"{name}  ·  {window.Frame.Width} × {window.Frame.Height}", centre, false);
        }
    }

    /// <summary>
    /// What the overlay outlines for the current hover: the window's own frame, less
    /// the parts another window covers (core logic: <c>WindowCover</c>).
    /// </summary>
    /// <remarks>
    /// WPF-specific assembly: the core hands over rectangles and a point, and the
    /// canvas's <see cref="Geometry"/> follows.
    /// </remarks>
    private (Geometry? Region, Rect Rect, Point Centre)? Highlight()
    {
        // Returns null only when the pointer is on another monitor and no window is hovered; with
        // no hovered window, the highlight is this whole monitor.
        if (_session.HoveredMonitor?.DeviceName != _monitor.DeviceName && _session.HoveredWindow is null) return null;

        var screen = _monitor.Bounds;
        Rect rect;
        if (_session.HoveredWindow is { } hovered)
        {
            rect = new((hovered.Frame.X - screen.X) / Scale, (hovered.Frame.Y - screen.Y) / Scale,
                       hovered.Frame.Width / Scale, hovered.Frame.Height / Scale);
            // A frame wholly off this monitor gives no highlight, so only the dim is drawn.
            if (!rect.IntersectsWith(new(RenderSize))) return null;
        }
        else rect = new(RenderSize);

        // Inset by 1 DIP with 8 DIP rounded corners.
        Geometry region = new RectangleGeometry(Rect.Inflate(rect, -1, -1), 8, 8);
        var centre = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);

        if (_session.HoveredWindow is { } pick)
        {
            var others = _session.Windows.Select(w => new Box((w.Frame.X - screen.X) / Scale,
                                                              (w.Frame.Y - screen.Y) / Scale,
                                                              w.Frame.Width / Scale,
                                                              w.Frame.Height / Scale)).ToList();
            // The boxes were built in the same order as Windows, so this index picks the hovered
            // window's own box.
            var cover = WindowCover.Covering(_session.Windows.ToList().IndexOf(pick), others);
            if (cover.Count > 0)
            {
                var holes = new GeometryGroup();
                foreach (var c in cover) holes.Children.Add(new RectangleGeometry(new(c.X, c.Y, c.Width, c.Height)));
                region = new CombinedGeometry(GeometryCombineMode.Exclude, region, holes);
                var (cx, cy) = WindowCover.LabelPoint(new Box(rect.X, rect.Y, rect.Width, rect.Height), cover);
                centre = new(cx, cy);
            }
        }

        return (region, rect, centre);
    }

    // ----- Static resources -----

    /// <summary>The scrim over everything outside the selection or highlight.</summary>
    private static readonly Brush Dim = Frozen(new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)));
    private static readonly Pen SelectionPen = Frozen(new Pen(Frozen(new SolidColorBrush(Crosshair.Blue)), 1));

    /// <summary>
    /// Freezes a shared resource so that the overlays on every monitor can use it.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
