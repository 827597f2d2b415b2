using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace BelsaRel.Recording;

/// <summary>
/// A webcam's pictures through Windows.Media.Capture: a MediaCapture on the chosen camera and a
/// frame reader on its colour stream, each picture converted to BGR32 and handed over on the
/// thread that started the feed (the dispatcher).
/// </summary>
internal sealed class CameraFeed
{
    /// <summary>One picture: 4 bytes a pixel (the fourth unused), rows top-down without padding.</summary>
    public sealed record Frame(int Width, int Height, byte[] Pixels);

    private MediaCapture _capture;
    private MediaFrameReader _reader;
    private int _busy;

    /// <summary>The cameras on the system: the id Preferences.CameraDeviceId keeps, and the name to show.</summary>
    public static async Task<IReadOnlyList<(string Id, string Name)>> CamerasAsync()
    {
        var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
        return devices.Select(d => (d.Id, d.Name)).ToList();
    }

    /// <summary>
    /// Starts the camera (null or empty: the first one), with the stream whose width is nearest
    /// <paramref name="width"/>. False when there is no camera or it cannot be opened (in use, or
    /// access denied).
    /// </summary>
    public async Task<bool> StartAsync(string deviceId, int width, Action<Frame> frames)
    {
        await StopAsync();
        var context = SynchronizationContext.Current ?? new SynchronizationContext();
        try
        {
            // No id, or the settings' empty "automatic" one, takes the first camera.
            if (string.IsNullOrEmpty(deviceId)) deviceId = (await CamerasAsync()).Select(c => c.Id).FirstOrDefault();
            if (deviceId == null) return false;
            var capture = new MediaCapture();
            _capture = capture;
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = deviceId,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
            });
            var source = capture.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color);
            if (source == null) return false;
            var format = source.SupportedFormats
                .Where(f => f.VideoFormat.Width > 0)
                .OrderBy(f => Math.Abs((int)f.VideoFormat.Width - width))
                .ThenByDescending(f => f.FrameRate.Denominator == 0 ? 0 : f.FrameRate.Numerator / (double)f.FrameRate.Denominator)
                .FirstOrDefault();
            if (format != null) await source.SetFormatAsync(format);
            var reader = await capture.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8);
            _reader = reader;
            reader.FrameArrived += (r, _) =>
            {
                // A picture that arrives while the last is still on its way is dropped.
                if (Interlocked.Exchange(ref _busy, 1) == 1) return;
                using var arrived = r.TryAcquireLatestFrame();
                var bitmap = arrived?.VideoMediaFrame?.SoftwareBitmap;
                if (bitmap == null) { _busy = 0; return; }
                using var bgra = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
                var pixels = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
                bgra.CopyToBuffer(pixels.AsBuffer());
                var frame = new Frame(bgra.PixelWidth, bgra.PixelHeight, pixels);
                context.Post(_ =>
                {
                    _busy = 0;
                    if (_reader == r) frames(frame);
                }, null);
            };
            return await reader.StartAsync() == MediaFrameReaderStartStatus.Success;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            await StopAsync();
            return false;
        }
    }

    /// <summary>Stops the camera; nothing is handed over after this.</summary>
    public async Task StopAsync()
    {
        var reader = _reader;
        var capture = _capture;
        _reader = null;
        _capture = null;
        if (reader != null)
        {
            try { await reader.StopAsync(); }
            catch (Exception) { }
            reader.Dispose();
        }
        capture?.Dispose();
    }
}
