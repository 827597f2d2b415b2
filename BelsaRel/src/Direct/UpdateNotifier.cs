using System.Net.Http;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Direct;

/// <summary>
/// Checks for updates once a day while the app runs (and on request), keeps what it found in the
/// settings, and tells the user: a tray balloon once per version, the notice of a critical update
/// until it is installed. Nothing is shown while a capture is under way.
/// </summary>
public sealed partial class UpdateNotifier
{
    /// <summary>The running build's version, with missing parts read as 0.</summary>
    public static Version CurrentVersion { get; } = UpdateInfo.Normal(typeof(UpdateNotifier).Assembly.GetName().Version ?? new Version(1, 0, 0));

    /// <summary>The first check waits until the start is over.</summary>
    private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(30);

    /// <summary>How often the feed is asked, at most.</summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromDays(1);

    private readonly UpdateChecker _checker;
    private readonly Func<bool> _isCapturing;
    private CancellationToken _stopping;

    /// <summary>True while a check is waiting on the feed.</summary>
    private bool _checking;

    /// <summary>Why the last check asked for in the settings failed; null after one that worked.</summary>
    private string? _error;

    /// <summary>Installs an update as soon as it is found, without asking.</summary>
    public bool InstallsAtOnce { get; init; }

    /// <summary>Raised when a check finds a version the tray has not announced yet; the tray shows its balloon.</summary>
    public event Action<UpdateInfo>? Announce;

    /// <summary>Raised when a check starts or ends, on the thread that started it.</summary>
    public event Action? Changed;

    public UpdateNotifier(UpdateChecker checker, Func<bool> isCapturing)
    {
        _checker = checker;
        _isCapturing = isCapturing;
    }

    /// <summary>The update found and not installed yet, or null.</summary>
    public UpdateInfo? Available =>
        UpdateInfo.From(Preferences.Shared.AvailableUpdate, Preferences.Shared.CriticalUpdateAlert) is { } update && update.Version > CurrentVersion ? update : null;

    /// <summary>Forgets what an earlier run found and is installed now, then checks daily until <paramref name="stopping"/>.</summary>
    public void Start(CancellationToken stopping)
    {
        _stopping = stopping;
        var preferences = Preferences.Shared;
        if (preferences.AvailableUpdate is not null && Available is null) preferences.AvailableUpdate = null;
        if (preferences.CriticalUpdateAlert is { } alert && !(Version.TryParse(alert.Version, out var named) && UpdateInfo.Normal(named) > CurrentVersion))
        {
            preferences.CriticalUpdateAlert = null;
        }
        CheckDaily();
    }

    /// <summary>
    /// After the start, tells about an update an earlier run found, then asks the feed whenever a
    /// day has passed since the last check. The loop wakes hourly, so a PC that slept still checks.
    /// </summary>
    private async void CheckDaily()
    {
        try
        {
            await Task.Delay(FirstCheck, _stopping);
            if (Available is { } waiting) await TellAsync(waiting);
            while (!_stopping.IsCancellationRequested)
            {
                var last = Preferences.Shared.LastUpdateCheck;
                if (Preferences.Shared.CheckForUpdates && !_checking && (last is null || DateTimeOffset.UtcNow - last >= CheckEvery))
                {
                    UpdateInfo? update = null;
                    try
                    {
                        update = await CheckAsync();
                    }
                    catch (Exception e) when (e is not OperationCanceledException || !_stopping.IsCancellationRequested)
                    {
                        // Not checked this time; the next pass asks again.
                        AppLog.Write($"Update check failed: {e.Message}");
                    }
                    if (update is not null) await TellAsync(update);
                }
                await Task.Delay(TimeSpan.FromHours(1), _stopping);
            }
        }
        catch (OperationCanceledException)
        {
            // The app is closing.
        }
    }

    /// <summary>Asks the feed once and keeps the answer in the settings. Throws when the feed cannot be read.</summary>
    private async Task<UpdateInfo?> CheckAsync()
    {
        _checking = true;
        Changed?.Invoke();
        try
        {
            var update = await _checker.CheckAsync(CurrentVersion, _stopping);
            var preferences = Preferences.Shared;
            preferences.LastUpdateCheck = DateTimeOffset.UtcNow;
            preferences.AvailableUpdate = update?.Store();
            // A newer update that is not critical leaves an earlier notice standing: its version is
            // still not installed. Being up to date ends it.
            if (update is null || update.Alert is not null) preferences.CriticalUpdateAlert = update?.Alert;
            return update;
        }
        finally
        {
            _checking = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Once no capture is under way: installs, shows a critical notice, or announces the version once.</summary>
    private async Task TellAsync(UpdateInfo update)
    {
        while (_isCapturing()) await Task.Delay(TimeSpan.FromSeconds(5), _stopping);
        if (InstallsAtOnce)
        {
            Install(update);
            return;
        }
        if (update.Alert is { } alert)
        {
            var notice = new AlertDialog(alert.Title ?? Strings.Update_CriticalTitle, alert.Text ?? Strings.Update_CriticalText, [Strings.Update_Now, Strings.Update_Later], primary: 0, cancel: 1);
            if (await notice.Present() == 0) Install(update);
            return;
        }
        var version = update.Version.ToString();
        if (Preferences.Shared.AnnouncedUpdate == version) return;
        Preferences.Shared.AnnouncedUpdate = version;
        Announce?.Invoke(update);
    }

    /// <summary>The tray's "Check for updates": checks now and says what it found.</summary>
    public async void CheckNow()
    {
        if (_checking) return;
        var (update, error) = await AskAsync();
        if (_stopping.IsCancellationRequested) return;
        if (error is not null)
        {
            await new AlertDialog(Strings.Update_CheckFailedTitle, error, [Strings.Update_OK], primary: 0, cancel: 0).Present();
        }
        else if (update is null)
        {
            await new AlertDialog(Strings.Update_UpToDateTitle, Strings.Update_UpToDateText, [Strings.Update_OK], primary: 0, cancel: 0).Present();
        }
        else
        {
            Offer(update);
        }
    }

    /// <summary>A check asked for by the user: what it found, or the message that says why it failed.</summary>
    private async Task<(UpdateInfo? Update, string? Error)> AskAsync()
    {
        try
        {
            _error = null;
            return (await CheckAsync(), null);
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
            return (null, null);
        }
        catch (HttpRequestException e) when (e.StatusCode is null)
        {
            // No answer at all: the network, not the server.
            _error = Strings.Update_ErrorOffline;
        }
        catch (Exception)
        {
            _error = Strings.Update_ErrorServer;
        }
        Changed?.Invoke();
        return (null, _error);
    }

    /// <summary>The tray's "Update available" and its balloon: offers the update found.</summary>
    public void Offer()
    {
        if (Available is { } update) Offer(update);
    }

    private async void Offer(UpdateInfo update)
    {
        var ask = new AlertDialog(Strings.Update_Title, Strings.Update_Text, [Strings.Update_Install, Strings.Update_Later], primary: 0, cancel: 1);
        if (await ask.Present() == 0) Install(update);
    }

    /// <summary>Downloads the update and installs it once the program may quit.</summary>
    private static void Install(UpdateInfo update) => SelfUpdate.Shared.Install(update);
}
