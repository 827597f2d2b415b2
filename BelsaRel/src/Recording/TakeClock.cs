using System.Diagnostics;

namespace BelsaRel.Recording;

/// <summary>
/// A take's running time, which stands still while the take is paused: the recorders' capture
/// loops read it while pause and resume come from the dispatcher.
/// </summary>
internal sealed class TakeClock
{
    private readonly Stopwatch _watch = new();

    public void Start()
    {
        lock (_watch) _watch.Start();
    }

    public void Stop()
    {
        lock (_watch) _watch.Stop();
    }

    public TimeSpan Elapsed
    {
        get { lock (_watch) return _watch.Elapsed; }
    }

    public bool Paused
    {
        get { lock (_watch) return !_watch.IsRunning; }
    }

    /// <summary>When the frame after one due at <paramref name="next"/>, taken at <paramref name="now"/>, is due: one
    /// frame on, so the rate holds though the loop wakes late; after a stall, one frame from now, without a burst.</summary>
    public static TimeSpan NextFrame(TimeSpan next, TimeSpan now, TimeSpan frame) =>
        next + frame > now ? next + frame : now + frame;
}
