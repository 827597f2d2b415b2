/*
 * Shows a transparent, borderless, topmost window holding one rounded capsule, whose content is
 * swapped for each phase. ShowSetup, ShowCountdown, ShowRecording and ShowFinishing each put a row
 * into _capsule. All of them except ShowRecording clear _recording, so the recording row is built
 * again when that phase returns. The buttons only call the Actions the session gave, while the
 * setup switches write straight to the shared Preferences. Because the window sizes to its
 * content, each new row changes its size, and SizeChanged runs Place to move the bar next to the
 * recorded area again.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Recording;

/// <summary>
/// The bar beside the area being recorded. Setup: video or GIF, the pointer, clicks, keystrokes,
/// camera and sound switches, Record and Cancel. Countdown: the seconds left and Cancel. Recording:
/// the elapsed time, pause or resume, restart, discard and stop. Finishing: what is being done.
/// It sits below the area (else above it, else inside its bottom edge) and stays out of the recording.
/// </summary>
internal sealed class RecordingControlBar : Window
{
    /// <summary>What the bar's buttons ask the session to do.</summary>
    public sealed record Actions(Action Start, Action Discard, Action TogglePause, Action Restart, Action Stop);

    /// <summary>
    /// The red of the recording dot and of the Record and Stop buttons.
    /// </summary>
    private static readonly Color Red = Color.FromRgb(232, 17, 35);
    /// <summary>
    /// Space in DIPs between the bar and the area; Place scales it to pixels.
    /// </summary>
    private const double Gap = 10;

    private readonly MonitorInfo _monitor;
    /// <summary>
    /// In the same pixels as the monitor's work area, since Place compares the two directly.
    /// </summary>
    private readonly Rectangle _area;
    private readonly Actions _actions;
    private readonly Border _capsule;
    /// <summary>
    /// The setup switches read from and write to this shared instance directly.
    /// </summary>
    private readonly Preferences _preferences = Preferences.Shared;
    /// <summary>
    /// The row ShowRecording built and keeps while recording; every other phase sets it to null, so
    /// the next ShowRecording builds it anew.
    /// </summary>
    private StackPanel _recording;
    /// <summary>
    /// _elapsed and _pause are set together with _recording and are only used while _recording is
    /// not null.
    /// </summary>
    private TextBlock _elapsed;
    private Button _pause;

    public RecordingControlBar(MonitorInfo monitor, Rectangle area, Actions actions)
    {
        _monitor = monitor;
        _area = area;
        _actions = actions;
        Title = Strings.Recording_WindowTitle;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // Together with the no-activate style, this keeps the focus in the app being recorded when
        // the bar appears or is clicked.
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        // Sized from the capsule, so each phase's row sets the width, and SizeChanged places the
        // bar.
        SizeToContent = SizeToContent.WidthAndHeight;
        // Off screen until the first SizeChanged runs Place.
        Left = Top = -10000;

        _capsule = new Border
        {
            Background = Palette.Panel,
            BorderBrush = Palette.PanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(22),
            Height = 44,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(12),
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Direction = 270, Opacity = 0.3 },
        };
        Content = _capsule;

        SourceInitialized += (_, _) =>
        {
            WindowHelpers.MakeNoActivate(this);
            // These styles need the native handle, so they are applied once it exists.
            WindowHelpers.ExcludeFromCapture(this);
        };
        // Every change of phase resizes the bar, and its centred position depends on its width, so
        // it is placed again each time.
        SizeChanged += (_, _) => Place();
    }

    public void ShowSetup()
    {
        var row = Row();
        var video = Segment(Strings.Recording_Video, Strings.Recording_RecordVideoToolTip);
        var gif = Segment("GIF", Strings.Recording_RecordGifToolTip);
        // The check marks come from the preference, not from the click: a ToggleButton toggles
        // itself even when it is already checked, and Mark puts it back.
        void Mark()
        {
            gif.IsChecked = _preferences.RecordingFormat == RecordingFormat.Gif;
            video.IsChecked = !gif.IsChecked;
        }
        // Video keeps a video format as it is; a GIF is switched back to the automatic one.
        video.Click += (_, _) => { if (_preferences.RecordingFormat == RecordingFormat.Gif) _preferences.RecordingFormat = RecordingFormat.Auto; Mark(); };
        // Choosing GIF when it is already chosen only re-marks it, which undoes the toggle the
        // click made.
        gif.Click += (_, _) => { _preferences.RecordingFormat = RecordingFormat.Gif; Mark(); };
        Mark();
        var well = new StackPanel { Orientation = Orientation.Horizontal };
        well.Children.Add(video);
        well.Children.Add(gif);
        row.Children.Add(new Border
        {
            Child = well,
            Background = new SolidColorBrush(Color.FromArgb(0x1C, 0x80, 0x80, 0x80)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(Divider());
        row.Children.Add(Toggle("\uE8B0", Strings.Recording_ShowPointerToolTip, () => _preferences.RecordShowCursor, on => _preferences.RecordShowCursor = on));
        row.Children.Add(Toggle("\uE7C9", Strings.Recording_HighlightClicksToolTip, () => _preferences.RecordHighlightClicks, on => _preferences.RecordHighlightClicks = on));
        row.Children.Add(Toggle("\uE765", Strings.Recording_ShowKeystrokesToolTip, () => _preferences.RecordShowKeystrokes, on => _preferences.RecordShowKeystrokes = on));
        row.Children.Add(Toggle("\uE714", Strings.Recording_ShowCameraToolTip, () => _preferences.RecordShowCamera, on => _preferences.RecordShowCamera = on));
        row.Children.Add(Toggle("\uE767", Strings.Recording_RecordSystemAudioToolTip, () => _preferences.RecordSystemAudio, on => _preferences.RecordSystemAudio = on));
        row.Children.Add(Toggle("\uE720", Strings.Recording_RecordMicrophoneToolTip, () => _preferences.RecordMicrophone, on => _preferences.RecordMicrophone = on));
        row.Children.Add(Divider());
        row.Children.Add(RedButton("\uE7C8", Strings.Recording_Record, Strings.Recording_StartRecordingToolTip, _actions.Start));
        // Cancel before recording runs the session's Discard action.
        row.Children.Add(TextButton(Strings.Recording_Cancel, _actions.Discard));
        _capsule.Child = row;
        // This row replaced the recording row in the capsule, so the next ShowRecording has to
        // build that row again.
        _recording = null;
    }

    public void ShowCountdown(int seconds)
    {
        var row = Row();
        // The count is part of the text, so the row is rebuilt for every number.
        row.Children.Add(Text(Strings.Recording_CountdownText + " " + seconds.ToString(System.Globalization.CultureInfo.CurrentCulture), FontWeights.SemiBold));
        row.Children.Add(Divider());
        row.Children.Add(TextButton(Strings.Recording_Cancel, _actions.Discard));
        _capsule.Child = row;
        _recording = null;
    }

    /// <summary>Called several times a second while recording: the row is made once and then only updated.</summary>
    public void ShowRecording(bool paused, string elapsed)
    {
        // Built on the first call after any other phase; later calls only change the text, the
        // opacity and the pause glyph.
        if (_recording == null)
        {
            _recording = Row();
            _recording.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 10, Height = 10, Fill = new SolidColorBrush(Red), Margin = new Thickness(4, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            });
            _elapsed = Text("", FontWeights.SemiBold);
            // MinWidth and tabular figures keep the bar's width steady as the time changes; a new
            // width would move the bar through Place.
            _elapsed.MinWidth = 44;
            System.Windows.Documents.Typography.SetNumeralAlignment(_elapsed, FontNumeralAlignment.Tabular);
            _recording.Children.Add(_elapsed);
            _recording.Children.Add(Divider());
            // Content and tooltip start empty and are filled below on every call, from paused.
            _pause = Glyph("", "", _actions.TogglePause);
            _recording.Children.Add(_pause);
            _recording.Children.Add(Glyph("\uE72C", Strings.Recording_Restart, _actions.Restart));
            _recording.Children.Add(Glyph("\uE74D", Strings.Recording_Discard, _actions.Discard));
            _recording.Children.Add(RedButton("\uE71A", Strings.Recording_Stop, Strings.Recording_StopToolTip, _actions.Stop));
            _capsule.Child = _recording;
        }
        _elapsed.Text = elapsed;
        // The time is dimmed while the recording is paused.
        _elapsed.Opacity = paused ? 0.6 : 1;
        // The glyph and tooltip show what a click will do: one glyph while paused, another while
        // running.
        _pause.Content = paused ? "\uE768" : "\uE769";
        _pause.ToolTip = paused ? Strings.Recording_Resume : Strings.Recording_PauseToolTip;
    }

    /// <summary>
    /// Shows no buttons, only the text it is given.
    /// </summary>
    public void ShowFinishing(string text)
    {
        var row = Row();
        row.Children.Add(Text(text, FontWeights.SemiBold));
        _capsule.Child = row;
        _recording = null;
    }

    /// <summary>Below the area, centred on it; above it where the monitor has no room below; inside
    /// its bottom edge where there is none above either. Always kept on the monitor.</summary>
    private void Place()
    {
        // Example at scale 1.5: a bar 400 by 68 DIPs is 600 by 102 pixels and the gap is 15; for
        // an area at X 100, 1000 wide, with its bottom at 900 and the work area's bottom at 1040,
        // 900 + 15 + 102 = 1017 fits, so y = 915 and x = 100 + (1000 - 600) / 2 = 300.
        var scale = _monitor.Scale;
        var width = (int)Math.Ceiling(ActualWidth * scale);
        var height = (int)Math.Ceiling(ActualHeight * scale);
        var work = _monitor.WorkArea;
        // Truncated, not rounded: 10 DIPs at 1.25 gives 12 pixels.
        var gap = (int)(Gap * scale);
        var x = _area.X + (_area.Width - width) / 2;
        var y = _area.Bottom + gap + height <= work.Bottom ? _area.Bottom + gap
            : _area.Y - gap - height >= work.Y ? _area.Y - gap - height
            : _area.Bottom - gap - height;
        // Math.Max keeps the upper bound at or above the lower one, so a bar wider than the work
        // area is pinned to the left edge and Clamp never gets min above max, which would make it
        // throw.
        x = Math.Clamp(x, work.X, Math.Max(work.X, work.Right - width));
        y = Math.Clamp(y, work.Y, Math.Max(work.Y, work.Bottom - height));
        // true keeps the bar topmost.
        WindowHelpers.PlaceAt(this, new Rectangle(x, y, width, height), true);
    }

    private static StackPanel Row() => new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

    private static TextBlock Text(string text, FontWeight weight) => new()
    {
        Text = text, Foreground = Palette.Text, FontSize = 13, FontWeight = weight, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0),
    };

    private static System.Windows.Shapes.Rectangle Divider() => new()
    {
        Width = 1, Height = 20, Margin = new Thickness(7, 0, 7, 0),
        Fill = new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80)),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Strips the default button look, so each control shows only its content on the capsule.
    /// </summary>
    private static void Flat(Control button)
    {
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        button.Foreground = Palette.Text;
        button.VerticalAlignment = VerticalAlignment.Center;
        button.Cursor = Cursors.Hand;
        // Not focusable, so clicking the bar never takes the keyboard from the app being recorded.
        button.Focusable = false;
    }

    private static Button Glyph(string glyph, string toolTip, Action click)
    {
        var button = new Button { Content = glyph, ToolTip = toolTip, Width = 34, Height = 30, Padding = new Thickness(0), FontSize = 15 };
        Flat(button);
        // SetResourceReference finds IconFont through the button's resources, and the button
        // follows the resource if it changes.
        button.SetResourceReference(FontFamilyProperty, "IconFont");
        button.Click += (_, _) => click();
        return button;
    }

    private static ToggleButton Toggle(string glyph, string toolTip, Func<bool> get, Action<bool> set)
    {
        // The checked state is read from the preference once, when the row is built.
        var toggle = new ToggleButton { Content = glyph, ToolTip = toolTip, Width = 34, Height = 30, Padding = new Thickness(0), FontSize = 15, IsChecked = get(), Margin = new Thickness(1, 0, 1, 0) };
        Flat(toggle);
        toggle.SetResourceReference(FontFamilyProperty, "IconFont");
        // Runs after the click has toggled the button and writes its new state to the preference;
        // null counts as off.
        toggle.Click += (_, _) => set(toggle.IsChecked == true);
        return toggle;
    }

    /// <summary>
    /// Has no Click handler of its own; ShowSetup adds the handlers that keep the two segments
    /// exclusive.
    /// </summary>
    private static ToggleButton Segment(string text, string toolTip)
    {
        var segment = new ToggleButton { Content = text, ToolTip = toolTip, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Padding = new Thickness(12, 4, 12, 4), MinWidth = 52 };
        Flat(segment);
        return segment;
    }

    private static Button TextButton(string text, Action click)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4, 0, 0, 0) };
        Flat(button);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>The crimson button with a filled glyph and a label: Record, Stop.</summary>
    private static Button RedButton(string glyph, string label, string toolTip, Action click)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new TextBlock { Text = glyph, FontSize = 12, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = label, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        // Not passed through Flat, because it keeps its own red background and white text;
        // Focusable is off for the same reason as there.
        var button = new Button
        {
            Content = content,
            ToolTip = toolTip,
            Background = new SolidColorBrush(Red),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(14, 5, 14, 5),
            Margin = new Thickness(6, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            Focusable = false,
        };
        button.Click += (_, _) => click();
        return button;
    }
}
