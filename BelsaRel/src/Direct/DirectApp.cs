using System.Diagnostics;
using System.Net.Http;
using System.Threading;

namespace BelsaRel.Direct;

/// <summary>
/// Wires the update checker, the installation count and the review sender, and
/// listens for the installer asking this copy to quit.
/// </summary>
public static class DirectApp
{
    /// <summary>
    /// Each request gives up after 20 seconds. A response larger than 1048576 bytes fails instead
    /// of being read.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 1048576 };

    public static UpdateNotifier? Updates { get; private set; }
    public static InstallCounter? Installs { get; private set; }
    public static Reviewer? Reviews { get; private set; }

    /// <summary>Whether this copy reports it is installed once a day.</summary>
    private static readonly bool CountsInstallations = true;

    /// <summary>cancelled when the app exits, so a check that is still waiting on the network stops with it</summary>
    private static readonly CancellationTokenSource Stopping = new();

    /// <summary>
    /// Starts checking for updates, counting the installation and listening for the
    /// installer. <c>installUpdateNow</c> makes an update install as soon as it is found.
    /// </summary>
    public static void Start(Func<bool> isCapturing, bool installUpdateNow = false)
    {
        // All three are assigned before anything starts, because the counting loop dereferences
        // Installs.
        Updates = new UpdateNotifier(new UpdateChecker(Http), isCapturing) { InstallsAtOnce = installUpdateNow };
        Installs = new InstallCounter(Http, new InstallCountSettings());
        Reviews = new Reviewer(new ReviewSender(ReviewSender.CreateClient()), new ReviewSettings(), "belsarel");
        Updates.Start(Stopping.Token);
        // This is async void, so it returns at its first await and Start does not wait for it.
        CountInstallationDaily();
        ListenForInstaller();
    }

    /// <summary>
    /// A minute after start, and then every hour while running, asks the counter to
    /// report this installation if a report is due.
    /// </summary>
    private static async void CountInstallationDaily()
    {
        if (!CountsInstallations)
        {
            return;
        }
        try
        {
            // Cancelling Stopping ends either delay with OperationCanceledException, which the
            // outer catch takes.
            await Task.Delay(TimeSpan.FromSeconds(60), Stopping.Token);
            while (!Stopping.IsCancellationRequested)
            {
                try
                {
                    await Installs!.SendIfDueAsync(UpdateNotifier.CurrentVersion, ThisPC.WindowsVersion, Stopping.Token);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // Not counted this time; it is asked again on the next pass.
                }
                // Asking hourly leaves it to SendIfDueAsync whether a report is due that day.
                await Task.Delay(TimeSpan.FromHours(1), Stopping.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // The app is closing.
        }
    }

    public static void Stop() { Stopping.Cancel(); s_quit?.Dispose(); }

    /// <summary>The name of the event the installer sets to ask a running copy to quit.</summary>
    public const string QuitSignal = "BelsaRel.Quit";
    private static EventWaitHandle? s_quit;

    /// <summary>Asks a copy that is already running to quit, and waits a while for each copy of the same file in this session to exit.</summary>
    public static void QuitRunningCopy()
    {
        try
        {
            // OpenExisting throws when no running copy made the event. In that case there is no
            // copy to wait for.
            using var signal = EventWaitHandle.OpenExisting(QuitSignal);
            signal.Set();
        }
        catch (Exception)
        {
            return;
        }
        var self = Process.GetCurrentProcess();
        foreach (var other in Process.GetProcessesByName(self.ProcessName))
        {
            using (other)
            {
                try
                {
                    // Only a copy started from the same file; others are left open.
                    if (other.Id != self.Id && other.SessionId == self.SessionId &&
                        string.Equals(other.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // This waits at most 10 seconds for each copy.
                        other.WaitForExit(10000);
                    }
                }
                catch (Exception)
                {
                    // It went away already; there is nothing to wait for.
                }
            }
        }
    }

    internal static void InstallerAskedToQuit() => App.QuitWithoutAsking();

    private static void ListenForInstaller()
    {
        // A copy that could not make the event still runs; only the installer's part is lost.
        try { s_quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitSignal); }
        catch (Exception) { return; }
        var app = System.Windows.Application.Current;
        // The thread holds its own reference, so it does not depend on s_quit afterwards.
        var quit = s_quit;
        new Thread(() =>
        {
            try
            {
                // WaitOne has no limit. IsBackground keeps this thread from holding the process
                // open.
                if (quit.WaitOne())
                {
                    // Quitting touches the application, so it is handed to the UI thread.
                    app.Dispatcher.BeginInvoke(InstallerAskedToQuit);
                }
            }
            catch (ObjectDisposedException)
            {
                // The copy is closing anyway.
            }
        }) { IsBackground = true, Name = "BelsaRel installer listener" }.Start();
    }
}
