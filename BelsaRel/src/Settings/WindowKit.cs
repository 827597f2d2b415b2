using BelsaRel.Foundation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;

namespace BelsaRel.Settings;

/// <summary>
/// Styles and building blocks for the preferences window — the grouped-card look,
/// kept inside this window rather than in App.axaml (other windows stay as they are).
/// </summary>
internal static class WindowKit
{
    /// <summary>The style include the settings window is styled with.</summary>
    public static IStyle Theme() => new StyleInclude(new System.Uri("avares://BelsaRel/"))
    {
        Source = new System.Uri("avares://BelsaRel/Settings/SettingsTheme.axaml"),
    };

    /// <summary>
    /// Window chrome a settings window shares: its styles, its class and its icon.
    /// </summary>
    public static void Prepare(Window window)
    {
        window.Styles.Add(Theme());
        window.Classes.Add("settings");
        AppIcons.Apply(window);
    }

    /// <summary>
    /// Closes the window when Escape is pressed without modifiers. Tunnel phase: the
    /// close decision belongs to the window, not a control.
    /// </summary>
    public static void CloseOnEscape(Window window) =>
        window.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Escape with any modifier held passes through untouched.
            if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None)
            {
                // In the tunnel phase the window sees the key first; marking it handled keeps the
                // focused control from acting on it too.
                e.Handled = true;
                window.Close();
            }
        }, RoutingStrategies.Tunnel);

    /// <summary>The rounded card that groups settings. Child rows are separated by
    /// hairline dividers; null rows are skipped.</summary>
    public static Border Card(params Control?[] rows)
    {
        var stack = new StackPanel();
        Control? previous = null;
        foreach (var row in rows)
        {
            // A null row adds no divider, and previous stays the last real row.
            if (row == null) continue;
            if (previous != null)
            {
                // Each divider follows the visibility of the rows around it, so hiding
                // a row never leaves a rule dangling.
                var divider = Divider();
                // Copied because previous is one variable reassigned on every pass; the handlers
                // below must keep this pair's row.
                var before = previous;
                void UpdateDivider()
                {
                    // With rows A, B and C where B is hidden, both dividers next to B hide, so A
                    // and C meet with no rule between them.
                    divider.IsVisible = before.IsVisible && row.IsVisible;
                }
                before.PropertyChanged += (_, args) =>
                {
                    if (args.Property == Visual.IsVisibleProperty) UpdateDivider();
                };
                row.PropertyChanged += (_, args) =>
                {
                    if (args.Property == Visual.IsVisibleProperty) UpdateDivider();
                };
                // Sets the starting state; the handlers only react to later changes.
                UpdateDivider();
                stack.Children.Add(divider);
            }
            stack.Children.Add(row);
            previous = row;
        }
        return new Border { Child = stack, Classes = { "card" } };
    }

    /// <summary>One hairline rule between rows.</summary>
    public static Border Divider() => new() { Classes = { "divider" } };

    /// <summary>A toolbar-style symbol for a card row.</summary>
    public static TextBlock Icon(string glyph, double size = 16) =>
        new() { Text = glyph, FontSize = size, Classes = { "icon" } };

    /// <summary>One settings row: title + description on the left, the live
    /// control on the right. <paramref name="glyph"/>, when set, is shown before
    /// the title.</summary>
    public static Grid Row(string title, string? description = null, Control? control = null, string? glyph = null)
    {
        // Column 0 takes the remaining width for the text, and column 1 sizes to the control.
        var grid = new Grid { MinHeight = 48, ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 10) };
        var heading = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        if (glyph != null)
        {
            var header = new DockPanel();
            var mark = Icon(glyph);
            // Matches the 28 left indent given to the description below, so both texts line up
            // past the glyph.
            mark.Width = 28;
            DockPanel.SetDock(mark, Dock.Left);
            header.Children.Add(mark);
            header.Children.Add(heading);
            text.Children.Add(header);
        }
        else
        {
            text.Children.Add(heading);
        }
        if (description != null) text.Children.Add(Secondary(description, left: glyph == null ? 0 : 28, top: 2));
        grid.Children.Add(text);
        if (control != null)
        {
            // The right margin of 16 mirrors the text's left margin of 16.
            control.Margin = new Thickness(0, 8, 16, 8);
            control.VerticalAlignment = VerticalAlignment.Center;
            // A name the caller already set wins; otherwise screen readers announce the row title.
            if (string.IsNullOrEmpty(global::Avalonia.Automation.AutomationProperties.GetName(control)))
            {
                global::Avalonia.Automation.AutomationProperties.SetName(control, title);
            }
            Grid.SetColumn(control, 1);
            grid.Children.Add(control);
        }
        return grid;
    }

    /// <summary>Secondary text in a smaller font.</summary>
    public static TextBlock Secondary(string text, double left = 0, double top = 2) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(left, top, 0, 0), Classes = { "secondary" } };

    /// <summary>Window action button (Done, choose a folder).</summary>
    public static Button Button(string title, System.Action click)
    {
        var button = new Button { Content = title, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        button.Click += (_, _) => click();
        return button;
    }
}
