namespace PelvaDex.Tests;

/// <summary>The app's start, pairing and access gate, from a new install with a crash report left behind.</summary>
[Collection("App")]
public sealed class AppEndToEndTests : IDisposable
{
    private readonly AppRun _app = new();

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task AppUploadsLeftCrashesPairsWaitsAtTheGateAndOpensTheShell()
    {
        var crash = Path.Combine(_app.Data, "crashes", "crash-20260101-000000-000.json");
        Directory.CreateDirectory(Path.GetDirectoryName(crash)!);
        File.WriteAllText(crash, """{"report":"System.Exception: left by an earlier run","appVersion":"1.0.0"}""");

        // Start: the session polls and asks for a pairing code; the crash left behind is uploaded and removed.
        await _app.StartAsync();
        await AppRun.Eventually("the crash upload", () => !File.Exists(crash));

        // Pairing through the stand-in's page with the code the device was given.
        await _app.PairAsync("viewer@example.com");

        // The device token is handed over and kept protected; without a subscription the Shell stays shut.
        var deviceToken = (await _app.Api.StatusAsync(_app.DeviceKey)).Data!.DeviceToken!;
        await AppRun.Eventually("the stored device token", () => _app.Setting("device_api_token") != null);
        Assert.DoesNotContain(deviceToken, _app.Setting("device_api_token"));
        var polls = _app.Requests("/status");
        await AppRun.Eventually("two more status polls", () => _app.Requests("/status") > polls + 1);
        Assert.Equal(0, _app.Requests("/home"));

        // A trial opens the gate: the playlist is prepared, the Shell opens and Home loads.
        await _app.EntitleAsync("""{"status":"TRIAL","trialDaysLeft":3}""");
        await _app.Answered($"/api/tv/devices/{_app.DeviceKey}/home");
        await Task.Delay(3000);
        Assert.Equal(1, _app.Requests("/home"));
    }
}
