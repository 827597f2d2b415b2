using System.Media;
using System.Windows.Media.Imaging;

using BelsaRel.Core;
using BelsaRel.Editor;

namespace BelsaRel.Search;

// The actions a results list offers, and their wiring in the app.
internal sealed record SearchActions(Action<RecentFile> Open, Action<RecentFile> Reveal, Action<RecentFile> Copy, Action<RecentFile> Recycle, Func<CaptureItem, int, int, BitmapSource> Thumbnail)
{
	/// <summary>
	/// App builds a new record on each read, so every caller gets its own delegates. Recycle always
	/// goes through the shared recent-captures list.
	/// </summary>
	public static SearchActions App => new(
		Open: OpenInEditor,
		Reveal: RecentCaptures.Reveal,
		Copy: RecentCaptures.Copy,
		Recycle: file => RecentCaptures.Shared.MoveToRecycleBin(file),
		// A capture with an unsaved key is previewed from the original its editor holds; any other from the shell's thumbnail of its file.
		Thumbnail: (item, width, height) => item.File.UnsavedKey is { } unsaved ? SearchCapturesWindow.Decode(UnsavedCaptures.Store.OriginalData(unsaved), width, height) : RecentCaptures.ShellThumbnail(item.File.Path, width, height));

	private static void OpenInEditor(RecentFile file)
	{
		// A capture with an unsaved key reopens from its unsaved original, any other from its file; a beep when neither opens.
		if (!(file.UnsavedKey is { } unsaved ? EditorLauncher.OpenUnsaved(unsaved) : EditorLauncher.OpenFile(file.Path)))
		{
			SystemSounds.Beep.Play();
		}
	}
}
