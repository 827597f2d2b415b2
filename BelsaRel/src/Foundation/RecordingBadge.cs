/*
 * Builds the chip laid over a history thumbnail: for a video, a play glyph followed by the
 * duration text; otherwise just the word GIF, on a translucent black rounded border pinned to the
 * bottom-left corner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace BelsaRel.Foundation;

/// <summary>
/// The format-and-duration chip on a history thumbnail. A play glyph marks a
/// movie; GIF is spelled out because its card is otherwise indistinguishable
/// from a still image.
/// </summary>
public static class RecordingBadge
{
    public static Border Make(bool isVideo, string duration, double margin = 8)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        if (isVideo)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "\uE714", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center,
            });
        }
        // The duration argument is only shown for video; a GIF badge ignores it.
        var label = new TextBlock
        {
            Text = isVideo ? duration : "GIF",
            FontWeight = FontWeights.SemiBold,
        };
        // Tabular numerals give every digit the same width, so changing durations line up across
        // cards.
        Typography.SetNumeralAlignment(label, FontNumeralAlignment.Tabular);
        stack.Children.Add(label);
        // Not hit-testable, so clicks fall through to the thumbnail beneath.
        var badge = new Border
        {
            Child = stack,
            Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7, 2, 7, 3),
            Margin = new Thickness(margin),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
        };
        // Set as inherited attached properties on the border so the glyph and label both pick them
        // up.
        TextElement.SetForeground(badge, Brushes.White);
        TextElement.SetFontSize(badge, 11);
        return badge;
    }
}
