/*
 * Builds and runs one settings sync engine for the app's preferences, quick styles and capture
 * shortcuts. Start creates the engine once, passing it the app ID, the version, the settings
 * folder, the setting table and a way to run work on the UI thread. It then connects both change
 * sources and starts the engine; Stop disposes it. Settings builds the table that ties each key in
 * the file to a getter and a setter, with checks on integer values. Shortcuts are added as one
 * entry per CaptureAction, named by ShortcutKey.
 */
using System.ComponentModel;
using System.Text.Json.Nodes;
using BelsaRel.Core;
using BelsaRel.Editor;
using BelsaRel.SettingsSync;
using Avalonia.Input;
using Avalonia.Threading;

namespace BelsaRel.Foundation;

/// <summary>
/// Joins the app's preferences to the shared settings file, so a change made in
/// either place lands in both.
/// </summary>
internal static class AppSettingsSync
{
    /// <summary>
    /// Passed to the engine as its first argument, the ID under which this app registers with the
    /// engine.
    /// </summary>
    public const string AppId = "capture";

    /// <summary>
    /// Stays null until Start runs, and only this class can assign it; callers reading it before
    /// then must handle null.
    /// </summary>
    public static SettingsSyncEngine? Engine { get; private set; }

    /// <summary>
    /// Call once the app is up: the setting table reads Preferences.Shared and
    /// QuickStyleStore.Shared, and the engine's callbacks are posted to Avalonia's UI dispatcher.
    /// </summary>
    public static void Start()
    {
        // Returns early while an engine exists, so a second call creates no second engine and does
        // not subscribe the quick-style Changed event again.
        if (Engine is not null) return;
        // The version handed over is the text before the first space of AppInfo.Version, or the
        // whole string if it has no space. Work the engine hands back is queued with
        // Dispatcher.UIThread.Post rather than run on the calling thread, so setters on the
        // preferences run on the UI thread.
        Engine = new SettingsSyncEngine(
            AppId,
            AppInfo.Version.Split(' ')[0],
            AppInfo.SettingsFolder,
            Settings(Preferences.Shared),
            action => Dispatcher.UIThread.Post(action));
        // Preferences.Shared is attached as a change source. The table names each entry after its
        // Preferences property through nameof, and all shortcut entries share the name
        // "Shortcuts".
        Engine.Attach(Preferences.Shared);
        // Quick styles live in QuickStyleStore, not in Preferences, so their changes reach the
        // engine through this separate event.
        QuickStyleStore.Changed += Engine.SettingChanged;
        // Both change sources are wired before the engine starts.
        Engine.Start();
    }

    /// <summary>
    /// The null-conditional call makes Stop a no-op when Start never ran.
    /// </summary>
    public static void Stop() => Engine?.Dispose();

    /// <summary>
    /// Every synced value under its key in the shared settings file; a value
    /// outside the allowed set throws.
    /// </summary>
    public static IReadOnlyList<SyncSetting> Settings(Preferences p) =>
    [
        SyncSetting.Bool("general.play_sounds", nameof(Preferences.PlaySounds),
            () => p.PlaySounds, v => p.PlaySounds = v),
        // After-capture actions.
        SyncSetting.Bool("after_capture.show_quick_access", nameof(Preferences.ShowQuickAccess),
            () => p.ShowQuickAccess, v => p.ShowQuickAccess = v),
        SyncSetting.Bool("after_capture.copy_to_clipboard", nameof(Preferences.CopyToClipboard),
            () => p.CopyToClipboard, v => p.CopyToClipboard = v),
        SyncSetting.Bool("after_capture.save_to_folder", nameof(Preferences.SaveToDisk),
            () => p.SaveToDisk, v => p.SaveToDisk = v),
        SyncSetting.Bool("after_capture.open_editor", nameof(Preferences.OpenEditor),
            () => p.OpenEditor, v => p.OpenEditor = v),
        SyncSetting.Choice("saving.file_format", nameof(Preferences.ImageFormat),
            () => p.ImageFormat, v => p.ImageFormat = v,
            ("png", ImageFormat.Png), ("jpeg", ImageFormat.Jpeg)),
        // Editor.
        SyncSetting.Bool("editor.close_after_export", nameof(Preferences.CloseEditorAfterExport),
            () => p.CloseEditorAfterExport, v => p.CloseEditorAfterExport = v),
        SyncSetting.Bool("editor.keep_annotations_editable", nameof(Preferences.KeepAnnotationsEditable),
            () => p.KeepAnnotationsEditable, v => p.KeepAnnotationsEditable = v),
        SyncSetting.Bool("editor.keep_recent", nameof(Preferences.KeepRecentEditable),
            () => p.KeepRecentEditable, v => p.KeepRecentEditable = v),
        SyncSetting.Bool("editor.searchable_text", nameof(Preferences.SearchCaptures),
            () => p.SearchCaptures, v => p.SearchCaptures = v),
        SyncSetting.Bool("editor.show_recent", nameof(Preferences.EditorShowsRecent),
            () => p.EditorShowsRecent, v => p.EditorShowsRecent = v),
        SyncSetting.Choice("editor.selection_fill", nameof(Preferences.EditorSelectionFill),
            () => p.EditorSelectionFill, v => p.EditorSelectionFill = v,
            ("smart", SelectionFill.Smart), ("solid", SelectionFill.Solid)),
        SyncSetting.Int("screenshots.self_timer", nameof(Preferences.CaptureTimer),
            () => p.CaptureTimer, v => p.CaptureTimer = Allowed(v, [0, 3, 5, 10])),
        SyncSetting.Bool("screenshots.window_shadow", nameof(Preferences.WindowShadow),
            () => p.WindowShadow, v => p.WindowShadow = v),
        // Area mode's loupe and crosshair, and the fullscreen cursor.
        SyncSetting.Bool("screenshots.area.show_magnifier", nameof(Preferences.ShowMagnifier),
            () => p.ShowMagnifier, v => p.ShowMagnifier = v),
        SyncSetting.Bool("screenshots.area.show_crosshair", nameof(Preferences.ShowCrosshair),
            () => p.ShowCrosshair, v => p.ShowCrosshair = v),
        SyncSetting.Bool("screenshots.fullscreen.show_cursor", nameof(Preferences.ShowCursor),
            () => p.ShowCursor, v => p.ShowCursor = v),
        SyncSetting.Bool("screenshots.scrolling.auto_scroll_immediately", nameof(Preferences.AutoScrollImmediately),
            () => p.AutoScrollImmediately, v => p.AutoScrollImmediately = v),
        SyncSetting.Bool("screenshots.text.keep_line_breaks", nameof(Preferences.OcrKeepLineBreaks),
            () => p.OcrKeepLineBreaks, v => p.OcrKeepLineBreaks = v),
        SyncSetting.Choice("quick_access.corner", nameof(Preferences.QuickAccessCorner),
            () => p.QuickAccessCorner, v => p.QuickAccessCorner = v,
            ("bottom_left", ScreenCorner.BottomLeft), ("bottom_right", ScreenCorner.BottomRight)),
        SyncSetting.Bool("quick_access.auto_close", nameof(Preferences.QuickAccessAutoClose),
            () => p.QuickAccessAutoClose, v => p.QuickAccessAutoClose = v),
        SyncSetting.Int("quick_access.close_after", nameof(Preferences.QuickAccessCloseAfter),
            () => p.QuickAccessCloseAfter, v => p.QuickAccessCloseAfter = Range(v, 3, 60)),
        SyncSetting.Choice("capture.animation", nameof(Preferences.CaptureAnimation),
            () => p.CaptureAnimation, v => p.CaptureAnimation = v,
            Enum.GetValues<CaptureAnimation>().Select(a => (CaptureAnimations.Id(a), a)).ToArray()),
        // Recording.
        SyncSetting.Choice("recording.format", nameof(Preferences.RecordingFormat),
            () => p.RecordingFormat, v => p.RecordingFormat = v,
            ("video", RecordingFormat.Video), ("gif", RecordingFormat.Gif)),
        SyncSetting.Int("recording.fps", nameof(Preferences.RecordingFps),
            () => p.RecordingFps, v => p.RecordingFps = Allowed(v, 30, 60, 0)),
        SyncSetting.Choice("recording.quality", nameof(Preferences.RecordingQuality),
            () => p.RecordingQuality, v => p.RecordingQuality = v,
            ("high", RecordingQuality.High), ("standard", RecordingQuality.Standard)),
        SyncSetting.Int("recording.countdown", nameof(Preferences.RecordingCountdown),
            () => p.RecordingCountdown, v => p.RecordingCountdown = Allowed(v, 0, 3, 5)),
        SyncSetting.Bool("recording.windows_alone", nameof(Preferences.RecordWindowsAlone),
            () => p.RecordWindowsAlone, v => p.RecordWindowsAlone = v),
        SyncSetting.Bool("recording.show_cursor", nameof(Preferences.RecordShowCursor),
            () => p.RecordShowCursor, v => p.RecordShowCursor = v),
        SyncSetting.Bool("recording.system_audio", nameof(Preferences.RecordSystemAudio),
            () => p.RecordSystemAudio, v => p.RecordSystemAudio = v),
        SyncSetting.Bool("recording.microphone", nameof(Preferences.RecordMicrophone),
            () => p.RecordMicrophone, v => p.RecordMicrophone = v),
        SyncSetting.Int("recording.gif.fps", nameof(Preferences.GifFps),
            () => p.GifFps, v => p.GifFps = Allowed(v, 10, 15, 20, 25)),
        SyncSetting.Int("recording.gif.max_width", nameof(Preferences.GifMaxWidth),
            () => p.GifMaxWidth, v => p.GifMaxWidth = Allowed(v, 600, 800, 1000, 1280)),
        // Presenter tools during the recording.
        SyncSetting.Bool("recording.highlight_clicks", nameof(Preferences.RecordHighlightClicks),
            () => p.RecordHighlightClicks, v => p.RecordHighlightClicks = v),
        SyncSetting.Bool("recording.keystrokes.show", nameof(Preferences.RecordShowKeystrokes),
            () => p.RecordShowKeystrokes, v => p.RecordShowKeystrokes = v),
        SyncSetting.Choice("recording.keystrokes.mode", nameof(Preferences.KeystrokeMode),
            () => p.KeystrokeMode, v => p.KeystrokeMode = v,
            ("shortcuts_only", KeystrokeMode.ShortcutsOnly), ("all_keys", KeystrokeMode.AllKeys)),
        SyncSetting.Choice("recording.keystrokes.position", nameof(Preferences.KeystrokePosition),
            () => p.KeystrokePosition, v => p.KeystrokePosition = v,
            ("bottom", KeystrokePosition.Bottom), ("top", KeystrokePosition.Top),
            ("left", KeystrokePosition.Left), ("right", KeystrokePosition.Right)),
        SyncSetting.Bool("recording.camera.show", nameof(Preferences.RecordShowCamera),
            () => p.RecordShowCamera, v => p.RecordShowCamera = v),
        SyncSetting.Choice("recording.camera.shape", nameof(Preferences.CameraShape),
            () => p.CameraShape, v => p.CameraShape = v,
            ("circle", CameraShape.Circle), ("rounded_rectangle", CameraShape.RoundedRectangle)),
        SyncSetting.Choice("recording.camera.size", nameof(Preferences.CameraSize),
            () => p.CameraSize, v => p.CameraSize = v,
            ("small", CameraSize.Small), ("medium", CameraSize.Medium), ("large", CameraSize.Large)),
        SyncSetting.Bool("recording.camera.mirrored", nameof(Preferences.CameraMirrored),
            () => p.CameraMirrored, v => p.CameraMirrored = v),
        SyncSetting.Bool("updates.check_automatically", nameof(Preferences.CheckForUpdates),
            () => p.CheckForUpdates, v => p.CheckForUpdates = v),
        // Quick styles, merged with what the file already holds.
        new SyncSetting("editor.quick_styles", SyncScope.Shared, "QuickStyles",
            () => QuickStyleStore.Shared.ToSync(null),
            QuickStyleStore.Shared.ApplySync)
        {
            ReadMerged = existing => QuickStyleStore.Shared.ToSync(existing),
        },
        SyncSetting.String("general.language", nameof(Preferences.Language),
            () => p.Language, v => p.Language = v, "system", SyncScope.AppLocal),
        // One entry per capture action's shortcut, kept local to this app.
        .. Enum.GetValues<CaptureAction>().Select(action =>
            SyncSetting.Json("shortcuts." + ShortcutKey(action),
                "Shortcuts",
                () =>
                {
                    // ShortcutFor gives a nullable HotKey. When one is set, its modifiers, key and
                    // display text from ToString are written. When none is set, null goes to
                    // ToJson, so an unassigned shortcut is still written as an entry.
                    var hot = p.ShortcutFor(action);
                    return SyncShortcut.ToJson(hot is { } h
                        ? (h.Modifiers, h.Key, h.ToString())
                        : null);
                },
                node =>
                {
                    // A node that TryRead cannot parse returns false, and the current shortcut is
                    // left as it is. A successful read may still yield a null chord, which means
                    // the file holds no shortcut for this action.
                    if (!SyncShortcut.TryRead(node,
                        out (KeyModifiers modifiers, Key key)? chord))
                        return false;
                    // A chord that parses but does not form a valid HotKey is also rejected with
                    // false, so the stored shortcut is left unchanged rather than replaced.
                    if (chord is { } c && !new HotKey(c.modifiers, c.key).IsValid) return false;
                    // A found chord becomes a new HotKey. A null chord clears the action's
                    // shortcut by passing null to SetShortcut.
                    p.SetShortcut(action, chord is { } found
                        ? new HotKey(found.modifiers, found.key)
                        : null);
                    // Returning true tells the engine the value from the file was taken into the
                    // preferences.
                    return true;
                },
                SyncScope.AppLocal)),
    ];

    /// <summary>
    /// Returns the value unchanged when it appears in the list, and otherwise throws an
    /// ArgumentException that names "value" and has the default message. For example, with 0, 3, 5,
    /// 10, a value of 5 is stored and 7 throws. The order of the list does not matter, so 30, 60, 0
    /// accepts the same values as 0, 30, 60.
    /// </summary>
    private static int Allowed(int value, params int[] allowed) =>
        allowed.Contains(value) ? value : throw new ArgumentException(null, nameof(value));

    /// <summary>
    /// Both bounds are inclusive. With 3 and 60, the values 3 and 60 pass and the value is returned
    /// as is, while 2 or 61 throw the same ArgumentException as Allowed.
    /// </summary>
    private static int Range(int value, int min, int max) =>
        value >= min && value <= max ? value : throw new ArgumentException(null, nameof(value));

    /// <summary>The action's ID in the shared settings file.</summary>
    internal static string ShortcutKey(CaptureAction action) => action switch
    {
        CaptureAction.Area => "capture_area",
        CaptureAction.Fullscreen => "capture_fullscreen",
        CaptureAction.Window => "capture_window",
        CaptureAction.Scrolling => "capture_scrolling",
        CaptureAction.Text => "capture_text",
        CaptureAction.Record => "record_screen",
        CaptureAction.AreaCopy => "capture_area_copy",
        CaptureAction.WindowCopy => "capture_window_copy",
        CaptureAction.FullscreenCopy => "capture_fullscreen_copy",
        _ => action.ToString().ToLowerInvariant(),
    };
}
