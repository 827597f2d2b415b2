using System.Text.Json;

namespace BelsaRel.Core;

/// <summary>
/// The Windows search's index: one <see cref="IndexEntry"/> per capture, keyed on its id (the path, or the unsaved id),
/// kept in memory and written to one JSON file in its folder. Ids differing only in case are one capture.
/// The caller serialises access. A damaged or newer file reads as an empty index, which the next pass fills again.
/// </summary>
/// <remarks>The whole file is written at most every <see cref="WriteEvery"/> and when unloaded, not at every change, so a
/// first pass over many captures doesn't rewrite a growing file after each one. What a quit loses is read again.</remarks>
public sealed class CaptureIndex(string folder)
{
    public const int FormatVersion = 1;

    public static readonly TimeSpan WriteEvery = TimeSpan.FromSeconds(30);

    private Dictionary<string, IndexEntry>? _entries;
    private bool _dirty;
    private DateTime _written = DateTime.MinValue;

    public string FilePath { get; } = Path.Combine(folder, "index.json");

    private Dictionary<string, IndexEntry> Loaded => _entries ??= Read(FilePath);

    public IReadOnlyList<IndexEntry> Entries() => [.. Loaded.Values];

    public IndexEntry? Get(string id) => Loaded.GetValueOrDefault(id);

    public void Put(IndexEntry entry)
    {
        Loaded[entry.Id] = entry;
        Write();
    }

    public void Remove(string id)
    {
        if (Loaded.Remove(id)) Write();
    }

    /// <summary>Forgets the records and deletes the file.</summary>
    public void Clear()
    {
        _entries = new(StringComparer.OrdinalIgnoreCase);
        _dirty = false;
        try { File.Delete(FilePath); } catch { }
    }

    /// <summary>Writes what is pending and drops the copy in memory; the file is read again when next asked.</summary>
    public void Unload()
    {
        if (_dirty) Write(now: true);
        _entries = null;
    }

    /// <summary>
    /// What a pass does: a capture with no entry, or whose size or time changed, is read; one read without an OCR language
    /// is read again once there is one. An entry whose capture is gone is moved to a new capture of the same size and time
    /// (a rename), else removed.
    /// </summary>
    public static IndexPlan Plan(IEnumerable<IndexEntry> entries, IEnumerable<IndexSource> sources, bool ocrAvailable)
    {
        var indexed = new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries) indexed[entry.Id] = entry;
        var current = sources.ToList();
        var ids = current.Select(s => s.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var gone = indexed.Values.Where(e => !ids.Contains(e.Id)).ToList();
        var toRead = new List<IndexSource>();
        var moved = new List<(string OldId, IndexSource New)>();
        foreach (var source in current)
        {
            if (indexed.TryGetValue(source.Id, out var entry))
            {
                if (!entry.Same(source) || (ocrAvailable && entry.Status == IndexStatus.Unavailable)) toRead.Add(source);
            }
            else if (gone.FirstOrDefault(e => e.Same(source)) is { } old)
            {
                gone.Remove(old);
                moved.Add((old.Id, source));
            }
            else toRead.Add(source);
        }
        return new IndexPlan(toRead, [.. gone.Select(e => e.Id)], moved);
    }

    private sealed record Stored(int Version, List<IndexEntry> Captures);

    private void Write(bool now = false)
    {
        _dirty = true;
        if (!now && DateTime.UtcNow - _written < WriteEvery) return;
        _written = DateTime.UtcNow;
        // Best effort through a temporary file, so a torn write never replaces the index; the next change writes it all again.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(new Stored(FormatVersion, [.. Loaded.Values])));
            File.Move(temp, FilePath, overwrite: true);
            _dirty = false;
        }
        catch (Exception)
        {
        }
    }

    private static Dictionary<string, IndexEntry> Read(string file)
    {
        var entries = new Dictionary<string, IndexEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(file) && JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(file)) is { Version: <= FormatVersion } stored)
            {
                foreach (var entry in stored.Captures) entries[entry.Id] = entry;
            }
        }
        catch (Exception)
        {
            entries.Clear();
        }
        return entries;
    }
}
