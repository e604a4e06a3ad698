using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using PelvaDex.Core.Api;

namespace PelvaDex.Tests;

/// <summary>
/// The app as its users start it (Uno's X11 head under Xvfb) against the TV device API stand-in,
/// watched through the stand-in's request log and the app's own settings folder.
/// </summary>
public sealed class AppEndToEndTests : IDisposable
{
    private const string AppToken = "e2e-app-token";
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(90);

    private readonly List<Process> _processes = new();
    private readonly string _home = Path.Combine(Path.GetTempPath(), "pelvadex-e2e-" + Guid.NewGuid().ToString("N"));
    private readonly StringBuilder _serverLog = new();

    public void Dispose()
    {
        foreach (var p in _processes)
        {
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            p.Dispose();
        }
        if (Directory.Exists(_home)) Directory.Delete(_home, true);
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "PelvaDex.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }

    private Process Start(string file, string args, string workDir, IDictionary<string, string?> env, StringBuilder? output = null)
    {
        var info = new ProcessStartInfo(file, args) { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (k, v) in env) info.Environment[k] = v;
        var process = Process.Start(info)!;
        _processes.Add(process);
        process.OutputDataReceived += (_, e) => { if (output != null) lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static async Task<T> Eventually<T>(string what, Func<T?> probe) where T : class
    {
        var deadline = DateTime.UtcNow + Patience;
        while (DateTime.UtcNow < deadline)
        {
            if (probe() is { } value) return value;
            await Task.Delay(250);
        }
        throw new TimeoutException("Timed out waiting for " + what);
    }

    private int ServerCount(string path)
    {
        lock (_serverLog) return _serverLog.ToString().Split(path).Length - 1;
    }

    private bool ServerSaw(string path) => ServerCount(path) > 0;

    [Fact]
    public async Task AppUploadsLeftCrashesPairsWaitsAtTheGateAndOpensTheShell()
    {
        var root = RepoRoot();
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var data = Path.Combine(_home, ".local", "share", "PelvaDex");
        var crash = Path.Combine(data, "crashes", "crash-20260101-000000-000.json");
        Directory.CreateDirectory(Path.GetDirectoryName(crash)!);
        File.WriteAllText(crash, """{"report":"System.Exception: left by an earlier run","appVersion":"1.0.0"}""");

        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
        port.Stop();
        Start("dotnet", Path.Combine("bin", config, "net10.0", "PelvaDex.Backend.dll"), Path.Combine(root, "stubs", "backend"), new Dictionary<string, string?>
        {
            ["PELVADEX_API_TOKEN"] = AppToken,
            ["PELVADEX_STUB_PORT"] = new Uri(baseUrl).Port.ToString(),
            ["PELVADEX_STUB_INGEST_SECONDS"] = "1",
            ["Logging__LogLevel__Microsoft.AspNetCore.Hosting.Diagnostics"] = "Information",
        }, _serverLog);

        var displayOut = new StringBuilder();
        Start("Xvfb", "-displayfd 1 -screen 0 1280x800x24", root, new Dictionary<string, string?>(), displayOut);
        var display = await Eventually("Xvfb", () => { lock (displayOut) return displayOut.ToString().Trim() is { Length: > 0 } d ? ":" + d : null; });

        await Eventually("the stand-in", () => ServerSaw("Now listening") ? "" : null);
        Start("dotnet", Path.Combine("bin", config, "net10.0-desktop", "PelvaDex.App.dll"), Path.Combine(root, "002_PelvaDexApp"), new Dictionary<string, string?>
        {
            ["DISPLAY"] = display,
            ["HOME"] = _home,
            ["XDG_DATA_HOME"] = null,
            ["PELVADEX_API_BASE_URL"] = baseUrl,
            ["PELVADEX_API_TOKEN"] = AppToken,
        });

        // Start: the session polls and asks for a pairing code; the crash left behind is uploaded and removed.
        await Eventually("a pairing code request", () => ServerSaw("/pairing-code") ? "" : null);
        await Eventually("the crash upload", () => File.Exists(crash) ? null : "");
        var settingsFile = Path.Combine(data, "settings.json");
        string? Setting(string key)
        {
            try { return JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(settingsFile))!.GetValueOrDefault(key); }
            catch (IOException) { return null; }
        }
        var deviceKey = Setting("device_key_fallback")!.ToUpperInvariant();

        // Pairing through the stand-in's page with the code the device was given.
        var api = new HttpTvApi(baseUrl, AppToken);
        var code = (await api.PairingCodeAsync(deviceKey)).Data!.Code;
        using var http = new HttpClient();
        var paired = await http.PostAsync(baseUrl + "/pair", new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code, ["email"] = "viewer@example.com" }));
        Assert.True(paired.IsSuccessStatusCode);

        // The device token is handed over and kept protected; without a subscription the Shell stays shut.
        var deviceToken = (await api.StatusAsync(deviceKey)).Data!.DeviceToken!;
        var stored = await Eventually("the stored device token", () => Setting("device_api_token"));
        Assert.DoesNotContain(deviceToken, stored);
        var polls = ServerCount("/status");
        await Eventually("two more status polls", () => ServerCount("/status") > polls + 1 ? "" : null);
        Assert.False(ServerSaw("/home"));

        // A trial opens the gate: the playlist is prepared, the Shell opens and Home loads.
        var grant = await http.PostAsync($"{baseUrl}/test/devices/{deviceKey}/entitlement",
            new StringContent("""{"status":"TRIAL","trialDaysLeft":3}""", Encoding.UTF8, "application/json"));
        Assert.True(grant.IsSuccessStatusCode);
        await Eventually("Home to load", () => ServerSaw($"/api/tv/devices/{deviceKey}/home") ? "" : null);
    }
}
