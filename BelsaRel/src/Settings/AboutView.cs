using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Settings;

// --- Identity card -----------------------------------------------------
// A view rather than a window: AboutWindow hosts it standalone, and compact
// shrinks it for tighter hosts.
public sealed class AboutView : StackPanel
{
    /// <summary>
    /// Index of the first footer child, the actions row. Everything from here to the end of
    /// Children belongs to the footer. The image, three text lines and the features panel come
    /// before it, so the value is 5 in both modes.
    /// </summary>
    private readonly int _footerStart;

    public AboutView(bool compact)
    {
        // Compact mode trims only the top and bottom margins (26 to 20, 22 to 16); the side
        // margins stay at 32.
        Margin = new Thickness(32, compact ? 20 : 26, 32, compact ? 16 : 22);
        HorizontalAlignment = HorizontalAlignment.Center;

        Children.Add(new Image
        {
            Source = AppIcons.Logo(compact ? 96 : 128),
            Width = compact ? 96 : 128,
            Height = compact ? 96 : 128,
        });
        Children.Add(Text("Capture", compact ? 24 : 28, FontWeights.Bold, margin: 8));
        Children.Add(Text(string.Format(Strings.About_Version, AppInfo.Version),
                  13, FontWeights.Normal, 0.7, margin: 2));
        Children.Add(Text(Strings.About_Tagline, 13, FontWeights.Normal, 0.7, 14, wrap: true));

        var features = new StackPanel { Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
        // Each tuple pairs an icon-font code point with its localized description, and the array
        // order is the display order.
        foreach (var (glyph, text) in new[]
        {
            ("\uE8B3", Strings.About_FeatureCapture),
            ("\uE8D2", Strings.About_FeatureTextRecognition),
            ("\uE70F", Strings.About_FeatureAnnotate),
            ("\uE714", Strings.About_FeatureRecording),
            ("\uE72E", Strings.About_FeaturePrivacy),
        })
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var icon = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                Foreground = Palette.Accent,
                Width = 26,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
            };
            // The icon docks left at a fixed width of 26. The description is the last child and
            // fills the rest, so it wraps in its own column rather than under the icon.
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
            row.Children.Add(new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            });
            features.Children.Add(row);
        }
        Children.Add(features);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 20, 0, 0),
        };
        var welcome = new Button { Content = Strings.About_WelcomeGuide };
        welcome.Click += (_, _) => WelcomeWindow.ShowSingle();
        actions.Children.Add(welcome);
        // Compact mode leaves out the settings button, so the actions row then holds only the
        // welcome button.
        if (!compact)
        {
            var settings = new Button { Content = Strings.About_Settings, Margin = new Thickness(8, 0, 0, 0) };
            settings.Click += (_, _) => SettingsWindow.ShowSingle();
            actions.Children.Add(settings);
        }
        // This is recorded before the actions row is added, so the index points at that row.
        _footerStart = Children.Count;
        Children.Add(actions);
        var links = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
        };
        links.Children.Add(Link(Strings.About_WhatsNew, Core.Website.Url(Core.Website.Page.Home, CultureInfo.CurrentUICulture)));
        links.Children.Add(Link(Strings.About_Support, Core.Website.Url(Core.Website.Page.Support, CultureInfo.CurrentUICulture), left: 18));
        Children.Add(links);

        Children.Add(Text(AppInfo.Copyright, 11, FontWeights.Normal, 0.5, 18));
        Children.Add(Text(Strings.About_MadeInSwitzerland, 11, FontWeights.Normal, 0.5, 2));
    }

    // Everything from the actions down, detached as one block — the standalone window pins
    // it below the scroller so it stays visible. The footer takes over the bottom margin.
    internal StackPanel TakeFooter()
    {
        // The footer copies the side and bottom margins so that it lines up with the view. Its top
        // margin is 0 because the actions row already carries a top margin of 20.
        var footer = new StackPanel
        {
            Margin = new Thickness(Margin.Left, 0, Margin.Right, Margin.Bottom),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The loop always removes at the same index. Each RemoveAt shifts the remaining children
        // down, so they move across in their original order until only the first _footerStart
        // children remain.
        while (Children.Count > _footerStart)
        {
            var child = Children[_footerStart];
            Children.RemoveAt(_footerStart);
            footer.Children.Add(child);
        }
        // The bottom margin is cleared because the footer now supplies it.
        Margin = new Thickness(Margin.Left, Margin.Top, Margin.Right, 0);
        return footer;
    }

    /// <summary>
    /// new Uri throws on a relative or malformed string, so url must be absolute.
    /// </summary>
    private static TextBlock Link(string title, string url, double left = 0)
    {
        // Setting TextDecorations to null removes the default underline; the hover handlers below
        // restore it only while the pointer is over the link.
        var link = new Hyperlink(new Run(title))
        {
            NavigateUri = new Uri(url),
            TextDecorations = null,
            ToolTip = url,
        };
        // A resource reference is used instead of a fixed brush, so the color follows changes to
        // that theme resource.
        link.SetResourceReference(TextElement.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        // A Hyperlink outside a navigation host does not navigate by itself. This handler opens
        // the absolute URI with shell execute, which hands it to the system's default handler.
        link.RequestNavigate += (_, e) => Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
        { UseShellExecute = true });
        link.MouseEnter += (_, _) => link.TextDecorations = TextDecorations.Underline;
        link.MouseLeave += (_, _) => link.TextDecorations = null;
        return new TextBlock(link) { FontSize = 13, Margin = new Thickness(left, 0, 0, 0) };
    }

    /// <summary>
    /// The margin value sets only the top spacing. Every label is centered and capped at 340 wide,
    /// so when wrap is false, longer text is clipped instead of wrapped.
    /// </summary>
    private static TextBlock Text(string text, double size, FontWeight weight,
        double opacity = 1, double margin = 0, bool wrap = false) => new()
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            Opacity = opacity,
            Margin = new Thickness(0, margin, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MaxWidth = 340,
        };
}
