using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using static BelsaRel.Foundation.Native;

namespace BelsaRel.Recording;

/// The camera preview window.
internal sealed class CameraBubbleWindow : Window
{
    /// <summary>
    /// This is the margin in DIPs on each side of the bubble, and CameraBubble.Layout adds it back
    /// when sizing the window.
    /// </summary>
    public const double ShadowRoom = 16;

    private readonly CameraBubble _owner;
    private readonly ImageBrush _brush;
    private readonly Border _picture;
    private readonly Grid _clip;
    private readonly Border _outline;
    private readonly Border _back;
    private readonly TextBlock _unavailable;
    private WriteableBitmap? _bitmap;
    private System.Drawing.Point? _dragFrom;

    public CameraBubbleWindow(CameraBubble owner)
    {
        _owner = owner;
        _brush = new ImageBrush
        {
            Stretch = Stretch.UniformToFill,
            AlignmentX = AlignmentX.Center,
            AlignmentY = AlignmentY.Center
        };
        _picture = new Border();
        _clip = new Grid();
        _outline = new Border
        {
            BorderThickness = new Thickness(2),
            BorderBrush = new SolidColorBrush(
                Color.FromArgb(217, 255, 255, 255))
        };

        // A shadow alone leaves the window edge invisible on white, so the
        // plate beneath the picture gives the bubble a visible ground
        _back = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
            Effect = new DropShadowEffect
            {
                BlurRadius = 14,
                ShadowDepth = 3,
                Direction = 270,
                Opacity = 0.35
            }
        };

        _unavailable = new TextBlock
        {
            Text = "\uE8AA",
            FontSize = 28,
            Foreground = Brushes.White,
            Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };

        WindowStyle = WindowStyle.None;
        // WPF allows a transparent window only with WindowStyle.None.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // Showing the bubble does not take focus from the recorded application.
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        // The window starts off-screen, so the first Show does not flash at a default position
        // before it is placed.
        Left = -10000;
        Top = -10000;

        _unavailable.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");

        // The picture is clipped to the shape; the plate and outline stay
        // outside the clip so their edge remains visible
        _picture.Background = _brush;
        _clip.Children.Add(_picture);
        _clip.Children.Add(_unavailable);

        // The margin leaves room for the shadow around the bubble.
        var stack = new Grid
        {
            Margin = new Thickness(ShadowRoom),
            Cursor = Cursors.SizeAll
        };
        stack.Children.Add(_back);
        stack.Children.Add(_clip);
        stack.Children.Add(_outline);
        Content = stack;

        AutomationProperties.SetName(this, Strings.Camera_Bubble);

        // Keeps clicks on the bubble from activating it
        SourceInitialized += (_, _) => WindowHelpers.MakeNoActivate(this);

        // Drags follow the cursor in screen pixels.
        stack.MouseLeftButtonDown += (_, e) =>
        {
            // Screen coordinates are used because the window moves under the cursor, so positions
            // relative to the element would shift during the drag.
            GetCursorPos(out var p);
            _dragFrom = new System.Drawing.Point(p.X, p.Y);
            _owner.DragStarted();
            // Capturing the mouse keeps moves and the button-up arriving when the cursor leaves
            // the bubble.
            stack.CaptureMouse();
            e.Handled = true;
        };
        stack.MouseMove += (_, _) =>
        {
            if (_dragFrom is not { } from) return;
            GetCursorPos(out var p);
            _owner.Dragged(p.X - from.X, p.Y - from.Y);
        };
        stack.MouseLeftButtonUp += (_, _) =>
        {
            // A button-up without a matching button-down on the bubble is ignored.
            if (_dragFrom is null) return;
            _dragFrom = null;
            stack.ReleaseMouseCapture();
            _owner.DragEnded();
        };

        // The recording overlay owns right-click, so the settings have to be
        // reachable from the bubble itself.
        stack.MouseRightButtonUp += (_, e) =>
        {
            // The menu is rebuilt on every open, so its checks reflect the current preferences.
            var menu = _owner.Menu();
            menu.PlacementTarget = stack;
            menu.IsOpen = true;
            e.Handled = true;
        };
    }

    /// Sizes and shapes the bubble, mirroring the picture when asked.
    public void Apply(double width, double height, double radius, bool mirrored)
    {
        var shape = new RectangleGeometry(new Rect(0, 0, width, height), radius, radius);
        _clip.Width = _back.Width = _outline.Width = width;
        _clip.Height = _back.Height = _outline.Height = height;
        // The clip and both borders use the same radius, so the picture, the plate and the outline
        // share one outline.
        _clip.Clip = shape;
        _back.CornerRadius = _outline.CornerRadius = new CornerRadius(radius);
        // A scale of -1 around the relative centre (0.5, 0.5) flips the picture horizontally in
        // place.
        _brush.RelativeTransform = new ScaleTransform(mirrored ? -1 : 1, 1, 0.5, 0.5);
    }

    /// Shows a captured frame. Called on the UI thread for every frame, so the
    /// bitmap is reused rather than allocated per frame.
    public void ShowFrame(CameraFeed.Frame frame)
    {
        if (_bitmap is null
            || _bitmap.PixelWidth != frame.Width
            || _bitmap.PixelHeight != frame.Height)
        {
            // A new bitmap is made only when the frame size changes. Bgr32 uses 4 bytes per pixel,
            // so a 640-wide frame has a stride of 2560.
            _bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr32, null);
            // The brush has to be pointed at the replacement bitmap or it keeps showing the old
            // one.
            _brush.ImageSource = _bitmap;
        }
        _bitmap.WritePixels(
            new Int32Rect(0, 0, frame.Width, frame.Height),
            frame.Pixels,
            frame.Width * 4,
            0);
    }

    public void ShowUnavailable(bool unavailable)
    {
        _unavailable.Visibility = unavailable ? Visibility.Visible : Visibility.Collapsed;
        // Clearing the source stops the last frame from staying behind the placeholder icon.
        if (unavailable) { _brush.ImageSource = null; _bitmap = null; }
    }
}
