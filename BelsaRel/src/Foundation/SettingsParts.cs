using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace BelsaRel.Foundation;

/// <summary>
/// The About page's pieces: the app's identity at the top, groups of link lines, secondary text and
/// inline links. Layout and colours are those of <see cref="SettingsKit"/>.
/// </summary>
public static class SettingsParts
{
    /// <summary>
    /// A whole-width line that runs <paramref name="click"/>: an optional icon (a glyph string or an
    /// image), the title, and at the right, when <paramref name="arrow"/>, an arrow, or the "opens in
    /// the browser" glyph when <paramref name="external"/>. The address, when there is one, is its
    /// tooltip. In a card, the card draws the lines between the lines.
    /// </summary>
    public static FrameworkElement LinkLine(string title, Action click, string url, bool arrow, object icon, bool external)
    {
        var row = new DockPanel { Margin = new Thickness(0, 12, 0, 12) };
        var glyph = new TextBlock
        {
            Text = external ? "\uE8A7" : "\uE76C",
            FontFamily = SettingsPanel.IconFont,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        DockPanel.SetDock(glyph, Dock.Right);
        if (arrow) row.Children.Add(glyph);
        if (Icon(icon) is { } image)
        {
            image.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(image, Dock.Left);
            row.Children.Add(image);
        }
        row.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });

        var line = new Border
        {
            Child = row,
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Focusable = true,
            ToolTip = url,
        };
        AutomationProperties.SetName(line, title);
        if (url is not null) AutomationProperties.SetHelpText(line, url);
        line.MouseLeftButtonUp += (_, _) => click();
        line.KeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Enter or Key.Space)) return;
            click();
            e.Handled = true;
        };
        return line;
    }

    /// <summary>Wrapped text in the secondary colour.</summary>
    public static TextBlock Sub(string text)
    {
        var sub = SettingsKit.Secondary(text);
        sub.FontSize = 13;
        sub.TextWrapping = TextWrapping.Wrap;
        return sub;
    }

    /// <summary>An inline link in the accent colour that runs <paramref name="click"/>; the address is its tooltip.</summary>
    public static TextBlock Link(string title, Action click, string url)
    {
        var link = new Hyperlink(new Run(title)) { TextDecorations = null, ToolTip = url };
        link.SetResourceReference(TextElement.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        link.Click += (_, _) => click();
        link.MouseEnter += (_, _) => link.TextDecorations = TextDecorations.Underline;
        link.MouseLeave += (_, _) => link.TextDecorations = null;
        return new TextBlock(link) { TextWrapping = TextWrapping.Wrap };
    }

    /// <summary>The About page: the logo beside the name, version and tagline, then the parts in order.</summary>
    public static StackPanel About(ImageSource logo, string name, string version, string tagline, params UIElement[] parts)
    {
        var page = new StackPanel { Margin = new Thickness(32, 28, 32, 32) };
        var identity = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var image = new Image { Source = logo, Width = 84, Height = 84, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 20, 0) };
        DockPanel.SetDock(image, Dock.Left);
        identity.Children.Add(image);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { Text = name, FontSize = 26, FontWeight = FontWeights.SemiBold };
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        text.Children.Add(title);
        var versionLine = Sub(version);
        versionLine.Margin = new Thickness(0, 2, 0, 0);
        text.Children.Add(versionLine);
        text.Children.Add(new TextBlock { Text = tagline, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
        identity.Children.Add(text);
        page.Children.Add(identity);
        foreach (var part in parts) page.Children.Add(part);
        return page;
    }

    /// <summary>A heading and a card of what falls under it.</summary>
    public static StackPanel Group(string title, params UIElement[] items)
    {
        var group = new StackPanel();
        group.Children.Add(SettingsKit.Header(title));
        group.Children.Add(SettingsKit.Card(items));
        return group;
    }

    private static FrameworkElement Icon(object icon) => icon switch
    {
        null => null,
        ImageSource source => new Image { Source = source, Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center },
        string glyph => new TextBlock { Text = glyph, FontFamily = SettingsPanel.IconFont, FontSize = 16, VerticalAlignment = VerticalAlignment.Center },
        FrameworkElement element => element,
        _ => null,
    };
}
