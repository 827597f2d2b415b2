using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using BelsaRel.Core;

namespace BelsaRel.Direct;

/// <summary>What the installation count keeps: whether it may send, the installation's id and the UTC day it last sent (yyyyMMdd).</summary>
public interface IInstallCountSettings
{
    bool Enabled { get; }
    string Install { get; set; }
    string LastSentDay { get; set; }
}

/// <summary>Reports once a day that this installation is in use: its id, the app's and Windows' versions. Nothing else is sent.</summary>
public sealed class InstallCounter
{
    private readonly HttpClient _http;
    private readonly IInstallCountSettings _settings;

    public InstallCounter(HttpClient http, IInstallCountSettings settings)
    {
        _http = http;
        _settings = settings;
    }

    /// <summary>
    /// Sends the count when counting is on and none was sent this UTC day; true when it sent one.
    /// The day is kept only once the service took the count, so a failed one is sent again later.
    /// </summary>
    public async Task<bool> SendIfDueAsync(Version app, Version windows, CancellationToken cancel)
    {
        if (!_settings.Enabled) return false;
        var today = DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        if (_settings.LastSentDay == today) return false;
        var count = new InstallCount(InstallFor(_settings, InstallationId.MachineId), "belsarel", "windows", UpdateInfo.Normal(app).ToString(3), windows.ToString());
        using var response = await _http.PostAsJsonAsync(Website.ServiceUrl("installs"), count, cancel);
        response.EnsureSuccessStatusCode();
        _settings.LastSentDay = today;
        return true;
    }

    /// <summary>This installation's id: the one kept, else one made from the machine's id, which is then kept.</summary>
    public static string? InstallFor(IInstallCountSettings settings, Func<string> machine)
    {
        if (string.IsNullOrEmpty(settings.Install)) settings.Install = InstallationId.From(machine);
        return settings.Install;
    }

    /// <summary>The count as it is sent.</summary>
    private sealed record InstallCount(
        [property: JsonPropertyName("install")] string? Install,
        [property: JsonPropertyName("product")] string Product,
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("windows")] string Windows);
}
