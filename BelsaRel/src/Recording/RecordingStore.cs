using System.Collections.Specialized;
using System.IO;
using BelsaRel.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace BelsaRel.Recording;

/// <summary>
/// Where recordings live: each take is written to a file of its own in a working folder, the
/// finished one is read into a <see cref="Foundation.Recording"/>, and delivery copies it to the
/// clipboard or the screenshots folder.
/// </summary>
internal static class RecordingStore
{
    /// <summary>The working folder takes are written to before they are delivered.</summary>
    public static string Folder => Path.Combine(AppInfo.TemporaryRoot, "BelsaRel", "Recordings");

    /// <summary>"Recording 2025-03-14 09-26-53.mp4": named as screenshots are, by the date the recording began.</summary>
    public static string FileName(string extension, DateTime date) =>
        "Recording " + date.ToString("yyyy-MM-dd HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture) + "." + extension;

    /// <summary>A path in the working folder no file holds yet; a second take of the same moment gets " (2)" and so on.</summary>
    public static string NewFile(string extension, DateTime date)
    {
        Directory.CreateDirectory(Folder);
        return Free(Folder, FileName(extension, date));
    }

    /// <summary>The name in the folder, numbered past the files already there.</summary>
    public static string Free(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{stem} ({n}){extension}");
        return path;
    }

    /// <summary>Reads the finished file: its length, pixel size and first picture. A format of Auto
    /// made an MP4, so it is kept as Video.</summary>
    public static async Task<Foundation.Recording> MakeAsync(string file, RecordingFormat format, double scale, DateTime date)
    {
        if (format == RecordingFormat.Auto) format = RecordingFormat.Video;
        if (format == RecordingFormat.Gif)
        {
            var (duration, width, height, first) = await ReadGifAsync(file);
            return new Foundation.Recording(file, format, scale, date) { Duration = duration, Width = width, Height = height, Thumbnail = first };
        }
        var (info, frames) = await VideoExport.ReadAsync(file, 1);
        return new Foundation.Recording(file, format, scale, date)
        {
            Duration = info.Duration,
            Width = info.Width,
            Height = info.Height,
            Thumbnail = frames.Count > 0 ? frames[0] : null,
        };
    }

    /// <summary>A GIF's length is the sum of its frames' delays (in 10 ms units).</summary>
    private static async Task<(TimeSpan, int, int, System.Windows.Media.Imaging.BitmapSource)> ReadGifAsync(string file)
    {
        var storage = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(file));
        using var stream = await storage.OpenReadAsync();
        var decoder = await BitmapDecoder.CreateAsync(BitmapDecoder.GifDecoderId, stream);
        long hundredths = 0;
        for (uint i = 0; i < decoder.FrameCount; i++)
        {
            var frame = await decoder.GetFrameAsync(i);
            var properties = await frame.BitmapProperties.GetPropertiesAsync(new[] { "/grctlext/Delay" });
            if (properties.TryGetValue("/grctlext/Delay", out var delay) && delay.Value is ushort value) hundredths += value;
        }
        var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        var first = VideoExport.ToBitmap(bitmap);
        return (TimeSpan.FromMilliseconds(hundredths * 10), (int)decoder.PixelWidth, (int)decoder.PixelHeight, first);
    }

    /// <summary>Deletes a take's file; one already gone or still held is left alone.</summary>
    public static void Delete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Puts the recording's file on the clipboard, as Explorer's Copy does.</summary>
    public static void Copy(Foundation.Recording recording) =>
        Clipboard.SetFileDropList(new StringCollection { Path.GetFullPath(recording.Path) });

    /// <summary>Copies the recording into the screenshots folder under its own name; returns the copy's path.</summary>
    public static string Save(Foundation.Recording recording)
    {
        var folder = SaveLocation.EnsureFolder();
        var path = Free(folder, Path.GetFileName(recording.Path));
        File.Copy(recording.Path, path);
        return path;
    }
}
