/*
 * Lets tests drive HttpTvApi without a network. Api builds a client whose HttpClient sends through
 * this handler, and the routing function decides each reply. The handler records every request's
 * path, unescaped query and X-Api-Token header for the assertions.
 */
using System.Net;
using System.Text;
using PelvaDex.Core.Api;

namespace PelvaDex.Tests;

/// <summary>An HttpMessageHandler that answers from a routing function and records every request.</summary>
internal sealed class FakeServer : HttpMessageHandler
{
    private readonly Func<HttpRequestMessage, HttpResponseMessage> _route;

    public FakeServer(Func<HttpRequestMessage, HttpResponseMessage> route) => _route = route;

    /// <summary>
    /// Token is null when the request has no X-Api-Token header; Single throws if the header holds
    /// more than one value.
    /// </summary>
    public List<(string Path, string Query, string? Token)> Requests { get; } = new();

    public HttpTvApi Api(Func<string?>? deviceToken = null, Action? onRejected = null) =>
        new("http://tv.test/", "app-token", deviceToken, onRejected, new HttpClient(this));

    public static HttpResponseMessage Json(string json, HttpStatusCode code = HttpStatusCode.OK) =>
        new(code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The lock keeps concurrent sends from corrupting the shared list.
        lock (Requests)
        {
            Requests.Add((request.RequestUri!.AbsolutePath, Uri.UnescapeDataString(request.RequestUri.Query),
                request.Headers.TryGetValues("X-Api-Token", out var v) ? v.Single() : null));
        }
        // SendAsync is not async, so an exception thrown by the route escapes directly, which is
        // how tests simulate an unreachable server.
        return Task.FromResult(_route(request));
    }
}
