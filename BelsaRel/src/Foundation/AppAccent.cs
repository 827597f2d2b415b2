using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
namespace BelsaRel.Foundation;

/// <summary>
/// Pins the app accent to the brand cerulean in both themes.
/// WPF-UI toggles its own ThemedAccent palette on theme change, so we overwrite the
/// shared resources afterwards — dynamic-resource consumers (checks, toggles, focus
/// rings, progress bars) follow live; hardcoded settings highlights use the themed
/// SettingsPalette.AppAccent/AppAccentText.
/// </summary>
internal static class AppAccent
{
    public static readonly Color Light = Color.FromRgb(0x2B, 0x64, 0xE6);
    public static readonly Color Dark = Color.FromRgb(0x63, 0x93, 0xF4);
    public static readonly Color TextLight = Color.FromRgb(0x2A, 0x61, 0xDF);
    public static readonly Color TextDark = Color.FromRgb(0x76, 0xA0, 0xF5);
    public static readonly Color OnLight = Colors.White;
    public static readonly Color OnDark = Color.FromRgb(0x10, 0x10, 0x10);
    private static bool? s_dark;

    public static Color Of(bool dark) => dark ? Dark : Light;
    public static Color TextOf(bool dark) => dark ? TextDark : TextLight;

    public static void Install(Application app)
    {
        // The settings panel reads the HIGHLIGHT via SettingsPalette rather than the
        // shared resources, so it follows the brand blue without touching other windows.
        UseInPanel();
        // Applies the current theme at startup, before any change event fires.
        Refresh();
        // The event can arrive off the UI thread. Queuing at ApplicationIdle lets higher-priority
        // dispatcher work, such as the theme's own resource swap, run before the accent is
        // reapplied.
        SystemEvents.UserPreferenceChanged += (_, _) =>
            app.Dispatcher.BeginInvoke((System.Action)Refresh, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // Windows loaded after a theme flip re-read the stock brushes — pin each one.
        EventManager.RegisterClassHandler(typeof(Window),
            FrameworkElement.LoadedEvent, new RoutedEventHandler((_, _) => Refresh()));
    }

    /// <summary>Re-apply only if the active theme flipped since last time.</summary>
    public static void Refresh()
    {
        var app = Application.Current;
        if (app == null) return;
        var bg = app.TryFindResource("SolidBackgroundFillColorBaseBrush") as System.Windows.Media.SolidColorBrush;
        // Perceived luminance of the base background decides the theme: below 128 is dark. For
        // example, 0x20,0x20,0x20 gives 32 (dark) and white gives 255 (light). A missing or
        // non-solid brush counts as light.
        bool dark = bg != null &&
                    0.299 * bg.Color.R + 0.587 * bg.Color.G + 0.114 * bg.Color.B < 128;
        // s_dark starts null, so the first call always applies. Later calls, including one per
        // window load, only rewrite resources when the result differs from last time.
        if (s_dark == dark) return;
        s_dark = dark;
        Apply(app.Resources, dark);
    }

    /// <summary>App-window highlight (panel version lives in SettingsPalette):
    /// brand cerulean, per theme.</summary>
    public static void UseInPanel()
    {
        SettingsPalette.AppAccent = (Light, Dark, OnLight, OnDark);
        SettingsPalette.AppAccentText = (TextLight, TextDark);
    }

    public static void Apply(ResourceDictionary resources, bool dark)
    {
        var accent = Of(dark);
        var onAccent = dark ? OnDark : OnLight;
        resources["AccentFillColorDefaultBrush"] = Frozen(accent);
        // Alpha 230 is about 90% and 204 is 80% of the accent.
        resources["AccentFillColorSecondaryBrush"] = Frozen(Color.FromArgb(230, accent.R, accent.G, accent.B));
        resources["AccentFillColorTertiaryBrush"] = Frozen(Color.FromArgb(204, accent.R, accent.G, accent.B));
        var text = TextOf(dark);
        resources["AccentTextFillColorPrimaryBrush"] = Frozen(text);
        resources["AccentTextFillColorSecondaryBrush"] = Frozen(text);
        resources["AccentTextFillColorTertiaryBrush"] = Frozen(text);
        resources["TextOnAccentFillColorPrimaryBrush"] = Frozen(onAccent);
        // Alpha 179 is about 70%.
        resources["TextOnAccentFillColorSecondaryBrush"] = Frozen(Color.FromArgb(179, onAccent.R, onAccent.G, onAccent.B));
        resources["TextOnAccentFillColorSelectedTextBrush"] = Frozen(onAccent);

        // List items keep designed contrast (WinUI accent-over-white selection):
        // selected = 16% accent, hover = 24%, pressed = 20%, text stays readable.
        var selectedBg = Frozen(Color.FromArgb(41, accent.R, accent.G, accent.B));
        foreach (var key in new[] { "ListBoxItemSelectedBackgroundThemeBrush", "ListViewItemBackgroundSelected" })
            resources[key] = selectedBg;
        foreach (var key in new[] { "ListBoxItemSelectedBackgroundPointerOverThemeBrush", "ListViewItemBackgroundSelectedPointerOver" })
            resources[key] = Frozen(Color.FromArgb(61, accent.R, accent.G, accent.B));
        foreach (var key in new[] { "ListBoxItemSelectedBackgroundPressedThemeBrush", "ListBoxItemBackgroundSelectedPressedThemeBrush" })
            resources[key] = Frozen(Color.FromArgb(51, accent.R, accent.G, accent.B));
        resources["ListBoxItemSelectedForegroundThemeBrush"] = Frozen(
            dark ? Colors.White : Color.FromArgb(0xE4, 0, 0, 0));
        resources["AccentFillColorSelectedTextBackgroundBrush"] = Frozen(accent);
        // This key takes a Color, not a brush.
        resources["SystemAccentColor"] = accent;
    }

    private static System.Windows.Media.SolidColorBrush Frozen(Color color)
    {
        var b = new System.Windows.Media.SolidColorBrush(color);
        // Frozen brushes are immutable, so one instance can be stored under several keys, as
        // selectedBg is below.
        b.Freeze();
        return b;
    }
}
