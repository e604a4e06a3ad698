/*
 * Exercises HttpTvApi through FakeServer. The tests cover camelCase JSON mapping and which token
 * goes on which call. They check that a rejected device token is dropped and that only status is
 * retried with the app token. They also cover how optional filters build the entries query, how
 * JSON bodies are sent, and which message each failure becomes in the result. Status and crash
 * reports are the calls that use the app token when no device token exists.
 */
using System.Net;
using PelvaDex.Core.Api;

namespace PelvaDex.Tests;

public class HttpTvApiTests
{
    [Fact]
    public async Task StatusIsReadFromCamelCaseJson()
    {
        var server = new FakeServer(_ => FakeServer.Json(
            """{"paired":true,"playlistReady":true,"deviceToken":"dev-1","entitlementExpiresAt":"2027-01-01","trialDaysLeft":"3"}"""));

        var result = await server.Api().StatusAsync("DEV");

        Assert.True(result.IsSuccess);
        Assert.Equal("dev-1", result.Data!.DeviceToken);
        Assert.Equal("2027-01-01", result.Data.ExpiresAt);
        Assert.Equal(3, result.Data.TrialDaysLeft);
        Assert.Equal("/api/tv/devices/DEV/status", server.Requests.Single().Path);
    }

    [Fact]
    public async Task AppTokenGoesOnlyToBootstrapCallsAndDeviceTokenEverywhere()
    {
        var server = new FakeServer(_ => FakeServer.Json("{}"));
        var unpaired = server.Api();
        await unpaired.StatusAsync("D");
        await unpaired.HomeAsync("D");
        await unpaired.ReportCrashAsync("D", new CrashReportRequest());
        var paired = server.Api(() => "device-token");
        await paired.StatusAsync("D");
        await paired.HomeAsync("D");

        // Without a device token, Home goes out with no header at all; once a token provider
        // exists, its token replaces the app token even on the status call.
        Assert.Equal(new string?[] { "app-token", null, "app-token", "device-token", "device-token" },
            server.Requests.Select(r => r.Token));
    }

    [Fact]
    public async Task RejectedDeviceTokenIsDroppedAndOnlyBootstrapCallsRetryWithTheAppToken()
    {
        // The route accepts only the app token, so every device-token request gets 401.
        var server = new FakeServer(r => r.Headers.GetValues("X-Api-Token").Single() == "app-token"
            ? FakeServer.Json("""{"paired":false}""")
            : FakeServer.Json("{}", HttpStatusCode.Unauthorized));
        var rejected = 0;
        var api = server.Api(() => "revoked", () => rejected++);

        var status = await api.StatusAsync("D");
        var home = await api.HomeAsync("D");

        Assert.True(status.IsSuccess);
        Assert.False(status.Data!.Paired);
        Assert.False(home.IsSuccess);
        Assert.Equal(401, home.HttpCode);
        Assert.Equal(2, rejected);
        // Status is sent with the revoked token, gets 401 and is resent with the app token. Home
        // is rejected too but is not resent, so the callback fires twice and three requests are
        // recorded.
        Assert.Equal(new string?[] { "revoked", "app-token", "revoked" }, server.Requests.Select(r => r.Token));
    }

    [Fact]
    public async Task UnauthorizedAppTokenIsNotRetried()
    {
        var server = new FakeServer(_ => FakeServer.Json("{}", HttpStatusCode.Unauthorized));
        var rejected = 0;

        var result = await server.Api(onRejected: () => rejected++).StatusAsync("D");

        // When the app token itself is refused there is nothing to fall back to, so there is one
        // request and no rejection callback.
        Assert.Equal("Not authorized. The app's API token is missing or wrong.", result.Message);
        Assert.Single(server.Requests);
        Assert.Equal(0, rejected);
    }

    [Fact]
    public async Task EntriesSendsOptionalFiltersOnlyWhenSet()
    {
        var server = new FakeServer(_ => FakeServer.Json("""{"items":[]}"""));
        var api = server.Api(() => "t");

        await api.EntriesAsync("D");
        await api.EntriesAsync("D", 2, 50, "live", "News & Info", "bbc", true, 1, 20, true, "grp");

        // Defaults are page 0, size 100 and includeAdult false, and each filter appears only when
        // passed; FakeServer unescapes the query, so "News & Info" is compared as plain text.
        Assert.Equal("?page=0&size=100&includeAdult=false", server.Requests[0].Query);
        Assert.Equal("?page=2&size=50&includeAdult=true&kind=live&group=News & Info&q=bbc&dayOffset=1&hour=20&collapse=true&variantsOf=grp",
            server.Requests[1].Query);
    }

    [Fact]
    public async Task JsonCallsSendTheirBodyWithTheirMethodAndPath()
    {
        var sent = new List<(HttpMethod, string, string)>();
        var server = new FakeServer(r =>
        {
            sent.Add((r.Method, r.RequestUri!.AbsolutePath, r.Content!.ReadAsStringAsync().Result));
            return FakeServer.Json("{}");
        });

        await server.Api(() => "t").SetParentalCodeAsync("D", "123456");

        // The code goes out as a PUT with a camelCase JSON body.
        Assert.Equal((HttpMethod.Put, "/api/tv/devices/D/parental-code", """{"code":"123456"}"""), sent.Single());
    }

    /// <summary>
    /// Rows cover 404, 429 and 502 mapped to fixed texts, and a 403 whose message shows its code. A
    /// 200 with an empty or "null" body counts as empty, and a non-JSON body counts as unexpected.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "", "Not found on the server.")]
    [InlineData(HttpStatusCode.TooManyRequests, "", "Server busy, try again shortly.")]
    [InlineData(HttpStatusCode.BadGateway, "", "Server error. Try again later.")]
    [InlineData(HttpStatusCode.Forbidden, "", "Request failed (HTTP 403).")]
    [InlineData(HttpStatusCode.OK, "", "Empty response from server")]
    [InlineData(HttpStatusCode.OK, "null", "Empty response from server")]
    [InlineData(HttpStatusCode.OK, "<html>", "Unexpected response from server.")]
    public async Task FailuresBecomeMessages(HttpStatusCode code, string body, string message)
    {
        var server = new FakeServer(_ => FakeServer.Json(body, code));

        var result = await server.Api(() => "t").HomeAsync("D");

        Assert.False(result.IsSuccess);
        Assert.Equal(message, result.Message);
    }

    [Fact]
    public async Task UnreachableServerIsAFailureAndCallerCancellationThrows()
    {
        var server = new FakeServer(_ => throw new HttpRequestException("refused"));
        var api = server.Api();

        var result = await api.StatusAsync("D");
        // A transport exception becomes a failed result with a connection message instead of being
        // thrown.
        Assert.Equal("Cannot reach the server. Check your connection.", result.Message);

        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // An already-cancelled token makes the call throw rather than return a failure, so a
        // caller's cancellation is kept apart from a network fault.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => api.StatusAsync("D", cts.Token));
    }
}
