namespace BelsaRel.Settings;

/// <summary>
/// The settings window's sections, in sidebar order. The name is the page's id: the window builds
/// the pages from this order and parses ids and ShowSingle's strings back by name.
/// </summary>
public enum SettingsSection
{
    General,
    Screenshots,
    Shortcuts,
    QuickAccess,
    Animation,
    Recording,
    RecordingOverlays,
    Privacy,
    About,
}
