/*
 * Tests LiveChannelLoader.StreamAsync, which pages through live entries and yields batches holding
 * new items, a running Loaded count and an Error on failure. The expectations cover de-duplication
 * across pages and stopping either when pages run out or at MaxChannels / PageSize requests. They
 * also cover one retry for 5xx and 429 replies, and a final error batch that keeps the count.
 */
using System.Net;
using System.Text.Json;
using PelvaDex.Core.Api;
using PelvaDex.Core.Domain;

namespace PelvaDex.Tests;

public class LiveChannelLoaderTests
{
    /// <summary>
    /// Builds one page of JSON: HasMore is true until the last of the given number of pages, and
    /// Count is pages times PageSize.
    /// </summary>
    private static string Page(int page, int pages, params long[] ids) => JsonSerializer.Serialize(new PlaylistPageResponse
    {
        Page = page,
        Count = pages * LiveChannelLoader.PageSize,
        HasMore = page < pages - 1,
        Items = ids.Select(id => new EntryItem { Id = id, Kind = "live" }).ToList(),
    }, JsonDefaults.Options);

    /// <summary>
    /// Reads the requested page number from the query, so a route can answer per page.
    /// </summary>
    private static int PageOf(HttpRequestMessage r) =>
        int.Parse(System.Web.HttpUtility.ParseQueryString(r.RequestUri!.Query)["page"]!);

    private static async Task<List<LiveChannelBatch>> Load(FakeServer server)
    {
        var batches = new List<LiveChannelBatch>();
        await foreach (var b in LiveChannelLoader.StreamAsync(server.Api(() => "t"), "DEV")) batches.Add(b);
        return batches;
    }

    [Fact]
    public async Task StreamsEveryPageInOrderWithoutDuplicates()
    {
        var server = new FakeServer(r => FakeServer.Json(PageOf(r) switch
        {
            0 => Page(0, 5, 1, 2),
            1 => Page(1, 5, 2, 3),
            2 => Page(2, 5, 4),
            3 => Page(3, 5, 1, 5),
            _ => Page(4, 5, 6),
        }));

        var batches = await Load(server);

        // Ids 1 and 2 come back on later pages but appear once, in first-seen order; five pages
        // mean exactly five requests.
        Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6 }, batches.SelectMany(b => b.Items).Select(i => i.Id!.Value));
        Assert.Equal(6, batches[^1].Loaded);
        Assert.All(batches, b => Assert.Null(b.Error));
        Assert.Equal(5, server.Requests.Count);
        Assert.All(server.Requests, r => Assert.Contains("kind=live", r.Query));
    }

    [Fact]
    public async Task AServerThatRepeatsTheSameChannelsStopsAtTheCap()
    {
        // Every page says there is more but brings only channel 1 again; after the cap's pages it is refused.
        var calls = 0;
        // The 403 past 1000 calls would surface as an error, so a null final Error together with
        // the call count shows the loader stopped at MaxChannels / PageSize requests before
        // reaching it.
        var server = new FakeServer(_ => ++calls > 1000 ? FakeServer.Json("", HttpStatusCode.Forbidden) : FakeServer.Json(Page(0, 2, 1)));

        var batches = await Load(server);

        Assert.Null(batches[^1].Error);
        Assert.Equal(1, batches[^1].Loaded);
        Assert.Equal(LiveChannelLoader.MaxChannels / LiveChannelLoader.PageSize, calls);
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, true)]
    [InlineData(HttpStatusCode.TooManyRequests, true)]
    [InlineData(HttpStatusCode.Forbidden, false)]
    public async Task RetriesAFailedPageOnceOnlyForServerErrorsAndRateLimits(HttpStatusCode code, bool retried)
    {
        var calls = 0;
        // The first call fails with the given code, and any later call succeeds with channel 7.
        var server = new FakeServer(_ => ++calls == 1 ? FakeServer.Json("", code) : FakeServer.Json(Page(0, 1, 7)));

        var batches = await Load(server);

        Assert.Equal(retried ? 2 : 1, calls);
        // 500 and 429 are retried once, and the retry's channel arrives with no error; a 403 is
        // not retried, and its message lands in the first batch, which has no items.
        Assert.Equal(retried ? null : "Request failed (HTTP 403).", batches[0].Error);
        Assert.Equal(retried ? 1 : 0, batches.SelectMany(b => b.Items).Count());
    }

    [Fact]
    public async Task ALaterPageThatFailsTwiceEndsWithAnErrorBatchKeepingTheCount()
    {
        var server = new FakeServer(r => PageOf(r) == 0
            ? FakeServer.Json(Page(0, 2, 1, 2))
            : FakeServer.Json("", HttpStatusCode.BadGateway));

        var batches = await Load(server);

        // Page 0 brings two channels; page 1 fails, is retried once and fails again, so there are
        // three requests, and the last batch carries the 502 message while Loaded stays 2.
        Assert.Equal("Server error. Try again later.", batches[^1].Error);
        Assert.Equal(2, batches[^1].Loaded);
        Assert.Equal(3, server.Requests.Count);
    }
}
