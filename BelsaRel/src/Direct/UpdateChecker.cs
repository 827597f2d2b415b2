using System.Net.Http;
using BelsaRel.Core;

namespace BelsaRel.Direct;

/// <summary>Asks the update feed for the newest Windows build and compares it with the running one.</summary>
public sealed class UpdateChecker
{
    private readonly HttpClient _http;

    public UpdateChecker(HttpClient http) => _http = http;

    /// <summary>
    /// The newest build when it is newer than <paramref name="current"/>, else null. A feed that
    /// cannot be reached throws <see cref="HttpRequestException"/>; one that answers with an error or
    /// with something unreadable throws too.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(Version current, CancellationToken cancel)
    {
        current = UpdateInfo.Normal(current);
        using var response = await _http.GetAsync(Website.ServiceUrl($"update?product=belsarel&platform=windows&version={current}"), cancel);
        response.EnsureSuccessStatusCode();
        var update = UpdateInfo.Parse(await response.Content.ReadAsStringAsync(cancel));
        return update.Version > current ? update : null;
    }
}
