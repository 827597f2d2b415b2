using System.Reflection;

namespace BelsaRel.Foundation;

/// <summary>
/// Knows when a WPF window is being (or has been) closed &mdash; information WPF does not expose publicly, because <see cref="Window.IsLoaded"/> stays <c>true</c>
/// while a close is in progress.
/// </summary>
/// <remarks>
/// The state is read from the window's private <c>_isClosing</c> and <c>_disposed</c> fields. If either field cannot be found, <see cref="Supported"/> is
/// <c>false</c> and every window is treated as not closing.
/// </remarks>
internal static class WindowClosing
{
    // `_isClosing` is set once a close has been accepted; `_disposed` once the window has been torn down.
    private static readonly FieldInfo? Closing  = typeof(Window).GetField("_isClosing", BindingFlags.NonPublic | BindingFlags.Instance);
    private static readonly FieldInfo? Disposed = typeof(Window).GetField("_disposed",  BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// When false, IsClosing and IsClosingOrClosed are always false, so CloseSafely always calls
    /// Close and AfterClosing never polls.
    /// </summary>
    public static bool Supported => Closing != null && Disposed != null;

    /// <summary>True once the window has started its shutdown, whether it is still closing or already closed.</summary>
    public static bool IsClosingOrClosed(Window window) =>
        Closing?.GetValue(window) is true || Disposed?.GetValue(window) is true;

    /// <summary>True while the window is closing but has not yet been disposed.</summary>
    public static bool IsClosing(Window window) =>
        Closing?.GetValue(window) is true && Disposed?.GetValue(window) is not true;

    /// <summary>
    /// Close, if not already closing or closed.
    /// </summary>
    public static void CloseSafely(this Window window)
    {
        if (!IsClosingOrClosed(window))
        {
            window.Close();
        }
    }

    /// <summary>
    /// Run <paramref name="then"/> once the window is no longer closing.
    /// </summary>
    /// <remarks>
    /// A window that is not closing gets <paramref name="then"/> queued at <see cref="DispatcherPriority.Background"/>; otherwise the window is polled every 50 ms
    /// until its close has finished.
    /// </remarks>
    public static void AfterClosing(Window window, Action then)
    {
        // A window that is not closing, including one already disposed, needs no wait.
        if (!IsClosing(window))
        {
            // Queued even here, so `then` never runs inside the caller and only after pending work
            // above Background priority.
            window.Dispatcher.BeginInvoke(DispatcherPriority.Background, then);
            return;
        }
        DispatcherTimer timer = new(DispatcherPriority.Background, window.Dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
        timer.Tick += (_, _) =>
        {
            if (IsClosing(window))
            {
                return;
            }
            // Stopped before `then` runs, so a later tick cannot run it a second time.
            timer.Stop();
            then();
        };
        timer.Start();
    }

    /// <summary>
    /// Whether a new instance of <typeparamref name="T"/> may be shown, with a closed shared one dropped.
    /// When the shared one is still closing, <paramref name="again"/> runs after it has closed, and <c>false</c> is returned.
    /// </summary>
    public static bool CanShow<T>(ref T? shared, Action again) where T : Window
    {
        if (App.IsQuitting)
        {
            return false;
        }
        if (shared == null)
        {
            return true;
        }
        // The shared window is about to go away; `again` retries the show once its close has
        // finished.
        if (IsClosing(shared))
        {
            AfterClosing(shared, again);
            return false;
        }
        // A closed window cannot be shown again, so the reference is cleared and the caller
        // creates a new instance.
        if (IsClosingOrClosed(shared))
        {
            shared = null;
        }
        return true;
    }

    /// <summary>
    /// Completes once no window of the application is closing.
    /// </summary>
    public static async Task WhenNoneClosing()
    {
        // Queued work above Background priority runs before any window is checked.
        await Dispatcher.Yield(DispatcherPriority.Background);
        // Re-checks after each wait, because another window may have started closing meanwhile.
        while (true)
        {
            Window? closing = Application.Current?.Windows.OfType<Window>().FirstOrDefault(IsClosing);
            if (closing == null)
            {
                return;
            }
            TaskCompletionSource<bool> done = new();
            AfterClosing(closing, () => done.SetResult(true));
            await done.Task;
        }
    }
}
