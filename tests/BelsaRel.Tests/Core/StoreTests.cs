/*
 * Exercises EditStore and RecentEdits on a temporary folder that is removed after each test.
 * EditStore files an edit under the Key of the picture's bytes. Keep moves the record when the
 * bytes change and drops it when the edit is undone. TidyUp removes records whose picture changed,
 * once their grace period is over. RecentEdits keeps originals with their state and layer images,
 * and prunes to the newest week, up to Limit.
 */
using BelsaRel.Core;
using Xunit;

namespace BelsaRel.Tests.Core;

public sealed class StoreTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets its own folder.
	/// </summary>
	readonly string _folder = Directory.CreateTempSubdirectory("belsarel-store").FullName;
	static readonly DateTime Captured = new(2025, 5, 1, 9, 30, 0);
	static readonly string Raster = new string('a', 64) + ".png";

	public void Dispose() => Directory.Delete(_folder, true);

	string Picture(string name, byte[] data)
	{
		var path = Path.Combine(_folder, name);
		File.WriteAllBytes(path, data);
		return path;
	}

	[Fact]
	public void AnEditIsKeptUnderItsFileAndReadBack()
	{
		var store = new EditStore(Path.Combine(_folder, "edits"));
		var path = Picture("shot.png", [1, 2, 3]);

		store.Keep(() => [9, 9], null, 1.5, Captured, false, """{"shapes":[1]}""", [1, 2, 3], path, null,
			images: new Dictionary<string, byte[]> { [Raster] = [7], ["../escape.png"] = [6] }, version: 2);

		var edit = store.EditFor(EditStore.Key([1, 2, 3]))!;
		Assert.Equal([9, 9], edit.Original);
		Assert.Equal((1.5, Captured, """{"shapes":[1]}"""), (edit.Scale, edit.Captured, edit.State));
		Assert.Equal([Raster], edit.Images.Keys);
		Assert.Null(store.EditFor(EditStore.Key([4])));
	}

	[Fact]
	public void ARecordFollowsItsFileAndGoesWhenTheEditIsUndone()
	{
		var store = new EditStore(Path.Combine(_folder, "edits"));
		var path = Picture("shot.png", [1]);
		store.Keep(() => [9], null, 1, Captured, false, "{}", [1], path, null);

		// The callback throws and Keep still succeeds, so the original [9] is carried over from
		// the record under the previous key.
		store.Keep(() => throw new InvalidOperationException(), null, 1, Captured, false, """{"v":2}""", [2], path, EditStore.Key([1]));
		Assert.Null(store.EditFor(EditStore.Key([1])));
		var moved = store.EditFor(EditStore.Key([2]))!;
		Assert.Equal([9], moved.Original);
		Assert.Equal("""{"v":2}""", moved.State);

		// With the undo flag, the previous record is removed and nothing is filed under the new
		// key.
		store.Keep(() => [9], null, 1, Captured, true, "{}", [9], path, EditStore.Key([2]));
		Assert.Null(store.EditFor(EditStore.Key([2])));
		Assert.Null(store.EditFor(EditStore.Key([9])));
	}

	[Fact]
	public void TidyingKeepsRecordsStillReachableOrInTheirGracePeriod()
	{
		var store = new EditStore(Path.Combine(_folder, "edits"));
		var now = new DateTime(2025, 6, 1);
		var kept = Picture("kept.png", [1]);
		var changed = Picture("changed.png", [2]);
		store.Keep(() => [0], null, 1, Captured, false, "{}", [1], kept, null, now.AddDays(-40));
		store.Keep(() => [0], null, 1, Captured, false, "{}", [2], changed, null, now.AddDays(-31));
		store.Keep(() => [0], null, 1, Captured, false, "{}", [3], changed, null, now.AddDays(-29));
		File.WriteAllBytes(changed, [4]);
		Directory.CreateDirectory(Path.Combine(store.Folder, "unreadable"));

		store.TidyUp(now);

		// [1] still matches its file. [2] no longer matches and is 31 days old, so it goes. [3] is
		// only 29 days old and stays. The folder without a record is left alone.
		Assert.Equal(new[] { EditStore.Key([1]), EditStore.Key([3]), "unreadable" }.Order(), Directory.GetDirectories(store.Folder).Select(Path.GetFileName).Order());
		Assert.True(EditStore.IsImageName(Raster));
		Assert.False(EditStore.IsImageName(Raster.ToUpperInvariant()));
	}

	[Fact]
	public void RecentEditsKeepTheStateBesideTheOriginal()
	{
		var edits = new RecentEdits(_folder);
		var id = edits.Add([5, 6], 2, Captured)!;
		var fresh = edits.Read(id)!;
		Assert.Equal([5, 6], fresh.Original);
		Assert.Equal((2.0, Captured, (string?)null), (fresh.Scale, fresh.Captured, fresh.State));

		// Only plain names are kept, so "sub/x.png" is dropped.
		edits.Update(id, """{"a":1}""", new Dictionary<string, byte[]> { ["layer.png"] = [1], ["sub/x.png"] = [2] });

		var entry = edits.Read(id)!;
		Assert.Equal("""{"a":1}""", entry.State);
		Assert.Equal(["layer.png"], entry.Images.Keys);
		// A later Update replaces an image of the same name.
		edits.Update(id, "{}", new Dictionary<string, byte[]> { ["layer.png"] = [3] });
		Assert.Equal([3], edits.Read(id)!.Images["layer.png"]);
		// An id that steps out of the folder reads as null.
		Assert.Null(edits.Read("../" + id[3..]));
	}

	[Fact]
	public void PruneKeepsTheNewestWeekUpToTheLimit()
	{
		var edits = new RecentEdits(_folder);
		var now = new DateTime(2025, 6, 1, 12, 0, 0);
		// There are 22 entries, each an hour older than the last, so ids run newest first, the
		// order List returns.
		var ids = Enumerable.Range(0, 22).Select(i => edits.Add([1], 1, now.AddHours(-i))!).ToList();
		// Just over seven days old, so Prune drops it by age.
		var old = edits.Add([1], 1, now.AddDays(-7).AddSeconds(-1))!;
		Directory.CreateDirectory(Path.Combine(_folder, "stray"));

		edits.Prune(now);

		Assert.Equal(ids.Take(RecentEdits.Limit), edits.List().Select(i => i.Id));
		Assert.Null(edits.Read(old));
		// Folders that are not entries survive Prune.
		Assert.True(Directory.Exists(Path.Combine(_folder, "stray")));
	}
}
