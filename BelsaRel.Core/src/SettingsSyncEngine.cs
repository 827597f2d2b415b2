using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace BelsaRel.Core;

/// <summary>Keeps the app's settings in one JSON file that also lives somewhere else, so several computers share them.
/// The engine hears a change, works out which of the two copies is newer, takes that one and saves the result back.
/// The file can be edited by hand or arrive from cloud storage, so looking at it proves nothing.</summary>
public sealed class SettingsSyncEngine : IDisposable
{
    /// <summary>A burst of changes becomes one write. Two seconds is long enough for cloud storage not to catch a half-written file and short enough that the other computer does not wait.</summary>
    public static readonly TimeSpan Quiet = TimeSpan.FromSeconds(2);

    /// <summary>The cloud folder is read once every this often, so another computer's change arrives without anything touching this one.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(5);

    private readonly string _appId, _version;
    private readonly ISyncedSettings _settings;
    private readonly ISettingsSyncState _state;
    private readonly TimeProvider _time;
    private readonly SynchronizationContext? _context;
    private FileSystemWatcher? _watcher;
    private ITimer? _writeSoon, _readSoon, _every;
    /// <summary>
    /// True only while Import runs, so any LocalChanged that importing raises does not schedule a
    /// write of what was just read.
    /// </summary>
    private bool _applying;

    public SettingsSyncStatus Status { get; private set; }
    public event Action? StatusChanged;

    public string? FilePath => _state.Folder is { Length: > 0 } f ? SettingsFile.PathFor(f, _appId) : null;

    public bool FolderHasSettings(string folder) => File.Exists(SettingsFile.PathFor(folder, _appId));

    public SettingsSyncEngine(string appId, string version, ISyncedSettings settings, ISettingsSyncState state, TimeProvider? time = null)
    {
        _appId = appId; _version = version; _settings = settings; _state = state;
        _time = time ?? TimeProvider.System;
        // Captured on the constructing thread. Timer and watcher callbacks are posted back to it,
        // so Read and Write run there.
        _context = SynchronizationContext.Current;
        Status = state.Enabled ? SettingsSyncStatus.WaitingForFolder : SettingsSyncStatus.Off;
    }

    public void Start()
    {
        // The clock comes from our own provider, so tests can run what it stops instead of waiting minutes
        _every ??= _time.CreateTimer(_ => Post(() => Read()), null, Every, Every);
        Watch();
        Read();
    }

    public void Enable(string folder, bool useFolderSettings)
    {
        _state.Folder = folder; _state.Enabled = true;
        // Kept once made, so turning syncing off and on again keeps this computer's identifier.
        _state.SyncId ??= Guid.NewGuid().ToString("D");
        _state.LastModified = null;    // our own write, or the file that came with it, decides from now on
        Watch();
        // one computer already signed up wins; a second one takes this one's settings unless it is turned over
        if (useFolderSettings && FolderHasSettings(folder)) Read(); else Write();
    }

    public void Disable()
    {
        _state.Enabled = false;
        // A pending write is dropped so nothing reaches the folder after syncing is turned off.
        _writeSoon?.Dispose(); _writeSoon = null;
        Unwatch();
        SetStatus(SettingsSyncStatus.Off);
    }

    /// <summary>A setting changed. This may be called for things that did not really change, and for settings it does not carry.</summary>
    public void LocalChanged()
    {
        if (_applying || !_state.Enabled) return;
        // Each call restarts the two-second wait, so only the last change in a burst writes.
        _writeSoon?.Dispose();
        _writeSoon = _time.CreateTimer(_ => Post(Write), null, Quiet, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Pulls whatever is in the cloud folder, then pushes if we were ahead. Cheap enough to call for every screenshot,
    /// so two computers do not have to be started in any order.</summary>
    public void SyncNow()
    {
        if (!_state.Enabled) return;
        // When nothing was taken in, this computer's settings are written, so a computer that was
        // ahead still pushes.
        if (!Read()) Write();
    }

    /// <summary>Reads the file. Returns true when it took the other computer's settings in.</summary>
    public bool Read()
    {
        if (!_state.Enabled || _state.Folder is not { Length: > 0 } folder) return false;
        if (!Directory.Exists(folder)) { SetStatus(SettingsSyncStatus.WaitingForFolder); return false; }

        var path = SettingsFile.PathFor(folder, _appId);
        // A missing file means a fresh folder, so ours is written in its place.
        if (!File.Exists(path)) { Write(); return false; }

        var read = Load(path);
        // Still unreadable after Load's retries. Local settings and the known stamp stay as they
        // were.
        if (read is null) { SetStatus(SettingsSyncStatus.CannotRead); return false; }

        var changed = false;
        // Only a stamp newer than the one this computer knows is taken in; an equal one is what it already has
        if (_state.LastModified is not { } known || read.Modified > known)
        {
            _applying = true;
            try { _settings.Import(read.Shared, read.OwnSystem); }
            finally { _applying = false; }
            // Remembered so the next read of the same file does not import it again.
            _state.LastModified = read.Modified;
            changed = true;
        }
        _state.LastSynced = _time.GetUtcNow();
        SetStatus(SettingsSyncStatus.Synced);
        return changed;
    }

    /// <summary>Writes ours. The file on disk is read again first, because another computer may have written it since we read it.</summary>
    public void Write()
    {
        // Cleared first, so an immediate Write also cancels a delayed one.
        _writeSoon?.Dispose(); _writeSoon = null;
        if (!_state.Enabled || _state.Folder is not { Length: > 0 } folder) return;
        if (!Directory.Exists(folder)) { SetStatus(SettingsSyncStatus.WaitingForFolder); return; }

        var path = SettingsFile.PathFor(folder, _appId);

        // Keep what _system is so other computers show up; rewrite everything else from what this app holds
        JsonObject? existing = null; DateTimeOffset? stamp = null;
        if (File.Exists(path))
        {
            var read = Load(path);
            if (read is null) { SetStatus(SettingsSyncStatus.CannotRead); return; }   // simultaneous write; the next change retries
            existing = read.Root; stamp = read.Modified;
        }

        // Always one second after the newest known write, so a write a second ago cannot
        // look the same as this one and make another computer keep its own
        var now = SettingsFile.Whole(_time.GetUtcNow());
        // For example, with now at 10:00:00, the file's stamp at 10:00:05 and ours at 10:00:02,
        // the result is 10:00:06. It always ends past both.
        foreach (var s in new[] { stamp, _state.LastModified })
            if (s is { } t && now <= t) now = t.AddSeconds(1);

        var (shared, system) = _settings.Export();
        // Write can run on a state that is already enabled without going through Enable, so the
        // identifier may still be missing here.
        _state.SyncId ??= Guid.NewGuid().ToString("D");
        var text = SettingsFile.Write(existing, _appId, _version, _state.SyncId!, now, shared, system);

        try
        {
            // Cloud storage reads while we write. Under another name first, then instead of the file, so a reader never sees half
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Placed beside the target so the move is a rename in one folder. The GUID keeps two
            // writers from sharing a temp file.
            var temp = Path.Combine(Path.GetDirectoryName(path)!, $".{_appId}.{Guid.NewGuid():N}.tmp");
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { SetStatus(SettingsSyncStatus.WaitingForFolder); return; }

        _state.LastModified = now;
        _state.LastSynced = _time.GetUtcNow();
        SetStatus(SettingsSyncStatus.Synced);
    }

    private static SettingsFile? Load(string path)
    {
        // Up to three tries 100 ms apart while the file is held open elsewhere. After that the
        // result is null, which callers report as CannotRead.
        for (var tries = 0; tries < 3; tries++)
        {
            // Sharing read, write and delete lets the cloud client and another writer's move go on
            // while this reads.
            try { using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); using var r = new StreamReader(s, Encoding.UTF8); return SettingsFile.Parse(r.ReadToEnd(), Path.GetFileNameWithoutExtension(path)); }
            catch (IOException) { Thread.Sleep(100); }
            catch (UnauthorizedAccessException) { return null; }
        }
        return null;
    }

    private void Watch()
    {
        Unwatch();
        if (!_state.Enabled || _state.Folder is not { Length: > 0 } folder || !Directory.Exists(folder)) return;
        try
        {
            // Only our subfolder. The cloud folder itself has thousands of entries, watching those is pointless
            var dir = Path.Combine(folder, SettingsFile.Folder);
            // Created first because FileSystemWatcher throws when its directory does not exist.
            Directory.CreateDirectory(dir);
            _watcher = new FileSystemWatcher(dir, _appId + ".json")
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            FileSystemEventHandler h = (_, e) => { if (IsOurs(e.FullPath)) ReadSoon(); };
            _watcher.Changed += h; _watcher.Created += h;
            // Renamed is needed because Write replaces the file by moving the temp file over it.
            // Our own write fires these too, and the Read that follows finds a stamp no newer than
            // the known one.
            _watcher.Renamed += (_, e) => { if (IsOurs(e.FullPath)) ReadSoon(); };
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { }
    }

    private bool IsOurs(string path) =>
        _state.Folder is { } folder && string.Equals(Path.GetFullPath(path), Path.GetFullPath(SettingsFile.PathFor(folder, _appId)), StringComparison.OrdinalIgnoreCase);

    private void ReadSoon()
    {
        // Restarted on each event, so a stream of events gives one read 500 ms after the last.
        _readSoon?.Dispose();
        // A delay of its own, and not the same one as the outgoing write: cloud storage reports the file while it is written
        _readSoon = _time.CreateTimer(_ => Post(() => Read()), null, TimeSpan.FromMilliseconds(500), Timeout.InfiniteTimeSpan);
    }

    private void Unwatch() { _watcher?.Dispose(); _watcher = null; }

    private void Post(Action action)
    {
        // With no context, the action runs at once on the timer's or watcher's thread.
        if (_context is null) action(); else _context.Post(_ => action(), null);
    }

    private void SetStatus(SettingsSyncStatus status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }

    public void Dispose()
    {
        Unwatch(); _writeSoon?.Dispose(); _readSoon?.Dispose(); _every?.Dispose();
    }
}
