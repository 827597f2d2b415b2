/*
 * Plays a looping, scaled-down preview of a capture animation over a drawn sample desktop.
 * AnimationPreview builds an 800×500 scene from the cached SampleDesktop bitmap and crops three
 * sub-pictures from it. Above the backdrop it stacks a resting layer, a PreviewPointer overlay and
 * a motion layer. While loaded, each render frame asks CaptureAnimationPreview.At for the moment
 * at the stopwatch time, and MotionStage children are rebuilt only when a scene index changes.
 * PreviewPointer repaints only when its selection, highlight or pointer fields differ from the
 * last moment.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelsaRel.Core;
using BelsaRel.QuickAccess;
using BelsaRel.Resources;

namespace BelsaRel.Settings;

/// <summary>Loops the chosen capture animation over a sample desktop, scaled down for the Settings page.</summary>
internal sealed class AnimationPreview : Border
{
    /// <summary>
    /// The control is the 800×500 scene times this factor (360×225), and the Viewbox maps the
    /// logical scene down to that size.
    /// </summary>
    public const double SceneScale = 0.45;
    /// <summary>
    /// Every stage, rectangle and pointer position below uses this fixed 800×500 space, and
    /// ClipToBounds keeps stages that animate past the edges inside it.
    /// </summary>
    private readonly Canvas _scene = new() { Width = 800, Height = 500, ClipToBounds = true };
    private readonly Canvas _restingLayer = new() { Width = 800, Height = 500, IsHitTestVisible = false };
    private readonly Canvas _motionLayer = new() { Width = 800, Height = 500, IsHitTestVisible = false };
    private readonly PreviewPointer _pointer = new() { Width = 800, Height = 500 };
    /// <summary>
    /// Indexed by scene number 0–2; each entry is the crop of the sample desktop at
    /// CaptureAnimationPreview.Source(i).
    /// </summary>
    private readonly BitmapSource[] _pictures = new BitmapSource[3];
    /// <summary>
    /// Filled lazily per scene, and only when a Hologram stage without reduced motion is built.
    /// </summary>
    private readonly BitmapSource?[] _holograms = new BitmapSource?[3];
    private readonly System.Diagnostics.Stopwatch _clock = new();
    private EventHandler? _frame;
    private MotionStage? _motion;
    private MotionStage? _resting;
    /// <summary>
    /// -1 means no stage is shown; any real index from a moment differs from it, which forces a
    /// rebuild.
    /// </summary>
    private int _motionScene = -1;
    private int _restingScene = -1;

    public CaptureAnimation Animation { get; private set; }
    public bool Reduced { get; private set; }
    public bool CardOnRight { get; private set; }
    /// <summary>
    /// Incremented on every ShowAt call and never reset here.
    /// </summary>
    public int Frames { get; private set; }

    public AnimationPreview()
    {
        Width = 800 * SceneScale;
        Height = 500 * SceneScale;
        CornerRadius = new CornerRadius(8);
        // The rounded clip cuts the child content to the same corners as CornerRadius, which only
        // shapes the border itself.
        Clip = new RectangleGeometry(new Rect(0, 0, Width, Height), 8, 8);
        Focusable = false;
        AutomationProperties.SetName(this, Strings.Animation_Preview);
        var picture = SampleDesktop.Picture;
        for (var i = 0; i < 3; i++)
        {
            var source = CaptureAnimationPreview.Source(i);
            // CroppedBitmap needs an Int32Rect, so any fractional part of the source rectangle is
            // truncated.
            var image = new CroppedBitmap(picture, new Int32Rect((int)source.X, (int)source.Y, (int)source.Width, (int)source.Height));
            image.Freeze();
            _pictures[i] = image;
        }
        // The order of the children sets the z-order: backdrop, resting stage, pointer overlay,
        // then the motion stage on top of the selection overlay.
        _scene.Children.Add(new Image { Source = picture, Width = 800, Height = 500 });
        _scene.Children.Add(_restingLayer);
        _scene.Children.Add(_pointer);
        _scene.Children.Add(_motionLayer);
        Child = new Viewbox { Child = _scene, Stretch = Stretch.Uniform };
        // The per-frame hook exists only while the control is in the visual tree.
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
        // Draws the first frame at once, so the control is not blank before Loaded.
        ShowAt(0);
    }

    public void Choose(CaptureAnimation animation, bool reduced, bool cardOnRight)
    {
        // Picking the same options while the loop runs does not restart it; if the clock is
        // stopped, the same options still go through Play and restart it.
        if (animation == Animation && reduced == Reduced && cardOnRight == CardOnRight && _clock.IsRunning) return;
        Animation = animation;
        Reduced = reduced;
        CardOnRight = cardOnRight;
        Play();
    }

    public void Play()
    {
        // The stages hold the old animation and card side, and the scene indexes may not change,
        // so clearing them is what forces ShowAt to rebuild both.
        ClearStages();
        // Resets elapsed time to zero and runs the clock even before Loaded; frames advance only
        // once Start has hooked Rendering.
        _clock.Restart();
        ShowAt(0);
    }

    private void Start()
    {
        // Repeated Loaded events would otherwise subscribe the handler twice and render two frames
        // per tick.
        if (_frame is not null) return;
        _frame = (_, _) => { if (IsVisible && _clock.IsRunning) ShowAt(_clock.Elapsed.TotalSeconds); };
        CompositionTarget.Rendering += _frame;
        // A clock that is already running keeps its elapsed time; after Stop it resumes from where
        // it paused rather than from zero.
        if (!_clock.IsRunning) _clock.Start();
    }

    private void Stop()
    {
        // CompositionTarget.Rendering is a static event, so unsubscribing is what lets an unloaded
        // preview stop rendering and be collected.
        if (_frame is not null) CompositionTarget.Rendering -= _frame;
        _frame = null;
        _clock.Stop();
    }

    private double Duration => CaptureMotion.Duration(Animation, Reduced);

    public void ShowAt(double seconds)
    {
        var moment = CaptureAnimationPreview.At(seconds, Duration);
        // The resting stage always uses CaptureAnimation.None shown at progress 1, its finished
        // state. It is rebuilt only when the resting scene index changes, and a negative index
        // leaves the layer empty.
        if (moment.Resting != _restingScene)
        {
            _restingLayer.Children.Clear();
            _resting = null;
            _restingScene = moment.Resting;
            if (_restingScene >= 0)
            {
                _resting = Stage(_restingScene, CaptureAnimation.None, false);
                _resting.Show(1);
                _restingLayer.Children.Add(_resting);
            }
        }
        // A null Motion means no capture is animating at this time, so any motion stage is
        // removed.
        if (moment.Motion is { } progress)
        {
            // _motion is null after ClearStages, which forces a rebuild even when the scene index
            // matches.
            if (_motionScene != moment.Scene || _motion is null)
            {
                _motionLayer.Children.Clear();
                _motionScene = moment.Scene;
                // Reduced motion is passed to the stage only for a real animation; a None stage is
                // always built unreduced.
                _motion = Stage(_motionScene, Animation, Reduced && Animation != CaptureAnimation.None);
                _motionLayer.Children.Add(_motion);
            }
            // With None and reduced motion, the stage jumps straight to its final state instead of
            // following the progress.
            _motion!.Show(Animation == CaptureAnimation.None && Reduced ? 1 : progress);
        }
        else if (_motion is not null)
        {
            _motionLayer.Children.Clear();
            _motion = null;
            _motionScene = -1;
        }
        // The pointer receives every moment but repaints only when a drawn field changes.
        _pointer.Show(moment);
        Frames++;
    }

    private MotionStage Stage(int scene, CaptureAnimation animation, bool reduced)
    {
        var input = CaptureAnimationPreview.Input(scene, CardOnRight);
        // The hologram bitmap is made once per scene through ??= and reused for later stages of
        // that scene.
        var hologram = animation == CaptureAnimation.Hologram && !reduced
            ? _holograms[scene] ??= HologramBitmap.Make(_pictures[scene])
            : null;
        // The input depends on CardOnRight, so a card-side change needs a new stage, which Play
        // provides by clearing them.
        return new MotionStage(_pictures[scene], animation, input, reduced, hologram) { Width = 800, Height = 500 };
    }

    private void ClearStages()
    {
        _motionLayer.Children.Clear();
        _restingLayer.Children.Clear();
        _motion = _resting = null;
        _motionScene = _restingScene = -1;
    }
}

/// <summary>Draws the preview's selection overlay, window highlight and pointer glyph.</summary>
internal sealed class PreviewPointer : FrameworkElement
{
    /// <summary>
    /// Last moment received; OnRender reads only this copy.
    /// </summary>
    private CaptureAnimationPreview.Moment _moment;

    public PreviewPointer() => IsHitTestVisible = false;

    public void Show(CaptureAnimationPreview.Moment moment)
    {
        // Motion, Resting and Scene are set to fixed values on both sides, so record equality
        // compares only the drawn fields. For example, a change in Motion from 0.3 to 0.4 alone
        // leaves before equal to now and causes no repaint.
        var before = _moment with { Motion = null, Resting = 0, Scene = 0 };
        var now = moment with { Motion = null, Resting = 0, Scene = 0 };
        _moment = moment;
        if (before != now) InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var m = _moment;
        if (m.Selection is { } selection)
        {
            // Negative sizes are clamped to zero because a Rect cannot have a negative width or
            // height.
            var rect = new Rect(selection.X, selection.Y, Math.Max(0, selection.Width), Math.Max(0, selection.Height));
            // Excluding the selection from the full scene dims everything except the selected
            // area.
            var overlay = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(0, 0, 800, 500)), new RectangleGeometry(rect));
            dc.DrawGeometry(Brush(Color.FromArgb(90, 0, 0, 0)), null, overlay);
            var border = new Pen(Brushes.White, 1) { DashStyle = new DashStyle([5, 5], 0) };
            border.Freeze();
            // The half-unit offset and 1-unit shrink put the 1-wide dashed line on pixel centres
            // inside the selection; the clamp handles selections narrower than one unit.
            dc.DrawRectangle(null, border, new Rect(rect.X + .5, rect.Y + .5, Math.Max(0, rect.Width - 1), Math.Max(0, rect.Height - 1)));
        }
        if (m.Highlight > 0)
        {
            var window = CaptureAnimationPreview.Window;
            // The tint's alpha scales with Highlight: 1 gives 70 and 0.5 gives 35, with fractions
            // truncated by the byte cast.
            dc.DrawRoundedRectangle(Brush(Color.FromArgb((byte)(70 * m.Highlight), 80, 140, 255)), null, new Rect(window.X, window.Y, window.Width, window.Height), 10, 10);
        }
        if (m.PointerAt is not { } point) return;
        if (m.PointerKind == CaptureAnimationPreview.Pointer.Crosshair)
        {
            // Each arm is drawn twice, a wide translucent white pen under a thin dark one, so the
            // crosshair shows on both light and dark areas; the arms reach 9 units each side of
            // the point.
            var light = new Pen(Brush(Color.FromArgb(160, 255, 255, 255)), 3);
            var dark = new Pen(Brush(Color.FromRgb(20, 20, 20)), 1);
            foreach (var pen in new[] { light, dark })
            {
                dc.DrawLine(pen, new Point(point.Item1 - 9, point.Item2), new Point(point.Item1 + 9, point.Item2));
                dc.DrawLine(pen, new Point(point.Item1, point.Item2 - 9), new Point(point.Item1, point.Item2 + 9));
            }
        }
        else if (m.PointerKind == CaptureAnimationPreview.Pointer.Camera)
        {
            var dark = Brush(Color.FromRgb(40, 40, 40));
            // Camera glyph: a small bar on top, an 18×13 rounded body centred on the point, and a
            // white lens circle.
            dc.DrawRectangle(dark, null, new Rect(point.Item1 - 3, point.Item2 - 9, 6, 3));
            dc.DrawRoundedRectangle(dark, new Pen(Brushes.White, 1), new Rect(point.Item1 - 9, point.Item2 - 6, 18, 13), 3, 3);
            dc.DrawEllipse(Brushes.White, null, new Point(point.Item1, point.Item2 + 1), 4, 4);
        }
    }

    /// <summary>
    /// Frozen brushes cannot be changed after creation, so a drawing may keep them.
    /// </summary>
    private static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

/// <summary>A sample desktop, drawn once and cached as a frozen bitmap.</summary>
internal static class SampleDesktop
{
    private static BitmapSource? s_picture;
    /// <summary>
    /// The first read draws the bitmap, and later reads and every preview instance share it.
    /// </summary>
    public static BitmapSource Picture => s_picture ??= Draw();

    private static BitmapSource Draw()
    {
        var drawing = new DrawingVisual();
        using (var dc = drawing.RenderOpen())
        {
            dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(228, 236, 252), Color.FromRgb(196, 211, 246), new Point(0, 0), new Point(1, 1)), null, new Rect(0, 0, 800, 500));
            dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb(150, 255, 255, 255), Color.FromArgb(0, 255, 255, 255)), null, new Point(620, 380), 260, 200);
            dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb(90, 150, 170, 255), Color.FromArgb(0, 150, 170, 255)), null, new Point(120, 120), 240, 180);
            Folder(dc, 704, 296);
            Text(dc, "Screenshots", 725, 336, 9, Color.FromRgb(30, 30, 30), center: true);
            var window = new Rect(161, 61, 478, 373);
            // Six translucent rounded rectangles, each one unit larger and shifted 4 units down,
            // overlap into a soft shadow that darkens toward the window edge.
            for (var e = 1; e <= 6; e++)
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(9, 0, 0, 0)), null, new Rect(window.X - e, window.Y - e + 4, window.Width + 2 * e, window.Height + 2 * e), 8 + e, 8 + e);
            dc.DrawRoundedRectangle(Brushes.White, new Pen(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), 1), window, 8, 8);
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(243, 243, 243)), null, new Rect(162, 62, 476, 27));
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(232, 232, 232)), null, new Rect(162, 89, 476, 1));
            Text(dc, "Project Atlas", 176, 69, 10, Color.FromRgb(40, 40, 40));
            var icon = new Pen(new SolidColorBrush(Color.FromRgb(60, 60, 60)), 1);
            dc.DrawLine(icon, new Point(557, 76), new Point(565, 76));
            dc.DrawRectangle(null, icon, new Rect(584.5, 71.5, 8, 8));
            dc.DrawLine(icon, new Point(612, 72), new Point(620, 80));
            dc.DrawLine(icon, new Point(620, 72), new Point(612, 80));
            Text(dc, "Project Atlas", 176, 96, 18, Color.FromRgb(20, 20, 20), bold: true);
            Text(dc, "Release 2.4 · Sprint 18", 176, 119, 9.5, Color.FromRgb(110, 110, 110));
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(0, 103, 192)), null, new Rect(584, 100, 40, 18), 9, 9);
            Text(dc, "Share", 604, 103, 9, Colors.White, center: true, bold: true);
            var cards = new[] { ("Open issues", "128", "-12% this week", Color.FromRgb(16, 140, 60)), ("Pull requests", "24", "6 awaiting review", Color.FromRgb(200, 120, 0)), ("Build time", "4m 12s", "+8% vs last week", Color.FromRgb(200, 50, 40)) };
            for (var i = 0; i < cards.Length; i++)
            {
                // Cards sit 152 apart and are 144 wide, leaving 8-unit gaps; the three span x
                // 176–620, inside the 176–624 content area.
                var x = 176 + i * 152;
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(245, 246, 248)), null, new Rect(x, 136, 144, 52), 6, 6);
                Text(dc, cards[i].Item1, x + 8, 141, 8.5, Color.FromRgb(100, 100, 100));
                Text(dc, cards[i].Item2, x + 8, 152, 15, Color.FromRgb(20, 20, 20), bold: true);
                Text(dc, cards[i].Item3, x + 8, 174, 8, cards[i].Item4);
            }
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(245, 246, 248)), null, new Rect(176, 196, 448, 92), 6, 6);
            int[] heights = [30, 40, 35, 50, 45, 57, 55, 66, 49, 61, 70, 63];
            var bar = new SolidColorBrush(Color.FromRgb(76, 154, 245));
            // Bars are 24 apart and bottom-aligned at y 280, so each height grows upward from that
            // baseline.
            for (var i = 0; i < heights.Length; i++) dc.DrawRoundedRectangle(bar, null, new Rect(186 + i * 24, 280 - heights[i], 17, heights[i]), 2, 2);
            var names = new[] { ("Maria Lopez", "maria.lopez@team.example", "Design review", Color.FromRgb(240, 90, 110)), ("Jonas Weber", "jonas.weber@team.example", "API rate limits", Color.FromRgb(70, 190, 200)), ("Aiko Tanaka", "aiko.tanaka@team.example", "Onboarding flow", Color.FromRgb(130, 100, 240)), ("Sam Carter", "sam.carter@team.example", "Crash on export", Color.FromRgb(245, 150, 70)), ("Lea Martin", "lea.martin@team.example", "Dark mode polish", Color.FromRgb(80, 200, 150)) };
            var line = new Pen(new SolidColorBrush(Color.FromRgb(230, 230, 230)), 1);
            for (var i = 0; i < names.Length; i++)
            {
                // Rows are 24 apart from y 302, so the fifth row starts at 398 and its divider
                // lies at 419.5.
                var y = 302 + i * 24;
                dc.DrawEllipse(new SolidColorBrush(names[i].Item4), null, new Point(183, y + 9), 7, 7);
                Text(dc, names[i].Item1, 196, y + 3, 9, Color.FromRgb(30, 30, 30), bold: true);
                Text(dc, names[i].Item2, 270, y + 4, 8, Color.FromRgb(120, 120, 120));
                Text(dc, names[i].Item3, 403, y + 3, 9, Color.FromRgb(40, 40, 40));
                dc.DrawLine(line, new Point(176, y + 21.5), new Point(624, y + 21.5));
            }
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(225, 243, 245, 250)), null, new Rect(0, 476, 800, 24));
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(30, 0, 0, 0)), null, new Rect(0, 476, 800, 1));
            var win = new SolidColorBrush(Color.FromRgb(0, 120, 212));
            // i % 2 picks the column and i / 2 the row of a 2×2 grid with a 7-unit step; i = 3
            // gives (354, 488).
            for (var i = 0; i < 4; i++) dc.DrawRectangle(win, null, new Rect(347 + i % 2 * 7, 481 + i / 2 * 7, 6, 6));
            var dots = new[] { Color.FromRgb(120, 120, 130), Color.FromRgb(250, 200, 70), Color.FromRgb(30, 150, 240), Color.FromRgb(60, 180, 120), Color.FromRgb(230, 80, 80) };
            for (var i = 0; i < dots.Length; i++) dc.DrawRoundedRectangle(new SolidColorBrush(dots[i]), null, new Rect(370 + i * 20, 481, 13, 13), 3, 3);
            Text(dc, "09:41", 772, 482, 8.5, Color.FromRgb(40, 40, 40), center: true);
        }
        // At 96 DPI one unit is one pixel, so the 800×500 bitmap matches the scene and the
        // Int32Rect crop coordinates.
        var bitmap = new RenderTargetBitmap(800, 500, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        // Freezing makes the shared bitmap immutable, so every crop and image can reuse it.
        bitmap.Freeze();
        return bitmap;
    }

    private static void Folder(DrawingContext dc, double x, double y)
    {
        var back = new SolidColorBrush(Color.FromRgb(232, 170, 40));
        var front = new SolidColorBrush(Color.FromRgb(252, 204, 80));
        // Folder shape: a tab, then the back panel, with the lighter front panel drawn last so it
        // covers the lower part.
        dc.DrawRoundedRectangle(back, null, new Rect(x, y, 16, 8), 2, 2);
        dc.DrawRoundedRectangle(back, null, new Rect(x, y + 4, 42, 28), 3, 3);
        dc.DrawRoundedRectangle(front, null, new Rect(x, y + 9, 42, 25), 3, 3);
    }

    private static void Text(DrawingContext dc, string text, double x, double y, double size, Color color, bool bold = false, bool center = false)
    {
        // Invariant culture and a pixels-per-dip of 1 make the text measure and render the same
        // whatever the machine's culture or monitor DPI.
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal), size, new SolidColorBrush(color), 1);
        // With center set, half the measured width is subtracted, so x becomes the text's
        // horizontal centre.
        dc.DrawText(formatted, new Point(center ? x - formatted.Width / 2 : x, y));
    }
}
