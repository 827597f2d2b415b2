/*
 * Builds and shows two read-only dialogs: one for the licence text and one listing third-party
 * components and tools. Each static Show method creates its window on first use and stores it in a
 * static field. It clears that field when the window closes, and hands the instance to
 * WindowHelpers.Present, so a repeated call reuses the open window instead of building a second
 * one. The private constructor wraps any body in a scroll viewer with shared sizing rules. The
 * licence path opens a web page instead, and creates no window, when the bundled file is missing
 * or cannot be read.
 */
using System.Linq;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using Avalonia.Controls;
using Avalonia.Media;
using FileManager = BelsaRel.Platform.FileManager;

namespace BelsaRel.Settings;

/// <summary>A read-only dialog for the licence text and the third-party notices.</summary>
public sealed class TextWindow : Window
{
    /// <summary>
    /// Holds the open licence window, or null when none is open; it is set in ShowLicense and reset
    /// by the window's Closed handler.
    /// </summary>
    private static TextWindow s_license;
    private static TextWindow s_notices;

    /// <summary>Shows the LICENSE file bundled next to the application; when it cannot be
    /// read, the licence is opened online instead.</summary>
    public static void ShowLicense()
    {
        if (s_license == null)
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "LICENSE");
            // Stays null when the file is absent or reading it throws, since the empty catch
            // swallows any IO failure; both cases reach the online fallback.
            string text = null;
            try
            {
                if (System.IO.File.Exists(path))
                    text = System.IO.File.ReadAllText(path);
            }
            catch
            {
            }
            // Returning here leaves s_license null, so the next call tries the file again.
            if (text == null)
            {
                FileManager.Open("https://www.gnu.org/licenses/gpl-3.0.html");
                return;
            }
            // NoWrap keeps the licence's own line layout; the sideways scrolling enabled below
            // lets long lines be reached.
            var body = new SelectableTextBlock
            {
                Text = text,
                FontFamily = new FontFamily("monospace"),
                FontSize = 12,
                TextWrapping = TextWrapping.NoWrap,
                Margin = new(20, 16, 28, 20),
                FocusAdorner = null,
            };
            s_license = new(Strings.Settings_TabLicense, body, 640, scrollsSideways: true);
            // Clearing the field on close makes the next call build a fresh window rather than
            // present a closed one.
            s_license.Closed += (_, _) => s_license = null;
        }
        WindowHelpers.Present(s_license);
    }

    /// <summary>
    /// Linked libraries shown in the first card; the second card lists the tools below.
    /// </summary>
    private static readonly (string Name, string License, string Link)[] Components =
    [
        ("Avalonia", "MIT", "https://avaloniaui.net"),
        (".NET", "MIT", "https://github.com/dotnet/runtime"),
        ("Tmds.DBus.Protocol", "MIT", "https://github.com/tmds/Tmds.DBus"),
        ("SkiaSharp", "MIT", "https://github.com/mono/SkiaSharp"),
        ("HarfBuzzSharp", "MIT", "https://github.com/mono/SkiaSharp"),
        ("ZXing.Net", "Apache 2.0", "https://github.com/micjahn/ZXing.Net"),
        ("Fluent System Icons", "MIT", "https://github.com/microsoft/fluentui-system-icons"),
    ];

    /// <summary>Standalone programs we invoke rather than link.</summary>
    private static readonly (string Name, string License, string Link)[] Tools =
    [
        ("GStreamer", "LGPL 2.1", "https://gstreamer.freedesktop.org"),
        ("FFmpeg", "LGPL 2.1 / GPL 2", "https://ffmpeg.org"),
        ("Tesseract", "Apache 2.0", "https://github.com/tesseract-ocr/tesseract"),
        ("wl-clipboard", "GPL 3.0", "https://github.com/bugaevc/wl-clipboard"),
        ("PipeWire", "MIT", "https://pipewire.org"),
    ];

    internal static Control ComponentCard((string Name, string License, string Link)[] items)
    {
        var card = WindowKit.Card(items
            .Select(c => (Control)WindowKit.Row(c.Name, c.License, AboutView.Link(c.Link.Replace("https://", ""), () => FileManager.Open(c.Link), 0), null))
            .ToArray());
        // Top margin of 8 separates the card from the text block above it.
        card.Margin = new(0, 8, 0, 0);
        return card;
    }

    public static void ShowThirdPartyNotices()
    {
        if (s_notices == null)
        {
            var body = new StackPanel { Margin = new(24, 20, 24, 24) };
            body.Children.Add(new TextBlock { Text = Strings.About_ThirdPartyIntro, TextWrapping = TextWrapping.Wrap });
            body.Children.Add(ComponentCard(Components));
            body.Children.Add(new TextBlock
            {
                Text = Strings.About_ThirdPartyTools,
                TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 18, 0, 0),
            });
            body.Children.Add(ComponentCard(Tools));
            // Sideways scrolling is off because every text block here wraps.
            s_notices = new(Strings.About_ThirdPartyNotices, body, 560, scrollsSideways: false);
            s_notices.Closed += (_, _) => s_notices = null;
        }
        WindowHelpers.Present(s_notices);
    }

    /// <summary>
    /// Every instance starts 600 high and can be resized no smaller than 360 by 300.
    /// </summary>
    private TextWindow(string title, Control body, double width, bool scrollsSideways)
    {
        WindowKit.Prepare(this);
        Title = title;
        Width = width;
        Height = 600;
        MinWidth = 360;
        MinHeight = 300;
        CanMinimize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Disabling the horizontal bar makes the viewer give its body the window's width, so
        // wrapped text wraps at the window edge; Auto leaves width unbounded and shows a bar when
        // needed.
        Content = new ScrollViewer
        {
            Content = body,
            HorizontalScrollBarVisibility =
                scrollsSideways ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        WindowKit.CloseOnEscape(this);
    }
}
