using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Channels;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Windows.Storage.Streams;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Recording;

/// <summary>
/// Records an area of a monitor, or one window, to an MP4 file in H.264 or HEVC. Pictures come
/// from desktop duplication (DXGI) or, when asked or for a window, from Windows.Graphics.Capture;
/// system sound (WASAPI loopback) and the microphone are mixed into one AAC track. The frames and
/// the sound are fed through a MediaStreamSource to a Media Foundation transcoder, which encodes
/// and writes the file as they arrive.
/// </summary>
internal sealed class VideoRecorder : IAreaRecorder
{
    /// <summary>What a take records: the sound sources, the pointer, the frame rate, the quality, and the
    /// two fallbacks the automatic format can switch on (graphics capture, H.264 only).</summary>
    public sealed record Settings(bool SystemAudio, bool Microphone, bool Cursor, int Fps, RecordingQuality Quality,
        bool GraphicsCapture, bool ForceH264);

    /// <summary>A window recorded alone, with the windows laid over it in the recording (the click and
    /// keystroke overlay, the camera), each at its place in the output.</summary>
    public sealed record WindowSource(nint Window, List<(nint Handle, Box Place)> Overlays);

    private const int AudioRate = 48000, AudioChannels = 2;

    private readonly MonitorInfo _monitor;
    private readonly Rectangle _region;
    private readonly Settings _settings;
    private readonly string _path;
    private readonly WindowSource _window;
    private readonly (int Width, int Height) _canvas;
    private readonly int _fps;
    private readonly bool _hevc;
    private readonly Dictionary<nint, Box> _overlayPlaces = new();
    private readonly TakeClock _clock = new();
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Channel<MediaStreamSample> _video;
    private readonly Channel<MediaStreamSample> _audio = Channel.CreateUnbounded<MediaStreamSample>();
    private SynchronizationContext _context;
    private Task _run;
    private IRandomAccessStream _output;
    private int _frames;
    private bool _failed;

    public event Action Started;
    public event Action<string> Failed;

    public VideoRecorder(MonitorInfo monitor, Rectangle region, Settings settings, string path, WindowSource window)
    {
        _monitor = monitor;
        _region = region;
        _settings = settings;
        _path = path;
        _window = window;
        _canvas = window != null
            ? WindowRecording.OutputSize(region.Width, region.Height)
            : VideoRules.EvenSize(region.Width, region.Height);
        _fps = Fps(settings);
        _hevc = UsesHevc(region, settings);
        if (window != null)
            foreach (var (handle, place) in window.Overlays) _overlayPlaces[handle] = place;
        // A couple of seconds of frames may wait for the encoder; past that the oldest are dropped.
        _video = Channel.CreateBounded<MediaStreamSample>(new BoundedChannelOptions(_fps * 2) { FullMode = BoundedChannelFullMode.DropOldest });
    }

    /// <summary>The frame rate asked for, held to what the encoders are fitted for.</summary>
    private static int Fps(Settings settings) => Math.Clamp(settings.Fps, 1, 60);

    /// <summary>HEVC is used where H.264 cannot hold the area at the frame rate, unless H.264 is forced.</summary>
    public static bool UsesHevc(Rectangle region, Settings settings)
    {
        var (width, height) = VideoRules.EvenSize(region.Width, region.Height);
        return !settings.ForceH264 && VideoRules.NeedsHevc(width, height, Fps(settings));
    }

    /// <summary>The size and rate the pictures are encoded at: as made with HEVC, or where H.264 must hold
    /// them, brought down until it can.</summary>
    public static (int Width, int Height, int Fps) Encoded(int width, int height, Settings settings, bool hevc)
    {
        var fps = Fps(settings);
        return hevc || !VideoRules.NeedsHevc(width, height, fps) ? (width, height, fps) : VideoRules.H264Fit(width, height, fps);
    }

    /// <summary>Moves an overlay window to its new place in the output (a window recording only).</summary>
    public void MoveOverlay(nint handle, Box place)
    {
        lock (_gate) _overlayPlaces[handle] = place;
    }

    public void Start()
    {
        _context = SynchronizationContext.Current ?? new SynchronizationContext();
        _run = Task.Run(RunAsync);
    }

    public void Pause() => _clock.Stop();

    public void Resume() => _clock.Start();

    private async Task RunAsync()
    {
        IDisposable source = null;
        AudioMix audio = null;
        try
        {
            var (width, height) = _canvas;
            var (encodedWidth, encodedHeight, fps) = Encoded(width, height, _settings, _hevc);
            if (_settings.SystemAudio || _settings.Microphone) audio = new AudioMix(_settings.SystemAudio, _settings.Microphone, AudioRate, AudioChannels);

            var video = new VideoStreamDescriptor(VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, (uint)width, (uint)height));
            var media = audio == null ? new MediaStreamSource(video)
                : new MediaStreamSource(video, new AudioStreamDescriptor(AudioEncodingProperties.CreatePcm(AudioRate, AudioChannels, 16)));

            media.BufferTime = TimeSpan.Zero;
            media.SampleRequested += (sender, args) =>
            {
                // The transcoder asks for each sample as it is ready for it; the answer waits for the
                // next frame or sound, and none (the end) once the take is finished.
                var request = args.Request;
                var queue = request.StreamDescriptor is VideoStreamDescriptor ? _video : _audio;
                var deferral = request.GetDeferral();
                _ = Task.Run(async () =>
                {
                    request.Sample = await queue.Reader.WaitToReadAsync() && queue.Reader.TryRead(out var sample) ? sample : null;
                    deferral.Complete();
                });
            };

            var profile = _hevc ? MediaEncodingProfile.CreateHevc(VideoEncodingQuality.Auto) : MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Auto);
            profile.Video.Width = (uint)encodedWidth;
            profile.Video.Height = (uint)encodedHeight;
            profile.Video.FrameRate.Numerator = (uint)fps;
            profile.Video.FrameRate.Denominator = 1;
            profile.Video.PixelAspectRatio.Numerator = profile.Video.PixelAspectRatio.Denominator = 1;
            profile.Video.Bitrate = (uint)Math.Min(uint.MaxValue,
                encodedWidth * (double)encodedHeight * fps * (_settings.Quality == RecordingQuality.High ? 0.2 : 0.1) * (_hevc ? 0.6 : 1));
            profile.Audio = audio == null ? null : AudioEncodingProperties.CreateAac(AudioRate, AudioChannels, 192000);

            _output = await (await VideoExport.CreateFileAsync(_path)).OpenAsync(FileAccessMode.ReadWrite);
            var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = true, AlwaysReencode = true };
            var prepared = await transcoder.PrepareMediaStreamSourceTranscodeAsync(media, _output, profile);
            if (!prepared.CanTranscode)
                throw new InvalidOperationException(prepared.FailureReason == TranscodeFailureReason.CodecNotFound
                    ? Strings.Recording_NoEncoder : Strings.Recording_DidNotStart);
            var transcode = prepared.TranscodeAsync().AsTask();

            source = _window != null || _settings.GraphicsCapture ? CaptureSource.Open(this) : new DuplicationSource(_monitor, _region, _settings.Cursor);
            audio?.Start();
            _clock.Start();

            var frame = TimeSpan.FromSeconds(1.0 / fps);
            var next = TimeSpan.Zero;
            var heard = Stopwatch.StartNew();
            long soundWanted = 0, soundWritten = 0;
            var canvas = new byte[width * height * 4];
            while (!_stop.IsCancellationRequested && !transcode.IsCompleted)
            {
                if (!_clock.Paused && _clock.Elapsed >= next)
                {
                    var at = _clock.Elapsed;
                    if (await Compose(source, canvas))
                    {
                        var sample = MediaStreamSample.CreateFromBuffer(((byte[])canvas.Clone()).AsBuffer(), at);
                        sample.Duration = frame;
                        _video.Writer.TryWrite(sample);
                        if (Interlocked.Increment(ref _frames) == 1) Post(() => Started?.Invoke());
                    }
                    next = TakeClock.NextFrame(next, at, frame);
                }
                if (audio != null)
                {
                    // The sound is taken by the wall clock; what falls in a pause is read and dropped.
                    var wanted = (long)(heard.Elapsed.TotalSeconds * AudioRate) - soundWanted;
                    if (wanted > 0)
                    {
                        var pcm = audio.Read((int)wanted);
                        soundWanted += wanted;
                        if (!_clock.Paused && _frames > 0)
                        {
                            var sample = MediaStreamSample.CreateFromBuffer(pcm.AsBuffer(), TimeSpan.FromSeconds(soundWritten / (double)AudioRate));
                            sample.Duration = TimeSpan.FromSeconds(wanted / (double)AudioRate);
                            _audio.Writer.TryWrite(sample);
                            soundWritten += wanted;
                        }
                    }
                }
                try { await Task.Delay(4, _stop.Token); }
                catch (OperationCanceledException) { }
            }
            _video.Writer.TryComplete();
            _audio.Writer.TryComplete();
            await transcode;
        }
        catch (Exception ex)
        {
            _video.Writer.TryComplete();
            _audio.Writer.TryComplete();
            if (!_discarding && !_failed)
            {
                _failed = true;
                var message = ex is OutOfMemoryException ? Strings.Recording_OutOfMemory : ex.Message;
                Post(() => Failed?.Invoke(message));
            }
            throw;
        }
        finally
        {
            audio?.Dispose();
            source?.Dispose();
            _output?.Dispose();
        }
    }

    private volatile bool _discarding;

    /// <summary>Draws the current picture into the canvas; false while there is none yet.</summary>
    private async Task<bool> Compose(IDisposable source, byte[] canvas)
    {
        var (width, height) = _canvas;
        if (source is DuplicationSource duplication)
            return duplication.Grab(canvas, width, height);
        var capture = (CaptureSource)source;
        if (await capture.Main.LatestAsync() is not var (pixels, w, h))
            return false;
        if (_window == null)
        {
            // A monitor capture: the area is cut out of it.
            var left = _region.X - _monitor.Bounds.X;
            var top = _region.Y - _monitor.Bounds.Y;
            var from = Math.Max(0, left);
            var to = Math.Min(w, left + width);
            for (var y = 0; y < height && to > from; y++)
            {
                var row = top + y;
                if (row < 0 || row >= h) continue;
                System.Buffer.BlockCopy(pixels, (row * w + from) * 4, canvas, (y * width + from - left) * 4, (to - from) * 4);
            }
            return true;
        }
        // A window is fitted into the output and centred, as its overlays were placed for.
        Array.Clear(canvas);
        var (scale, x, y0) = WindowRecording.Fit(new Box(0, 0, w, h), (width, height));
        ScreenPixels.Draw(canvas, width, height, pixels, w, h, x, y0, w * scale, h * scale, false);
        foreach (var (handle, overlay) in capture.Overlays)
        {
            // A closed or hidden overlay (the camera put away) is left out, not frozen at its last picture.
            if (!Native.IsWindowVisible(handle)) continue;
            Box place;
            lock (_gate) place = _overlayPlaces.TryGetValue(handle, out var p) ? p : default;
            if (await overlay.LatestAsync() is var (o, ow, oh))
                ScreenPixels.Draw(canvas, width, height, o, ow, oh, place.X, place.Y, place.Width, place.Height, true);
        }
        return true;
    }

    private void Post(Action action) => _context.Post(_ => action(), null);

    public async Task<string> FinishAsync(IProgress<double>? progress)
    {
        _stop.Cancel();
        try { await _run; }
        catch (Exception) when (_frames == 0) { throw new InvalidOperationException(Strings.Recording_NothingRecorded); }
        if (_frames == 0) throw new InvalidOperationException(Strings.Recording_NothingRecorded);
        progress?.Report(1);
        return _path;
    }

    public async Task DiscardAsync()
    {
        _discarding = true;
        _stop.Cancel();
        try { if (_run != null) await _run; }
        catch (Exception) { }
        RecordingStore.Delete(_path);
    }

    /// <summary>The monitor through DXGI desktop duplication: each new desktop picture is copied to a
    /// texture the processor can read, and the area is read out of it.</summary>
    private sealed class DuplicationSource : IDisposable
    {
        private readonly Rectangle _area;
        private readonly bool _cursor;
        private readonly Vortice.DXGI.IDXGIOutput1 _output;
        private readonly Vortice.Direct3D11.ID3D11Device _device;
        private readonly Vortice.Direct3D11.ID3D11DeviceContext _context;
        private readonly Rectangle _monitor;
        private Vortice.DXGI.IDXGIOutputDuplication _duplication;
        private Vortice.Direct3D11.ID3D11Texture2D _staging;
        private bool _hasPicture;

        public DuplicationSource(MonitorInfo monitor, Rectangle region, bool cursor)
        {
            _area = region;
            _monitor = monitor.Bounds;
            _cursor = cursor;
            using var factory = Vortice.DXGI.DXGI.CreateDXGIFactory1<Vortice.DXGI.IDXGIFactory1>();
            for (uint a = 0; _output == null && factory.EnumAdapters1(a, out var adapter).Success; a++)
            {
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                {
                    if (string.Equals(output.Description.DeviceName, monitor.DeviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        _output = output.QueryInterface<Vortice.DXGI.IDXGIOutput1>();
                        Vortice.Direct3D11.D3D11.D3D11CreateDevice(adapter, Vortice.Direct3D.DriverType.Unknown,
                            Vortice.Direct3D11.DeviceCreationFlags.BgraSupport, null, out _device, out _context).CheckError();
                    }
                    output.Dispose();
                    if (_output != null) break;
                }
                adapter.Dispose();
            }
            if (_output == null) throw new InvalidOperationException(Strings.Recording_DidNotStart);
            _duplication = _output.DuplicateOutput(_device);
        }

        public bool Grab(byte[] canvas, int width, int height)
        {
            // A mode change or a secure desktop ends the duplication; a new one picks up after it
            // (while the secure desktop is up it cannot be made, and the last picture is kept).
            if (_duplication == null)
            {
                try { _duplication = _output.DuplicateOutput(_device); }
                catch (SharpGen.Runtime.SharpGenException) { return _hasPicture && Read(canvas, width, height); }
            }
            var result = _duplication.AcquireNextFrame(0, out var info, out var resource);
            if (result.Code == Vortice.DXGI.ResultCode.AccessLost.Code)
            {
                _duplication.Dispose();
                _duplication = null;
            }
            else if (result.Success)
            {
                try
                {
                    if (info.LastPresentTime != 0 || !_hasPicture)
                    {
                        using var texture = resource.QueryInterface<Vortice.Direct3D11.ID3D11Texture2D>();
                        if (_staging == null)
                        {
                            var description = texture.Description;
                            description.Usage = Vortice.Direct3D11.ResourceUsage.Staging;
                            description.BindFlags = Vortice.Direct3D11.BindFlags.None;
                            description.CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.Read;
                            description.MiscFlags = Vortice.Direct3D11.ResourceOptionFlags.None;
                            _staging = _device.CreateTexture2D(description);
                        }
                        _context.CopyResource(_staging, texture);
                        _hasPicture = true;
                    }
                }
                finally
                {
                    resource.Dispose();
                    _duplication.ReleaseFrame();
                }
            }
            else if (result.Code != Vortice.DXGI.ResultCode.WaitTimeout.Code)
                result.CheckError();
            return _hasPicture && Read(canvas, width, height);
        }

        /// <summary>Reads the area out of the last picture, with the pointer drawn in when asked.</summary>
        private bool Read(byte[] canvas, int width, int height)
        {
            var map = _context.Map(_staging, 0, Vortice.Direct3D11.MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                var left = _area.X - _monitor.X;
                var top = _area.Y - _monitor.Y;
                var rows = Math.Min(height, _monitor.Height - top);
                var bytes = Math.Min(width, _monitor.Width - left) * 4;
                for (var y = 0; y < rows; y++)
                    Marshal.Copy(map.DataPointer + (nint)((top + y) * (long)map.RowPitch + left * 4), canvas, y * width * 4, bytes);
            }
            finally
            {
                _context.Unmap(_staging, 0);
            }
            // Duplication leaves the pointer out of the picture; it is drawn in as the screen shows it.
            if (_cursor) ScreenPixels.PaintCursor(canvas, width, height, _area.X, _area.Y);
            return true;
        }

        public void Dispose()
        {
            _staging?.Dispose();
            _duplication?.Dispose();
            _context?.Dispose();
            _device?.Dispose();
            _output?.Dispose();
        }
    }

    /// <summary>Windows.Graphics.Capture: the monitor, or the recorded window and each of its overlay windows.</summary>
    private sealed class CaptureSource : IDisposable
    {
        public GraphicsCapture Main { get; private init; }
        public List<(nint Handle, GraphicsCapture Capture)> Overlays { get; } = new();

        public static CaptureSource Open(VideoRecorder recorder)
        {
            var device = GraphicsCapture.CreateDevice();
            if (recorder._window is not { } window)
                return new CaptureSource { Main = new GraphicsCapture(device, GraphicsCapture.ForMonitor(recorder._monitor.Handle), recorder._settings.Cursor) };
            var source = new CaptureSource { Main = new GraphicsCapture(device, GraphicsCapture.ForWindow(window.Window), recorder._settings.Cursor) };
            foreach (var (handle, _) in window.Overlays)
                source.Overlays.Add((handle, new GraphicsCapture(device, GraphicsCapture.ForWindow(handle), false)));
            return source;
        }

        public void Dispose()
        {
            Main?.Dispose();
            foreach (var (_, capture) in Overlays) capture.Dispose();
        }
    }

    /// <summary>WASAPI: the sound playing (loopback) and the default microphone, each brought to one rate
    /// and channel count and mixed, read out as 16-bit PCM.</summary>
    private sealed class AudioMix : IDisposable
    {
        private readonly List<NAudio.CoreAudioApi.WasapiCapture> _inputs = new();
        private readonly NAudio.Wave.SampleProviders.MixingSampleProvider _mixer;
        private readonly int _channels;

        public AudioMix(bool system, bool microphone, int rate, int channels)
        {
            _channels = channels;
            _mixer = new NAudio.Wave.SampleProviders.MixingSampleProvider(NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(rate, channels)) { ReadFully = true };
            if (system) Add(new NAudio.Wave.WasapiLoopbackCapture(), rate);
            if (microphone) Add(new NAudio.CoreAudioApi.WasapiCapture(), rate);
        }

        private void Add(NAudio.CoreAudioApi.WasapiCapture input, int rate)
        {
            // Silence where a source has nothing (loopback sends nothing while no sound plays).
            var buffer = new NAudio.Wave.BufferedWaveProvider(input.WaveFormat) { DiscardOnBufferOverflow = true, ReadFully = true };
            input.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            NAudio.Wave.ISampleProvider samples = NAudio.Wave.WaveExtensionMethods.ToSampleProvider(buffer);
            if (samples.WaveFormat.Channels == 1 && _channels == 2)
                samples = new NAudio.Wave.SampleProviders.MonoToStereoSampleProvider(samples);
            else if (samples.WaveFormat.Channels != _channels)
            {
                var multiplex = new NAudio.Wave.SampleProviders.MultiplexingSampleProvider(new[] { samples }, _channels);
                for (var c = 0; c < _channels; c++) multiplex.ConnectInputToOutput(Math.Min(c, samples.WaveFormat.Channels - 1), c);
                samples = multiplex;
            }
            if (samples.WaveFormat.SampleRate != rate)
                samples = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(samples, rate);
            _mixer.AddMixerInput(samples);
            _inputs.Add(input);
        }

        public void Start()
        {
            foreach (var input in _inputs) input.StartRecording();
        }

        /// <summary>The next <paramref name="frames"/> frames of the mix.</summary>
        public byte[] Read(int frames)
        {
            var floats = new float[frames * _channels];
            _mixer.Read(floats.AsSpan());
            var pcm = new byte[floats.Length * 2];
            for (var i = 0; i < floats.Length; i++)
            {
                var value = (short)(Math.Clamp(floats[i], -1f, 1f) * short.MaxValue);
                pcm[i * 2] = (byte)value;
                pcm[i * 2 + 1] = (byte)(value >> 8);
            }
            return pcm;
        }

        public void Dispose()
        {
            foreach (var input in _inputs)
            {
                try { input.StopRecording(); } catch (Exception) { }
                input.Dispose();
            }
        }
    }
}
