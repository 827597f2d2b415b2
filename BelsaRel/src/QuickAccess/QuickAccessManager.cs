using System.Diagnostics;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using BelsaRel.Shell;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.QuickAccess;

/// <summary>
/// Quick Access: each new capture or recording that does not open an editor shows on a card in the
/// corner of the screen chosen in the settings, with what can be done with it next. One card at a time;
/// a new one replaces it. A capture flies into its card with the chosen capture animation.
/// </summary>
internal sealed class QuickAccessManager
{
    public static QuickAccessManager Shared { get; } = new();

    private QuickAccessCard? _card;

    public void Show(Capture capture)
    {
        var preferences = Preferences.Shared;
        var monitor = capture.Region is { } taken
            ? MonitorInfo.FromPoint(new(taken.X + taken.Width / 2, taken.Y + taken.Height / 2))
            : MonitorInfo.UnderCursor;
        var card = Open(new QuickAccessCard(capture, monitor, preferences.QuickAccessCorner));
        // With the system's animations off, the card only appears.
        var animation = CaptureFlight.AnimationEffects() ? preferences.CaptureAnimation : CaptureAnimation.None;
        var flight = capture.Region is { } region
            ? CaptureFlight.Start(animation, capture.Image, monitor.Bounds, Motion(region), Motion(card.PictureBounds),
                Motion(card.FrameBounds), preferences.QuickAccessCorner == ScreenCorner.BottomRight)
            : null;
        if (flight is null)
        {
            card.Reveal();
            return;
        }
        // The card takes over where the flight lands; a card closed first cuts the flight short.
        flight.Landed += card.Reveal;
        card.Closed += (_, _) => flight.Finish();
    }

    public void Show(Foundation.Recording recording) =>
        Open(new QuickAccessCard(recording, MonitorInfo.UnderCursor, Preferences.Shared.QuickAccessCorner)).Reveal();

    private QuickAccessCard Open(QuickAccessCard card)
    {
        if (_card is { } shown) WindowClosing.CloseSafely(shown);
        _card = card;
        card.Closed += (_, _) => { if (_card == card) _card = null; };
        card.Show();
        return card;
    }

    private static MotionRect Motion(Rectangle r) => new(r.X, r.Y, r.Width, r.Height);
}

/// <summary>
/// The card itself: the picture, a line that confirms what was done, and the action buttons. It never
/// takes the focus, stays out of captures, and closes by itself after the chosen seconds when so set
/// (not while the pointer is over it).
/// </summary>
internal sealed class QuickAccessCard : Window
{
    // The card's layout in DIPs: the picture sits at Inset from the card's edges, the buttons below it.
    private const double CardWidth = 260, CardHeight = 195, Inset = 10, PictureWidth = 240, PictureHeight = 135;
    // The shadow's room around the card, and the card's distance from the work area's edges.
    private const double ShadowRoom = 12, EdgeGap = 16;

    private static readonly Color CardBackground = Color.FromRgb(0x21, 0x21, 0x21);
    private static readonly Color CardBorder = Color.FromArgb(0x48, 0x80, 0x80, 0x80);

    private readonly Rectangle _windowBounds;
    private readonly Image _picture = new() { Width = PictureWidth, Height = PictureHeight, Stretch = Stretch.UniformToFill };
    private readonly Grid _pictureArea = new();
    private readonly TextBlock _status = new() { Foreground = Brushes.White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly DispatcherTimer _closer;
    private bool _revealed;

    /// <summary>Where the card's frame and its picture are on the desktop, in physical pixels.</summary>
    public Rectangle FrameBounds { get; }
    public Rectangle PictureBounds { get; }

    public QuickAccessCard(Capture capture, MonitorInfo monitor, ScreenCorner corner) : this(monitor, corner)
    {
        _picture.Source = capture.Image;
        AddButton("\uE8C8", Strings.Common_Copy, () =>
        {
            try { ImageExporter.Copy(capture.Image); _status.Text = Strings.QuickAccess_Copied; }
            catch (Exception error) { Fail(error, Strings.App_UnexpectedErrorTitle); }
        });
        AddButton("\uE74E", Strings.Common_Save, () =>
        {
            // A capture already saved by the after-capture setting keeps its one file. One saved here lets go
            // of its kept unsaved copy, as the editor does of one it saves.
            try
            {
                if (capture.FilePath == null)
                {
                    var kept = capture.UnsavedKey;
                    capture = capture with { FilePath = ImageExporter.Save(capture.Image, capture.Date), UnsavedKey = null };
                    if (kept != null) Editor.UnsavedCaptures.Forget(kept);
                }
                _status.Text = Strings.QuickAccess_Saved;
            }
            catch (Exception error) { Fail(error, Strings.QuickAccess_SaveFailedTitle); }
        });
        AddButton("\uE70F", Strings.Common_Annotate, () =>
        {
            WindowClosing.CloseSafely(this);
            AppServices.OpenEditor?.Invoke(capture);
        });
        AddButton("\uE718", Strings.QuickAccess_PinToScreen, () =>
        {
            WindowClosing.CloseSafely(this);
            PinWindow.Pin(capture);
        });
        AddButton("\uE711", Strings.Common_Close, () => WindowClosing.CloseSafely(this));
    }

    public QuickAccessCard(Foundation.Recording recording, MonitorInfo monitor, ScreenCorner corner) : this(monitor, corner)
    {
        _picture.Source = recording.Thumbnail;
        _pictureArea.Children.Add(RecordingBadge.Make(recording.Format == RecordingFormat.Video, Naming.Duration(recording.Duration)));
        AddButton("\uE8C8", Strings.Common_Copy, () =>
        {
            try { Recording.RecordingStore.Copy(recording); _status.Text = Strings.QuickAccess_Copied; }
            catch (Exception error) { Fail(error, Strings.App_UnexpectedErrorTitle); }
        });
        AddButton("\uE74E", Strings.Common_Save, () =>
        {
            // A recording already saved by the after-recording setting keeps its one copy.
            try { recording = recording.SavedPath != null ? recording : recording with { SavedPath = Recording.RecordingStore.Save(recording) }; _status.Text = Strings.QuickAccess_Saved; }
            catch (Exception error) { Fail(error, Strings.QuickAccess_SaveFailedTitle); }
        });
        // Only a video opens in the video editor.
        if (recording.Format == RecordingFormat.Video)
            AddButton("\uE70F", Strings.QuickAccess_EditVideo, () =>
            {
                WindowClosing.CloseSafely(this);
                AppServices.OpenVideoEditor?.Invoke(recording);
            });
        AddButton("\uE768", Strings.QuickAccess_Play, () =>
        {
            try { Process.Start(new ProcessStartInfo(recording.Path) { UseShellExecute = true }); }
            catch (Exception error) { Fail(error, Strings.App_UnexpectedErrorTitle); }
        });
        AddButton("\uE711", Strings.Common_Close, () => WindowClosing.CloseSafely(this));
    }

    private QuickAccessCard(MonitorInfo monitor, ScreenCorner corner)
    {
        double scale = monitor.Scale;
        int Px(double dips) => (int)Math.Round(dips * scale);
        var work = monitor.WorkArea;
        int width = Px(CardWidth), height = Px(CardHeight);
        int x = corner == ScreenCorner.BottomRight ? work.Right - Px(EdgeGap) - width : work.X + Px(EdgeGap);
        FrameBounds = new Rectangle(x, work.Bottom - Px(EdgeGap) - height, width, height);
        PictureBounds = new Rectangle(FrameBounds.X + Px(Inset), FrameBounds.Y + Px(Inset), Px(PictureWidth), Px(PictureHeight));
        _windowBounds = Rectangle.Inflate(FrameBounds, Px(ShadowRoom), Px(ShadowRoom));

        Title = Strings.Settings_TabQuickAccess;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = Top = -32000;
        // Hidden until the flight lands (or at once without one).
        Opacity = 0;

        // The picture's corners are rounded like the animation's, over white for a see-through picture.
        _picture.Clip = new RectangleGeometry(new Rect(0, 0, PictureWidth, PictureHeight), CaptureMotion.PictureRadius, CaptureMotion.PictureRadius);
        var picture = new System.Windows.Controls.Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(CaptureMotion.PictureRadius),
            Child = _pictureArea,
        };
        _pictureArea.Children.Add(_picture);
        var row = new DockPanel { Margin = new Thickness(0, Inset - 2, 0, 0), LastChildFill = true };
        DockPanel.SetDock(_buttons, Dock.Right);
        row.Children.Add(_buttons);
        row.Children.Add(_status);
        var content = new StackPanel();
        content.Children.Add(picture);
        content.Children.Add(row);
        Content = new System.Windows.Controls.Border
        {
            Width = CardWidth,
            Height = CardHeight,
            Margin = new Thickness(ShadowRoom),
            Padding = new Thickness(Inset - 1),
            Background = new SolidColorBrush(CardBackground),
            BorderBrush = new SolidColorBrush(CardBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(CaptureMotion.CardRadius),
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 0, Opacity = 0.35 },
            Child = content,
        };

        _closer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Preferences.Shared.QuickAccessCloseAfter) };
        _closer.Tick += (_, _) => WindowClosing.CloseSafely(this);
        // The pointer over the card holds it open; leaving it starts the count again.
        MouseEnter += (_, _) => _closer.Stop();
        MouseLeave += (_, _) => StartClosing();
        SourceInitialized += (_, _) =>
        {
            WindowHelpers.ExcludeFromCapture(this);
            WindowHelpers.MakeNoActivate(this);
            WindowHelpers.PlaceAt(this, _windowBounds, true, exact: true);
        };
        Closed += (_, _) => _closer.Stop();
    }

    /// <summary>Shows the card where it was placed, and starts counting towards closing by itself.</summary>
    public void Reveal()
    {
        if (_revealed || WindowClosing.IsClosingOrClosed(this)) return;
        _revealed = true;
        Opacity = 1;
        StartClosing();
    }

    private void StartClosing()
    {
        if (!_revealed || !Preferences.Shared.QuickAccessAutoClose) return;
        _closer.Stop();
        _closer.Start();
    }

    private void AddButton(string glyph, string name, Action click)
    {
        var button = new Button { Content = glyph, ToolTip = name, Focusable = false };
        if (Application.Current?.TryFindResource("GlyphButton") is Style style) button.Style = style;
        button.Foreground = Brushes.White;
        AutomationProperties.SetName(button, name);
        button.Click += (_, _) => click();
        _buttons.Children.Add(button);
    }

    private void Fail(Exception error, string title)
    {
        _status.Text = "";
        MessageDialog.Show(error.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
