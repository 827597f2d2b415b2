/*
 * Plays a media file through direct GStreamer calls and exposes its state and a single preview
 * bitmap to Avalonia code. PollBus drains the bus: the first async-done opens the player, reads
 * the duration and audio stream count and raises Opened; errors stop the pipeline and raise
 * Failed; end-of-stream raises Ended. The appsink callbacks run on a streaming thread and only
 * swap the newest sample into _pendingSample, posting at most one ShowPendingFrame to the UI
 * thread, which copies the pixels into _frame. Seeks are throttled so only one is in flight, and a
 * later request waits in _nextSeek. Dispose stops the pipeline, then releases the native
 * references and the GCHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace BelsaRel.Recording;

// Plays a video with the local GStreamer libraries through raw calls. appsink
// frames are copied into one preview bitmap.
internal sealed partial class VideoPlayer : IDisposable
{
    const string Gst = "libgstreamer-1.0.so.0";
    const string GstApp = "libgstapp-1.0.so.0";
    const string GObject = "libgobject-2.0.so.0";
    const string GLib = "libglib-2.0.so.0";
    /// <summary>
    /// These are GstState enum values: Null releases the pipeline's resources, Paused prerolls and
    /// Playing runs the clock.
    /// </summary>
    const int StateNull = 1;
    const int StatePaused = 3;
    const int StatePlaying = 4;
    /// <summary>
    /// Time format means positions and durations are in nanoseconds; dividing by 100 turns them
    /// into TimeSpan ticks.
    /// </summary>
    const int FormatTime = 3;
    /// <summary>
    /// Flush drops queued data so the seek takes effect at once; Accurate lands on the exact time
    /// rather than a nearby key frame.
    /// </summary>
    const int SeekFlush = 0x1;
    const int SeekAccurate = 0x2;
    const int MapRead = 1;
    /// <summary>
    /// These GstMessageType bits are ORed into the bus filter and compared with the message type
    /// field.
    /// </summary>
    const uint MessageEos = 1;
    const uint MessageError = 2;
    const uint MessageAsyncDone = 1 << 21;
    const uint MessageDurationChanged = 1 << 18;
    const int MessageTypeOffset = 64; // GstMiniObject header inside GstMessage.
    const int MapInfoSize = 128;      // GstMapInfo is fixed upstream.
    /// <summary>
    /// Offsets of the data pointer and size fields in GstMapInfo on a 64-bit layout, after the
    /// memory pointer and the padded flags field.
    /// </summary>
    const int MapDataOffset = 16;
    const int MapSizeOffset = 24;
    const nint GTypeInt = 24;   // g_type_make_fundamental (6) shifted left by two bits.
    const nint GTypeString = 64; // g_type_make_fundamental (16) shifted left by two bits.

    /// <summary>
    /// The field order must match the native struct because it is passed by pointer; a zero slot
    /// means no callback for that event.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct AppSinkCallbacks
    {
        public nint Eos, NewPreroll, NewSample, NewEvent, ProposeAllocation, Reserved0, Reserved1;
    }

    // GValue is eight bytes of type plus a 16-byte data union.
    [StructLayout(LayoutKind.Sequential)]
    struct GValue { public nint Type; public long Data0, Data1; }

    static bool s_initialized;
    readonly nint _pipeline;
    readonly nint _bus;
    readonly nint _appSink;
    /// <summary>
    /// Passed as user data to the appsink callbacks so Take can find the player; Dispose frees it
    /// last.
    /// </summary>
    readonly GCHandle _self;
    readonly DispatcherTimer _busTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// Newest sample not yet shown; the player owns its reference, and both threads swap it only
    /// through Interlocked.Exchange so each sample is unreffed once.
    /// </summary>
    nint _pendingSample;
    /// <summary>
    /// 1 while a ShowPendingFrame post is queued, 0 otherwise.
    /// </summary>
    int _framePosted;
    WriteableBitmap? _frame;
    bool _disposed, _opened;
    /// <summary>
    /// _seekingTo is the target of the seek in flight; _nextSeek holds the latest target requested
    /// while that seek was still running.
    /// </summary>
    long? _seekingTo, _nextSeek;
    DateTime _seekStarted;

    public event Action? Opened;
    public event Action? Ended;
    public event Action<string>? Failed;
    public event Action? FrameChanged;
    public WriteableBitmap? Frame => _frame;
    public TimeSpan Duration { get; private set; }
    public bool HasAudio { get; private set; }
    public bool IsOpen => _opened;

    public TimeSpan Position
    {
        get
        {
            if (_disposed || !_opened) return TimeSpan.Zero;
            long nanoseconds;
            // During a seek the pipeline reports a stale position, so the requested target is
            // returned, and a queued target wins: with _seekingTo at 2 s and _nextSeek at 5 s this
            // returns 5 s.
            if ((_nextSeek ?? _seekingTo) is { } seeking) return TimeSpan.FromTicks(seeking / 100);
            if (gst_element_query_position(_pipeline, FormatTime, out nanoseconds) == 0 || nanoseconds < 0)
                return TimeSpan.Zero;
            return TimeSpan.FromTicks(nanoseconds / 100);
        }
        set
        {
            if (_disposed || !_opened) return;
            // Ticks times 100 gives nanoseconds, with negative values clamped to zero: 1.5 s is
            // 15,000,000 ticks, so the target is 1,500,000,000 ns.
            var target = Math.Max(0L, value.Ticks) * 100;
            // While a seek younger than one second is running, only the newest target is kept;
            // once a second has passed without async-done, a new request seeks directly.
            if (_seekingTo is not null && DateTime.UtcNow - _seekStarted < TimeSpan.FromSeconds(1))
            {
                _nextSeek = target;
                return;
            }
            SeekTo(target);
        }
    }

    /// <summary>
    /// If the seek call fails, _seekingTo stays null, so Position falls back to querying the
    /// pipeline.
    /// </summary>
    void SeekTo(long nanoseconds)
    {
        _nextSeek = null;
        _seekStarted = DateTime.UtcNow;
        _seekingTo = gst_element_seek_simple(_pipeline, FormatTime,
            SeekFlush | SeekAccurate, nanoseconds) != 0 ? nanoseconds : null;
    }

    public void Play()
    {
        if (!_disposed && _opened) gst_element_set_state(_pipeline, StatePlaying);
    }

    public void Pause()
    {
        if (!_disposed && _opened) gst_element_set_state(_pipeline, StatePaused);
    }

    /// <summary>
    /// Matches the event-handler signature so a timer tick can drive PollBus.
    /// </summary>
    void OnBusTick(object? sender, EventArgs e) => PollBus();

    /// <summary>
    /// Pops the filtered messages without blocking until the bus is empty, and stops early if a
    /// handler disposed the player.
    /// </summary>
    unsafe void PollBus()
    {
        while (!_disposed)
        {
            var message = gst_bus_pop_filtered(_bus, MessageEos | MessageError |
                MessageAsyncDone | MessageDurationChanged);
            if (message == 0) return;
            try
            {
                // The type is read straight from the message struct; the finally block unrefs the
                // message even when a handler throws.
                var type = *(uint*)(message + MessageTypeOffset);
                if (type == MessageError) OnError(message);
                else if (type == MessageEos) Ended?.Invoke();
                else if (type is MessageDurationChanged or MessageAsyncDone) OnReady(type == MessageAsyncDone);
            }
            finally { gst_mini_object_unref(message); }
        }
    }

    void OnReady(bool settled)
    {
        long nanoseconds;
        if (gst_element_query_duration(_pipeline, FormatTime, out nanoseconds) != 0 && nanoseconds > 0)
            Duration = TimeSpan.FromTicks(nanoseconds / 100);
        // Once open, a duration change only refreshes Duration, while async-done marks the running
        // seek finished and starts the queued target, if any.
        if (_opened)
        {
            if (!settled) return;
            _seekingTo = null;
            if (_nextSeek is { } pending) SeekTo(pending);
            return;
        }
        // Before opening, only async-done counts, because it means preroll has finished; the
        // "n-audio" property then gives the number of audio streams.
        if (!settled) return;
        _opened = true;
        HasAudio = GetInt(_pipeline, "n-audio") > 0;
        Opened?.Invoke();
    }

    /// <summary>
    /// TakeError frees the GError and g_free frees the debug string; the pipeline drops to Null and
    /// _opened is cleared, so Play, Pause and Position do nothing before Failed is raised.
    /// </summary>
    unsafe void OnError(nint message)
    {
        gst_message_parse_error(message, out var error, out var debug);
        var details = TakeError(error);
        if (debug != 0) g_free(debug);
        _opened = false;
        gst_element_set_state(_pipeline, StateNull);
        Failed?.Invoke(details);
    }

    /// <summary>
    /// Runs on a GStreamer streaming thread; the pulled sample's reference passes to Take, and the
    /// return value 0 is a flow-OK result.
    /// </summary>
    [UnmanagedCallersOnly]
    static int OnNewPreroll(nint sink, nint data) => Take(data, gst_app_sink_pull_preroll(sink));
    [UnmanagedCallersOnly]
    static int OnNewSample(nint sink, nint data) => Take(data, gst_app_sink_pull_sample(sink));

    /// <summary>
    /// Owns the sample: it is dropped if the handle no longer resolves to a player, and it replaces
    /// any older sample that has not been shown, so only the newest frame reaches the screen.
    /// </summary>
    static int Take(nint data, nint sample)
    {
        if (sample == 0) return 0;
        if (GCHandle.FromIntPtr(data).Target is not VideoPlayer player)
        {
            gst_mini_object_unref(sample);
            return 0;
        }
        var previous = Interlocked.Exchange(ref player._pendingSample, sample);
        if (previous != 0) gst_mini_object_unref(previous);
        // Coalesce producer samples onto the UI loop: at most one post is pending.
        if (Interlocked.Exchange(ref player._framePosted, 1) == 0)
            Dispatcher.UIThread.Post(player.ShowPendingFrame, DispatcherPriority.Render);
        return 0;
    }

    unsafe void ShowPendingFrame()
    {
        // Cleared before taking the sample, so a sample arriving during the copy schedules a new
        // post instead of being stranded.
        Volatile.Write(ref _framePosted, 0);
        var sample = Interlocked.Exchange(ref _pendingSample, 0);
        if (sample == 0) return;
        try
        {
            if (_disposed) return;
            // Width and height come from the first caps structure; a missing or non-positive value
            // drops the frame.
            var structure = gst_caps_get_structure(gst_sample_get_caps(sample), 0);
            if (structure == 0 || gst_structure_get_int(structure, "width", out var width) == 0 ||
                gst_structure_get_int(structure, "height", out var height) == 0 ||
                width <= 0 || height <= 0) return;
            var buffer = gst_sample_get_buffer(sample);
            if (buffer == 0) return;
            var map = stackalloc byte[MapInfoSize];
            if (gst_buffer_map(buffer, map, MapRead) == 0) return;
            try
            {
                var data = (byte*)(*(nint*)(map + MapDataOffset));
                // The stride is the mapped size divided by height: a 640x480 buffer of 1,228,800
                // bytes gives 2560, which is exactly 640 times 4.
                var stride = (int)(*(long*)(map + MapSizeOffset) / height);
                // Skip buffers whose rows are too short for packed BGRA.
                if (stride < width * 4) return;
                // The bitmap is replaced only when the frame size changes, and the old one is
                // disposed.
                if (_frame is null || _frame.PixelSize.Width != width || _frame.PixelSize.Height != height)
                {
                    _frame?.Dispose();
                    _frame = new WriteableBitmap(new PixelSize(width, height), new Avalonia.Vector(96, 96),
                        PixelFormat.Bgra8888, AlphaFormat.Opaque);
                }
                // Copies row by row because the bitmap's row bytes may differ from the source
                // stride; each copy moves width times 4 bytes.
                using (var target = _frame.Lock())
                    for (var y = 0; y < height; y++)
                        Buffer.MemoryCopy(data + (long)y * stride, (void*)(target.Address + (nint)((long)y * target.RowBytes)),
                            target.RowBytes, width * 4L);
            }
            finally { gst_buffer_unmap(buffer, map); }
            // Raised only after a successful copy; the outer finally unrefs the sample on every
            // early return too.
            FrameChanged?.Invoke();
        }
        finally { gst_mini_object_unref(sample); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _busTimer.Stop();
        // Stopping the pipeline first halts streaming before the references are dropped; a sample
        // that still reaches ShowPendingFrame is unreffed there through its _disposed check.
        gst_element_set_state(_pipeline, StateNull);
        var pending = Interlocked.Exchange(ref _pendingSample, 0);
        if (pending != 0) gst_mini_object_unref(pending);
        gst_object_unref(_bus);
        gst_object_unref(_appSink);
        gst_object_unref(_pipeline);
        _self.Free();
    }

    /// <summary>
    /// Sets the property through a temporary string GValue; unset releases the value's copy of the
    /// text.
    /// </summary>
    static void SetString(nint target, string name, string value)
    {
        GValue gv = default;
        g_value_init(ref gv, GTypeString);
        g_value_set_string(ref gv, value);
        g_object_set_property(target, name, ref gv);
        g_value_unset(ref gv);
    }

    /// <summary>
    /// Typing the GValue as a GstElement lets an element be assigned to an object-valued property
    /// such as a sink.
    /// </summary>
    static void SetObject(nint target, string name, nint value)
    {
        GValue gv = default;
        g_value_init(ref gv, gst_element_get_type());
        g_value_set_object(ref gv, value);
        g_object_set_property(target, name, ref gv);
        g_value_unset(ref gv);
    }

    /// <summary>
    /// Reads the property into a temporary int GValue, then unsets it before returning the value.
    /// </summary>
    static int GetInt(nint target, string name)
    {
        GValue gv = default;
        g_value_init(ref gv, GTypeInt);
        g_object_get_property(target, name, ref gv);
        var value = g_value_get_int(ref gv);
        g_value_unset(ref gv);
        return value;
    }

    /// <summary>
    /// Takes the GError: its message is copied before the error is freed, and a null error or
    /// message yields the generic text.
    /// </summary>
    static unsafe string TakeError(nint error)
    {
        if (error == 0) return "GStreamer error";
        // GError message is the second pointer field.
        var text = Marshal.PtrToStringUTF8(*(nint*)(error + 8));
        g_error_free(error);
        return text ?? "GStreamer error";
    }

    /// <summary>
    /// Pointers map to nint, and gboolean results come back as int, where nonzero means success.
    /// </summary>
    [DllImport(Gst)] static extern void gst_init(nint argc, nint argv);
    [DllImport(Gst)] static extern nint gst_element_get_type();
    [DllImport(Gst)] static extern int gst_element_set_state(nint element, int state);
    [DllImport(Gst)] static extern nint gst_element_get_bus(nint element);
    [DllImport(Gst)] static extern int gst_element_seek_simple(nint element, int format, int flags, long position);
    [LibraryImport(Gst, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint gst_element_factory_make(string factory, string? name);
    [LibraryImport(Gst, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint gst_parse_bin_from_description(string description, int ghostUnlinkedPads, out nint error);
    [LibraryImport(Gst, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint gst_bin_get_by_name(nint bin, string name);
    [LibraryImport(Gst)]
    private static partial int gst_element_query_position(nint element, int format, out long position);
    [LibraryImport(Gst)]
    private static partial int gst_element_query_duration(nint element, int format, out long duration);
    [LibraryImport(Gst)]
    private static partial void gst_message_parse_error(nint message, out nint error, out nint debug);
    [DllImport(Gst)] static extern nint gst_bus_pop_filtered(nint bus, uint types);
    [DllImport(Gst)] static extern void gst_mini_object_unref(nint miniObject);
    [DllImport(Gst)] static extern void gst_object_unref(nint gstObject);
    [DllImport(Gst)] static extern nint gst_sample_get_caps(nint sample);
    [DllImport(Gst)] static extern nint gst_sample_get_buffer(nint sample);
    [DllImport(Gst)] static extern nint gst_caps_get_structure(nint caps, uint index);
    [LibraryImport(Gst)]
    private static partial int gst_structure_get_int(nint structure, [MarshalAs(UnmanagedType.LPStr)] string field, out int value);
    [LibraryImport(Gst)]
    private static unsafe partial int gst_buffer_map(nint buffer, byte* info, int flags);
    [LibraryImport(Gst)]
    static unsafe partial void gst_buffer_unmap(nint buffer, byte* info);
    [LibraryImport(GstApp)]
    static unsafe partial void gst_app_sink_set_callbacks(nint sink, AppSinkCallbacks* callbacks, nint userData, nint notify);
    [DllImport(GstApp)] static extern nint gst_app_sink_pull_preroll(nint sink);
    [DllImport(GstApp)] static extern nint gst_app_sink_pull_sample(nint sink);
    [LibraryImport(GObject)] private static partial nint g_value_init(ref GValue value, nint type);
    [LibraryImport(GObject)] static partial void g_value_unset(ref GValue value);
    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)] static partial void g_value_set_string(ref GValue value, string text);
    [LibraryImport(GObject)] static partial void g_value_set_object(ref GValue value, nint instance);
    [LibraryImport(GObject)] private static partial int g_value_get_int(ref GValue value);
    [DllImport(GLib)] static extern void g_error_free(nint error);
    [DllImport(GLib)] static extern void g_free(nint memory);
    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)] static partial void g_object_set_property(nint instance, string name, ref GValue value);
    [LibraryImport(GObject, StringMarshalling = StringMarshalling.Utf8)] static partial void g_object_get_property(nint instance, string name, ref GValue value);
}
