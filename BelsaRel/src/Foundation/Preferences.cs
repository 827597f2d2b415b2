using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;
using BelsaRel.Core;
using BelsaRel.Direct;

namespace BelsaRel.Foundation;

/// <summary>
/// Every setting, persisted as one human-readable JSON file. Changes save
/// immediately, which means a hard crash never forgets what you last set.
/// </summary>
public sealed class Preferences : INotifyPropertyChanged, ISettingsSyncState
{
    /// <summary>
    /// Enums are stored by name so the file stays readable. Renaming an enum member makes an older
    /// file fail to parse, and Load then treats that file as damaged.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Must stay below Json. Static initializers run in textual order, so if this came first, Load
    /// would deserialize with null options and every enum stored as a name would fail to read.
    /// </summary>
    public static Preferences Shared { get; } = Load(FilePath);

    public static string Folder => AppInfo.SettingsFolder;

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>
    /// Open an alternative settings file (e.g. one synced from the user's own
    /// cloud storage).
    /// </summary>
    internal static Preferences Open(string file) => Load(file);

    /// <summary>
    /// Never throws. A missing file, a file holding only the JSON null, or one that fails to read
    /// or parse all give defaults bound to the same path, so the first change writes a fresh file
    /// there.
    /// </summary>
    private static Preferences Load(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                // The deserializer assigns through the public setters, and each would otherwise
                // save a half-loaded object over the file being read. The flag is static, so it
                // also silences Save on every other instance for that moment.
                s_loading = true;
                Preferences loaded;
                try
                {
                    loaded = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(file), Json);
                }
                finally
                {
                    // Cleared in finally so a parse error cannot leave saving switched off for
                    // good.
                    s_loading = false;
                }
                // Defaults merged in below are not written back; they reach the file with the next
                // change to any setting.
                if (loaded is not null)
                {
                    // A chord added in a later version must still default on, but
                    // only for actions this settings file has never seen, so a key
                    // you deliberately cleared stays cleared.
                    foreach (var (action, key) in DefaultShortcuts())
                        if (!loaded._shortcuts.ContainsKey(action) && !loaded._clearedShortcuts.Contains(action))
                            loaded._shortcuts[action] = key;
                    // The field initializer points every instance at the main file. Without this,
                    // a file opened through Open would save its changes over the main settings.
                    loaded._file = file;
                    return loaded;
                }
            }
        }
        catch
        {
            // A corrupt settings file must never block a capture. Set it aside
            // rather than overwriting it with defaults, which would discard the
            // user's configuration with no way back and no trace of why.
            try { File.Copy(file, Path.Combine(Path.GetDirectoryName(file)!, "settings.damaged.json"), true); }
            catch { }
        }
        // Also reached after a damaged file was copied aside. That copy is always named
        // settings.damaged.json, whatever this file is called, and it replaces any earlier copy.
        // Nothing is written here; a file appears only once a setting changes.
        return new Preferences { _file = file };
    }

    public event PropertyChangedEventHandler PropertyChanged;

    // The Foundation settings
    private bool _showQuickAccess = true;
    private bool _copyToClipboard = true;
    private bool _saveToDisk;
    private bool _openEditor;
    private bool _playSounds = true;
    /// <summary>
    /// Fields without an initializer start at false, null or the enum's zero member, and a file
    /// that omits the property keeps that value.
    /// </summary>
    private ImageFormat _imageFormat;
    private string _saveFolder;
    private bool _autoScrollImmediately;
    private ScreenCorner _quickAccessCorner;
    private bool _quickAccessAutoClose;
    private int _quickAccessCloseAfter = 10;
    private CaptureAnimation _captureAnimation;

    public bool ShowQuickAccess { get => _showQuickAccess; set => Set(ref _showQuickAccess, value); }
    public bool CopyToClipboard { get => _copyToClipboard; set => Set(ref _copyToClipboard, value); }
    public bool SaveToDisk { get => _saveToDisk; set => Set(ref _saveToDisk, value); }
    public bool OpenEditor { get => _openEditor; set => Set(ref _openEditor, value); }
    public bool PlaySounds { get => _playSounds; set => Set(ref _playSounds, value); }
    public ImageFormat ImageFormat { get => _imageFormat; set => Set(ref _imageFormat, value); }
    public string SaveFolder { get => _saveFolder; set => Set(ref _saveFolder, value); }

    private bool _closeEditorAfterExport;
    private bool _editorShowsRecent = true;
    private bool _keepAnnotationsEditable = true;
    private bool _keepRecentEditable = true;

    public bool CloseEditorAfterExport { get => _closeEditorAfterExport; set => Set(ref _closeEditorAfterExport, value); }

    /// <summary>The toolbox shows the last captures; off, it starts empty.</summary>
    public bool EditorShowsRecent { get => _editorShowsRecent; set => Set(ref _editorShowsRecent, value); }

    /// <summary>Keep arrows, text and shapes as objects until export flattens them.</summary>
    public bool KeepAnnotationsEditable { get => _keepAnnotationsEditable; set => Set(ref _keepAnnotationsEditable, value); }

    /// <summary>The left list stays; off, only what is open in the current editor session is shown.</summary>
    public bool KeepRecentEditable { get => _keepRecentEditable; set => Set(ref _keepRecentEditable, value); }
    private SelectionFill _selectionFill;
    private bool _searchableText = true;

    public SelectionFill SelectionFill { get => _selectionFill; set => Set(ref _selectionFill, value); }
    public bool SearchableText { get => _searchableText; set => Set(ref _searchableText, value); }

    private bool _hasCompletedOnboarding;
    public bool HasCompletedOnboarding { get => _hasCompletedOnboarding; set => Set(ref _hasCompletedOnboarding, value); }

    /// <summary>BCP-47 tag; null follows the system language.</summary>
    private string _language;
    public string Language { get => _language; set => Set(ref _language, value); }

    private bool _windowShadow = true;
    private bool _showCursor;
    private bool _showMagnifier = true;
    private bool _showCrosshair = true;
    private bool _ocrKeepLineBreaks = true;
    public bool WindowShadow { get => _windowShadow; set => Set(ref _windowShadow, value); }
    public bool ShowCursor { get => _showCursor; set => Set(ref _showCursor, value); }
    public bool ShowMagnifier { get => _showMagnifier; set => Set(ref _showMagnifier, value); }
    public bool ShowCrosshair { get => _showCrosshair; set => Set(ref _showCrosshair, value); }
    public bool OcrKeepLineBreaks { get => _ocrKeepLineBreaks; set => Set(ref _ocrKeepLineBreaks, value); }
    /// <summary>Scrolling can start inside the selection instead of a second action.</summary>
    public bool AutoScrollImmediately { get => _autoScrollImmediately; set => Set(ref _autoScrollImmediately, value); }
    public ScreenCorner QuickAccessCorner { get => _quickAccessCorner; set => Set(ref _quickAccessCorner, value); }

    /// <summary>A capture sitting in the corner can close itself.</summary>
    public bool QuickAccessAutoClose { get => _quickAccessAutoClose; set => Set(ref _quickAccessAutoClose, value); }
    /// <summary>
    /// The initializer's 10 skips the clamp, but any assigned or loaded value is held to 3–60
    /// seconds: 1 becomes 3, and 90 becomes 60.
    /// </summary>
    public int QuickAccessCloseAfter { get => _quickAccessCloseAfter; set => Set(ref _quickAccessCloseAfter, Math.Clamp(value, 3, 60)); }

    /// <summary>The one-shot animation on capture.</summary>
    [JsonConverter(typeof(CaptureAnimationJson))]
    public CaptureAnimation CaptureAnimation { get => _captureAnimation; set => Set(ref _captureAnimation, value); }

    // Screen recording
    private RecordingFormat _recordingFormat;
    private bool _recordSystemAudio;
    private bool _recordMicrophone;
    private bool _recordShowCursor = true;
    private bool _recordHighlightClicks;
    private int _recordingFps = 30;
    private RecordingQuality _recordingQuality;
    private int _recordingCountdown;
    private int _gifFps = 15;
    private int _gifMaxWidth = 1000;
    private int _captureTimer;

    /// <summary>The delay before a capture, in seconds.</summary>
    public int CaptureTimer { get => Core.CaptureTimer.Seconds(_captureTimer); set => Set(ref _captureTimer, Core.CaptureTimer.Seconds(value)); }

    private bool _recordWindowsAlone = true;
    public bool RecordWindowsAlone { get => _recordWindowsAlone; set => Set(ref _recordWindowsAlone, value); }
    private bool _recordShowKeystrokes;
    private KeystrokeMode _keystrokeMode;
    private KeystrokePosition _keystrokePosition = KeystrokePosition.Bottom;
    private bool _recordShowCamera;
    private string _cameraDeviceId;
    private CameraShape _cameraShape;
    private CameraSize _cameraSize = CameraSize.Medium;
    private bool _cameraMirrored = true;
    private Dictionary<string, CameraPosition> _cameraPositions = new();

    public RecordingFormat RecordingFormat { get => _recordingFormat; set => Set(ref _recordingFormat, value); }
    public bool RecordSystemAudio { get => _recordSystemAudio; set => Set(ref _recordSystemAudio, value); }
    public bool RecordMicrophone { get => _recordMicrophone; set => Set(ref _recordMicrophone, value); }
    public bool RecordShowCursor { get => _recordShowCursor; set => Set(ref _recordShowCursor, value); }
    public bool RecordHighlightClicks { get => _recordHighlightClicks; set => Set(ref _recordHighlightClicks, value); }
    /// <summary>
    /// Only 0, 30 and 60 are kept; anything else, say 24 or 120, is stored as 30.
    /// </summary>
    public int RecordingFps { get => _recordingFps; set => Set(ref _recordingFps, value is 0 or 30 or 60 ? value : 30); }
    public RecordingQuality RecordingQuality { get => _recordingQuality; set => Set(ref _recordingQuality, value); }
    /// <summary>
    /// Negative counts become 0; there is no upper bound.
    /// </summary>
    public int RecordingCountdown { get => _recordingCountdown; set => Set(ref _recordingCountdown, Math.Max(0, value)); }
    /// <summary>
    /// Held to 5–30 frames per second: 2 becomes 5, and 50 becomes 30.
    /// </summary>
    public int GifFps { get => _gifFps; set => Set(ref _gifFps, Math.Clamp(value, 5, 30)); }
    /// <summary>
    /// Held to 200–2000: 100 becomes 200, and 4000 becomes 2000.
    /// </summary>
    public int GifMaxWidth { get => _gifMaxWidth; set => Set(ref _gifMaxWidth, Math.Clamp(value, 200, 2000)); }

    // Capture variations and the recorder's remaining options
    /// <summary>
    /// Key strokes in the recording. One toggle was too coarse because ordinary
    /// typing is also a password, so "just show my shortcuts" is its own mode.
    /// </summary>
    public bool RecordShowKeystrokes { get => _recordShowKeystrokes; set => Set(ref _recordShowKeystrokes, value); }
    public KeystrokeMode KeystrokeMode { get => _keystrokeMode; set => Set(ref _keystrokeMode, value); }
    public KeystrokePosition KeystrokePosition { get => _keystrokePosition; set => Set(ref _keystrokePosition, value); }

    /// <summary>
    /// The webcam bubble. Off unless switched on, because it is the one recording
    /// feature that photographs the user, and a privacy-sensitive device stays
    /// switched off by default.
    /// </summary>
    public bool RecordShowCamera { get => _recordShowCamera; set => Set(ref _recordShowCamera, value); }

    /// <summary>Which camera to use; null takes the first one the system offers.</summary>
    public string CameraDeviceId { get => _cameraDeviceId; set => Set(ref _cameraDeviceId, value); }
    public CameraShape CameraShape { get => _cameraShape; set => Set(ref _cameraShape, value); }
    public CameraSize CameraSize { get => _cameraSize; set => Set(ref _cameraSize, value); }
    public bool CameraMirrored { get => _cameraMirrored; set => Set(ref _cameraMirrored, value); }

    /// <summary>Dropped once per display, so an extra monitor does not start halfway across your laptop.</summary>
    public Dictionary<string, CameraPosition> CameraPositions { get => _cameraPositions; set => Set(ref _cameraPositions, value); }
    /// <summary>
    /// Copies rather than writing into the existing dictionary, because Set compares by reference
    /// and a change made in place would neither save nor notify. An existing entry for the display
    /// is overwritten.
    /// </summary>
    public void SetCameraPosition(string display, CameraPosition position)
        => CameraPositions = new(CameraPositions) { [display] = position };

    // Updates
    private bool _checkForUpdates = true;
    public bool CheckForUpdates { get => _checkForUpdates; set => Set(ref _checkForUpdates, value); }

    /// <summary>The update the last startup check found, persisted so it is still waiting for the next run or the next restart.</summary>
    private StoredUpdate _availableUpdate;
    public StoredUpdate AvailableUpdate { get => _availableUpdate; set => Set(ref _availableUpdate, value); }

    /// <summary>The version already given the tray balloon.</summary>
    private string _announcedUpdate;
    public string AnnouncedUpdate { get => _announcedUpdate; set => Set(ref _announcedUpdate, value); }

    /// <summary>
    /// A notice flagged critical by the update check. Persisted rather than held
    /// in memory so it keeps being shown after the process restarts.
    /// </summary>
    private UpdateAlert _criticalUpdateAlert;
    public UpdateAlert CriticalUpdateAlert { get => _criticalUpdateAlert; set => Set(ref _criticalUpdateAlert, value); }
    private DateTimeOffset? _lastUpdateCheck;
    public DateTimeOffset? LastUpdateCheck { get => _lastUpdateCheck; set => Set(ref _lastUpdateCheck, value); }

    /// <summary>
    /// Counted installations. On by default; off records nothing.
    /// </summary>
    private bool _countInstallation = true;
    public bool CountInstallation { get => _countInstallation; set => Set(ref _countInstallation, value); }

    /// <summary>
    /// This installation's countable identity.
    /// </summary>
    private string _installId;
    public string InstallId { get => _installId; set => Set(ref _installId, value); }

    /// <summary>
    /// UTC yyyyMMdd this installation was last registered.
    /// </summary>
    private string _lastInstallCount;
    public string LastInstallCount { get => _lastInstallCount; set => Set(ref _lastInstallCount, value); }

    /// <summary>
    /// Whether a review has been sent.
    /// </summary>
    private bool _reviewSent;
    public bool ReviewSent { get => _reviewSent; set => Set(ref _reviewSent, value); }

    /// <summary>
    /// A review in progress. A failed send keeps the text and image here, so
    /// an offline user who writes the review never loses it. Cleared when the
    /// review is sent.
    /// </summary>
    private ReviewDraft _reviewDraft;
    public ReviewDraft ReviewDraft { get => _reviewDraft; set => Set(ref _reviewDraft, value); }

    // Keyboard shortcuts
    private Dictionary<CaptureAction, HotKey> _shortcuts = DefaultShortcuts();

    public Dictionary<CaptureAction, HotKey> Shortcuts
    {
        get => _shortcuts;
        set => Set(ref _shortcuts, value);
    }

    /// <summary>
    /// Chords that were deliberately left empty. A plain "is it in the dictionary"
    /// check forgot that and put every default back on next start, so cleared
    /// shortcuts came back. Kept beside the dictionary rather than as a flag on
    /// each action, so adding a new one cannot be missed here.
    /// </summary>
    private HashSet<CaptureAction> _clearedShortcuts = new();
    /// <summary>
    /// Bypasses Set, so assigning here neither saves nor notifies. The deserializer fills it, and
    /// Save recomputes it from Shortcuts anyway.
    /// </summary>
    public HashSet<CaptureAction> ClearedShortcuts { get => _clearedShortcuts; set => _clearedShortcuts = value; }

    /// <summary>
    /// Null means the action currently has no chord.
    /// </summary>
    public HotKey? ShortcutFor(CaptureAction action)
        => _shortcuts.TryGetValue(action, out var k) ? k : null;

    public void SetShortcut(CaptureAction action, HotKey? key)
    {
        // A new dictionary for the same reason as SetCameraPosition: Set only notices a different
        // reference.
        var updated = new Dictionary<CaptureAction, HotKey>(_shortcuts);
        if (key is { } k)
        {
            updated[action] = k;
        }
        else
        {
            // Removing an action is how its chord is cleared. Save then records it as cleared, so
            // the next load does not restore its default.
            updated.Remove(action);
        }
        Shortcuts = updated;
    }

    /// <summary>
    /// Returns a fresh dictionary on every call, so a caller may change it without touching the
    /// defaults or another instance.
    /// </summary>
    public static Dictionary<CaptureAction, HotKey> DefaultShortcuts() => new()
    {
        [CaptureAction.Fullscreen] = new(ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift, Key.D3),
        [CaptureAction.Area] = new(ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift, Key.D4),
        [CaptureAction.Window] = new(ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift, Key.D5),
        [CaptureAction.Scrolling] = new(ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift, Key.D6),
        [CaptureAction.Text] = new(ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift, Key.D2),
        [CaptureAction.Record] = new(ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift, Key.D7),
    };

    /// <summary>
    /// Every action with a default is bound again, so after Save the cleared set holds only actions
    /// that have no default.
    /// </summary>
    public void ResetShortcuts() => Shortcuts = DefaultShortcuts();

    // Settings sync
    private bool _settingsSyncEnabled;
    public bool SettingsSyncEnabled { get => _settingsSyncEnabled; set => Set(ref _settingsSyncEnabled, value); }

    private string _settingsSyncFolder;
    public string SettingsSyncFolder { get => _settingsSyncFolder; set => Set(ref _settingsSyncFolder, value); }
    private string _settingsSyncId;
    public string SettingsSyncId { get => _settingsSyncId; set => Set(ref _settingsSyncId, value); }
    private DateTimeOffset? _settingsSyncLastModified;
    public DateTimeOffset? SettingsSyncLastModified { get => _settingsSyncLastModified; set => Set(ref _settingsSyncLastModified, value); }
    private DateTimeOffset? _settingsSyncLastSynced;
    public DateTimeOffset? SettingsSyncLastSynced { get => _settingsSyncLastSynced; set => Set(ref _settingsSyncLastSynced, value); }
    /// <summary>
    /// Routed through the public properties so that sync-state changes also save and notify.
    /// </summary>
    bool ISettingsSyncState.Enabled { get => SettingsSyncEnabled; set => SettingsSyncEnabled = value; }
    string ISettingsSyncState.Folder { get => SettingsSyncFolder; set => SettingsSyncFolder = value; }
    string ISettingsSyncState.SyncId { get => SettingsSyncId; set => SettingsSyncId = value; }
    DateTimeOffset? ISettingsSyncState.LastModified { get => SettingsSyncLastModified; set => SettingsSyncLastModified = value; }
    DateTimeOffset? ISettingsSyncState.LastSynced { get => SettingsSyncLastSynced; set => SettingsSyncLastSynced = value; }

    #region persistence

    private string _file = FilePath;
    /// <summary>
    /// Static because Load needs it before any instance exists; it assumes loads never overlap.
    /// </summary>
    private static bool s_loading;

    /// <summary>
    /// Writes the whole object on every change; there is no partial update.
    /// </summary>
    private void Save()
    {
        if (s_loading) return;   // loading re-runs every setter with the same values
        try
        {
            // Only actions you have asked for unbound are written down, so every
            // chord added in a later version still shows up by default.
            _clearedShortcuts = Enum.GetValues<CaptureAction>().Where(a => !_shortcuts.ContainsKey(a)).ToHashSet();
            // The folder may not exist before the first save. The call does nothing when it
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Written to a side file and then moved over the target. A crash mid-write then leaves
            // the previous settings whole, instead of a truncated file that Load would set aside
            // as damaged.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, _file, overwrite: true);
        }
        catch
        {
            // Persisting a setting is not worth crashing a capture over
        }
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        // An unchanged value neither saves nor raises PropertyChanged. For dictionaries this is
        // reference equality, which is why the shortcut and camera helpers build new ones.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        // Saved before listeners run, so a listener that throws cannot leave the change unsaved.
        Save();
        PropertyChanged?.Invoke(this, new(name));
    }

    #endregion
}
