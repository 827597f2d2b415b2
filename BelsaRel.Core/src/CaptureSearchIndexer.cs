namespace BelsaRel.Core;

/// <summary>
/// Reads the text of captures into a <see cref="CaptureSearchIndex"/> in the
/// background, one file at a time, and only while the machine is quiet.
/// </summary>
public sealed class CaptureSearchIndexer
{
    private readonly CaptureSearchIndex _index;
    private readonly Func<IReadOnlyList<RecentFile>> _list;
    private readonly Func<RecentFile, CancellationToken, Task<SearchEntry>> _read;
    /// <summary>
    /// Starts at zero. Nudge releases only when the count is zero, and the loop drains leftovers
    /// after Settle.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    /// <summary>
    /// Clear bumps this. A pass that captured an older value stops writing and does not save.
    /// </summary>
    private int _generation;
    private int _pending;
    /// <summary>
    /// UTC ticks of the last busy sighting. Interlocked is used because the busy timer writes it
    /// from another thread.
    /// </summary>
    private long _busyTicks;

    public CaptureSearchIndexer(CaptureSearchIndex index, Func<IReadOnlyList<RecentFile>> list,
        Func<RecentFile, CancellationToken, Task<SearchEntry>> read)
    {
        _index = index;
        _list = list;
        _read = read;
    }

    public CaptureSearchIndex Index => _index;

    public Func<bool> IsOn { get; init; } = () => true;
    public Func<bool> IsBusy { get; init; } = () => false;
    public Func<bool> CanReadNow { get; init; } = () => true;
    public Func<bool> ReadsCodes { get; init; } = () => false;

    /// <summary>How long the machine must not have been busy before a file is read.</summary>
    public TimeSpan QuietPeriod { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan BusyPoll { get; init; } = TimeSpan.FromMilliseconds(500 / 2);
    public TimeSpan Pause { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan SaveEvery { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan Settle { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>How many files the running pass still has to read.</summary>
    public int Pending => Volatile.Read(ref _pending);

    public bool CanRead { get; private set; } = true;

    public event Action? Changed;

    /// <summary>Saved PNG and JPEG images are read; everything else is not.</summary>
    public static bool IsReadable(RecentFile file)
    {
        if (file.Kind != RecentFile.Kinds.Image || file.IsUnsaved) return false;
        string extension = Path.GetExtension(file.Path).ToLowerInvariant();
        return extension == ".png" || extension == ".jpg" || extension == ".jpeg";
    }

    /// <summary>
    /// One pass: drop the entries of files no longer listed, then read every
    /// listed file whose entry is missing or out of date. A read is stopped and
    /// tried again when the machine becomes busy.
    /// </summary>
    public async Task RunPassAsync(CancellationToken cancel = default)
    {
        int generation = Volatile.Read(ref _generation);
        // Marking busy at the start makes the first read wait a full QuietPeriod.
        SawBusy();
        IReadOnlyList<RecentFile>? listed = _list();
        // A null list skips both the removal and the reading.
        List<RecentFile>? files = listed == null ? null : ToRead(listed);
        if (files != null)
        {
            var kept = files.Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
            // Runs even when IsOn is false, so entries for deleted or no longer readable files are
            // dropped and saved at once.
            if (_index.RemoveWhere(path => !kept.Contains(path)) > 0)
            {
                _index.Save();
                Changed?.Invoke();
            }
        }

        if (!IsOn())
        {
            SetPending(0);
            return;
        }
        // Re-checked every pass, so a reader that becomes available later is picked up.
        CanRead = CanReadNow();
        if (files == null || !CanRead)
        {
            SetPending(0);
            return;
        }

        List<RecentFile> todo = files.Where(f => !IsCurrent(f)).ToList();
        SetPending(todo.Count);
        int unsaved = 0;
        DateTime lastSave = DateTime.UtcNow;
        try
        {
            for (int i = 0; i < todo.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                if (!IsOn() || generation != Volatile.Read(ref _generation)) return;
                RecentFile file = todo[i];
                await WaitUntilQuietAsync(cancel);
                // Checked again because the quiet wait may last a long time.
                if (!IsOn() || generation != Volatile.Read(ref _generation)) return;

                var info = new FileInfo(file.Path);
                // The file may have gone, or been read, since the list was taken; it still counts
                // down Pending.
                if (!info.Exists || IsCurrent(file))
                {
                    SetPending(todo.Count - i - 1);
                    continue;
                }
                // Size and time are taken before reading and stored with the entry, so a file
                // changed during the read looks out of date on the next pass.
                long length = info.Length;
                DateTime modified = info.LastWriteTimeUtc;

                SearchEntry entry;
                // Cancelled by the outer token, or by the timer once the machine is busy.
                using (var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                using (new Timer(_ =>
                       {
                           if (IsBusy())
                           {
                               SawBusy();
                               TryCancel(stop);
                           }
                       }, null, BusyPoll, BusyPoll))
                {
                    try
                    {
                        entry = await _read(file, stop.Token);
                    }
                    catch (TextReaderMissingException)
                    {
                        // Ends the pass; the finally block still saves what was read.
                        CanRead = false;
                        return;
                    }
                    catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                    {
                        // stopped because the machine became busy: read this file again
                        i--;
                        // Together with i--, this retries the same file. SawBusy has restarted the
                        // quiet wait.
                        continue;
                    }
                    catch (OperationCanceledException)
                    {
                        // Outer cancellation is not a busy stop, so it ends the pass.
                        throw;
                    }
                    catch
                    {
                        // a file that cannot be read gets an empty entry, so it is not tried again
                        entry = new SearchEntry(file.Path, 0, default, 0, 0, Array.Empty<OcrLine>(), "", null);
                    }
                }

                if (!IsOn() || generation != Volatile.Read(ref _generation)) return;
                // Path, Length and ModifiedUtc come from the stat taken before the read, whatever
                // the reader returned.
                _index.Set(entry with { Path = file.Path, Length = length, ModifiedUtc = modified });
                // Saves only when 10 entries are waiting and SaveEvery has also passed; the rest
                // are saved in finally.
                if (++unsaved >= 10 && DateTime.UtcNow - lastSave >= SaveEvery)
                {
                    _index.Save();
                    unsaved = 0;
                    lastSave = DateTime.UtcNow;
                }
                SetPending(todo.Count - i - 1);
                Changed?.Invoke();
                if (Pause > TimeSpan.Zero)
                    await Task.Delay(Pause, cancel);
            }
        }
        finally
        {
            // A pass outdated by Clear does not save.
            if (generation == Volatile.Read(ref _generation))
                _index.Save();
            SetPending(0);
        }
    }

    /// <summary>
    /// Runs a pass after <paramref name="firstDelay"/>, then another after every
    /// <see cref="Nudge"/> (or once an hour) until <paramref name="stop"/> is cancelled.
    /// </summary>
    public Task StartAsync(TimeSpan firstDelay, CancellationToken stop) =>
        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(firstDelay, stop);
                while (!stop.IsCancellationRequested)
                {
                    try
                    {
                        await RunPassAsync(stop);
                    }
                    catch (OperationCanceledException) when (stop.IsCancellationRequested)
                    {
                        return;
                    }
                    catch
                    {
                        // a failed pass is tried again on the next signal
                    }
                    // Wakes on Nudge or after an hour; a timeout still runs another pass.
                    await _signal.WaitAsync(TimeSpan.FromHours(1), stop);
                    // Nudges that arrive during Settle are drained below, so a burst of them leads
                    // to one pass.
                    await Task.Delay(Settle, stop);
                    while (_signal.CurrentCount > 0)
                        _signal.Wait(0);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, CancellationToken.None);

    /// <summary>Asks for another pass soon.</summary>
    public void Nudge()
    {
        // Releases only when no signal is waiting, so repeated nudges collapse into one.
        if (_signal.CurrentCount == 0)
            _signal.Release();
    }

    public void Forget(string path)
    {
        // Saves and notifies only when an entry was removed.
        if (!_index.Remove(path)) return;
        _index.Save();
        Changed?.Invoke();
    }

    /// <summary>Empties the index and starts reading again from scratch.</summary>
    public void Clear()
    {
        // Bumped before clearing, so a running pass stops at its next check instead of refilling
        // or saving.
        Interlocked.Increment(ref _generation);
        _index.Clear();
        SetPending(0);
        Changed?.Invoke();
        // Every entry is now missing, so the next pass reads all files.
        Nudge();
    }

    /// <summary>The readable files, newest first.</summary>
    public List<RecentFile> ToRead(IEnumerable<RecentFile> files) =>
        files.Where(IsReadable).OrderByDescending(f => f.Date).ToList();

    private bool IsCurrent(RecentFile file)
    {
        try
        {
            var info = new FileInfo(file.Path);
            // With ReadsCodes on, an entry without codes is out of date, so files read earlier
            // without codes are read again. A failed read stores "" as its codes, which counts as
            // present.
            return info.Exists && _index.IsCurrent(file.Path, info.Length, info.LastWriteTimeUtc) &&
                   (!ReadsCodes() || _index.Get(file.Path)?.Codes != null);
        }
        catch
        {
            // A file that cannot be checked counts as current and is skipped rather than retried.
            return true;
        }
    }

    private void SawBusy() => Interlocked.Exchange(ref _busyTicks, DateTime.UtcNow.Ticks);

    private async Task WaitUntilQuietAsync(CancellationToken cancel)
    {
        while (true)
        {
            if (IsBusy())
                SawBusy();
            else if (DateTime.UtcNow - new DateTime(Interlocked.Read(ref _busyTicks), DateTimeKind.Utc) >= QuietPeriod)
                return;
            await Task.Delay(BusyPoll, cancel);
        }
    }

    private void SetPending(int count)
    {
        // Changed fires only when the count actually changes.
        if (Interlocked.Exchange(ref _pending, count) != count)
            Changed?.Invoke();
    }

    /// <summary>
    /// The timer can fire after the using block has disposed the source; that case is ignored.
    /// </summary>
    private static void TryCancel(CancellationTokenSource source)
    {
        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
