using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Platform;
using Avalonia;
using Avalonia.Media.Imaging;

namespace BelsaRel.Editor;

/// The app's own source, which the search window is handed when opened from the app menu: it
/// reads the settings, follows the background pass, and draws the thumbnails from the capture
/// files.
internal sealed class AppCaptureSearchSource : ICaptureSearchSource
{
    private static CaptureSearchIndexer Indexer => CaptureSearchService.Indexer;

    public bool IsOn => Preferences.Shared.SearchCaptures;
    public int Pending => Indexer.Pending;

    public Task<bool> CanReadAsync() => CaptureSearchService.CanReadAsync();

    public event Action? Changed
    {
        // Handlers are held by the shared indexer, so a subscriber stays alive until it removes
        // itself.
        add => Indexer.Changed += value;
        remove => Indexer.Changed -= value;
    }

    /// <summary>
    /// Lists the captures off the UI thread. A folder that cannot be read lists as empty.
    /// </summary>
    public async Task<IReadOnlyList<RecentFile>> ListAsync()
        => await Task.Run(() => CaptureSearchService.ListCaptures() ?? Array.Empty<RecentFile>());

    public SearchEntry? EntryOf(string path) => Indexer.Index.Get(path);

    public async Task<Bitmap?> ThumbnailAsync(RecentFile file, PixelSize size)
    {
        // Decoding a screenshot is done off the UI thread.
        var skia = await Task.Run(() => RecentCaptures.MakeThumbnail(file, size.Width, size.Height));
        if (skia is null) return null;
        // The Skia image is disposed once it has been converted, even if the conversion throws.
        using (skia)
            return Images.FromSkia(skia, 1);
    }

    // The grid's own actions, which open what its rows are cut out of.
    public void Open(RecentFile file) => EditorLauncher.OpenRecent(file);
    public void Reveal(RecentFile file) => FileManager.ShowItem(file.Path);

    /// <summary>
    /// The one instance that the search window is handed from the app menu.
    /// </summary>
    public static AppCaptureSearchSource Shared { get; } = new();
}
