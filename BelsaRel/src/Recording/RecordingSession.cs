/*
 * Runs one screen or window recording from setup through countdown, capture and saving, as a small
 * state machine held in _phase. Begin shows the frame and bar, Start runs the optional countdown,
 * and BeginRecording then builds a GIF or video recorder for the region or window. Stop, Discard
 * and Fail all end in End, which closes every surface and hands the result, or null, to the
 * completion callback. An attempt counter, bumped whenever a recorder is dropped, makes late
 * Started and Failed events from an old recorder harmless. Restarts and automatic fallbacks swap
 * the recorder through ReplaceRecorder, while a dispatcher timer pushes elapsed time to the bar
 * and to Progress.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.QuickAccess;
using BelsaRel.Resources;
using Color = System.Windows.Media.Color;

namespace BelsaRel.Recording;

/// One recording attempt, from the first move of the frame to the finished video or GIF. <br/>
/// The session owns the screen surfaces (region frame, control bar, camera and overlay), the <see
/// cref="IAreaRecorder"/> and the elapsed clock. <see cref="Begin"/> starts setup; setup ends in
/// exactly one of <see cref="Stop"/>, <see cref="Discard"/> or <see cref="Fail"/> (all from the
/// dispatcher thread).
public sealed class RecordingSession
{
    /// <summary>
    /// Period after the clock restarts during which a failure of an Auto-format take still tries a
    /// codec or capture fallback instead of ending the session.
    /// </summary>
    private static readonly TimeSpan FallbackWindow = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Phases move forward in declaration order; Recording can be re-entered by a new take, and
    /// Ended is final, with every ending path checking for it.
    /// </summary>
    private enum Phase
    {
        Setup,
        Countdown,
        Recording,
        Finishing,
        Ended
    }

    private readonly MonitorInfo _monitor;
    private Rectangle _region;
    private readonly nint _window;
    private WindowFollower _follower;
    /// <summary>
    /// Set in WindowSource from the window size and read by Place to map overlay bounds into the
    /// video frame.
    /// </summary>
    private (double Width, double Height) _output;
    /// <summary>
    /// True for window recordings in GIF format: the recorder writes an MP4, and Stop converts it
    /// to a GIF afterwards.
    /// </summary>
    private bool _gifFromVideo;
    private readonly Action<BelsaRel.Foundation.Recording> _completion;

    private Phase _phase = Phase.Setup;
    private RegionFrameWindow _frame;
    private RecordingControlBar _bar;
    private CountdownWindow _countdown;
    private DispatcherTimer _ticker, _countdownTimer;
    private int _remaining;
    private IAreaRecorder _recorder;
    private RecordingFormat _format;
    private bool _paused;
    /// <summary>
    /// Bumped each time a recorder is created or dropped; recorder callbacks compare the value they
    /// captured at creation and return if it no longer matches.
    /// </summary>
    private int _attempt;
    /// <summary>
    /// Fallback flags set by RecorderFailed; they stay set for later takes in this session because
    /// VideoSettings reads them each time.
    /// </summary>
    private bool _useGraphicsCapture, _forceH264;
    private bool _captureStarted;
    /// <summary>
    /// _restarting is true while ReplaceRecorder waits for the old recorder to be discarded;
    /// _stopAfterRestart records a Stop requested during that wait.
    /// </summary>
    private bool _restarting, _stopAfterRestart;
    private readonly DateTime _date = DateTime.Now;
    private readonly Stopwatch _clock = new();
    private string _lastProgress;
    private RecordingOverlay _overlay;
    private CameraBubble _camera;

    /// Elapsed time while recording; null once the session ends.
    public event Action<string> Progress;

    public RecordingSession(MonitorInfo monitor, Rectangle region, Action<BelsaRel.Foundation.Recording> completion, nint window = 0)
    {
        _window = window;
        _monitor = monitor;
        // Example: region (-10,0,100,100) on a monitor at (0,0,1920,1080) becomes (0,0,90,100); an
        // intersection under 2 pixels in either direction records the whole monitor, and window
        // recordings keep the given region as is.
        var intersection = Rectangle.Intersect(region, monitor.Bounds);
        _region = window != 0 ? region
            : intersection.Width >= 2 && intersection.Height >= 2 ? intersection
            : monitor.Bounds;
        _completion = completion;
    }

    public bool IsRecording => _phase == Phase.Recording;
    public bool IsSettingUp => _phase is Phase.Setup or Phase.Countdown;

    /// Aborts setup or countdown without producing a recording.
    public void Cancel()
    {
        if (IsSettingUp) Discard();
    }

    /// Shows the frame and the setup control bar. (Nothing is captured yet.)
    public void Begin()
    {
        // A second Begin, or one after setup has moved on, does nothing.
        if (_frame != null || _phase != Phase.Setup)
            return;
        var bounds = Rectangle.Intersect(_region, _monitor.Bounds);
        _frame = new RegionFrameWindow(_monitor, bounds, RegionFrameWindow.FrameStyle.Dimmed);
        _frame.Show();
        _bar = new RecordingControlBar(_monitor, bounds, new RecordingControlBar.Actions(Start, Discard, TogglePause, Restart, Stop));
        _bar.ShowSetup();
        _bar.Show();
        // CloseWindows removes this handler, so every ending path unhooks it.
        Preferences.Shared.PropertyChanged += PreferenceChanged;
        if (Preferences.Shared.RecordShowCamera) ShowCamera();
        if (_window != 0)
        {
            // The follower keeps _region, the overlay and the camera aligned with the target
            // window, and its Closed event ends the session.
            _follower = new WindowFollower(_window, _region);
            _follower.Moved += WindowMoved;
            _follower.Closed += WindowClosed;
        }
    }

    /// Handles the recording shortcut: starts during setup, stops while recording. Ignored otherwise.
    public void ShortcutPressed()
    {
        switch (_phase)
        {
            case Phase.Setup: Start(); break;
            case Phase.Recording: Stop(); break;
        }
    }

    private void Start()
    {
        if (_phase != Phase.Setup)
            return;
        // Countdown length in seconds; zero or less starts capture immediately.
        var delay = Preferences.Shared.RecordingCountdown;
        if (delay <= 0)
        {
            BeginRecording();
            return;
        }
        _phase = Phase.Countdown;
        _remaining = delay;
        _bar?.ShowCountdown(delay);
        _countdown = new CountdownWindow(_monitor, Rectangle.Intersect(_region, _monitor.Bounds), delay);
        _countdown.Show();
        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += (_, _) => CountdownTick();
        _countdownTimer.Start();
    }

    /// <summary>
    /// Example with delay 3: the window shows 3, the first two ticks show 2 and 1, and the third
    /// tick starts recording rather than showing 0.
    /// </summary>
    private void CountdownTick()
    {
        if (_phase != Phase.Countdown)
            return;
        if (_remaining > 1)
        {
            _remaining--;
            _bar?.ShowCountdown(_remaining);
            _countdown?.ShowNumber(_remaining);
            return;
        }
        StopCountdown();
        BeginRecording();
    }

    private void StopCountdown()
    {
        _countdownTimer?.Stop();
        _countdownTimer = null;
        if (_countdown != null) WindowClosing.CloseSafely(_countdown);
        _countdown = null;
    }

    private void BeginRecording()
    {
        // Reached both after the countdown and from ReplaceRecorder while already Recording, so
        // only finishing or ended sessions are refused.
        if (_phase is Phase.Finishing or Phase.Ended)
            return;
        var preferences = Preferences.Shared;
        _format = preferences.RecordingFormat;
        // Every video recorder needs Media Foundation, including window GIFs that record an MP4
        // first; only region GIFs skip the check. End runs before the alert so the session is
        // already closed.
        if (_window != 0 || _format != RecordingFormat.Gif)
        {
            if (!MediaFoundation.IsPresent) { End(null); Alert.Show(MediaFoundation.MissingMessage(MediaFoundation.IsServer), _monitor); return; }
        }
        _phase = Phase.Recording;
        _paused = false;
        _captureStarted = false;
        // The local copy is what the recorder's handlers below compare against _attempt.
        var attempt = ++_attempt;
        // Window recordings remove the frame; region recordings keep it and switch it to the
        // recording style.
        if (_window != 0)
        {
            if (_frame != null) WindowClosing.CloseSafely(_frame);
            _frame = null;
        }
        else if (_frame != null)
            _frame.Appearance = RegionFrameWindow.FrameStyle.Recording;
        StartOverlay();
        PinWindow.SetRecording(true);

        IAreaRecorder recorder = null;
        try
        {
            _gifFromVideo = _window != 0 && _format == RecordingFormat.Gif;
            recorder = _window != 0
                ? new VideoRecorder(_monitor, _region, VideoSettings(preferences), RecordingStore.NewFile("mp4", _date), WindowSource())
                : _format == RecordingFormat.Gif
                    ? new GifRecorder(_region, _monitor.Scale, preferences.GifFps, preferences.GifMaxWidth, preferences.RecordShowCursor,
                        RecordingStore.NewFile("gif", _date))
                    : new VideoRecorder(_monitor, _region, VideoSettings(preferences), RecordingStore.NewFile("mp4", _date), null);
            // The clock restarts from zero once capture really begins, so the recorder's startup
            // time is not counted; while paused it stays stopped.
            recorder.Started += () =>
            {
                if (attempt != _attempt)
                    return;
                _captureStarted = true;
                if (!_paused)
                    _clock.Restart();
            };
            recorder.Failed += error => RecorderFailed(attempt, error);
            recorder.Start();
        }
        catch (Exception ex)
        {
            // A recorder that was built but failed to start is discarded without waiting before
            // the session fails.
            if (recorder != null) DiscardQuietly(recorder);
            Fail(ex.Message);
            return;
        }
        _recorder = recorder;
        // Starting the clock here lets the bar count before Started arrives; Started then resets
        // it to zero.
        _clock.Restart();
        StartTicker();
    }

    /// <summary>
    /// A frame rate of zero or less follows the monitor's refresh rate.
    /// </summary>
    private VideoRecorder.Settings VideoSettings(Preferences preferences) => new(preferences.RecordSystemAudio,
        preferences.RecordMicrophone, preferences.RecordShowCursor,
        preferences.RecordingFps > 0 ? preferences.RecordingFps : DisplayRates.RefreshRate(_monitor.DeviceName),
        preferences.RecordingQuality, _useGraphicsCapture, _forceH264);

    /// A failure shortly after start in the automatic format retries first with H.264 (when HEVC
    /// was used), then with graphics capture; any other failure ends the session.
    private void RecorderFailed(int attempt, string error)
    {
        // Failures from replaced recorders, or arriving after Stop, are ignored.
        if (attempt != _attempt || _phase != Phase.Recording)
            return;
        // Example: an Auto take encoding HEVC that fails at 1 s retries with H.264; if that take
        // fails within 3 s of its own start, graphics capture is turned on; a third early failure,
        // or any failure after 3 s, ends the session. A take that is not HEVC goes straight to
        // graphics capture.
        if (_format == RecordingFormat.Auto && _clock.Elapsed < FallbackWindow)
        {
            if (!_forceH264 && VideoRecorder.UsesHevc(_region, VideoSettings(Preferences.Shared)))
            {
                _forceH264 = true;
                ReplaceRecorder();
                return;
            }
            if (!_useGraphicsCapture)
            {
                _useGraphicsCapture = true;
                ReplaceRecorder();
                return;
            }
        }
        Fail(error);
    }

    private void TogglePause()
    {
        // Pausing before the recorder has reported Started is refused, keeping _paused and the
        // clock in step with the recorder.
        if (_phase != Phase.Recording || _recorder == null || !_captureStarted)
            return;
        try
        {
            if (_paused) { _recorder.Resume(); _clock.Start(); }
            else { _recorder.Pause(); _clock.Stop(); }
        }
        catch (Exception ex) { Fail(ex.Message); return; }
        // The flag only flips after the recorder call succeeded, so a throwing Pause or Resume
        // leaves it unchanged.
        _paused = !_paused;
        UpdateElapsed();
    }

    private void Restart()
    {
        if (_phase != Phase.Recording || _recorder == null)
            return;
        ReplaceRecorder();
    }

    /// Discards the current recorder and starts a fresh take. The old and the new one can never
    /// both be open at once, and the new one is only started once the old one has nothing left to
    /// free.
    private async void ReplaceRecorder()
    {
        // Clearing _recorder and bumping _attempt first makes late events from the old recorder
        // stale, and makes Stop, TogglePause and Restart see no recorder while it is discarded.
        var recorder = _recorder;
        _recorder = null;
        _attempt++;
        StopTicker();
        _paused = false;
        _clock.Reset();
        _restarting = true;
        _stopAfterRestart = false;
        _bar?.ShowFinishing(Strings.Recording_Restarting);
        if (recorder != null) await DiscardQuietly(recorder);
        _restarting = false;
        // Discard, Fail or a closed window during the wait moves the phase away from Recording,
        // and then no new take starts.
        if (_phase != Phase.Recording)
            return;
        // Stop asked while the old take was being removed: there is nothing left to finish.
        if (_stopAfterRestart)
        {
            End(null);
            return;
        }
        BeginRecording();
    }

    private async void Stop()
    {
        // Stop asked while Restart is mid-flight: queue it; ReplaceRecorder stops the new take.
        if (_phase == Phase.Recording && _restarting)
        {
            _stopAfterRestart = true;
            return;
        }
        // The pattern copies the recorder into a local before the field is cleared.
        if (_phase != Phase.Recording || _recorder is not { } recorder)
            return;
        _recorder = null;
        // After this bump the recorder's own Failed event no longer reaches Fail; errors while
        // finishing arrive through the catch below instead.
        _attempt++;
        StopTicker();
        _phase = Phase.Finishing;
        StopOverlay();
        PinWindow.SetRecording(false);
        var gif = _format == RecordingFormat.Gif;
        _bar?.ShowFinishing(gif ? Strings.Recording_CreatingGif : Strings.Recording_Saving);
        try
        {
            // Progress arrives as a fraction shown as a percentage; 0.426 is displayed as 43.
            var progress = gif ? new Progress<double>(done => _bar?.ShowFinishing(string.Format(Strings.Recording_CreatingGifProgress, (int)Math.Round(done * 100)))) : null;
            // For window GIFs the MP4 is finished without progress, and the progress goes to the
            // conversion instead.
            var file = await recorder.FinishAsync(_gifFromVideo ? null : progress);
            if (_gifFromVideo)
                file = await GifFromVideoAsync(file, progress);
            // GIFs are stored with scale 1 and videos with the monitor scale.
            End(await RecordingStore.MakeAsync(file, _format, gif ? 1 : _monitor.Scale, _date));
        }
        catch (Exception ex) { Fail(ex.Message); }
    }

    private async void Discard()
    {
        if (_phase is Phase.Finishing or Phase.Ended)
            return;
        StopCountdown();
        StopTicker();
        var recorder = _recorder;
        _recorder = null;
        _attempt++;
        // Setting Finishing before the wait makes repeated Discard or Stop calls return at once.
        _phase = Phase.Finishing;
        CloseWindows();
        if (recorder != null) await DiscardQuietly(recorder);
        End(null);
    }

    /// <summary>
    /// Runs in any phase except Ended, including Finishing when Stop's save throws.
    /// </summary>
    private void Fail(string message)
    {
        if (_phase == Phase.Ended)
            return;
        var recorder = _recorder;
        _recorder = null;
        _attempt++;
        if (recorder != null) DiscardQuietly(recorder);
        End(null);
        Alert.Show(string.Format(Strings.Recording_StoppedMessage, message), _monitor);
    }

    /// <summary>
    /// The phase check makes End run once, so the completion callback is called once per session;
    /// null means nothing was produced.
    /// </summary>
    private void End(BelsaRel.Foundation.Recording recording)
    {
        if (_phase == Phase.Ended)
            return;
        _phase = Phase.Ended;
        StopTicker();
        StopCountdown();
        CloseWindows();
        _clock.Stop();
        _lastProgress = null;
        // A null value tells Progress listeners that the session has ended.
        Progress?.Invoke(null);
        _completion(recording);
    }

    private void CloseWindows()
    {
        _follower?.Dispose();
        _follower = null;
        StopOverlay();
        CloseCamera();
        PinWindow.SetRecording(false);
        Preferences.Shared.PropertyChanged -= PreferenceChanged;
        if (_frame != null) WindowClosing.CloseSafely(_frame);
        _frame = null;
        if (_bar != null) WindowClosing.CloseSafely(_bar);
        _bar = null;
    }

    /// <summary>
    /// Errors while discarding are swallowed so the calling end path always continues.
    /// </summary>
    private static async Task DiscardQuietly(IAreaRecorder recorder)
    {
        try { await recorder.DiscardAsync(); }
        catch (Exception) { }
    }

    private VideoRecorder.WindowSource WindowSource()
    {
        // Also stores the output size that Place uses when overlays move later.
        _output = WindowRecording.OutputSize(_region.Width, _region.Height);
        var places = new System.Collections.Generic.List<(nint, Box)>();
        foreach (var (handle, bounds) in OverlayWindows())
            places.Add((handle, Place(bounds)));
        return new VideoRecorder.WindowSource(_window, places);
    }

    private System.Collections.Generic.IEnumerable<(nint Handle, Rectangle Bounds)> OverlayWindows()
    {
        // The keystroke and click overlay covers the whole region, the camera only its own bounds.
        if (_overlay != null) yield return (_overlay.Handle, _region);
        if (_camera != null) yield return (_camera.Handle, _camera.Bounds);
    }

    /// <summary>
    /// Maps screen bounds, relative to _region, into the output size of the window video.
    /// </summary>
    private Box Place(Rectangle bounds) => WindowRecording.Place(new Box(bounds.X, bounds.Y, bounds.Width, bounds.Height), new Box(_region.X, _region.Y, _region.Width, _region.Height), _output);

    private void UpdateOverlayPlaces()
    {
        // Only window video recordings place overlay windows into the video, so region recordings
        // return here.
        if (_window == 0 || _recorder is not VideoRecorder video) return;
        foreach (var (handle, bounds) in OverlayWindows())
            video.MoveOverlay(handle, Place(bounds));
    }

    private void WindowMoved(Rectangle frame)
    {
        Rectangle OnMonitor(Rectangle value) => Rectangle.Intersect(value, _monitor.Bounds);
        _region = frame;
        _overlay?.Move(frame);
        _camera?.WindowMoved(frame);
        // During setup the dimmed frame is rebuilt at the window's new position; window recordings
        // have no frame once capture starts.
        if (_phase is Phase.Setup or Phase.Countdown && _frame != null)
        {
            WindowClosing.CloseSafely(_frame);
            _frame = new RegionFrameWindow(_monitor, OnMonitor(frame), RegionFrameWindow.FrameStyle.Dimmed);
            _frame.Show();
        }
        UpdateOverlayPlaces();
    }

    private void WindowClosed()
    {
        var gray = Color.FromRgb(0x80, 0x80, 0x80);
        if (_phase == Phase.Recording)
        {
            Stop();
            Toast.Show(Strings.Recording_WindowClosedStopped, null, CaptureActions.Glyph(CaptureAction.Window), gray);
        }
        else if (_phase is Phase.Setup or Phase.Countdown)
        {
            Discard();
            Toast.Show(Strings.Recording_WindowClosed, null, CaptureActions.Glyph(CaptureAction.Window), gray);
        }
    }

    /// Converts the recorded window video into the GIF and deletes the video.
    private async Task<string> GifFromVideoAsync(string video, IProgress<double> progress)
    {
        var preferences = Preferences.Shared;
        var gif = RecordingStore.NewFile("gif", _date);
        try
        {
            // The duration is read so the whole video, from zero to its end, is converted.
            var (info, _) = await VideoExport.ReadAsync(video, 1);
            var fps = preferences.GifFps;
            var width = preferences.GifMaxWidth;
            var scale = _monitor.Scale;
            // Task.Run keeps the conversion off the dispatcher thread.
            await Task.Run(() => VideoExport.ToGifAsync(video, TimeSpan.Zero, info.Duration, gif, fps, width, scale, progress, CancellationToken.None));
            return gif;
        }
        finally
        {
            // Only the delivered GIF remains.
            RecordingStore.Delete(video);
        }
    }

    private void StartOverlay()
    {
        if (_overlay != null)
            return;
        var preferences = Preferences.Shared;
        // No overlay is made when neither click highlighting nor keystroke display is enabled.
        if (!preferences.RecordHighlightClicks && !preferences.RecordShowKeystrokes)
            return;
        try
        {
            _overlay = new RecordingOverlay(_monitor, _region, preferences.RecordHighlightClicks, preferences.RecordShowKeystrokes ? preferences.KeystrokeMode : null, preferences.KeystrokePosition, _window != 0);
        }
        catch (Exception)
        {
            // An overlay that fails to open is not fatal; recording continues without it.
            _overlay = null;
        }
    }

    private void StopOverlay()
    {
        _overlay?.Stop();
        _overlay = null;
    }

    private void ShowCamera()
    {
        if (_camera != null || _phase is Phase.Finishing or Phase.Ended)
            return;
        // Window recordings anchor the camera to the window region, region recordings pass null.
        // Hiding the bubble turns the preference off, which re-enters PreferenceChanged and closes
        // it.
        _camera = new CameraBubble(_monitor, _window == 0 ? null : _region) { OnHide = () => Preferences.Shared.RecordShowCamera = false };
        _camera.Moved += UpdateOverlayPlaces;
    }

    private void CloseCamera()
    {
        _camera?.Close();
        _camera = null;
    }

    private void PreferenceChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Preferences.RecordShowCamera))
            return;
        if (!Preferences.Shared.RecordShowCamera)
        {
            CloseCamera();
        }
        else if (_camera == null && _window != 0 && _phase is not (Phase.Setup or Phase.Countdown))
        {
            // Once a window recording is past setup, a new camera cannot be added; the preference
            // is set back to false, which re-enters this handler and only calls CloseCamera.
            Preferences.Shared.RecordShowCamera = false;
        }
        else
        {
            ShowCamera();
        }
    }

    private void StartTicker()
    {
        StopTicker();
        // A quarter-second tick keeps the displayed seconds close to the clock; the immediate
        // UpdateElapsed call shows the time without waiting for the first tick.
        _ticker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _ticker.Tick += (_, _) => UpdateElapsed();
        _ticker.Start();
        UpdateElapsed();
    }

    private void StopTicker()
    {
        _ticker?.Stop();
        _ticker = null;
    }

    private void UpdateElapsed()
    {
        // With four ticks a second, most formatted values repeat, so listeners only hear changes.
        var elapsed = Naming.Duration(_clock.Elapsed);
        _bar?.ShowRecording(_paused, elapsed);
        // Emit only changed values.
        if (elapsed != _lastProgress)
        {
            _lastProgress = elapsed;
            Progress?.Invoke(elapsed);
        }
    }
}
