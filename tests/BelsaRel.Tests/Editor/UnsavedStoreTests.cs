/*
 * Tests EditStore's records for captures not yet saved. Such a capture is kept under a new unsaved
 * key with a preview, read back, listed, and merged into the gallery. It is moved under a file's
 * key when saved, and pruned by age and count without touching records of saved files.
 */
using BelsaRel.Core;
using Xunit;

namespace BelsaRel.Tests.Editor;

public sealed class UnsavedStoreTests : IDisposable
{
	readonly string _folder = Directory.CreateTempSubdirectory("belsarel-unsaved").FullName;
	static readonly DateTime Captured = new(2025, 5, 1, 9, 30, 0);
	/// <summary>
	/// Sixty-four characters with no extension; the store hands the name back with ".png" added.
	/// </summary>
	static readonly string Picture = new string('b', 64);

	public void Dispose() => Directory.Delete(_folder, true);

	[Fact]
	public void AnUnsavedCaptureIsKeptReadBackAndListed()
	{
		var store = new EditStore(_folder);
		var key = EditStore.NewUnsavedKey();

		// The sixth argument is the preview and the last is the layer images.
		store.KeepUnsaved(key, () => [1, 2], 2, Captured, """{"version":1}""", [5], new Dictionary<string, byte[]> { [Picture] = [7] });
		// A later change keeps the original: the encoder is not asked again.
		store.KeepUnsaved(key, () => throw new InvalidOperationException(), 2, Captured, """{"version":1,"n":2}""", null);

		var edit = store.EditFor(key)!;
		Assert.Equal([1, 2], edit.Original);
		Assert.Equal((2d, Captured, """{"version":1,"n":2}"""), (edit.Scale, edit.Captured, edit.State));
		// The second call passed no images, so none remain, while the preview from the first call
		// is kept.
		Assert.Empty(edit.Images);
		Assert.Equal([5], store.PreviewData(key));
		// Each unsaved capture is listed with its key and capture time.
		Assert.Equal([new EditStore.UnsavedCapture(key, Captured)], store.UnsavedCaptures());
		var file = RecentFile.Unsaved(key, store.RecordFolder(key), Captured);
		Assert.Equal((key, Path.Combine(_folder, key), RecentFile.Kinds.Captured), (file.UnsavedKey, file.Path, file.Kind));
		// The gallery shows it among the files, newest first, up to its limit.
		var later = new RecentFile("later.png", Captured.AddHours(1), RecentFile.Kinds.Image);
		Assert.Equal([later, file], RecentFiles.Merge([later], [file]));
		// With a limit of one, the unsaved capture, an hour older, is the one left out.
		Assert.Equal([later], RecentFiles.Merge([later], [file], 1));
	}

	[Fact]
	public void PicturesComeBackUnderNamesTheStoreReads()
	{
		var store = new EditStore(_folder);
		var key = EditStore.NewUnsavedKey();
		store.KeepUnsaved(key, () => [1], 1, Captured, "{}", null, new Dictionary<string, byte[]> { [Picture] = [7] });

		// The image is read back under its name plus ".png".
		Assert.Equal([7], store.EditFor(key)!.Images[Picture + ".png"]);
	}

	[Fact]
	public void SavingMovesTheRecordUnderTheFileAndDropsItsPreview()
	{
		var store = new EditStore(_folder);
		var key = EditStore.NewUnsavedKey();
		store.KeepUnsaved(key, () => [1], 1, Captured, "{}", [5]);
		var path = Path.Combine(_folder, "shot.png");
		File.WriteAllBytes(path, [3, 3]);

		// Passing the unsaved key moves that record under the saved file's key and reuses its
		// original, so the throwing callback is not run.
		store.Keep(() => throw new InvalidOperationException(), null, 1, Captured, false, "{}", [3, 3], path, key);
		// The preview moved with the record and is dropped here.
		store.ForgetPreview(EditStore.Key([3, 3]));

		Assert.Empty(store.UnsavedCaptures());
		Assert.Equal([1], store.EditFor(EditStore.Key([3, 3]))!.Original);
		Assert.Null(store.PreviewData(EditStore.Key([3, 3])));
	}

	[Fact]
	public void PruningForgettingAndRemovingTouchOnlyUnsavedCaptures()
	{
		var store = new EditStore(_folder);
		var now = Captured.AddDays(1);
		// One more capture than Limit, a minute apart, all well within KeepsFor of now.
		var fresh = Enumerable.Range(0, RecentEdits.Limit + 1).Select(i => (Key: EditStore.NewUnsavedKey(), At: Captured.AddMinutes(i))).ToList();
		foreach (var (key, at) in fresh) store.KeepUnsaved(key, () => [1], 1, at, "{}", null);
		var stale = EditStore.NewUnsavedKey();
		// An hour older than KeepsFor allows at now, so it is stale.
		store.KeepUnsaved(stale, () => [1], 1, now - RecentEdits.KeepsFor - TimeSpan.FromHours(1), "{}", null);
		var path = Path.Combine(_folder, "saved.png");
		File.WriteAllBytes(path, [8]);
		// A record of a saved file, which the unsaved operations must leave alone.
		store.Keep(() => [2], null, 1, Captured, false, "{}", [8], path, null);

		store.PruneUnsaved(now);
		// The newest within the limit stay; the oldest beyond it and the stale one go.
		Assert.Equal(fresh.Skip(1).Select(f => f.Key).Reverse(), store.UnsavedCaptures().Select(u => u.Key));

		// Forget removes one unsaved capture by its key.
		store.Forget(fresh[^1].Key);
		Assert.DoesNotContain(fresh[^1].Key, store.UnsavedCaptures().Select(u => u.Key));
		// RemoveUnsaved removes all remaining unsaved captures, while the saved record survives.
		store.RemoveUnsaved();
		Assert.Empty(store.UnsavedCaptures());
		Assert.NotNull(store.EditFor(EditStore.Key([8])));
	}
}
