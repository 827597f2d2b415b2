using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using BelsaRel.Core;
using BelsaRel.Foundation;

namespace BelsaRel.Editor;

/// <summary>
/// The captures the editor's strip and the add-picture panel offer: the files in the screenshots
/// folder and the captures kept unsaved, newest first. One list is shared by every editor window;
/// while any is open, the folder is watched so the list follows what is written to it.
/// </summary>
internal sealed class RecentCaptures
{
    public static RecentCaptures Shared { get; } = new();

    /// <summary>The size a tile of the strip shows a capture at, in points.</summary>
    public static readonly Size ThumbnailSize = new(128, 72);

    /// <summary>Thumbnails already made, by file and the time it was written.</summary>
    private readonly Dictionary<(string Path, DateTime Date), Task<BitmapSource>> _thumbnails = new();
    private FileSystemWatcher _watcher;
    private string _watched;
    private int _editors;
    private bool _refreshing;
    private bool _refreshAgain;
    private DispatcherTimer _settle;

    private RecentCaptures()
    {
    }

    /// <summary>Raised on the UI thread when the list or one of its thumbnails has changed.</summary>
    public event Action Changed;

    /// <summary>The captures, newest first, at most RecentFiles.Limit of them.</summary>
    public IReadOnlyList<RecentFile> Files { get; private set; } = [];

    /// <summary>False when the screenshots folder chosen in settings can't be read.</summary>
    public bool IsAccessible { get; private set; } = true;

    /// <summary>An editor window opened: the folder is watched from the first one on.</summary>
    public void EditorOpened()
    {
        _editors++;
        Refresh();
    }

    /// <summary>An editor window closed: with the last one gone, the watching and the thumbnails go too.</summary>
    public void EditorClosed()
    {
        _editors = Math.Max(0, _editors - 1);
        if (_editors > 0) return;
        StopWatching();
        _thumbnails.Clear();
    }

    /// <summary>A kept unsaved capture was written or removed: its thumbnail is made again.</summary>
    public void UnsavedChanged(string key)
    {
        bool dropped = false;
        if (key != null)
        {
            foreach (var stale in _thumbnails.Keys.Where(k => k.Path == UnsavedCaptures.Store.RecordFolder(key)).ToList())
                dropped |= _thumbnails.Remove(stale);
        }
        // The list may stay the same (a new preview of the same capture): its tile is made again all the same.
        if (dropped) Changed?.Invoke();
        Refresh();
    }

    /// <summary>Reads the folder and the kept captures again, off the UI thread; Changed follows when they differ.</summary>
    public void Refresh()
    {
        // One reading at a time; a call during it asks for one more once it is done.
        if (_refreshing) { _refreshAgain = true; return; }
        _refreshing = true;
        string folder = SaveLocation.CurrentFolder;
        bool custom = SaveLocation.IsCustom;
        Task.Run(() => Read(folder, custom)).ContinueWith(read =>
        {
            _refreshing = false;
            var (files, accessible) = read.IsCompletedSuccessfully ? read.Result : (Files.ToList(), IsAccessible);
            Watch(accessible ? folder : null);
            bool changed = accessible != IsAccessible || !files.SequenceEqual(Files);
            Files = files;
            IsAccessible = accessible;
            if (changed) Changed?.Invoke();
            if (_refreshAgain) { _refreshAgain = false; Refresh(); }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// The files of the folder merged with the kept captures. A folder that is not there yet is
    /// only empty when it is the built-in one (nothing was saved), but out of reach when it was
    /// chosen in settings.
    /// </summary>
    private static (List<RecentFile> Files, bool Accessible) Read(string folder, bool custom)
    {
        List<RecentFile> files = [];
        bool accessible = true;
        try
        {
            if (Directory.Exists(folder)) files = RecentFiles.List(folder);
            else accessible = !custom;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            accessible = false;
        }
        List<RecentFile> unsaved = [];
        try { unsaved = UnsavedCaptures.List(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        return (RecentFiles.Merge(files, unsaved), accessible);
    }

    private void Watch(string folder)
    {
        if (_editors == 0 || folder == null) { StopWatching(); return; }
        if (_watcher != null && string.Equals(_watched, folder, StringComparison.OrdinalIgnoreCase)) return;
        StopWatching();
        try
        {
            _watcher = new FileSystemWatcher(folder)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
            };
            _watched = folder;
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            // Events come on a pool thread and in bursts (a save is a create and several writes):
            // they are gathered into one reading half a second after the last.
            void OnFolderChanged(object sender, FileSystemEventArgs e) => dispatcher.BeginInvoke(() =>
            {
                _settle ??= new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background,
                    (_, _) => { _settle.Stop(); Refresh(); }, dispatcher);
                _settle.Stop();
                _settle.Start();
            });
            _watcher.Created += OnFolderChanged;
            _watcher.Deleted += OnFolderChanged;
            _watcher.Changed += OnFolderChanged;
            _watcher.Renamed += (sender, e) => OnFolderChanged(sender, e);
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException)
        {
            StopWatching();
        }
    }

    private void StopWatching()
    {
        _watcher?.Dispose();
        _watcher = null;
        _watched = null;
        _settle?.Stop();
    }

    /// <summary>
    /// A capture's thumbnail at ThumbnailSize and the screen's <paramref name="scale"/>, made off
    /// the UI thread once per file version; null when it can't be made.
    /// </summary>
    public Task<BitmapSource> ThumbnailAsync(RecentFile file, double scale)
    {
        var key = (file.Path, file.Date);
        if (_thumbnails.TryGetValue(key, out var made)) return made;
        int width = (int)Math.Ceiling(ThumbnailSize.Width * Math.Max(scale, 1));
        int height = (int)Math.Ceiling(ThumbnailSize.Height * Math.Max(scale, 1));
        made = Task.Run(() =>
        {
            BitmapSource picture = file.UnsavedKey is { } unsaved
                ? UnsavedCaptures.Thumbnail(unsaved, width, height)
                : ShellThumbnail(file.Path, width, height);
            if (picture is { IsFrozen: false, CanFreeze: true }) picture.Freeze();
            return picture;
        });
        _thumbnails[key] = made;
        return made;
    }

    /// <summary>
    /// The shell's thumbnail of a file, as Explorer shows it (pictures, videos and GIFs alike),
    /// fitted within the size; null when the shell has none.
    /// </summary>
    public static BitmapSource ShellThumbnail(string path, int width, int height)
    {
        if (Native.SHCreateItemFromParsingName(path, 0, ref Native.ShellItemImageFactoryId, out var factory) != 0
            || factory == null)
            return null;
        try
        {
            Native.SIZE size = new() { Width = Math.Max(width, 1), Height = Math.Max(height, 1) };
            if (factory.GetImage(size, Native.SIIGBF_RESIZETOFIT | Native.SIIGBF_THUMBNAILONLY, out nint bitmap) != 0
                || bitmap == 0)
                return null;
            try
            {
                BitmapSource picture = Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                picture.Freeze();
                return picture;
            }
            finally { Native.DeleteObject(bitmap); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    /// <summary>Shows the file selected in Explorer; a kept unsaved capture shows its record's folder.</summary>
    public static void Reveal(RecentFile file)
    {
        try
        {
            ProcessStartInfo start = file.IsUnsaved
                ? new(file.Path) { UseShellExecute = true }
                : new("explorer.exe", $"/select,\"{file.Path}\"") { UseShellExecute = true };
            Process.Start(start);
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            System.Media.SystemSounds.Beep.Play();
        }
    }

    /// <summary>
    /// Copies a capture: a picture as its pixels (a kept unsaved one finished with its marks),
    /// anything else as the file, for pasting into a folder or a message.
    /// </summary>
    public static void Copy(RecentFile file)
    {
        try
        {
            if (file.UnsavedKey is { } key)
            {
                if (UnsavedCaptures.Finished(key) is { } finished) ImageExporter.Copy(finished.Image);
                else System.Media.SystemSounds.Beep.Play();
                return;
            }
            if (file.Kind == RecentFile.Kinds.Image)
            {
                BitmapDecoder decoder = BitmapDecoder.Create(new Uri(file.Path), BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);
                ImageExporter.Copy(decoder.Frames[0]);
                return;
            }
            StringCollection paths = [file.Path];
            Clipboard.SetFileDropList(paths);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException
                                          or FileFormatException or COMException or ExternalException)
        {
            System.Media.SystemSounds.Beep.Play();
        }
    }

    /// <summary>Moves a capture's file to the Recycle Bin, or removes a kept unsaved one; the list follows.</summary>
    public void MoveToRecycleBin(RecentFile file)
    {
        if (file.UnsavedKey is { } key)
        {
            UnsavedCaptures.Forget(key);
        }
        else
        {
            try
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(file.Path,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                              or OperationCanceledException)
            {
                System.Media.SystemSounds.Beep.Play();
            }
        }
        Refresh();
    }
}
