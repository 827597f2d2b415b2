using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Editing;
using Windows.Storage;

namespace BelsaRel.Recording;

/// <summary>
/// Reading a recorded video back: its length and size, pictures at even steps through it, and
/// the part between two times turned into a GIF. The video is opened as a Windows.Media.Editing
/// clip, whose pictures Media Foundation decodes.
/// </summary>
internal static class VideoExport
{
    /// <summary>What a video is: how long it runs and its size in pixels.</summary>
    public sealed record Info(TimeSpan Duration, int Width, int Height);

    /// <summary>The video's facts and <paramref name="count"/> pictures, the first at its start and the
    /// rest at even steps through it.</summary>
    public static async Task<(Info Info, IReadOnlyList<BitmapSource> Frames)> ReadAsync(string path, int count)
    {
        var (composition, info) = await OpenAsync(path);
        var frames = new List<BitmapSource>();
        for (var i = 0; i < count; i++)
        {
            var at = TimeSpan.FromTicks(info.Duration.Ticks * i / Math.Max(1, count));
            var bitmap = await PictureAsync(composition, at, info.Width, info.Height);
            frames.Add(ToBitmap(bitmap));
        }
        return (info, frames);
    }

    /// <summary>
    /// Writes the video from <paramref name="from"/> to <paramref name="to"/> as a GIF of
    /// <paramref name="fps"/> pictures a second, at its size in DIPs for <paramref name="scale"/> and no
    /// wider than <paramref name="maxWidth"/>. Progress runs from 0 to 1.
    /// </summary>
    public static async Task ToGifAsync(string video, TimeSpan from, TimeSpan to, string gif, int fps, int maxWidth, double scale,
        IProgress<double>? progress, CancellationToken cancel)
    {
        var (composition, info) = await OpenAsync(video);
        var (width, height) = GifRecorder.OutputSize(info.Width, info.Height, scale, maxWidth);
        var step = TimeSpan.FromSeconds(1.0 / Math.Max(1, fps));
        var count = Math.Max(1, (int)Math.Ceiling((to - from) / step));
        using var writer = await GifWriter.CreateAsync(gif);
        try
        {
            for (var i = 0; i < count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                var bitmap = await PictureAsync(composition, from + step * i, width, height);
                var pixels = Pixels(bitmap);
                // Each picture is shown until the next one's time, the last until the end.
                var end = i == count - 1 ? to - from : step * (i + 1);
                await writer.AddFrameAsync(pixels, bitmap.PixelWidth, bitmap.PixelHeight, end);
                progress?.Report((i + 1) / (double)count);
            }
            await writer.FinishAsync();
        }
        catch
        {
            writer.Dispose();
            RecordingStore.Delete(gif);
            throw;
        }
    }

    /// <summary>An empty file at the path (the folder made first, an older file replaced), for the WinRT writers.</summary>
    public static async Task<StorageFile> CreateFileAsync(string path)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var folder = await StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(full));
        return await folder.CreateFileAsync(Path.GetFileName(full), CreationCollisionOption.ReplaceExisting);
    }

    private static async Task<(MediaComposition, Info)> OpenAsync(string path)
    {
        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
        var clip = await MediaClip.CreateFromFileAsync(file);
        var composition = new MediaComposition();
        composition.Clips.Add(clip);
        var properties = clip.GetVideoEncodingProperties();
        return (composition, new Info(clip.OriginalDuration, (int)properties.Width, (int)properties.Height));
    }

    private static async Task<SoftwareBitmap> PictureAsync(MediaComposition composition, TimeSpan at, int width, int height)
    {
        using var stream = await composition.GetThumbnailAsync(at, width, height, VideoFramePrecision.NearestFrame);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
    }

    private static byte[] Pixels(SoftwareBitmap bitmap)
    {
        var pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        bitmap.CopyToBuffer(pixels.AsBuffer());
        return pixels;
    }

    /// <summary>A frozen WPF copy of a BGRA picture, safe to hand between threads.</summary>
    public static BitmapSource ToBitmap(SoftwareBitmap bitmap)
    {
        var source = BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, PixelFormats.Bgra32, null,
            Pixels(bitmap), bitmap.PixelWidth * 4);
        source.Freeze();
        return source;
    }
}
