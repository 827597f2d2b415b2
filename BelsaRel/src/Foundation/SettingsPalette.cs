namespace BelsaRel.Foundation;

/// <summary>The settings panel's own highlight colours, per theme; AppAccent fills them in at start.</summary>
internal static class SettingsPalette
{
    public static (Color Light, Color Dark, Color OnLight, Color OnDark) AppAccent { get; set; } =
        (Color.FromRgb(0x00, 0x5F, 0xB8), Color.FromRgb(0x60, 0xCD, 0xFF), Colors.White, Colors.Black);

    public static (Color Light, Color Dark) AppAccentText { get; set; } =
        (Color.FromRgb(0x00, 0x5F, 0xB8), Color.FromRgb(0x99, 0xEB, 0xFF));
}
