using BelsaRel.Core;
using BelsaRel.Editor;
using BelsaRel.Foundation;

namespace BelsaRel.Settings;

/// <summary>
/// Settings sync for the running program: one <see cref="SettingsSyncEngine"/> over the synced part
/// of <see cref="Preferences"/> and the editor's quick styles, started with the program. The file is
/// <c>capture.json</c> in the chosen folder's "BelsaRel Settings", the same id the Linux version
/// writes, so both share it.
/// </summary>
internal static class SettingsSyncService
{
    /// <summary>The app's name in the synced folder.</summary>
    public const string AppId = "capture";

    private static SyncedSettings s_settings;

    /// <summary>The running engine, or null before Start.</summary>
    public static SettingsSyncEngine Engine { get; private set; }

    /// <summary>Where the engine keeps its own state: the folder, the switch, the stamps.</summary>
    public static ISettingsSyncState State { get; private set; }

    /// <summary>
    /// Builds the engine on the calling (UI) thread, so its timers and watcher post back there, hooks
    /// local changes to it and starts it: it reads the folder now and keeps following it.
    /// </summary>
    public static void Start()
    {
        if (Engine is not null) return;
        var preferences = Preferences.Shared;
        s_settings = new SyncedSettings(preferences, QuickStyleStore.Shared);
        State = preferences;
        Engine = new SettingsSyncEngine(AppId, AppInfo.Version, s_settings, preferences);
        s_settings.Changed += Engine.LocalChanged;
        Engine.Start();
    }

    /// <summary>Takes in what another computer wrote since, before the settings are shown.</summary>
    public static void Read() => Engine?.Read();

    /// <summary>Writes a change still waiting for its quiet time, then stops following the folder.</summary>
    public static void Stop()
    {
        if (Engine is null) return;
        if (s_settings.Unwritten) Engine.Write();
        Engine.Dispose();
        Engine = null;
    }
}
