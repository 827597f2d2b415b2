using System.ComponentModel;
using System.IO;
using BelsaRel.Core;
using BelsaRel.Editor;
using BelsaRel.Foundation;

namespace BelsaRel.Search;

/// <summary>One capture in the save folder, or one draft that hasn't been saved yet.</summary>
internal sealed record CaptureItem(RecentFile File, IndexSource Source)
{
    public string Id => Source.Id;

    /// <summary>The file name on disk; none for a draft, since nobody has named it yet.</summary>
    public string? Name => File.UnsavedKey is null ? Path.GetFileName(File.Path) : null;
}

/// <summary>A capture whose text matched the words, with what to highlight in its preview.</summary>
internal sealed record SearchResult(
    CaptureItem Item, IReadOnlyList<IndexedWord> Highlights, bool DateOnly);

/// <summary>
/// Indexes the captures' text in the background, and answers "which of these have these
/// words?" from that index.
/// </summary>
/// <remarks>
/// <para>A pass waits while someone is using the app, continues once they stop, reads one capture
/// at a time and pauses between captures.</para>
/// <para>Turning the preference off abandons a pass in progress and unloads the index; Settings'
/// commands remove its records. Turning it on asks for a pass.</para>
/// </remarks>
internal sealed class CaptureSearch : IDisposable
{
    /// <summary>What a search runs against, which the tests supply rather than building the app's.</summary>
    internal sealed class Options
    {
        /// <summary>Where the index lives: the app's folder, never the searched one.</summary>
        public required string IndexFolder { get; init; }

        /// <summary>The preference that turns the search on: its value re-runs, kicks, or stops.</summary>
        public required Preferences Preferences { get; init; }

        /// <summary>The captures to search, newest first; null when the folder isn't readable.</summary>
        public required Func<List<CaptureItem>?> List { get; init; }

        /// <summary>A capture's text, or empty when there is none; may call the OCR engine.</summary>
        public required Func<CaptureItem, CancellationToken, IndexEntry> Read { get; init; }

        /// <summary>Whether the OCR engine is installed for the settings' language.</summary>
        public Func<bool> OcrAvailable { get; init; } = () => true;

        /// <summary>Whether someone is using the app now, which is when the search must not run.</summary>
        public Func<bool> IsBusy { get; init; } = () => false;

        /// <summary>The folders to watch for captures coming and going, or none for tests.</summary>
        public Func<IEnumerable<string>>? Watched { get; init; }

        /// <summary>The pause between captures: OCR is what shares the processor's time.</summary>
        public TimeSpan Gap { get; init; } = TimeSpan.FromMilliseconds(500);

        /// <summary>How often a pass checks for captures the watchers didn't say about.</summary>
        public TimeSpan Periodic { get; init; } = TimeSpan.FromMinutes(15);

        /// <summary>Where a read that failed unexpectedly is explained.</summary>
        public Action<string>? Log { get; init; }
    }

    private static CaptureSearch? s_shared;

    private static Func<bool>? s_isBusy;

    private readonly Options _options;
    private readonly CaptureIndex _index;
    private readonly object _gate = new();
    private readonly AutoResetEvent _wake = new(false);
    private readonly ManualResetEventSlim _idle = new(true);
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly List<FileSystemWatcher> _watchers = new();

    private Thread? _thread;
    private DateTime _due = DateTime.MaxValue;
    private volatile bool _stopping;
    private int _generation;
    private CancellationTokenSource _cancel = new();
    private int _remaining;

    /// <summary>The app's own, over the folder the captures are saved to, made when first asked for.</summary>
    public static CaptureSearch Shared => s_shared ??= new CaptureSearch(AppOptions());

    /// <summary>The app's index file's folder.</summary>
    public static string AppIndexFolder => Path.Combine(AppInfo.LocalDataFolder, "Search");

    /// <summary>
    /// Starts the shared index and the sweep that keeps it right, a little after the app's
    /// own work has. Does nothing until the preference is on; <see cref="Stop"/> ends it.
    /// </summary>
    public static void Start(Func<bool> isBusy)
    {
        // Kept in a static because the app's options read it on every call, and Shared is built
        // inside Begin.
        s_isBusy = isBusy;
        // The first pass waits 45 seconds so the app's startup work goes first.
        Shared.Begin(TimeSpan.FromSeconds(45));
    }

    /// <summary>Stops the shared search; its thread and watchers don't outlive it.</summary>
    public static void Stop() => s_shared?.Dispose();

    /// <summary>The app's own options.</summary>
    private static Options AppOptions() => new()
    {
        IndexFolder = AppIndexFolder,
        Preferences = Preferences.Shared,
        List = () => ListCaptures(
            SaveLocation.CurrentFolder, SaveLocation.IsCustom, UnsavedCaptures.Store),
        Read = (item, token) => CaptureTextReader.Read(item, UnsavedCaptures.Store, token),
        OcrAvailable = CaptureTextReader.HasLanguage,
        IsBusy = () => s_isBusy?.Invoke() ?? false,
        Watched = () => new[] { SaveLocation.CurrentFolder, UnsavedCaptures.Store.Folder },
        Log = AppLog.Write,
    };

    internal CaptureSearch(Options options)
    {
        _options = options;
        _index = new CaptureIndex(options.IndexFolder);
        // The dispatcher of the constructing thread is the one Changed is sent to, so this must be
        // built on the app's thread.
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        options.Preferences.PropertyChanged += OnPreferenceChanged;
    }

    /// <summary>Whether the preference allows searching file contents at all.</summary>
    public bool IsOn => _options.Preferences.SearchableText;

    /// <summary>The captures a pass of the current setting is still going to read.</summary>
    public int Remaining => Volatile.Read(ref _remaining);

    /// <summary>The index file this instance stores in.</summary>
    public string IndexFile => _index.FilePath;

    /// <summary>The answer changed - a pass finished, or the setting did - on the app's thread.</summary>
    public event Action? Changed;

    /// <summary>
    /// Starts the background thread the first time, watches the capture folders, and asks for a
    /// pass after <paramref name="delay"/>. Calling it again only re-watches and asks again.
    /// </summary>
    public void Begin(TimeSpan delay)
    {
        lock (_gate)
        {
            if (_thread is null && !_stopping)
            {
                _thread = new Thread(Loop) { IsBackground = true, Priority = ThreadPriority.Lowest, Name = "BelsaRel search index" };
                _thread.Start();
            }
        }

        Watch();
        Kick(delay);
    }

    public void Kick(TimeSpan? delay = null)
    {
        lock (_gate)
        {
            // Before Begin or after Dispose, kicks do nothing.
            if (_stopping || _thread is null)
            {
                return;
            }

            _due = DateTime.UtcNow + (delay ?? TimeSpan.FromSeconds(10));
            // Reset here so WaitUntilIdle waits for the pass this kick asks for.
            _idle.Reset();
        }
        _wake.Set();
    }

    /// <summary>Waits for a pass to finish, for tests; false if it is still working when the time runs out.</summary>
    internal bool WaitUntilIdle(TimeSpan max) => _idle.Wait(max);

    private void Loop()
    {
        while (!_stopping)
        {
            DateTime due;
            lock (_gate)
            {
                due = _due;
                if (due == DateTime.MaxValue)
                {
                    _idle.Set();
                }
            }

            if (due == DateTime.MaxValue)
            {
                // Nothing is asked for, so wait for a kick; if the periodic time passes with no
                // kick, ask for a pass now so captures the watchers missed are still found.
                if (!_wake.WaitOne(_options.Periodic) && !_stopping)
                {
                    lock (_gate)
                    {
                        // Checked again under the lock: a kick that arrived meanwhile keeps its
                        // own due time rather than being overwritten with now.
                        if (_due == DateTime.MaxValue)
                        {
                            _due = DateTime.UtcNow;
                            _idle.Reset();
                        }
                    }
                }
                continue;
            }

            var wait = due - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
            {
                // A kick during this wait can move the due time, so loop back and re-read it
                // rather than starting the pass when this wait ends.
                _wake.WaitOne(wait);
                continue;
            }

            lock (_gate)
            {
                // Cleared before the pass, not after, so a kick that arrives while the pass runs
                // asks for one more pass.
                _due = DateTime.MaxValue;
            }

            // Any failure is logged and the loop goes on; an escaping exception would end the
            // thread for good.
            try
            {
                if (IsOn)
                {
                    Pass();
                }
            }
            catch (Exception ex)
            {
                _options.Log?.Invoke($"Search index: {ex}");
            }
        }

        // Set on exit so nobody waiting for idle is left waiting.
        _idle.Set();
    }

    private void Pass()
    {
        CancellationToken token;
        int generation;
        // The token and generation are taken together, because StopReading replaces both under
        // this same lock.
        lock (_gate)
        {
            token = _cancel.Token;
            generation = _generation;
        }

        var items = _options.List();
        if (items is null || token.IsCancellationRequested)
        {
            // The folder isn't readable right now; leave the index exactly as it is rather than
            // reading "no captures" as "forget everything", and try again at a later kick.
            return;
        }

        // Ids differing only in case are one capture; since the list is newest first, TryAdd keeps
        // the newest.
        var catalog = new Dictionary<string, CaptureItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            catalog.TryAdd(item.Id, item);
        }

        BelsaRel.Core.IndexPlan plan;
        lock (_gate)
        {
            // Listing ran outside the lock, so a stop or switch-off during it must not be followed
            // by changes to the index.
            if (generation != _generation || !IsOn)
            {
                return;
            }

            plan = CaptureIndex.Plan(
                _index.Entries(), catalog.Values.Select(i => i.Source), _options.OcrAvailable());
            // A moved capture keeps its text under its new id, stamped with the new size and time,
            // so it isn't read again.
            foreach (var (id, source) in plan.Moved)
            {
                if (_index.Get(id) is { } entry)
                {
                    _index.Remove(id);
                    _index.Put(entry with { Id = source.Id, Length = source.Length, Modified = source.Modified });
                }
            }
            foreach (var id in plan.ToRemove)
            {
                _index.Remove(id);
            }
        }

        if (plan.Moved.Count > 0 || plan.ToRemove.Count > 0)
        {
            RaiseChanged();
        }

        var left = plan.ToRead.Count;
        SetRemaining(left);
        try
        {
            foreach (var source in plan.ToRead)
            {
                // While the app is in use this re-checks once a second, but cancelling wakes the
                // wait at once.
                while (_options.IsBusy() && !token.IsCancellationRequested)
                {
                    token.WaitHandle.WaitOne(1000);
                }

                if (token.IsCancellationRequested)
                {
                    return;
                }

                IndexEntry entry;
                try
                {
                    entry = _options.Read(catalog[source.Id], token);
                }
                catch (OperationCanceledException)
                {
                    // Cancelled mid-read: nothing from this read goes into the index.
                    return;
                }
                catch (Exception)
                {
                    // Any other failure is stored as an Unreadable entry, so one bad capture
                    // doesn't end the pass.
                    entry = IndexEntry.Empty(source, IndexStatus.Unreadable);
                }

                lock (_gate)
                {
                    // A stop during the read would otherwise put this entry into an index that was
                    // just unloaded or cleared.
                    if (generation != _generation || token.IsCancellationRequested)
                    {
                        return;
                    }

                    // Stamped with the size and time from the listing, which is what the next plan
                    // compares against.
                    _index.Put(entry with { Id = source.Id, Length = source.Length, Modified = source.Modified });
                }

                SetRemaining(--left);
                token.WaitHandle.WaitOne(_options.Gap);
            }
        }
        finally
        {
            // Every way out of a pass, cancelled or not, leaves the count at zero.
            SetRemaining(0);
        }
    }

    private void OnPreferenceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Preferences.SearchableText))
        {
            if (IsOn)
            {
                Kick(TimeSpan.FromSeconds(3));
            }
            else
            {
                // Switching off unloads the records but keeps them, unlike DeleteIndex and
                // ClearIndex.
                StopReading(delete: false);
            }
            RaiseChanged();
        }
        else if (e.PropertyName == nameof(Preferences.SaveFolder))
        {
            Watch();
            Kick(TimeSpan.FromSeconds(2));
        }
    }

    /// <summary>Abandons a pass in progress and removes the index records.</summary>
    public void DeleteIndex()
    {
        StopReading(delete: true);
        RaiseChanged();
    }

    /// <summary>Removes the records and asks for a fresh pass.</summary>
    public void ClearIndex()
    {
        StopReading(delete: true);
        RaiseChanged();
        if (IsOn)
        {
            Kick(TimeSpan.FromSeconds(5));
        }
    }

    private void StopReading(bool delete)
    {
        lock (_gate)
        {
            // The new generation and token make a running pass drop anything it reads from here
            // on.
            _generation++;
            _cancel.Cancel();
            _cancel.Dispose();
            _cancel = new CancellationTokenSource();
            if (delete)
            {
                _index.Clear();
            }
            else
            {
                _index.Unload();
            }
            // Set directly; the callers raise Changed themselves.
            _remaining = 0;
        }
    }

    public void Forget(RecentFile file)
    {
        // The id must be built as ListCaptures builds it: the full path for a file, UnsavedId for
        // a draft.
        var id = file.UnsavedKey is { } key ? IndexSource.UnsavedId(key) : Path.GetFullPath(file.Path);
        lock (_gate)
        {
            _index.Remove(id);
        }
        RaiseChanged();
    }

    /// <summary>The app's current captures, as it sees them; null when its folder isn't readable.</summary>
    public List<CaptureItem>? List() => _options.List();

    /// <summary>
    /// Which of <paramref name="items"/> the query's words are in, ordered as they were, with what
    /// to show in each one's preview. When the preference is off the index isn't consulted.
    /// </summary>
    public List<SearchResult> Search(IReadOnlyList<CaptureItem> items, string? query)
    {
        var terms = CaptureSearchQuery.Terms(query);
        var cultures = new[] { System.Globalization.CultureInfo.CurrentUICulture, System.Globalization.CultureInfo.CurrentCulture };
        // Read once, so one search uses the same setting for every item.
        var searching = IsOn;
        var results = new List<SearchResult>();
        foreach (var item in items)
        {
            // An empty query returns every item, unhighlighted, without consulting the index.
            if (terms.Count == 0)
            {
                results.Add(new SearchResult(item, Array.Empty<IndexedWord>(), DateOnly: false));
                continue;
            }

            IndexEntry? entry;
            lock (_gate)
            {
                // With the preference off there is no entry, so only the capture's date can match.
                entry = searching ? _index.Get(item.Id) : null;
            }

            var match = CaptureSearchQuery.Match(terms, entry, CaptureSearchQuery.DateTexts(item.File.Date, cultures));
            if (match is not null)
            {
                results.Add(new SearchResult(
                    item, match.Highlights, match.DateOnly && entry?.Status == IndexStatus.Searched));
            }
        }
        return results;
    }

    /// <summary>
    /// One save folder's captures and the drafts, in the gallery's order, off the app's thread.
    /// Null when the folder can't be read: the unsaved captures alone aren't "all the captures".
    /// </summary>
    public static List<CaptureItem>? ListCaptures(string folder, bool custom, EditStore store)
    {
        var onDisk = new List<CaptureItem>();
        try
        {
            if (Directory.Exists(folder))
            {
                foreach (var info in new DirectoryInfo(folder).EnumerateFiles())
                {
                    // Dot-files and hidden or system files are never shown as captures.
                    if (info.Name.StartsWith('.') || (info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                    {
                        continue;
                    }
                    if (RecentFile.From(info.FullName, info.LastWriteTime) is { Kind: RecentFile.Kinds.File } file)
                    {
                        onDisk.Add(new CaptureItem(file, new IndexSource(info.FullName, info.Length, info.LastWriteTimeUtc.Ticks, info.LastWriteTime)));
                    }
                }
            }
            else if (custom)
            {
                // A missing default folder just means no saved captures yet; a missing custom
                // folder means it can't be reached.
                return null;
            }
        }
        catch (Exception)
        {
            return null;
        }

        var drafts = new List<CaptureItem>();
        try
        {
            foreach (var draft in store.UnsavedCaptures())
            {
                drafts.Add(new CaptureItem(
                    RecentFile.Unsaved(draft.Key, store.RecordFolder(draft.Key), draft.Captured),
                    new IndexSource(IndexSource.UnsavedId(draft.Key), 0, draft.Captured.ToUniversalTime().Ticks, draft.Captured)));
            }
        }
        catch (Exception)
        {
        }

        // int.MaxValue lets Merge keep every capture.
        var merged = RecentFiles.Merge(onDisk.Select(i => i.File), drafts.Select(i => i.File), int.MaxValue);
        var byFile = onDisk.Concat(drafts).ToDictionary(i => i.File);
        // The merged order is the gallery's; each file is mapped back to its item.
        return merged.Select(f => byFile[f]).ToList();
    }

    private void Watch()
    {
        if (_options.Watched is null)
        {
            return;
        }

        lock (_watchers)
        {
            foreach (var watcher in _watchers)
            {
                watcher.Dispose();
            }
            _watchers.Clear();
            // After Dispose the old watchers are gone and no new ones are made.
            if (_stopping)
            {
                return;
            }

            foreach (var folder in _options.Watched())
            {
                try
                {
                    if (!Directory.Exists(folder))
                    {
                        continue;
                    }

                    var watcher = new FileSystemWatcher(folder)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                        IncludeSubdirectories = false,
                    };
                    // Every event kicks with the default 10 seconds, pushing the due time back, so
                    // a burst of changes leads to one pass once it goes quiet.
                    FileSystemEventHandler changed = delegate { Kick(); };
                    watcher.Created += changed;
                    watcher.Changed += changed;
                    watcher.Deleted += changed;
                    // Renamed takes a different handler type, so it gets its own delegate.
                    watcher.Renamed += delegate { Kick(); };
                    watcher.EnableRaisingEvents = true;
                    _watchers.Add(watcher);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    private void SetRemaining(int remaining)
    {
        // Changed is raised only when the count actually changes; negatives are stored as 0.
        if (Interlocked.Exchange(ref _remaining, Math.Max(0, remaining)) != remaining)
        {
            RaiseChanged();
        }
    }

    private void RaiseChanged()
    {
        if (_dispatcher.HasShutdownStarted)
        {
            return;
        }
        // Changed always runs on the app's thread, at background priority, whichever thread raised
        // it.
        _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => Changed?.Invoke()));
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Set under the lock, so a Begin or Kick running alongside sees it and doesn't start a
            // thread or schedule a pass.
            _stopping = true;
            // Cancelling wakes a pass that is waiting on busy or on the gap.
            _cancel.Cancel();
        }
        _options.Preferences.PropertyChanged -= OnPreferenceChanged;
        lock (_watchers)
        {
            foreach (var watcher in _watchers)
            {
                watcher.Dispose();
            }
            _watchers.Clear();
        }
        _wake.Set();
        // Bounded wait: the thread is a background one and won't keep the process alive if a read
        // runs long.
        _thread?.Join(TimeSpan.FromSeconds(2));
    }
}
