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
}
