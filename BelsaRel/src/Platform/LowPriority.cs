using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BelsaRel.Platform;

/// <summary>
/// Scheduler demotion for background work. On Linux niceness applies to the
/// calling thread alone, so work started through Run yields to everything
/// else while the UI thread keeps normal priority.
/// </summary>
internal static partial class LowPriority
{
    [LibraryImport("libc", EntryPoint = "syscall")]
    private static partial long Syscall(long number);

    [LibraryImport("libc", EntryPoint = "setpriority", SetLastError = true)]
    private static partial int SetPriority(int which, uint who, int priority);

    private const int PrioProcess = 0;

    // <sys/syscall.h> gettid.
    private const long SysGettidX64 = 186;
    private const long SysGettidArm64 = 178;

    /// <summary>
    /// Niceness 19 on the calling thread. False off Linux, when libc cannot
    /// be called, or when the kernel declines.
    /// </summary>
    public static bool LowerCurrentThread()
    {
        if (!OperatingSystem.IsLinux()) return false;
        try
        {
            // On Linux, setpriority with PRIO_PROCESS and a thread id changes only that thread, so
            // the id comes from gettid. The syscall number differs by architecture.
            long tid = Syscall(RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? SysGettidArm64 : SysGettidX64);
            // A failed syscall returns -1, so only positive ids are passed on.
            return tid > 0 && SetPriority(PrioProcess, (uint)tid, 19) == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    private static readonly object s_resultsLock = new();
    private static BlockingCollection<Action>? s_results;

    // Completions are queued and applied in order by one dedicated
    // background thread, created on first use.
    private static BlockingCollection<Action> Results()
    {
        // The lock makes concurrent first calls share one collection and one consumer thread.
        lock (s_resultsLock)
        {
            if (s_results is { } live) return live;
            var made = new BlockingCollection<Action>();
            new Thread(() =>
            {
                // A single consumer applies completions in the order they were added. The
                // collection is never completed, so the thread lives for the process.
                foreach (var apply in made.GetConsumingEnumerable())
                    apply();
            })
            { IsBackground = true, Name = "BelsaRel search results" }.Start();
            return s_results = made;
        }
    }

    /// <summary>
    /// Runs work on a new background thread lowered to niceness 19; lowered
    /// learns whether the demotion took. The task completes from the
    /// results thread.
    /// </summary>
    public static Task<T> Run<T>(Func<T> work, Action<bool>? lowered = null)
    {
        // Continuations run asynchronously, so awaiting code never runs inline on the results
        // thread and holds up later completions.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var results = Results();
        new Thread(() =>
        {
            // Demotion happens on the new thread itself, before the work starts.
            lowered?.Invoke(LowerCurrentThread());
            try
            {
                var result = work();
                results.Add(() => done.SetResult(result));
            }
            catch (Exception error)
            {
                results.Add(() => done.SetException(error));
            }
        })
        { IsBackground = true, Name = "BelsaRel search reader" }.Start();
        return done.Task;
    }
}
