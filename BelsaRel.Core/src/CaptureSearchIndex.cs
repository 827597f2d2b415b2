/*
 * Keeps OCR results for captures in a JSON file, loaded into an in-memory dictionary on first
 * access and served from that copy afterwards. Every member that touches the entries holds the
 * lock, and the mutators raise a dirty flag. Save serializes a snapshot under the lock, then
 * writes it outside the lock to a temp file that is renamed over the index. Read turns a missing
 * file, unparseable JSON or a newer version into an empty map, and it skips single malformed
 * entries.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BelsaRel.Core;

// The index is a cache, never a source of truth. Every entry is keyed on the capture's path and checked against its length and
// modification time. The JSON stays boring on purpose: rebuilding it has to be survivable.
// Lookups are served from a full in-memory copy; disk is read once and written only when something actually changed.
public sealed class CaptureSearchIndex
{
    public const int FormatVersion = 1;

    private readonly Lock _lock = new();
    /// <summary>
    /// Stays null until Entries is first read; Save checks for null, so an index that was never
    /// loaded is never written.
    /// </summary>
    private Dictionary<string, SearchEntry> _entries;
    private bool _dirty;

    public CaptureSearchIndex(string file)
        => File = file;

    public string File { get; }

    /// <summary>
    /// The ??= load is not atomic, so this is only reached with _lock held; all callers take it
    /// first.
    /// </summary>
    private Dictionary<string, SearchEntry> Entries
        => _entries ??= Read(File);

    public int Count { get { using (_lock.EnterScope()) return Entries.Count; } }

    public IReadOnlyList<string> Paths()
    {
        using (_lock.EnterScope()) return [.. Entries.Keys];
    }

    public SearchEntry Get(string path)
    {
        using (_lock.EnterScope()) return Entries.GetValueOrDefault(path);
    }

    /// <summary>
    /// Needs an exact match on both values; a capture rewritten with the same length but a new
    /// modification time reports false.
    /// </summary>
    public bool IsCurrent(string path, long length, DateTime modifiedUtc)
    {
        using (_lock.EnterScope())
            return Entries.TryGetValue(path, out var entry) && entry.Length == length && entry.ModifiedUtc == modifiedUtc;
    }

    public void Set(SearchEntry entry)
    {
        using (_lock.EnterScope())
        {
            Entries[entry.Path] = entry;
            _dirty = true;
        }
    }

    public bool Remove(string path)
    {
        using (_lock.EnterScope())
        {
            if (!Entries.Remove(path)) return false;
            _dirty = true;
            return true;
        }
    }

    public int RemoveWhere(Func<string, bool> gone)
    {
        using (_lock.EnterScope())
        {
            // Keys are copied to a list first, because removing from the dictionary while
            // enumerating Keys would throw.
            var paths = Entries.Keys.Where(gone).ToList();
            foreach (var path in paths) Entries.Remove(path);
            if (paths.Count > 0) _dirty = true;
            return paths.Count;
        }
    }

    public void Clear()
    {
        using (_lock.EnterScope())
        {
            // An empty dictionary rather than null keeps Entries from rereading a file, and the
            // cleared flag stops Save from writing right after the delete.
            _entries = [];
            _dirty = false;
            TryDelete(File);
            TryDelete(File + ".tmp");
        }
    }

    public void Save()
    {
        byte[] snapshot;
        using (_lock.EnterScope())
        {
            // Nothing to write when clean or never loaded.
            if (!_dirty || _entries is null) return;
            snapshot = Write(_entries.Values);
            // Cleared before the disk write, so a Set that lands during I/O raises the flag again
            // and is saved next time; the catch restores it on failure.
            _dirty = false;
        }

        try
        {
            var dir = Path.GetDirectoryName(File)!;
            // On Unix the mode restricts a newly created directory to its owner.
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(dir);
            else Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Temp file and rename, so an interrupted write never replaces the index with a torn one.
            var temp = File + ".tmp";
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temp, options))
                stream.Write(snapshot);
            // UnixCreateMode only applies when the file is created; a leftover temp file keeps its
            // old mode, so the mode is set explicitly.
            if (!OperatingSystem.IsWindows())
                System.IO.File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            System.IO.File.Move(temp, File, overwrite: true);
        }
        catch
        {
            using (_lock.EnterScope()) _dirty = true; // Best effort; the next change writes again.
        }
    }

    internal static byte[] Write(IEnumerable<SearchEntry> entries)
    {
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            json.WriteStartObject();
            json.WriteNumber("version", FormatVersion);
            json.WriteStartArray("captures");
            foreach (var entry in entries)
            {
                json.WriteStartObject();
                json.WriteString("path", entry.Path);
                json.WriteNumber("length", entry.Length);
                // Marking the value as UTC writes it with a Z suffix; Read converts it back with
                // ToUniversalTime.
                json.WriteString("modified", DateTime.SpecifyKind(entry.ModifiedUtc, DateTimeKind.Utc));
                json.WriteNumber("width", entry.Width);
                json.WriteNumber("height", entry.Height);
                // Null codes are omitted, and so are null or empty codeBoxes; Read restores both
                // as null, so an empty box list comes back as null.
                if (entry.Codes is not null) json.WriteString("codes", entry.Codes);
                if (entry.CodeBoxes is { Count: > 0 } boxes)
                {
                    json.WriteStartArray("codeBoxes");
                    foreach (var box in boxes)
                    {
                        json.WriteStartArray();
                        // Each box is written as [x, y, w, h], rounded to one decimal, so 12.36 is
                        // stored as 12.4.
                        foreach (var value in (double[])[box.X, box.Y, box.Width, box.Height]) json.WriteNumberValue(Math.Round(value, 1));
                        json.WriteEndArray();
                    }
                    json.WriteEndArray();
                }
                json.WriteStartArray("lines"); // array of lines; each line is [[word, x, y, w, h], ...]
                foreach (var line in entry.Lines)
                {
                    json.WriteStartArray();
                    foreach (var word in line.Words)
                    {
                        json.WriteStartArray();
                        json.WriteStringValue(word.Text);
                        // One decimal is plenty; more would just be bytes to store.
                        json.WriteNumberValue(Math.Round(word.Box.X, 1));
                        json.WriteNumberValue(Math.Round(word.Box.Y, 1));
                        json.WriteNumberValue(Math.Round(word.Box.Width, 1));
                        json.WriteNumberValue(Math.Round(word.Box.Height, 1));
                        json.WriteEndArray();
                    }
                    json.WriteEndArray();
                }
                json.WriteEndArray();
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
        return stream.ToArray();
    }

    // Corruption and a newer format version both degrade to an empty index.
    internal static Dictionary<string, SearchEntry> Read(string file)
    {
        var entries = new Dictionary<string, SearchEntry>(StringComparer.Ordinal);
        try
        {
            if (!System.IO.File.Exists(file)) return entries;
            using var document = JsonDocument.Parse(System.IO.File.ReadAllBytes(file));
            var root = document.RootElement;
            // A missing version or one above FormatVersion yields an empty index; a non-numeric
            // version throws into the outer catch.
            if (!root.TryGetProperty("version", out var version) || version.GetInt32() > FormatVersion) return entries;
            // A missing captures array throws and ends in the outer catch.
            foreach (var capture in root.GetProperty("captures").EnumerateArray())
            {
                try
                {
                    var lines = new List<OcrLine>();
                    foreach (var line in capture.GetProperty("lines").EnumerateArray())
                    {
                        var words = new List<OcrWord>();
                        // Each word is read by position as text, x, y, w, h; null text becomes an
                        // empty string, and a short array throws so the entry is skipped.
                        foreach (var word in line.EnumerateArray()) words.Add(new OcrWord(word[0].GetString() ?? "", new OcrBox(word[1].GetDouble(), word[2].GetDouble(), word[3].GetDouble(), word[4].GetDouble())));
                        // Lines without words are dropped, so an empty line written by Write is
                        // not restored.
                        if (words.Count > 0) lines.Add(new OcrLine(words));
                    }
                    // Codes are taken only when they are a JSON string; any other kind becomes
                    // null.
                    var entry = new SearchEntry(capture.GetProperty("path").GetString()!, capture.GetProperty("length").GetInt64(), capture.GetProperty("modified").GetDateTime().ToUniversalTime(), capture.GetProperty("width").GetInt32(), capture.GetProperty("height").GetInt32(), lines, capture.TryGetProperty("codes", out var codes) && codes.ValueKind == JsonValueKind.String ? codes.GetString() : null, ReadCodeBoxes(capture));
                    // If a path appears twice, the later entry replaces the earlier one.
                    entries[entry.Path] = entry;
                }
                catch { /* One bad entry should not cost the rest of the index. */ }
            }
        }
        catch
        {
            // Drops entries already parsed, so a failure partway through yields an empty index
            // rather than part of one.
            entries.Clear(); // Treated as an empty index.
        }
        return entries;
    }

    private static List<OcrBox> ReadCodeBoxes(JsonElement capture)
    {
        // An absent or non-array codeBoxes gives null; a malformed box throws up to the per-entry
        // catch in Read.
        if (!capture.TryGetProperty("codeBoxes", out var boxes) || boxes.ValueKind != JsonValueKind.Array) return null;
        var result = new List<OcrBox>();
        foreach (var box in boxes.EnumerateArray()) result.Add(new OcrBox(box[0].GetDouble(), box[1].GetDouble(), box[2].GetDouble(), box[3].GetDouble()));
        return result;
    }

    private static void TryDelete(string path)
    {
        // Failures are ignored; deleting a file that does not exist does not throw.
        try { System.IO.File.Delete(path); }
        catch { }
    }
}
