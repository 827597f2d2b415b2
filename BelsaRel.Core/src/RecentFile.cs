namespace BelsaRel.Core;

/// <summary>A file in the saved folder, as the history panel will list it.</summary>
public sealed record RecentFile(
    string Path,
    // Last write time, local.
    DateTime Date,
    RecentFile.Kinds Kind)
{
    /// <summary>
    /// The order of the values carries no meaning; Select sorts by date and name alone.
    /// </summary>
    public enum Kinds
    {
        // Still pictures: PNG, JPEG, HEIC.
        Image,
        Video,
        Gif,
        /// <summary>The names the editor and search use: a picture captured (or kept unsaved), a recording, a file of pictures.</summary>
        Captured = Image,
        Recording = Video,
        File = Image,
    }

    /// <summary>The key of a capture kept unsaved in the edit store; null for a file on disk.</summary>
    public string? UnsavedKey { get; init; }

    public bool IsUnsaved => UnsavedKey is not null;

    /// <summary>A capture kept unsaved in the edit store, standing in its record's folder.</summary>
    public static RecentFile Unsaved(string key, string folder, DateTime date) => new(folder, date, Kinds.Image) { UnsavedKey = key };

    /// <summary>The playable media the player accepts, by extension. Null for anything else.</summary>
    public static RecentFile From(string path, DateTime date) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" or ".jpg" or ".jpeg" or ".heic" => new RecentFile(path, date, Kinds.Image),
        ".mp4" or ".mov" => new RecentFile(path, date, Kinds.Video),
        ".gif" => new RecentFile(path, date, Kinds.Gif),
        _ => null,
    };
}

/// <summary>
/// Which files the history panel lists, and in what order — newest first, with
/// anything unplayable left out. Ties in time are broken by descending natural
/// name, so numbered frames written at the same moment list highest number first.
/// </summary>
public static class RecentFiles
{
    /// <summary>Cap on both the panel and the scan that feeds it.</summary>
    public const int Limit = 60;

    /// <summary>Pure core: no filesystem access, so it is testable by value.</summary>
    public static List<RecentFile> Select(IEnumerable<(string Path, DateTime Date)> entries, int limit = Limit) =>
        entries
            .Select(e => RecentFile.From(e.Path, e.Date))
            .OfType<RecentFile>()
            .OrderByDescending(f => f.Date)
            .ThenByDescending(f => System.IO.Path.GetFileNameWithoutExtension(f.Path), NaturalComparer.Instance)
            .Take(Math.Max(0, limit))
            .ToList();

    /// <summary>The files on disk and the unsaved captures as one gallery, in Select's order, at most limit of them.</summary>
    public static List<RecentFile> Merge(IEnumerable<RecentFile> files, IEnumerable<RecentFile> unsaved, int limit = Limit) =>
        files.Concat(unsaved)
            .OrderByDescending(f => f.Date)
            .ThenByDescending(f => System.IO.Path.GetFileNameWithoutExtension(f.Path), NaturalComparer.Instance)
            .Take(Math.Max(0, limit))
            .ToList();

    /// <summary>Lists the visible files of a folder through the pure core.</summary>
    public static List<RecentFile> List(string folder, int limit = Limit) =>
        Select(
            new DirectoryInfo(folder).EnumerateFiles()
                .Where(f => !f.Name.StartsWith('.') && (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .Select(f => (f.FullName, f.LastWriteTime)),
            limit);
}

/// <summary>
/// Natural order for file names: runs of digits compare by value, other
/// characters case-insensitively in the current culture.
/// </summary>
public sealed class NaturalComparer : IComparer<string>
{
    /// <summary>
    /// The comparer keeps no state, so one shared instance serves every sort.
    /// </summary>
    public static readonly NaturalComparer Instance = new();

    /// <summary>
    /// Null sorts before any string.
    /// </summary>
    public int Compare(string a, string b)
    {
        // Nulls fall back to ordinal comparison.
        if (a is null || b is null) return string.Compare(a, b, StringComparison.Ordinal);

        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                // Compare the whole run of digits, so "10" never slides in
                // between "1" and "2".
                int runA = i, runB = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                // Leading zeros are trimmed so "007" and "7" compare equal in value; the later
                // length check still puts "7" first.
                string da = a[runA..i].TrimStart('0'), db = b[runB..j].TrimStart('0');
                // Once zeros are trimmed, the longer run is the larger number; equal lengths
                // compare digit by digit, so there is no overflow on long runs.
                int byLength = da.Length == db.Length ? string.CompareOrdinal(da, db) : da.Length.CompareTo(db.Length);
                if (byLength != 0) return byLength;
                // Equal runs move on past both, and the loop picks up at the next character.
                continue;
            }

            // Each single character is compared on its own, so case is ignored but culture rules
            // for several characters together are never applied.
            int c = string.Compare(a[i].ToString(), b[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
            if (c != 0) return c;
            i++; j++;
        }
        // When one name is a prefix of the other, the shorter one sorts first.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
