using BelsaRel.Resources;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Recording;

/// <summary>
/// Records an area of the screen straight into a GIF: the screen is taken <c>fps</c> times a
/// second, brought down to its size in DIPs (and no wider than the width limit), and each picture
/// goes to <see cref="GifWriter"/> with the time it is shown until, which GifClock turns into delays.
/// </summary>
internal sealed class GifRecorder : IAreaRecorder
{
    private readonly Rectangle _region;
    private readonly int _fps;
    private readonly bool _cursor;
    private readonly string _path;
    private readonly (int Width, int Height) _output;
    private readonly TakeClock _clock = new();
    private readonly CancellationTokenSource _stop = new();
    private SynchronizationContext _context;
    private Task _loop;
    private GifWriter _writer;
    private int _frames;

    public event Action Started;
    public event Action<string> Failed;

    public GifRecorder(Rectangle region, double scale, int fps, int maxWidth, bool cursor, string path)
    {
        _region = region;
        _fps = Math.Max(1, fps);
        _cursor = cursor;
        _path = path;
        _output = OutputSize(region.Width, region.Height, scale, maxWidth);
    }

    /// <summary>
    /// A GIF is made at its size in DIPs, so a 1500-pixel area at scale 1.5 is 1000 wide, and then
    /// narrowed to the width limit keeping its shape.
    /// </summary>
    public static (int Width, int Height) OutputSize(int width, int height, double scale, int maxWidth) =>
        Core.GifWriter.FitWidth(
            Math.Max(1, (int)Math.Round(width / scale)),
            Math.Max(1, (int)Math.Round(height / scale)),
            maxWidth);

    public void Start()
    {
        _context = SynchronizationContext.Current ?? new SynchronizationContext();
        _loop = Task.Run(RunAsync);
    }

    public void Pause() => _clock.Stop();

    public void Resume() => _clock.Start();

    private async Task RunAsync()
    {
        try
        {
            _writer = await GifWriter.CreateAsync(_path);
            _clock.Start();
            var interval = TimeSpan.FromSeconds(1.0 / _fps);
            var next = TimeSpan.Zero;
            byte[] pending = null;
            while (!_stop.IsCancellationRequested)
            {
                if (!_clock.Paused && _clock.Elapsed >= next)
                {
                    var now = _clock.Elapsed;
                    // The picture before this one is shown until now, so it is written only now.
                    if (pending != null) await Add(pending, now);
                    var screen = Capturing.ScreenCapture.Grab(_region, _cursor);
                    pending = ScreenPixels.Resize(screen.Pixels, screen.Width, screen.Height, _output.Width, _output.Height);
                    if (_frames == 0 && next == TimeSpan.Zero) Post(() => Started?.Invoke());
                    next = TakeClock.NextFrame(next, now, interval);
                }
                try { await Task.Delay(5, _stop.Token); }
                catch (OperationCanceledException) { }
            }
            if (pending != null) await Add(pending, _clock.Elapsed);
        }
        catch (Exception ex) when (!_stop.IsCancellationRequested)
        {
            Post(() => Failed?.Invoke(ex.Message));
            throw;
        }
    }

    private async Task Add(byte[] bgra, TimeSpan frameEnd)
    {
        await _writer.AddFrameAsync(bgra, _output.Width, _output.Height, frameEnd);
        _frames++;
    }

    private void Post(Action action) => _context.Post(_ => action(), null);

    public async Task<string> FinishAsync(IProgress<double>? progress)
    {
        progress?.Report(0);
        _stop.Cancel();
        try
        {
            await _loop;
            if (_frames == 0) throw new InvalidOperationException(Strings.Recording_NothingRecorded);
            await _writer.FinishAsync();
        }
        finally
        {
            _writer?.Dispose();
        }
        progress?.Report(1);
        return _path;
    }

    public async Task DiscardAsync()
    {
        _stop.Cancel();
        try { if (_loop != null) await _loop; }
        catch (Exception) { }
        _writer?.Dispose();
        RecordingStore.Delete(_path);
    }
}
