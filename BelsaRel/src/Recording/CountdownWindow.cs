/*
 * Shows a borderless, transparent, topmost window with a dark disc holding a caption and the
 * seconds left. The caller creates it with the starting value and calls ShowNumber to change the
 * figure. Once it has a native handle, it makes itself click-through, excludes itself from capture
 * and moves over the area. There the Viewbox may shrink the disc but never enlarges it.
 */
using System.Windows.Controls;
using System.Windows.Media.Effects;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Recording;

/// <summary>The seconds left before recording begins, large in the middle of the area to be recorded.
/// Clicks pass through it, and it keeps itself out of the recording.</summary>
internal sealed class CountdownWindow : Window
{
    private readonly TextBlock _number;

    public CountdownWindow(MonitorInfo monitor, Rectangle area, int seconds)
    {
        Title = Strings.Recording_CountdownWindowTitle;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // Appears without taking the focus from the window that is about to be recorded.
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        // Starts far off screen, so nothing shows in a wrong place before SourceInitialized moves
        // it over the area.
        Left = Top = -10000;

        _number = new TextBlock
        {
            FontSize = 64,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Tabular figures are all one width, so the number keeps its place as it changes.
        System.Windows.Documents.Typography.SetNumeralAlignment(_number, FontNumeralAlignment.Tabular);
        var caption = new TextBlock
        {
            Text = Strings.Recording_CountdownText,
            FontSize = 14,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(caption);
        stack.Children.Add(_number);
        // A 180-DIP square with a corner radius of half its side is drawn as a circle.
        var disc = new Border
        {
            Width = 180,
            Height = 180,
            CornerRadius = new CornerRadius(90),
            Background = new SolidColorBrush(Color.FromArgb(0xB0, 0, 0, 0)),
            Child = stack,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 3, Direction = 270, Opacity = 0.35 },
        };
        // Scaled down to fit an area smaller than the disc.
        Content = new Viewbox { Child = disc, StretchDirection = StretchDirection.DownOnly, Margin = new Thickness(8) };
        // The first number is set before the window is shown, so it never opens blank.
        ShowNumber(seconds);

        SourceInitialized += (_, _) =>
        {
            WindowHelpers.MakeClickThrough(this);
            WindowHelpers.ExcludeFromCapture(this);
            // Placing needs the native handle, so it happens here; true keeps the window topmost.
            WindowHelpers.PlaceAt(this, area, true);
        };
    }

    /// <summary>
    /// CurrentCulture writes the digits the way the user's culture writes them.
    /// </summary>
    public void ShowNumber(int seconds) => _number.Text = seconds.ToString(System.Globalization.CultureInfo.CurrentCulture);
}
