/*
 * Checks the capture search index and its query. The planner decides which captures to read, drop
 * or follow after a rename; entries are stored to disk and read back; the service lists the
 * captures to index; and a query matches words, codes and the capture's date. Each test gets its
 * own temporary folder, which Dispose deletes recursively.
 */
using System.Globalization;
using BelsaRel.Core;

namespace BelsaRel.Tests.Search;

// The Windows search service (BelsaRel.Search.CaptureSearch) needs WPF's Dispatcher and the app's Preferences, which
// don't load here, so its passes are tested through the core index and query it rests on, and its listing on its own.
public sealed class CaptureIndexTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "BelsaRel.Tests.Search." + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    private static readonly DateTime Taken = new(2025, 3, 14, 10, 0, 0);

    private static IndexSource Source(string id, long length = 100, long modified = 1) => new(id, length, modified, Taken);

    /// <summary>
    /// Words are laid out on a single line, each 0.2 further along; an entry with no words has no
    /// lines at all.
    /// </summary>
    private static IndexEntry Entry(IndexSource source, IndexStatus status, params string[] words) =>
        new(source.Id, source.Length, source.Modified, status, words.Length == 0 ? [] : [[.. words.Select((w, i) => new IndexedWord(w, i * 0.2, 0.1, 0.15, 0.05))]]);

    [Fact]
    public void PlanReadsNewAndChangedCapturesDropsDeletedOnesAndFollowsRenames()
    {
        var same = Source(@"C:\shots\same.png");
        var changed = Source(@"C:\shots\changed.png");
        var deleted = Source(@"C:\shots\deleted.png", 7, 7);
        var renamed = Source(@"C:\shots\old name.png", 55, 9);
        var unreadable = Source(@"C:\shots\broken.png");
        var withoutOcr = Source(@"C:\shots\no language.png");
        IndexEntry[] entries =
        [
            Entry(same, IndexStatus.Present, "Invoice"),
            Entry(changed, IndexStatus.Present, "Draft"),
            Entry(deleted, IndexStatus.Absent),
            Entry(renamed, IndexStatus.Present, "Receipt"),
            Entry(unreadable, IndexStatus.Unreadable),
            Entry(withoutOcr, IndexStatus.Unavailable),
        ];
        var fresh = Source(@"C:\shots\new.png");
        var newName = Source(@"C:\shots\new name.png", 55, 9);
        // Against the entries, same differs only in case, changed has a new length and time, and
        // the renamed capture has a new id with its old length and time. The deleted capture is
        // missing and one picture is new.
        IndexSource[] sources = [fresh, Source(@"C:\SHOTS\SAME.PNG"), Source(changed.Id, 120, 2), newName, unreadable, withoutOcr];

        // With OCR off, same is not read despite its case change, unreadable and OCR-less entries
        // stay as they are, and the renamed one is moved rather than read; read order follows the
        // sources.
        var plan = CaptureIndex.Plan(entries, sources, ocrAvailable: false);
        Assert.Equal([fresh.Id, changed.Id], plan.ToRead.Select(s => s.Id));
        Assert.Equal([deleted.Id], plan.ToRemove);
        Assert.Equal([(renamed.Id, newName)], plan.Moved);

        // Once an OCR language is there, what was indexed without one is read again; an unreadable picture still isn't.
        Assert.Equal([fresh.Id, changed.Id, withoutOcr.Id], CaptureIndex.Plan(entries, sources, ocrAvailable: true).ToRead.Select(s => s.Id));
    }

    [Fact]
    public void EntriesAreWrittenAndReadBackByTheNextIndex()
    {
        var index = new CaptureIndex(_folder);
        var shot = Source(@"C:\shots\a.png");
        index.Put(Entry(shot, IndexStatus.Present, "Hello", "world") with { Language = "en-US", Codes = new EquatableList<IndexedCode>([new("https://example.com", 0.5, 0.5, 0.2, 0.2)]) });
        index.Put(Entry(Source(@"C:\shots\b.png"), IndexStatus.Minor));
        index.Put(Entry(Source(@"C:\shots\c.png"), IndexStatus.Absent));
        index.Remove(@"C:\shots\c.png");
        Assert.Equal(Path.Combine(_folder, "index.json"), index.FilePath);
        // The first change is written at once, the ones soon after it when the index is unloaded.
        Assert.Single(new CaptureIndex(_folder).Entries());
        index.Unload();

        var next = new CaptureIndex(_folder);
        Assert.Equal(2, next.Entries().Count);
        // Ids match regardless of case, so a differently cased path still finds the entry.
        var read = next.Get(@"c:\SHOTS\A.png");
        Assert.NotNull(read);
        Assert.True(read.Same(shot));
        Assert.Equal((IndexStatus.Present, "en-US"), (read.Status, read.Language));
        Assert.Equal(["Hello", "world"], read.Lines.Single().Select(w => w.Text));
        Assert.Equal(new IndexedCode("https://example.com", 0.5, 0.5, 0.2, 0.2), read.Codes.Single());
        // An entry put as Minor reads back as Unreadable.
        Assert.Equal(IndexStatus.Unreadable, next.Get(@"C:\shots\b.png").Status);
        Assert.Null(next.Get(@"C:\shots\c.png"));

        // Unloading dropped the copy in memory, so what another index writes is seen.
        next.Remove(@"C:\shots\b.png");
        Assert.Null(index.Get(@"C:\shots\b.png"));

        // Clear deletes the file as well as the entries in memory, so a fresh index finds nothing
        // either.
        index.Clear();
        Assert.False(File.Exists(index.FilePath));
        Assert.Empty(index.Entries());
        Assert.Empty(new CaptureIndex(_folder).Entries());
    }

    [Fact]
    public void TheServiceListsTheFoldersPicturesAndTheUnsavedCapturesNewestFirst()
    {
        var shots = Directory.CreateDirectory(Path.Combine(_folder, "shots")).FullName;
        // Only the two pictures may be listed; the text file and the dot-named file are left out,
        // and last-write times decide the order.
        foreach (var (name, month) in new[] { ("old.png", 1), ("new.jpg", 3), ("notes.txt", 4), (".hidden.png", 4) })
        {
            File.WriteAllBytes(Path.Combine(shots, name), [1, 2, 3]);
            File.SetLastWriteTime(Path.Combine(shots, name), new DateTime(2025, month, 1));
        }
        var store = new EditStore(Path.Combine(_folder, "edits"));
        var key = EditStore.NewUnsavedKey();
        // An unsaved capture held by the edit store is listed with the files, placed by its time
        // between the two pictures.
        store.KeepUnsaved(key, () => [1], 1, new DateTime(2025, 2, 1), "{}", null);

        var items = BelsaRel.Search.CaptureSearch.ListCaptures(shots, custom: true, store);
        Assert.Equal([Path.Combine(shots, "new.jpg"), IndexSource.UnsavedId(key), Path.Combine(shots, "old.png")], items.Select(i => i.Id));
        // Length is the file's byte count, and an unsaved capture has no name.
        Assert.Equal((3L, "new.jpg", null), (items[0].Source.Length, items[0].Name, items[1].Name));

        // A chosen folder that is gone can't be read, which leaves the index alone; the default one not made yet holds no files.
        var gone = Path.Combine(_folder, "gone");
        Assert.Null(BelsaRel.Search.CaptureSearch.ListCaptures(gone, custom: true, store));
        Assert.Equal([IndexSource.UnsavedId(key)], BelsaRel.Search.CaptureSearch.ListCaptures(gone, custom: false, store).Select(i => i.Id));
    }

    [Fact]
    public void DamagedIndexFileReadsAsEmpty()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, "index.json"), "{\"Version\":1,\"Captures\":[{\"Id\":");
        // An index file that cannot be parsed reads as empty instead of throwing.
        Assert.Empty(new CaptureIndex(_folder).Entries());
    }

    [Fact]
    public void QueryFindsIndexedWordsCodesAndTheCapturesDate()
    {
        var shot = Source(@"C:\shots\a.png");
        new CaptureIndex(_folder).Put(Entry(shot, IndexStatus.Present, "Invoice", "Müller", "42") with { Codes = new EquatableList<IndexedCode>([new("WIFI:S:Home;;", 0.1, 0.1, 0.3, 0.3)]) });
        var entry = new CaptureIndex(_folder).Get(shot.Id);
        var dates = CaptureSearchQuery.DateTexts(Taken, CultureInfo.GetCultureInfo("en-US")).ToList();

        // Every term must match: invoice is found, but the spelled-out form of the umlaut does not
        // match, so there is no match at all.
        var words = CaptureSearchQuery.Match(CaptureSearchQuery.Terms("mueller invoice"), entry, dates);
        Assert.Null(words);
        // Case and the umlaut are ignored, and home is found inside the code's text; highlights
        // follow the entry's order, not the terms' order.
        words = CaptureSearchQuery.Match(CaptureSearchQuery.Terms("muller INVOICE home"), entry, dates);
        Assert.Equal(["Invoice", "Müller", "WIFI:S:Home;;"], words.Highlights.Select(w => w.Text));
        Assert.True(words.ByText);

        // A word term plus a month name from the date texts counts as neither a text-only nor a
        // date-only match.
        var mixed = CaptureSearchQuery.Match(CaptureSearchQuery.Terms("invoice march"), entry, dates);
        Assert.Equal((false, false), (mixed.ByText, mixed.DateOnly));
        var date = CaptureSearchQuery.Match(CaptureSearchQuery.Terms("2025-03-14"), entry, dates);
        Assert.Equal((true, 0), (date.DateOnly, date.Highlights.Count));
    }
}
