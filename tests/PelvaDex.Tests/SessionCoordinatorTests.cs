/*
 * Tests SessionCoordinator. It polls device status in the background and publishes DeviceState
 * values such as Loading, Unpaired with the pairing code, Ingesting, NoPlaylist, NotEntitled,
 * Ready and Error. It passes device tokens to a callback, and Retry restarts work after a
 * retryable error. Its static ToPairedState and PollDelay carry the status-to-state mapping and
 * the backoff schedule, and they are checked here without any server.
 */
using System.Net;
using PelvaDex.Core.Api;
using PelvaDex.Core.Domain;

namespace PelvaDex.Tests;

public class SessionCoordinatorTests
{
    /// <summary>
    /// Checks State every 10 ms for up to ten seconds and then asserts the type, so a state that
    /// never arrives fails the test instead of hanging it.
    /// </summary>
    private static async Task<DeviceState> WaitFor<T>(SessionCoordinator session) where T : DeviceState
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (session.State is not T && DateTime.UtcNow < deadline) await Task.Delay(10);
        return Assert.IsType<T>(session.State);
    }

    [Fact]
    public async Task UnpairedDeviceShowsThePairingCodeAndThenHandsOverTheDeviceToken()
    {
        var paired = false;
        var server = new FakeServer(r => r.RequestUri!.AbsolutePath.EndsWith("/pairing-code")
            ? FakeServer.Json("""{"code":"ABC123","qrImageUrl":"http://q/png","pairingUrl":"http://p","expiresInSeconds":600}""")
            : FakeServer.Json(paired
                ? """{"paired":true,"playlistReady":true,"deviceToken":"tok","pairedAccountEmail":"a@b.c"}"""
                : """{"paired":false}"""));
        var tokens = new List<string?>();
        // The 20 ms poll interval lets the switch to paired be picked up quickly within the wait.
        using var session = new SessionCoordinator("DEV", server.Api(), tokens.Add, TimeSpan.FromMilliseconds(20));

        session.Start();
        var unpaired = (DeviceState.Unpaired)await WaitFor<DeviceState.Unpaired>(session);
        paired = true;
        var ready = (DeviceState.Ready)await WaitFor<DeviceState.Ready>(session);

        Assert.Equal(new DeviceState.Unpaired("ABC123", "http://q/png", "http://p", 600), unpaired);
        Assert.Equal("a@b.c", ready.AccountEmail);
        // The token callback is first called with null and last with the token from the paired
        // status.
        Assert.Null(tokens.First());
        Assert.Equal("tok", tokens.Last());
    }

    [Fact]
    public async Task FailedPollIsARetryableErrorAndRetryRecovers()
    {
        var up = false;
        var server = new FakeServer(_ => up
            ? FakeServer.Json("""{"paired":true,"playlistReady":true}""")
            : FakeServer.Json("", HttpStatusCode.ServiceUnavailable));
        // A five-minute interval means only Retry can cause another status request within the
        // test.
        using var session = new SessionCoordinator("DEV", server.Api(), pollInterval: TimeSpan.FromMinutes(5));

        session.Start();
        var error = (DeviceState.Error)await WaitFor<DeviceState.Error>(session);
        Assert.True(error.CanRetry);
        Assert.Equal("Server error. Try again later.", error.Message);

        up = true;
        // Setting up first makes the next status request succeed, and Retry carries the session on
        // to Ready.
        session.Retry();
        await WaitFor<DeviceState.Ready>(session);
    }

    [Fact]
    public void BlankDeviceKeyIsAFinalError()
    {
        // A blank key must fail without any request, since this route throws if one is made.
        using var session = new SessionCoordinator(" ", new FakeServer(_ => throw new InvalidOperationException()).Api());
        var changes = 0;
        session.StateChanged += _ => changes++;

        session.Start();
        // The second Start raises no second StateChanged, so the final error is published only
        // once.
        session.Start();

        Assert.False(Assert.IsType<DeviceState.Error>(session.State).CanRetry);
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task ReloadStatusPublishesPairedStatesOnlyAndRestartsPollingUnlessReady()
    {
        var body = """{"paired":false}""";
        var server = new FakeServer(r => r.RequestUri!.AbsolutePath.EndsWith("/pairing-code")
            ? FakeServer.Json("""{"code":"X"}""") : FakeServer.Json(body));
        using var session = new SessionCoordinator("DEV", server.Api(), pollInterval: TimeSpan.FromMinutes(5));

        // An unpaired status is not published by ReloadStatusAsync, so the state stays Loading.
        await session.ReloadStatusAsync();
        Assert.IsType<DeviceState.Loading>(session.State);

        body = """{"paired":true,"playlistReady":false,"ingestState":"PROCESSING"}""";
        await session.ReloadStatusAsync();
        Assert.IsType<DeviceState.Ingesting>(session.State);
        // Ingesting is not Ready, so polling restarts; the wait gives the restarted poll time to
        // send another status request.
        await Task.Delay(100);
        Assert.Contains(server.Requests.Skip(2), r => r.Path.EndsWith("/status"));
    }

    /// <summary>
    /// A blocked reason wins even with ACTIVE entitlement and a ready playlist, and it comes back
    /// upper-cased. Known reasons get local texts in place of a generic or missing server message,
    /// while an unknown reason keeps the server's message.
    /// </summary>
    [Theory]
    [InlineData("NO_SUBSCRIPTION", "paired", "This device has no active subscription yet. Add one on your account and it will start playing straight away.")]
    [InlineData("SUBSCRIPTION_EXPIRED", null, "Your subscription has ended. Renew it on your account and this device will pick up right where it left off.")]
    [InlineData("trial_limit_reached", "Ask the owner.", "Ask the owner.")]
    public void BlockedReasonWinsWithALocalMessageForTheGenericOne(string reason, string? message, string expected)
    {
        var state = SessionCoordinator.ToPairedState(new DeviceStatusResponse
        {
            Paired = true, PlaylistReady = true, EntitlementStatus = "ACTIVE",
            AccessBlockedReason = reason, Message = message!, ExpiresAt = "2026-01-01",
        });

        Assert.Equal(new DeviceState.NotEntitled(expected, "2026-01-01", reason.ToUpperInvariant()), state);
    }

    /// <summary>
    /// A non-ACTIVE entitlement gives NotEntitled even with a playlist, and a ready playlist wins
    /// over ingestion. The ingest check is case-sensitive, so lower-case "processing" falls through
    /// to NoPlaylist.
    /// </summary>
    [Theory]
    [InlineData("expired", true, null, typeof(DeviceState.NotEntitled))]
    [InlineData("ACTIVE", false, "PROCESSING", typeof(DeviceState.Ingesting))]
    [InlineData("ACTIVE", true, "PROCESSING", typeof(DeviceState.Ready))]
    [InlineData("ACTIVE", false, "processing", typeof(DeviceState.NoPlaylist))]
    public void StatusMapsToTheState(string? entitlement, bool playlistReady, string? ingest, Type expected)
    {
        var state = SessionCoordinator.ToPairedState(new DeviceStatusResponse
        {
            Paired = true, EntitlementStatus = entitlement, PlaylistReady = playlistReady, IngestState = ingest,
        });

        Assert.IsType(expected, state);
    }

    [Fact]
    public void BackoffDoublesFromTheIntervalUpToSixtySecondsPlusJitter()
    {
        var interval = TimeSpan.FromSeconds(5);
        // With zero jitter, failures 0 and 1 use the interval, each later one doubles it (10, 20,
        // 40), and from then on it stays capped at 60 seconds.
        var delays = Enumerable.Range(0, 7)
            .Select(n => SessionCoordinator.PollDelay(interval, n, TimeSpan.Zero).TotalSeconds);

        Assert.Equal(new double[] { 5, 5, 10, 20, 40, 60, 60 }, delays);
        // Explicit jitter is added after the cap: 60 + 1 = 61 seconds.
        Assert.Equal(61, SessionCoordinator.PollDelay(interval, 100, TimeSpan.FromSeconds(1)).TotalSeconds);
        for (var i = 0; i < 50; i++)
        {
            // Default jitter adds between 0 and 15 seconds on top of the 60 second cap, checked
            // over 50 samples.
            var jittered = SessionCoordinator.PollDelay(interval, 9).TotalSeconds;
            Assert.InRange(jittered, 60, 75);
        }
    }
}
