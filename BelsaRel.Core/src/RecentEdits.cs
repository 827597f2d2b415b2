using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelsaRel.Core;

/// <summary>
/// The editor's undo net: keeps every captured image as it arrived, keyed by
/// id, with the editor's state beside it, for <see cref="KeepsFor"/>.
///
/// The ledger is a cache of what the editor was shown. <see cref="Read"/>
/// losing a record — a missing or damaged file, say — is a cold start rather
/// than data loss.
/// </summary>
public sealed class RecentEdits
{
    /// <summary>
    /// Read and Describe reject a record whose version is missing or above this.
    /// </summary>
    public const int CurrentVersion = 2;

    public static readonly TimeSpan KeepsFor = TimeSpan.FromDays(7);

    /// <summary>
    /// Prune keeps at most this many dated records.
    /// </summary>
    public const int Limit = 20;

    public RecentEdits(string folder) => Folder = folder;

    public string Folder { get; }

    /// <summary>
    /// A fresh id — 32 lowercase hex characters (a N-format GUID).
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Every path helper expects an id that has already passed IsId.
    /// </summary>
    private string Record(string id) => Path.Combine(Folder, id);
    private string EditFile(string id) => Path.Combine(Record(id), "edit.json");
    private string ImagesFolder(string id) => Path.Combine(Record(id), "images");
    public string OriginalPath(string id) => Path.Combine(Record(id), "original");

    // 32 hex characters — the shape NewId produces. Nothing a caller passes is
    // used in a path until it clears this. A record is cache, not secrecy, so
    // refusing an id outright costs nothing.
    private static bool IsId(string id)
        => id != null && id.Length == 32 && id.All(Uri.IsHexDigit);

    /// <summary>
    /// Record a capture. <paramref name="originalPng"/> is the editor's base
    /// image. Returns the id, or null if it could not be written.
    /// </summary>
    public string? Add(byte[] originalPng, double scale, DateTime captured)
    {
        var id = NewId();
        return Add(id, originalPng, scale, captured) ? id : null;
    }

    /// <summary>
    /// Record a capture under an id the caller minted. Returns false if the id
    /// is malformed or the write fails.
    /// </summary>
    public bool Add(string id, byte[] originalPng, double scale, DateTime captured, DateTime? now = default)
    {
        if (!IsId(id)) return false;
        try
        {
            Directory.CreateDirectory(Record(id));
            // The original is rewritten even when the record exists.
            WriteAtomically(OriginalPath(id), originalPng);
            // An existing edit.json is kept, so adding again under the same id keeps the editor
            // state.
            if (!File.Exists(EditFile(id)))
            {
                // A fresh record starts with no state, no images and version 1.
                WriteRecord(id, scale, captured, null, [], 1, now ?? DateTime.Now);
            }

            return true;
        }
        catch
        {
            // On any failure the whole record folder goes, even one that held earlier state.
            TryDelete(Record(id));
            return false;
        }
    }

    /// <summary>
    /// Persist the editor's current state and decoded images. Images whose file
    /// already holds the same bytes are left in place, so a text tweak writes
    /// one small state file rather than copying every image again.
    /// </summary>
    public void Update(string id, string stateJson,
        IReadOnlyDictionary<string, byte[]> images, int version = CurrentVersion, DateTime? now = default)
    {
        if (!IsId(id)) return;
        try
        {
            // Only updates a record that already exists. If the original is missing or edit.json
            // is unreadable, nothing is written.
            if (!File.Exists(OriginalPath(id))
                || JsonNode.Parse(File.ReadAllText(EditFile(id))) is not JsonObject previous) return;

            // scale and captured carry over from the stored record; the caller can't change them.
            var scale = (double?)previous["scale"] ?? 1;
            var captured = (DateTime?)previous["captured"] ?? DateTime.Now;
            // Parsed before any image is written, so malformed state JSON aborts before anything
            // on disk changes.
            var state = JsonNode.Parse(stateJson);

            var folder = ImagesFolder(id);
            var kept = new List<string>();
            if (images.Count > 0)
            {
                Directory.CreateDirectory(folder);
            }

            foreach (var (name, data) in images)
            {
                // Only plain file names are stored. Names with a directory part are skipped and
                // not listed.
                if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name) || name is "." or "..")
                {
                    continue;
                }

                var path = Path.Combine(folder, name);
                // A file that already holds these bytes is not written again.
                if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(data))
                {
                    WriteAtomically(path, data);
                }

                kept.Add(name);
            }

            // Files not named in this call are deleted, including stray .tmp files.
            if (Directory.Exists(folder))
            {
                foreach (var path in Directory.EnumerateFiles(folder))
                {
                    if (!kept.Contains(Path.GetFileName(path)))
                    {
                        TryDeleteFile(path);
                    }
                }
            }

            // The version is floored at 1.
            WriteRecord(id, scale, captured, state, kept, Math.Max(1, version), now ?? DateTime.Now);
        }
        catch
        {
        }
    }

    private void WriteRecord(string id, double scale, DateTime captured, JsonNode? state, List<string> images,
        int version, DateTime updated)
    {
        var record = new JsonObject
        {
            ["version"] = version,
            ["scale"] = scale,
            ["captured"] = captured,
            ["state"] = state,
            ["images"] = new JsonArray(images.Select(n => JsonValue.Create(n)).ToArray()),
            ["updated"] = updated,
            ["saved"] = false,
            ["path"] = null,
        };
        WriteAtomically(EditFile(id), System.Text.Encoding.UTF8.GetBytes(record.ToJsonString()));
    }

    /// <summary>Everything needed to reopen one capture.</summary>
    public sealed record Entry(byte[] Original, double Scale, DateTime Captured,
        string? State, IReadOnlyDictionary<string, byte[]> Images);

    public Entry? Read(string id)
    {
        if (!IsId(id)) return null;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(EditFile(id))) is not JsonObject obj
                || (int?)obj["version"] is not <= CurrentVersion)
            {
                return null;
            }

            var original = File.ReadAllBytes(OriginalPath(id));
            var images = new Dictionary<string, byte[]>();
            if (obj["images"] is JsonArray imageList)
            {
                foreach (var name in imageList.Select(n => (string?)n))
                {
                    // One bad name fails the whole read rather than dropping that image. A missing
                    // image file also ends in null.
                    if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name))
                    {
                        return null;
                    }

                    images[name] = File.ReadAllBytes(Path.Combine(ImagesFolder(id), name));
                }
            }

            var state = obj["state"];
            // A JSON null state comes back as a null string.
            var json = state is null || state.GetValueKind() == JsonValueKind.Null
                ? null
                : state.ToJsonString();
            // A missing scale defaults to 1, and a missing capture time to now.
            return new Entry(original, (double?)obj["scale"] ?? 1,
                (DateTime?)obj["captured"] ?? DateTime.Now, json, images);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>One entry in the reopen menu.</summary>
    public sealed record Info(string Id, DateTime Captured, DateTime Updated, string OriginalPath);

    /// <summary>
    /// Every record with its original and a readable, dated state file.
    /// Newest capture first; ties fall to the id, so records sharing a
    /// timestamp always list in one order.
    /// </summary>
    public IReadOnlyList<Info> List()
    {
        var result = new List<Info>();
        try
        {
            // Enumeration errors are swallowed, so the list can be partial; it is still sorted.
            if (!Directory.Exists(Folder)) return result;
            foreach (var dir in Directory.EnumerateDirectories(Folder))
            {
                var id = Path.GetFileName(dir);
                if (!IsId(id))
                {
                    continue;
                }

                if (Describe(id) is Info info) result.Add(info);
            }
        }
        catch
        {
        }

        // Same order as Prune uses, so the listed records are the ones Prune keeps first.
        return result.OrderByDescending(i => i.Captured)
            .ThenByDescending(i => i.Id, StringComparer.Ordinal).ToList();
    }

    private Info? Describe(string id)
    {
        try
        {
            if (!File.Exists(OriginalPath(id))
                || JsonNode.Parse(File.ReadAllText(EditFile(id))) is not JsonObject obj
                || (int?)obj["version"] is not <= CurrentVersion
                || (DateTime?)obj["captured"] is not DateTime captured)
            {
                return null;
            }

            // updated falls back to captured.
            return new Info(id, captured, (DateTime?)obj["updated"] ?? captured, OriginalPath(id));
        }
        catch
        {
            return null;
        }
    }

    public void Remove(string id)
    {
        // A malformed id is ignored.
        if (IsId(id)) TryDelete(Record(id));
    }
    /// <summary>
    /// Deletes the whole folder, including anything in it that is not a record.
    /// </summary>
    public void RemoveAll() => TryDelete(Folder);

    /// <summary>
    /// Records are dated by the capture time in their own file; one whose date
    /// can't be read falls back to the directory's creation time. Anything older
    /// than <see cref="KeepsFor"/> or beyond the newest <see cref="Limit"/> is
    /// removed.
    /// </summary>
    public void Prune(DateTime? now = default)
    {
        var current = now ?? DateTime.Now;
        try
        {
            if (!Directory.Exists(Folder)) return;
            var dated = new List<(string Dir, DateTime Captured, string Id)>();
            foreach (var dir in Directory.EnumerateDirectories(Folder))
            {
                var id = Path.GetFileName(dir);
                // Folders whose name is not an id, or whose capture time can't be read, are judged
                // by creation time instead.
                DateTime? captured = null;
                try
                {
                    if (IsId(id) && JsonNode.Parse(File.ReadAllText(EditFile(id))) is JsonObject obj)
                    {
                        captured = (DateTime?)obj["captured"];
                    }
                }
                catch
                {
                }
                if (captured is DateTime at)
                {
                    dated.Add((dir, at, id));
                }
                else if (current - Directory.GetCreationTime(dir) > KeepsFor)
                {
                    TryDelete(dir);
                }
            }

            var kept = 0;
            // Newest first, ties by descending ordinal id. A record exactly KeepsFor old is kept,
            // and one dated in the future counts as fresh.
            foreach (var (dir, at, _) in dated.OrderByDescending(r => r.Captured).ThenByDescending(r => r.Id, StringComparer.Ordinal))
            {
                if (kept < Limit && current - at <= KeepsFor)
                {
                    kept++;
                }
                else
                {
                    TryDelete(dir);
                }
            }
        }
        catch
        {
        }
    }

    private static void WriteAtomically(string path, byte[] data)
    {
        // Write then move, so a reader sees the old file or the whole new one. A .tmp left by a
        // crash is overwritten next time.
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, data);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Directories only. A missing path is a no-op and errors are swallowed.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Errors are swallowed, and the file then stays.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }
}
