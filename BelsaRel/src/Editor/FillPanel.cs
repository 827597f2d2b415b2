/*
 * Builds a floating panel for picking a shape's fill colour and fill opacity, and writes each
 * choice straight to the shared EditorDocument. The constructor lays out a five-column swatch grid
 * and an opacity slider with a percentage label, then calls Sync. A left click on a swatch calls
 * SetFill with that swatch's colour, or null for no fill. Moving the slider calls SetFillOpacity
 * with the value scaled down to 0–1. The _syncing flag lets the slider be moved without writing
 * anything back to the document.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using BelsaRel.Foundation;
using Strings = BelsaRel.Resources.Strings;

namespace BelsaRel.Editor;

/// <summary>Picker for shape fills and their opacity.</summary>
internal sealed partial class FillPanel : Border
{
    readonly EditorDocument _document;
    /// <summary>
    /// Holds the colour and outer ring of every swatch, in creation order: the no-fill swatch
    /// first, then the annotation palette.
    /// </summary>
    readonly List<(Color? Color, Border Swatch)> _swatches = new();
    readonly Slider _opacity;
    /// <summary>
    /// Shows the slider's value as a percentage text, right-aligned in a fixed 40-pixel width.
    /// </summary>
    readonly TextBlock _opacityValue = new() { FontSize = 12, Width = 40, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// While this is true, slider changes only refresh the label and are not written to the
    /// document.
    /// </summary>
    bool _syncing;

    public FillPanel(EditorDocument document)
    {
        _document = document;
        Background = Palette.Panel;
        BorderBrush = Palette.PanelBorder;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(14);
        Margin = new Thickness(10);
        BoxShadow = BoxShadows.Parse("0 3 16 0 #40000000");
        TextElement.SetForeground(this, Palette.Text);

        var grid = new UniformGrid { Columns = 5, HorizontalAlignment = HorizontalAlignment.Left };
        // The first cell is the no-fill swatch, so the palette colours follow it in the
        // five-column grid.
        grid.Children.Add(Swatch(null));
        foreach (var color in ColorMath.AnnotationPalette) grid.Children.Add(Swatch(color));
        // The slider works in whole percent from 0 to 100, because snapping to ticks of 1 keeps
        // its values integral.
        _opacity = new Slider { Minimum = 0, Maximum = 100, TickFrequency = 1, IsSnapToTickEnabled = true, Width = 130, Focusable = false, VerticalAlignment = VerticalAlignment.Center };
        Ui.GroupUndo(_opacity, document);
        _opacity.ValueChanged += (_, e) =>
        {
            _opacityValue.Text = Percent(e.NewValue);
            // The document takes opacity as a fraction, so a slider value of 40 is sent as 0.4.
            if (!_syncing) _document.SetFillOpacity(e.NewValue / 100);
        };

        var stack = new StackPanel { Width = 188 };
        stack.Children.Add(grid);
        stack.Children.Add(new TextBlock
        {
            Text = Strings.Editor_FillOpacity,
            FontSize = 12,
            Foreground = Palette.SecondaryText,
            Margin = new Thickness(0, 12, 0, 2),
        });
        stack.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { _opacity, _opacityValue },
        });
        Child = stack;
        Sync();
    }

    /// <summary>
    /// Rounds to the nearest whole number and puts it into the percent resource string, so 37.6 is
    /// shown as 38.
    /// </summary>
    public static string Percent(double value) => string.Format(Strings.QuickAccess_PinOpacityPercent, Math.Round(value).ToString(System.Globalization.CultureInfo.CurrentCulture));

    /// <summary>
    /// Creates one clickable swatch and records it in _swatches. A null colour gives the no-fill
    /// swatch.
    /// </summary>
    Control Swatch(Color? color)
    {
        var fill = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1),
            BorderBrush = ColorMath.Brush(Color.FromArgb(64, 128, 128, 128)),
            Background = color is { } c ? ColorMath.Brush(c) : Brushes.White,
        };
        // Marks no fill with a red diagonal stroke across the white disc.
        if (color is null)
            fill.Child = new Line
            {
                StartPoint = new Point(4, 17),
                EndPoint = new Point(17, 4),
                Stroke = ColorMath.Brush(ColorMath.FromHex(0xFF3B47)),
                StrokeThickness = 2,
            };
        // The outer ring is larger than the disc and has a 2-pixel border. Its transparent
        // background makes the whole 30-pixel circle respond to clicks, not only the inner disc.
        var ring = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            BorderThickness = new Thickness(2),
            Child = fill,
            Margin = new Thickness(2),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
        };
        fill.HorizontalAlignment = HorizontalAlignment.Center;
        fill.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(ring, color is { } value ? ColorMath.Hex(value) : Strings.Editor_FillNone);
        ring.PointerPressed += (_, e) =>
        {
            // Only a left press selects the swatch. Marking the event handled stops it from
            // reaching parent controls.
            if (!e.GetCurrentPoint(ring).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            _document.SetFill(color);
        };
        _swatches.Add((color, ring));
        return ring;
    }
}
