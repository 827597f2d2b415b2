using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelsaRel.Core;

namespace BelsaRel.Direct;

/// <summary>Posts a review to the service and reads its answer as a <see cref="ReviewOutcome"/>.</summary>
public sealed class ReviewSender
{
    private readonly HttpClient _http;

    public ReviewSender(HttpClient http) => _http = http;

    /// <summary>A client of the reviews' own: 30 seconds per request, an answer of at most 64 KiB.</summary>
    public static HttpClient CreateClient() => new() { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 65536 };

    /// <summary>The review as it is sent.</summary>
    public sealed record Review(
        [property: JsonPropertyName("install")] string Install,
        [property: JsonPropertyName("product")] string Product,
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("windows")] string Windows,
        [property: JsonPropertyName("language")] string Language,
        [property: JsonPropertyName("rating")] int Rating,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("text")] string Text);

    /// <summary>
    /// 2xx: sent. 409: this installation sent one before. 400 or 422 naming a field
    /// (<c>{"field":"name"}</c>): that field is refused. No answer, a timeout or anything else: try later.
    /// Only cancelling <paramref name="cancel"/> throws.
    /// </summary>
    public async Task<ReviewOutcome> SendAsync(Review review, CancellationToken cancel)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(Website.ServiceUrl("reviews"), review, cancel);
            if (response.IsSuccessStatusCode) return new ReviewOutcome.Sent();
            if (response.StatusCode == HttpStatusCode.Conflict) return new ReviewOutcome.AlreadySent();
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity
                && await FieldAsync(response, cancel) is { Length: > 0 } field)
            {
                var part = field switch { "rating" => ReviewField.Rating, "name" => ReviewField.Name, "text" => ReviewField.Text, _ => ReviewField.Other };
                return new ReviewOutcome.Invalid(part, field);
            }
            return new ReviewOutcome.TryLater();
        }
        catch (Exception e) when (e is HttpRequestException || (e is OperationCanceledException && !cancel.IsCancellationRequested))
        {
            // Offline, refused, or the client's timeout.
            return new ReviewOutcome.TryLater();
        }
    }

    /// <summary>The field an error answer names, or null when it names none.</summary>
    private static async Task<string?> FieldAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        try
        {
            using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel));
            return answer.RootElement.TryGetProperty("field", out var field) && field.ValueKind == JsonValueKind.String ? field.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
