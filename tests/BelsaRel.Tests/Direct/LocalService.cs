/*
 * Clients built by Client route every request to this handler, which records the address and body
 * in Requests and answers with the function given at construction. Building one also points
 * Website.Service at Base, so product code addresses this handler and no real service.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using BelsaRel.Core;

namespace BelsaRel.Tests.Direct;

/// <summary>The update feed, the count and the reviews answered on this machine: each request is kept and answered by the test.</summary>
internal sealed class LocalService : HttpMessageHandler
{
    /// <summary>
    /// Never contacted over the network; it is only used to form and compare request addresses.
    /// </summary>
    public const string Base = "http://127.0.0.1:9/api";

    private readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;

    public List<(Uri Address, string Body)> Requests { get; } = new();

    public LocalService(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        // Website.Service is static, so the most recently built service sets the base for every
        // client.
        Website.Service = Base;
        _answer = answer;
    }

    /// <summary>
    /// Answers every request with the same status and JSON body.
    /// </summary>
    public LocalService(HttpStatusCode status, string body = "") : this(_ => Answer(status, body)) { }

    public HttpClient Client() => new(this);

    public static HttpResponseMessage Answer(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        // The body is read before answering, so a test can inspect what was sent after the call
        // returns.
        Requests.Add((request.RequestUri!, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancel)));
        return _answer(request);
    }
}
