using System.Runtime.InteropServices;
using BelsaRel.Resources;

namespace BelsaRel.Recording;

/// <summary>One decoded video frame, in the pipeline's negotiated format.</summary>
internal sealed record VideoFrame(int Width, int Height, int Stride, byte[] Pixels, double MaxRate = 0);

/// <summary>
/// A gstreamer pipeline described as a string in gst-launch syntax, with a
/// thread watching its bus for errors, the end of the stream and the change
/// to playing.
/// </summary>
internal sealed class Pipeline : IDisposable
{
    private readonly IntPtr _element, _bus;
    private readonly Thread _watcher;
    private volatile bool _disposed;
    private int _released;

    public event Action? Playing;
    public event Action<string>? Error;
    public event Action? EndOfStream;
    /// <summary>
    /// Continuations of Ended run off the bus thread, so an awaiter that disposes the pipeline is
    /// not running on the watcher that Dispose joins.
    /// </summary>
    private readonly TaskCompletionSource _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private Pipeline(IntPtr element)
    {
        _element = element;
        _bus = GStreamer.gst_element_get_bus(element);
        // Observes a fault on Ended, so a failed pipeline that nobody awaits does not raise an
        // unobserved task exception.
        _ended.Task.ContinueWith(task => task.Exception, TaskContinuationOptions.OnlyOnFaulted);
        _watcher = new Thread(Watch) { IsBackground = true, Name = "BelsaRel GStreamer bus" };
        _watcher.Start();
    }

    public static Pipeline Parse(string description)
    {
        if (!GStreamer.IsAvailable)
            throw new InvalidOperationException(GStreamer.Problem!);
        var element = GStreamer.gst_parse_launch(description, out var problem);
        var text = GStreamer.TakeError(problem);
        if (element == IntPtr.Zero)
            throw new InvalidOperationException(text ?? "GStreamer could not build the pipeline");
        // A pipeline can come back together with an error, and is not used
        // then either.
        if (text != null)
        {
            GStreamer.gst_object_unref(element);
            throw new InvalidOperationException(text);
        }
        return new Pipeline(element);
    }


    public Task Ended => _ended.Task;

    public void Play()
    {
        // Only an outright failure throws. An asynchronous change is accepted, and reaching
        // playing is announced later through Playing.
        if (GStreamer.gst_element_set_state(_element, GStreamer.State.Playing) == GStreamer.StateChangeReturn.Failure)
            throw new InvalidOperationException(Strings.Recording_DidNotStart);
    }

    /// <summary>Tells the whole pipeline the recording is over, so its elements end the stream.</summary>
    public void SendEndOfStream()
    {
        if (_disposed) return;
        // Sent to the pipeline rather than to a single source.
        GStreamer.gst_element_send_event(_element, GStreamer.gst_event_new_eos());
    }

    /// <summary>Ends the stream at each of the named elements.</summary>
    public void EndStreamsAt(IEnumerable<string> elements)
    {
        if (_disposed) return;
        foreach (var name in elements)
        {
            var element = GStreamer.gst_bin_get_by_name(_element, name);
            if (element == IntPtr.Zero) continue;
            // Sent into the element's sink pad where it has one, and to the
            // element itself otherwise.
            var pad = GStreamer.gst_element_get_static_pad(element, "sink");
            if (pad != IntPtr.Zero)
            {
                GStreamer.gst_pad_send_event(pad, GStreamer.gst_event_new_eos());
                GStreamer.gst_object_unref(pad);
            }
            else
                GStreamer.gst_element_send_event(element, GStreamer.gst_event_new_eos());
            GStreamer.gst_object_unref(element);
        }
    }

    /// <summary>The next decoded frame on a named appsink, or null when none was ready within the timeout.</summary>
    public VideoFrame? Pull(string sink, TimeSpan timeout, byte[]? reuse = null)
    {
        if (_disposed) return null;
        var element = GStreamer.gst_bin_get_by_name(_element, sink);
        if (element == IntPtr.Zero) return null;
        try
        {
            // A TimeSpan tick is 100 ns and the appsink wants nanoseconds: 50 ms is 500,000 ticks,
            // or 50,000,000 ns.
            var sample = GStreamer.gst_app_sink_try_pull_sample(element, (ulong)timeout.Ticks * 100);
            if (sample == IntPtr.Zero) return null;
            try
            {
                var caps = GStreamer.gst_sample_get_caps(sample);
                var structure = caps == IntPtr.Zero ? IntPtr.Zero : GStreamer.gst_caps_get_structure(caps, 0);
                // A sample without a positive width and height gives null, the same as a timeout.
                if (structure == IntPtr.Zero
                    || !GStreamer.gst_structure_get_int(structure, "width", out var width)
                    || !GStreamer.gst_structure_get_int(structure, "height", out var height)
                    || width <= 0 || height <= 0)
                    return null;
                var buffer = GStreamer.gst_sample_get_buffer(sample);
                if (buffer == IntPtr.Zero || !GStreamer.gst_buffer_map(buffer, out var map, GStreamer.GST_MAP_READ)) return null;
                try
                {
                    // Takes the rows as filling the mapped size evenly. 1920x1080 in a 4-byte
                    // format maps 8,294,400 bytes, giving a stride of 7680.
                    var stride = (int)map.Size / height;
                    var length = (int)map.Size;
                    // The caller's buffer is filled again when it has the
                    // frame's size, rather than a new one allocated per frame.
                    var pixels = reuse != null && reuse.Length == length ? reuse : new byte[length];
                    if (map.Data != IntPtr.Zero)
                        Marshal.Copy(map.Data, pixels, 0, length);
                    var maxRate = 0.0;
                    // A variable-rate stream states framerate 0/1 and its ceiling in
                    // max-framerate, so that is read first. The d > 0 checks keep 0/0 out, and
                    // maxRate stays 0 when neither rate is known.
                    if (GStreamer.gst_structure_get_fraction(structure, "max-framerate", out var n, out var d) && d > 0)
                        maxRate = (double)n / d;
                    else if (GStreamer.gst_structure_get_fraction(structure, "framerate", out n, out d) && d > 0)
                        maxRate = (double)n / d;
                    return new VideoFrame(width, height, stride, pixels, maxRate);
                }
                finally { GStreamer.gst_buffer_unmap(buffer, ref map); }
            }
            finally { GStreamer.gst_mini_object_unref(sample); }
        }
        finally { GStreamer.gst_object_unref(element); }
    }

    /// <summary>Hands one frame to a named appsrc, timestamped by how long the recording has been running.</summary>
    public bool Push(string source, byte[] data)
    {
        if (_disposed) return false;
        var element = GStreamer.gst_bin_get_by_name(_element, source);
        if (element == IntPtr.Zero) return false;
        try
        {
            var buffer = GStreamer.gst_buffer_new_allocate(IntPtr.Zero, (nuint)data.Length, IntPtr.Zero);
            if (buffer == IntPtr.Zero) return false;
            // The array is pinned only while gstreamer copies it into the buffer.
            unsafe { fixed (byte* bytes = data) GStreamer.gst_buffer_fill(buffer, 0, bytes, (nuint)data.Length); }
            var time = 0L;
            // There is no clock before the pipeline runs, and the frame is then stamped 0.
            var clock = GStreamer.gst_element_get_clock(_element);
            if (clock != IntPtr.Zero)
            {
                var now = GStreamer.gst_clock_get_time(clock);
                var baseTime = GStreamer.gst_element_get_base_time(_element);
                GStreamer.gst_object_unref(clock);
                // The running time, held at zero before the base time.
                time = now > baseTime ? (long)(now - baseTime) : 0;
            }
            // pts and dts, at bytes 72 and 80 of the buffer.
            Marshal.WriteInt64(buffer, 72, time);
            Marshal.WriteInt64(buffer, 80, time);
            // The appsrc takes ownership of the buffer, so it is not unreferenced here, even when
            // the push fails.
            return GStreamer.gst_app_src_push_buffer(element, buffer) == GStreamer.FlowReturn.Ok;
        }
        finally { GStreamer.gst_object_unref(element); }
    }

    private void Watch()
    {
        while (!_disposed)
        {
            // Waits at most 100 ms per pop, so the loop notices _disposed and Dispose's Join
            // returns within about that long.
            var message = GStreamer.gst_bus_timed_pop_filtered(_bus, 100_000_000,
                GStreamer.GST_MESSAGE_ERROR | GStreamer.GST_MESSAGE_EOS | GStreamer.GST_MESSAGE_STATE_CHANGED);
            if (message == IntPtr.Zero) continue;
            try
            {
                switch (GStreamer.MessageType(message))
                {
                    case GStreamer.GST_MESSAGE_ERROR:
                        GStreamer.gst_message_parse_error(message, out var problem, out var more);
                        GStreamer.Free(more);
                        var text = GStreamer.TakeError(problem) ?? Strings.Recording_Failed;
                        Program.Trace("pipeline error " + text);
                        // The task is settled before the event runs, and only its first outcome
                        // sticks. An end of stream after an error leaves Ended faulted.
                        _ended.TrySetException(new InvalidOperationException(text));
                        Error?.Invoke(text);
                        break;
                    case GStreamer.GST_MESSAGE_EOS:
                        Program.Trace("pipeline end of stream");
                        _ended.TrySetResult();
                        EndOfStream?.Invoke();
                        break;
                    // Every element posts state changes; only the pipeline's own change counts as
                    // playing.
                    case GStreamer.GST_MESSAGE_STATE_CHANGED when GStreamer.MessageSource(message) == _element:
                        GStreamer.gst_message_parse_state_changed(message, out _, out var state, out _);
                        Program.Trace($"pipeline state {state}");
                        // Playing, Error and EndOfStream are raised on the bus thread.
                        if (state == GStreamer.State.Playing) Playing?.Invoke();
                        break;
                }
            }
            finally { GStreamer.gst_mini_object_unref(message); }
        }
    }

    public void Dispose()
    {
        // Only the first call releases the pipeline.
        if (Interlocked.Exchange(ref _released, 1) != 0) return;
        _disposed = true;
        // A handler running on the bus thread may dispose, and joining itself would never return.
        if (Thread.CurrentThread != _watcher)
            _watcher.Join();
        // The watcher has stopped popping from the bus before the bus and pipeline are released.
        GStreamer.gst_element_set_state(_element, GStreamer.State.Null);
        GStreamer.gst_object_unref(_bus);
        GStreamer.gst_object_unref(_element);
        // Settles Ended only if it had not already ended or failed.
        _ended.TrySetException(new ObjectDisposedException(nameof(Pipeline)));
    }
}

/// <summary>
/// The H.264 encoder ffmpeg is to use, among the ones it lists and this
/// machine can open.
/// </summary>
internal static class H264Encoders
{
    /// <summary>The render node VA-API encoders need to open; without it there is no hardware encoding.</summary>
    public const string VaapiDevice = "/dev/dri/renderD128";

    /// <summary>The software encoders, then the hardware ones in the order to prefer them.</summary>
    public static IReadOnlyList<string> Preference { get; } = ["libx264", "libopenh264", "h264_vaapi"];

    /// <summary>Stops at the first candidate <paramref name="works"/> accepts, in the preference order.</summary>
    public static string? Pick(IReadOnlySet<string> listed, Func<string, bool> works)
    {
        // Probing starts ffmpeg, so it only happens for encoders the listing names, and the first
        // one that works wins.
        foreach (var candidate in Preference)
            if (listed.Contains(candidate) && works(candidate))
                return candidate;
        return null;
    }

    /// <summary>
    /// The names in an encoder listing: the second word of every line whose
    /// first word is six flags starting with the media type, leaving out the
    /// legend's lines, whose second word is "=".
    /// </summary>
    public static HashSet<string> ParseList(string output)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in output.Split('\n'))
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Keeps lines such as "V....D libx264 ...". Legend lines like "V..... = Video" have
            // "=" second, and the dashed separator does not start with a media letter.
            if (words is [var first, var second, ..]
                && first.Length == 6 && first[0] is 'A' or 'S' or 'V'
                && second != "=")
                names.Add(second);
        }
        return names;
    }

    /// <summary>Whether the encoder is a VA-API hardware one, which takes a different input setup.</summary>
    public static bool IsVaapi(string encoder) => encoder.EndsWith("_vaapi", StringComparison.Ordinal);

    /// <summary>The input options ffmpeg takes before the input for this encoder: the render node for a VA-API one.</summary>
    public static string[] InputArguments(string encoder) =>
        IsVaapi(encoder) ? ["-vaapi_device", VaapiDevice] : [];

    /// <summary>
    /// The filter that turns frames into NV12 and uploads them for a VA-API
    /// encoder, or null where the encoder itself takes ordinary frames.
    /// </summary>
    public static string? FinalFilter(string encoder) =>
        IsVaapi(encoder) ? "format=nv12,hwupload" : null;


    /// <summary>
    /// Whether ffmpeg can encode a fifth of a second of black 128x128 video
    /// with this encoder, with the input options and the filter it takes.
    /// </summary>
    public static bool Works(string ffmpeg, string encoder)
    {
        // A VA-API encoder cannot work without its render node.
        if (IsVaapi(encoder) && !File.Exists(VaapiDevice))
            return false;
        try
        {
            var start = new System.Diagnostics.ProcessStartInfo(ffmpeg)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            var arguments = new List<string> { "-nostdin", "-hide_banner", "-v", "error" };
            arguments.AddRange(InputArguments(encoder));
            // Black 128x128 at 30 frames a second for 0.2 s is six frames.
            arguments.AddRange(["-f", "lavfi", "-i", "color=c=black:s=128x128:r=30:d=0.2"]);
            var filter = FinalFilter(encoder);
            if (filter != null) arguments.AddRange(["-vf", filter]);
            else arguments.AddRange(["-pix_fmt", "yuv420p"]);
            // The output is thrown away; only the exit code matters.
            arguments.AddRange(["-c:v", encoder, "-f", "null", "-"]);
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
            using var process = System.Diagnostics.Process.Start(start);
            if (process is null) return false;
            // Both pipes are drained so ffmpeg cannot stall on a full pipe before exiting.
            _ = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            // A probe still running after ten seconds is killed and counts as not working.
            if (!process.WaitForExit(10_000))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return false;
            }
            return process.ExitCode == 0;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return false;
        }
    }
}
