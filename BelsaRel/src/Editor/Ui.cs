using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BelsaRel.Foundation;

namespace BelsaRel.Editor;

/// <summary>
/// The small controls the editor's bars and panels are built from: glyph and icon buttons, toggles,
/// captions, separators, segmented pickers and the slider that makes one undo step per drag.
/// </summary>
internal static class Ui
{
    /// <summary>The height of every button in the bars.</summary>
    private const double ButtonHeight = 32;

    /// <summary>A toggle showing a glyph (a string, drawn in IconFont) or an icon element.</summary>
    public static ToggleButton Toggle(object content, string tip) => BarButton(new ToggleButton(), content, tip);

    /// <summary>A flat button showing a glyph (a string, drawn in IconFont) or an icon element.</summary>
    public static Button IconButton(object content, string tip) => BarButton(new Button(), content, tip);

    private static T BarButton<T>(T button, object content, string tip) where T : ButtonBase
    {
        button.Content = Glyph(content);
        button.MinWidth = ButtonHeight;
        button.Height = ButtonHeight;
        button.Padding = new Thickness(6, 0, 6, 0);
        button.Margin = new Thickness(1, 0, 1, 0);
        button.Focusable = false;
        button.VerticalAlignment = VerticalAlignment.Center;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        Flat(button);
        Tip(button, tip);
        return button;
    }

    /// <summary>A line of small secondary text.</summary>
    public static TextBlock Caption(string text)
    {
        TextBlock caption = new()
        {
            Text = text,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return caption;
    }

    /// <summary>A standard button with a text label.</summary>
    public static Button TextButton(string text, string tip = null)
    {
        Button button = new()
        {
            Content = text,
            MinWidth = 64,
            Height = ButtonHeight,
            Padding = new Thickness(12, 0, 12, 0),
            Margin = new Thickness(3, 0, 3, 0),
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Tip(button, tip);
        return button;
    }

    /// <summary>A text button in the accent colour, for the one action a bar leads to.</summary>
    public static Button AccentButton(string text, string tip = null)
    {
        Button button = TextButton(text, tip);
        button.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        return button;
    }

    /// <summary>A thin vertical line between groups of buttons.</summary>
    public static FrameworkElement Separator() => new Border
    {
        Width = 1,
        Height = 20,
        Margin = new Thickness(6, 0, 6, 0),
        Background = Palette.PanelBorder,
        VerticalAlignment = VerticalAlignment.Center,
        Focusable = false,
    };

    /// <summary>Joined toggles showing text, one per label, at least <paramref name="minWidth"/> wide each.</summary>
    public static Border Segmented(IEnumerable<string> labels, out ToggleButton[] buttons, double minWidth)
        => Group(labels, out buttons, minWidth, ButtonHeight - 4, 12);

    /// <summary>Joined toggles showing text, as wide as their labels; compact ones are lower and smaller.</summary>
    public static Border TextSegmented(IEnumerable<string> labels, out ToggleButton[] buttons, bool compact)
        => Group(labels, out buttons, 0, compact ? 24 : ButtonHeight - 4, compact ? 11.5 : 12);

    private static Border Group(IEnumerable<string> labels, out ToggleButton[] buttons, double minWidth, double height, double fontSize)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        buttons = labels.Select(label =>
        {
            ToggleButton button = new()
            {
                Content = label,
                MinWidth = minWidth,
                Height = height,
                FontSize = fontSize,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(1),
                Focusable = false,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            Flat(button);
            AutomationProperties.SetName(button, label);
            row.Children.Add(button);
            return button;
        }).ToArray();
        return new Border
        {
            Child = row,
            BorderBrush = Palette.PanelBorder,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// A slider whose whole drag (or each key step) is one undo step of the document: the change
    /// bracket opens when the thumb is taken and closes when it is let go. <paramref name="set"/> is
    /// not called while <paramref name="syncing"/> says the bar is only showing the document's value.
    /// </summary>
    public static Slider UndoSlider(EditorDocument document, double min, double max, double width,
        Action<double> set, Func<bool> syncing)
    {
        Slider slider = new()
        {
            Minimum = min,
            Maximum = max,
            Width = width,
            SmallChange = 1,
            IsMoveToPointEnabled = true,
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A drag fires ValueChanged many times; they join one document change. A drag begins that
        // change only if none is open, and ends only a change it began.
        var ownsChange = false;
        slider.AddHandler(Thumb.DragStartedEvent, new DragStartedEventHandler((_, _) =>
        {
            ownsChange = !document.IsChanging;
            if (ownsChange) document.BeginChange();
        }), handledEventsToo: true);
        slider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) =>
        {
            if (ownsChange) document.EndChange();
            ownsChange = false;
        }), handledEventsToo: true);
        slider.ValueChanged += (_, e) =>
        {
            if (syncing()) return;
            set(e.NewValue);
        };
        return slider;
    }

    private static object Glyph(object content)
    {
        if (content is not string glyph) return content;
        TextBlock text = new()
        {
            Text = glyph,
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        text.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        return text;
    }

    private static void Flat(Control control)
    {
        control.Background = Brushes.Transparent;
        control.BorderThickness = new Thickness(0);
    }

    private static void Tip(FrameworkElement element, string tip)
    {
        if (string.IsNullOrEmpty(tip)) return;
        element.ToolTip = tip;
        AutomationProperties.SetName(element, tip);
    }
}
