using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;

namespace BelsaRel.Foundation;

/// <summary>
/// The pieces every settings page is built from: the page with its title, cards of rows, a row's
/// label, note and control, switches and lists that follow a preference of
/// <see cref="Preferences.Shared"/>, buttons, headers and notes. A switch or list is bound to the
/// preference its path names, so a change reaches Preferences (which saves it and tells whoever
/// listens) and a change from elsewhere shows at once.
/// </summary>
public static class SettingsKit
{
    /// <summary>A page: its title, then the content in order.</summary>
    public static StackPanel Page(string title, params UIElement[] content)
    {
        var page = new StackPanel { Margin = new Thickness(32, 24, 32, 32) };
        var heading = new TextBlock { Text = title, FontSize = 26, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 16), TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        page.Children.Add(heading);
        foreach (var element in content) page.Children.Add(element);
        AutomationProperties.SetName(page, title);
        return page;
    }

    /// <summary>A card holding rows, with a thin line between each two that are shown.</summary>
    public static Border Card(params UIElement[] rows)
    {
        var stack = new StackPanel();
        foreach (var row in rows)
        {
            if (stack.Children.Count > 0)
            {
                // The line hides with the row under it, so a hidden row leaves no double line.
                var divider = new Border { Height = 1 };
                divider.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
                divider.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(UIElement.Visibility)) { Source = row });
                stack.Children.Add(divider);
            }
            stack.Children.Add(row);
        }
        var card = new Border
        {
            Child = stack,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 2, 16, 2),
        };
        card.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return card;
    }

    /// <summary>
    /// A row: the label with its note under it on the left, the control on the right, and a glyph
    /// before the label when one is given. The first child is always the label's StackPanel, so a
    /// caller can add lines under the label.
    /// </summary>
    public static Grid Row(string label, string note, UIElement control, string glyph = null)
    {
        var row = new Grid { MinHeight = 52 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 10, 16, 10) };
        text.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(note))
        {
            var sub = Secondary(note, 0, 2);
            sub.TextWrapping = TextWrapping.Wrap;
            text.Children.Add(sub);
        }
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        if (control is not null)
        {
            if (control is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
            if (control is Control named && AutomationProperties.GetName(named).Length == 0) AutomationProperties.SetName(named, label);
            Grid.SetColumn(control, 2);
            row.Children.Add(control);
        }

        if (glyph is not null)
        {
            var icon = new TextBlock
            {
                Text = glyph,
                FontFamily = SettingsPanel.IconFont,
                FontSize = 16,
                Width = 28,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(icon, 0);
            row.Children.Add(icon);
        }
        return row;
    }

    /// <summary>A row with a switch that follows the preference at <paramref name="path"/>.</summary>
    public static Grid SwitchRow(string label, string path, string note = null) => Row(label, note, Switch(path));

    /// <summary>A switch bound both ways to the bool preference at <paramref name="path"/>.</summary>
    public static CheckBox Switch(string path)
    {
        var box = new CheckBox();
        box.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        box.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path) { Source = Preferences.Shared, Mode = BindingMode.TwoWay });
        return box;
    }

    /// <summary>
    /// A list of named values bound both ways to the preference at <paramref name="path"/>: the
    /// item carrying the preference's value is selected, and picking one writes its value. For a
    /// string preference the "" item stands for null.
    /// </summary>
    public static ComboBox Choice<T>(string path, IEnumerable<(string Name, T Value)> items, double width)
    {
        var box = new ComboBox { Width = width, SelectedValuePath = nameof(ComboBoxItem.Tag) };
        foreach (var (name, value) in items) box.Items.Add(new ComboBoxItem { Content = name, Tag = value });
        var binding = new Binding(path) { Source = Preferences.Shared, Mode = BindingMode.TwoWay };
        if (typeof(T) == typeof(string)) binding.TargetNullValue = "";
        box.SetBinding(Selector.SelectedValueProperty, binding);
        return box;
    }

    /// <summary>A button that runs <paramref name="click"/>.</summary>
    public static Button Button(string text, Action click)
    {
        var button = new Button { Content = text, MinWidth = 80, Padding = new Thickness(12, 5, 12, 5) };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>Controls side by side at the right, wrapping when the row is narrow.</summary>
    public static WrapPanel Buttons(params UIElement[] buttons)
    {
        var panel = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        foreach (var button in buttons)
        {
            if (panel.Children.Count > 0 && button is FrameworkElement element) element.Margin = new Thickness(8, 0, 0, 0);
            panel.Children.Add(button);
        }
        return panel;
    }

    /// <summary>The heading over a card.</summary>
    public static TextBlock Header(string text)
    {
        var header = new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 22, 0, 8), TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetHeadingLevel(header, AutomationHeadingLevel.Level2);
        return header;
    }

    /// <summary>A note under a card.</summary>
    public static TextBlock Footer(string text)
    {
        var footer = Secondary(text, 2, 6);
        footer.TextWrapping = TextWrapping.Wrap;
        return footer;
    }

    /// <summary>A line of smaller text in the theme's secondary colour, on one line unless the caller wraps it.</summary>
    public static TextBlock Secondary(string text, double left = 0, double top = 0, double bottom = 0)
    {
        var line = new TextBlock { Text = text, FontSize = 12, Margin = new Thickness(left, top, 0, bottom) };
        line.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return line;
    }

    /// <summary>Room between two cards that have no header between them.</summary>
    public static FrameworkElement Spacer() => new Border { Height = 16 };

    /// <summary>An element on its own line at the right, under the card before it.</summary>
    public static FrameworkElement RightAligned(UIElement element) =>
        new Border { Child = element, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
}
