namespace BelsaRel.Foundation;

/// <summary>
/// The brushes the program's own panels are drawn with, taken from the theme's resources when
/// they are read, so they follow a light or dark theme.
/// </summary>
public static class Palette
{
    public static Brush Text => Themed("TextFillColorPrimaryBrush", Colors.Black);
    public static Brush SecondaryText => Themed("TextFillColorSecondaryBrush", Color.FromRgb(0x60, 0x60, 0x60));
    public static Brush Panel => Themed("SolidBackgroundFillColorBaseBrush", Color.FromRgb(0xF3, 0xF3, 0xF3));
    public static Brush PanelBorder => Themed("DividerStrokeColorDefaultBrush", Color.FromArgb(0x14, 0, 0, 0));
    public static Brush Backdrop => Themed("SolidBackgroundFillColorTertiaryBrush", Color.FromRgb(0xE8, 0xE8, 0xE8));
    public static Brush Accent => Themed("AccentTextFillColorPrimaryBrush", AppAccent.TextLight);
    public static Brush Success => Themed("SystemFillColorSuccessBrush", Color.FromRgb(0x0F, 0x7B, 0x0F));
    public static Brush Red => Themed("SystemFillColorCriticalBrush", Color.FromRgb(0xC4, 0x2B, 0x1C));

    private static Brush Themed(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
}
