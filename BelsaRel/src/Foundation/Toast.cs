/*
 * Shows one transient notification at a time. Show builds a bordered row of a glyph and text and
 * wraps it in a floating window. Once the window is measured, Show centres it above the bottom of
 * the work area of the display the pointer is on. A timer then starts a quarter-second fade, and
 * the end of the fade closes the window. The only shared state is s_current, the note now on
 * screen, which Show closes first and Close clears.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Foundation;

/// <summary>
/// A short note at the bottom of the screen the pointer is on ("Text copied"), gone by itself after
/// a moment. It never takes the focus, never shows in a capture, and a new one replaces the last.
/// </summary>
public static class Toast
{
    /// <summary>
    /// How long a note stays before it fades; a note with a detail line stays one second longer,
    /// 3.4 seconds in all.
    /// </summary>
    private static readonly TimeSpan Shown = TimeSpan.FromSeconds(2.4);
    /// <summary>
    /// The note on screen, kept so that the next Show can close it at once.
    /// </summary>
    private static Window? s_current;

    /// <param name="glyph">An IconFont glyph before the title.</param>
    /// <param name="accent">The glyph's colour; the app's accent when null.</param>
    public static void Show(string title, string? detail, string glyph, Color? accent = null)
    {
        // Close does nothing on null, so the very first note passes straight through.
        Close(s_current);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Palette.Text });
        // Without a detail only the title shows; a long detail is cut with an ellipsis at 360 DIPs
        // instead of widening the note.
        if (!string.IsNullOrEmpty(detail))
            text.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 12,
                Foreground = Palette.SecondaryText,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 360,
                Margin = new Thickness(0, 2, 0, 0),
            });
        // The glyph font comes from the app's IconFont resource; when there is no application or
        // no such resource, the system icon fonts are named directly.
        var icon = new TextBlock
        {
            Text = glyph,
            FontSize = 20,
            FontFamily = Application.Current?.TryFindResource("IconFont") as FontFamily ?? new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            Foreground = new SolidColorBrush(accent ?? WindowHelpers.AccentColor),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        var row = new DockPanel();
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(text);
        // The border's 12-DIP margin leaves room inside the window for the drop shadow around the
        // panel.
        var window = WindowHelpers.Floating(new Border
        {
            Child = row,
            Background = Palette.Panel,
            BorderBrush = Palette.PanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 12, 20, 12),
            Margin = new Thickness(12),
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Direction = 270, Opacity = 0.25 },
        });
        // Sized from the content, so ActualWidth and ActualHeight are known by the time Loaded
        // runs.
        window.SizeToContent = SizeToContent.WidthAndHeight;
        window.Focusable = false;
        // The note takes neither focus nor hit tests, so it never catches a click meant for what
        // lies under it.
        window.IsHitTestVisible = false;
        // The window styles need the native handle, and SourceInitialized is the first moment that
        // handle exists.
        window.SourceInitialized += (_, _) =>
        {
            WindowHelpers.MakeClickThrough(window);
            WindowHelpers.MakeNoActivate(window);
            WindowHelpers.ExcludeFromCapture(window);
        };
        // Placed once measured: centred at the bottom of the work area of the pointer's display.
        window.Loaded += (_, _) =>
        {
            var monitor = MonitorInfo.UnderCursor;
            var work = monitor.WorkArea;
            // ActualWidth is in DIPs while the work area is in pixels, so sizes and the gap are
            // multiplied by the scale: 300 DIPs at 1.5 is 450 pixels, and the gap becomes 72.
            int width = (int)Math.Ceiling(window.ActualWidth * monitor.Scale);
            int height = (int)Math.Ceiling(window.ActualHeight * monitor.Scale);
            int bottomGap = (int)Math.Round(48 * monitor.Scale);
            // Manual stops later layout from resizing the window away from the exact size just
            // worked out.
            window.SizeToContent = SizeToContent.Manual;
            // With a work area at X 0 and 1920 wide and a note 450 wide, the left edge is 0 +
            // (1920 - 450) / 2 = 735.
            WindowHelpers.PlaceAt(window, new Rectangle(work.X + (work.Width - width) / 2, work.Bottom - height - bottomGap, width, height), topmost: true, exact: true);
        };
        s_current = window;
        window.Show();
        var timer = new DispatcherTimer { Interval = Shown + TimeSpan.FromSeconds(string.IsNullOrEmpty(detail) ? 0 : 1) };
        timer.Tick += (_, _) =>
        {
            // Stopped at its first tick, so the fade starts only once.
            timer.Stop();
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(250));
            // The closure holds this note's own window rather than s_current, so a newer note is
            // left alone.
            fade.Completed += (_, _) => Close(window);
            window.BeginAnimation(UIElement.OpacityProperty, fade);
        };
        timer.Start();
    }

    private static void Close(Window? window)
    {
        if (window == null) return;
        // Cleared only when the window is still the current one, because an older note's fade can
        // end after a newer note has taken its place.
        if (s_current == window) s_current = null;
        WindowClosing.CloseSafely(window);
    }
}
