using System.ComponentModel;
using System.Threading;
using BelsaRel.Capturing;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Platform;
using SkiaSharp;
using Avalonia;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BelsaRel.Editor;

/// The index of what is in the capture folder, and the gate on the pass that fills it.
///
/// That pass reads the text and any codes in each capture in the folder. It runs only while the
/// setting is on and holds off while the app's own work is using the worker.
internal static class CaptureSearchService
{
    /// Whether the worker is in use right now. Set by the service that owns that work, so the
    /// indexer waits until it has finished.
    private static Func<bool> s_isBusy = () => false;

    /// <summary>
    /// The list and read callbacks are passed in, and the settings and busy checks are read live at
    /// every call.
    /// </summary>
    public static CaptureSearchIndexer Indexer { get; } = new(
        new CaptureSearchIndex(IndexFile),
        ListCaptures,
        ReadAsync)
    {
        IsOn = () => Preferences.Shared.SearchCaptures,
        IsBusy = () => s_isBusy(),

        CanReadNow = () => TextRecognizer.IsAvailableAsync().GetAwaiter().GetResult(),

        // Codes are read only once a decoder has been handed down.
        ReadsCodes = () => CodeDecoder is not null,
    };

    private static FileSystemWatcher? s_watcher;
    private static string? s_watched;
    private static CancellationTokenSource? s_stop;

    public static string IndexFile => Path.Combine(AppInfo.LocalDataFolder, "Search", "index.json");

    /// How the indexer reads the codes in a frame, handed down by whoever owns scanning. Without
    /// it captures are still indexed by their text.
    public static Func<PixelFrame, CancellationToken, IReadOnlyList<string>>? CodeDecoder { get; set; }

    /// Like <see cref="CodeDecoder"/>, but also gives where in the frame each code is.
    public static Func<PixelFrame, CancellationToken, IReadOnlyList<(string Text, OcrBox Box)>>? CodeFinder { get; set; }

    /// Hands down the code readers, both backed by the text recognizer's code scan.
    public static void ConnectCodeReader()
    {
        // Each code is filed under its indexed text, so a Wi-Fi code is found by its network name.
        CodeDecoder = (frame, _) => TextRecognizer.FindCodes(frame).Select(IndexedText).ToList();
        CodeFinder = (frame, _) => TextRecognizer.FindCodes(frame).Select(c => (IndexedText(c), new OcrBox(c.Box.X, c.Box.Y, c.Box.Width, c.Box.Height))).ToList();
    }

    /// The text a code is indexed by: a Wi-Fi network's name, or the code's text otherwise.
    public static string IndexedText(FoundCode code)
        => code.Wifi is { } wifi ? wifi.Name : code.Text;

    public static Task<bool> CanReadAsync() => TextRecognizer.IsAvailableAsync();

    /// Once, at app start.
    public static void Start(Func<bool> isBusy)
    {
        // s_stop doubles as the started flag, so a second Start does nothing.
        if (s_stop is not null) return;
        s_isBusy = isBusy;
        s_stop = new CancellationTokenSource();

        Preferences.Shared.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(Preferences.SearchCaptures):
                    Indexer.Nudge();
                    break;

                case nameof(Preferences.SaveFolder):
                    // The watch moves to the new folder before the pass, so changes made during
                    // the pass are not missed.
                    Watch();
                    Indexer.Nudge();
                    break;
            }
        };

        Watch();
        Indexer.StartAsync(TimeSpan.FromSeconds(30), s_stop.Token);
    }

    /// Only at app exit: the worker and the watch are not meant to come back up.
    public static void Stop()
    {
        s_stop?.Cancel();
        s_watcher?.Dispose();
        s_watcher = null;
    }

    /// After a capture has been saved: makes sure its folder is watched and asks for a pass.
    public static void CaptureAdded()
    {
        // Before Start there is nothing to watch with or to nudge.
        if (s_stop is null) return;

        Watch();
        Indexer.Nudge();
    }

    /// When the setting is switched off: clears the index off the calling thread.
    public static void TurnedOffHere()
        => Task.Run(Indexer.Clear);

    /// Drops one file from the index.
    public static void Forget(string path) => Indexer.Forget(path);

    /// Every capture in the save folder, and the unsaved ones that are kept. Null when the folder
    /// cannot be read, which is not the same as it being empty.
    public static IReadOnlyList<RecentFile>? ListCaptures()
    {
        string folder = SaveLocation.CurrentFolder;
        List<RecentFile> files;
        try
        {
            if (!Directory.Exists(folder))
            {
                // The built-in location, which makes a folder about to be written to. A chosen one
                // that is gone or cannot be listed is not that, and is no answer.
                if (SaveLocation.IsCustom) return null;
                // A missing built-in folder counts as an empty folder, not as an unreadable one.
                files = new List<RecentFile>();
            }
            else files = RecentFiles.List(folder, int.MaxValue);
        }
        catch
        {
            return null;
        }

        // Unsaved captures are listed alongside the saved ones.
        return RecentFiles.Merge(files, KeptCaptures.Store.List().Select(RecentFile.Unsaved), int.MaxValue);
    }

    /// One capture: its text lines and any codes in it.
    private static async Task<SearchEntry> ReadAsync(RecentFile file, CancellationToken cancel)
    {
        // An undecodable file throws with its path, so the indexer sees a failure rather than an
        // empty entry.
        PixelFrame image = await LowPriority.Run(() => Decode(file.Path))
            ?? throw new InvalidDataException(file.Path);

        try
        {
            var lines = await TextRecognizer.RecognizeLinesInBackgroundAsync(image, 1.0, cancel);
            var codes = await LowPriority.Run(() => FindCodes(image, cancel));
            return new SearchEntry(
                file.Path, 0, default,
                image.Width, image.Height,
                lines,
                codes?.Text,
                codes?.Boxes);
        }
        catch (TesseractMissingException)
        {
            // Rethrown as the indexer's own type for a missing text reader.
            throw new TextReaderMissingException((string?)null);
        }
    }

    /// The codes in a frame, each flattened to one line and joined by line breaks, with where each
    /// one is when the finder is available. Null when no reader has been handed down, so a scan
    /// that found nothing and one that could not run stay different answers.
    internal static (string Text, IReadOnlyList<OcrBox>? Boxes)? FindCodes(PixelFrame frame, CancellationToken cancel)
    {
        // Read once, so the null check and the call both use the same delegate.
        var finder = CodeFinder;
        if (finder is not null)
        {
            var found = finder(frame, cancel);
            // With no codes the text is empty and the boxes are null.
            return (string.Join("\n", found.Select(f => Flat(f.Text))),
                found.Count > 0 ? found.Select(f => f.Box).ToArray() : null);
        }

        // Only the texts are known here, so there are no placements to give.
        var decoder = CodeDecoder;
        return decoder is not null ? (string.Join("\n", decoder(frame, cancel).Select(Flat)), null) : null;
    }

    /// <summary>
    /// The pair "\r\n" is replaced first, so a Windows line break becomes one space rather than
    /// two.
    /// </summary>
    internal static string Flat(string text) => text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');

    /// Decodes a capture file into unpremultiplied BGRA pixels. Null when it cannot be decoded or
    /// is over 60 megapixels.
    internal static PixelFrame? Decode(string path)
    {
        try
        {
            using SKCodec codec = SKCodec.Create(path);
            // The product is taken as a long because two int sizes can overflow: 50000 × 50000 is
            // 2.5 billion.
            if (codec is null || (long)codec.Info.Width * codec.Info.Height > 60_000_000) return null;

            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
            using SKBitmap bitmap = SKBitmap.Decode(codec, info);
            if (bitmap is null) return null;

            var frame = new PixelFrame(bitmap.Width, bitmap.Height);
            // When rows carry no padding the pixels go across in one copy. Otherwise each row is
            // copied on its own, Stride bytes at a time.
            if (bitmap.RowBytes == frame.Stride)
                System.Runtime.InteropServices.Marshal.Copy(bitmap.GetPixels(), frame.Pixels, 0, frame.Pixels.Length);
            else
                for (int y = 0; y < frame.Height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(bitmap.GetPixels() + y * bitmap.RowBytes, frame.Pixels, y * frame.Stride, frame.Stride);
            return frame;
        }
        catch
        {
            // A file that cannot be read is treated as one that cannot be decoded.
            return null;
        }
    }

    /// One folder, so the subscription follows the save folder rather than the process.
    private static void Watch()
    {
        string folder = SaveLocation.CurrentFolder;
        // The same folder already has a watcher, so there is nothing to do.
        if (s_watcher is not null && s_watched == folder) return;

        s_watcher?.Dispose();
        s_watcher = null;
        // Recorded before the watcher exists, and cleared again if creating it fails, so the next
        // Watch tries once more.
        s_watched = folder;

        try
        {
            var watcher = new FileSystemWatcher(folder)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
            };

            // Any change in the folder, whoever made it, is worth a pass.
            watcher.Created += (_, _) => Indexer.Nudge();
            watcher.Changed += (_, _) => Indexer.Nudge();
            // A deletion only drops the entry; it needs no pass.
            watcher.Deleted += (_, e) => Indexer.Forget(e.FullPath);
            // The old path is dropped, and the pass picks the file up under its new name.
            watcher.Renamed += (_, e) => { Indexer.Forget(e.OldFullPath); Indexer.Nudge(); };

            // A watcher that fails stops raising events; forgetting the folder makes the next
            // Watch set up a new one.
            watcher.Error += (_, _) => s_watched = null;

            watcher.EnableRaisingEvents = true;
            s_watcher = watcher;
        }
        catch
        {
            s_watched = null;
        }
    }
}
