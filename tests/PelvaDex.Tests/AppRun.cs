using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using PelvaDex.Core.Api;

namespace PelvaDex.Tests;

/// <summary>
/// The app as its users start it (Uno's X11 head under Xvfb, a 1024x640 window at the top left)
/// against the TV device API stand-in, watched through the stand-in's request log and the app's own
/// settings folder, and driven with xdotool.
/// </summary>
public sealed class AppRun : IDisposable
{
    public const string AppToken = "e2e-app-token";
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(90);

    private readonly List<Process> _processes = new();
    private readonly StringBuilder _serverLog = new();
    private readonly string _root = RepoRoot();
    private string _display = "";

    public string Home { get; } = Path.Combine(Path.GetTempPath(), "pelvadex-e2e-" + Guid.NewGuid().ToString("N"));
    public string Data => Path.Combine(Home, ".local", "share", "PelvaDex");
    public string BaseUrl { get; private set; } = "";
    public string DeviceKey { get; private set; } = "";
    public HttpTvApi Api => new(BaseUrl, AppToken);
    private readonly HttpClient _http = new();

    /// <summary>The app's line to the stand-in: it passes every request on, and holds back for a few
    /// seconds those whose path and query hold <see cref="Slow"/>, as a slow network would.</summary>
    private readonly HttpListener _line = new();
    public string? Slow { get; set; }

    public void Dispose()
    {
        foreach (var p in _processes)
        {
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            p.Dispose();
        }
        _line.Close();
        _http.Dispose();
        if (Directory.Exists(Home)) Directory.Delete(Home, true);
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

    public static async Task Eventually(string what, Func<bool> probe)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (!probe())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(250);
        }
    }

    /// <summary>Starts the stand-in (with its media clips), Xvfb and the app, and waits for the device's first pairing code.</summary>
    public async Task StartAsync()
    {
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var backend = Path.Combine(_root, "stubs", "backend");
        using (var media = Process.Start(new ProcessStartInfo("bash", "media.sh") { WorkingDirectory = backend })!)
        {
            await media.WaitForExitAsync();
            Assert.Equal(0, media.ExitCode);
        }

        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        string FreeUrl()
        {
            port.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}";
            port.Stop();
            return url;
        }
        BaseUrl = FreeUrl();
        Start("dotnet", Path.Combine("bin", config, "net10.0", "PelvaDex.Backend.dll"), backend, new Dictionary<string, string?>
        {
            ["PELVADEX_API_TOKEN"] = AppToken,
            ["PELVADEX_STUB_PORT"] = new Uri(BaseUrl).Port.ToString(),
            ["PELVADEX_STUB_INGEST_SECONDS"] = "1",
            ["Logging__LogLevel__Microsoft.AspNetCore.Hosting.Diagnostics"] = "Information",
        }, _serverLog);

        var displayOut = new StringBuilder();
        Start("Xvfb", "-displayfd 1 -screen 0 1280x800x24", _root, new Dictionary<string, string?>(), displayOut);
        await Eventually("Xvfb", () => { lock (displayOut) _display = displayOut.ToString().Trim(); return _display.Length > 0; });

        await Eventually("the stand-in", () => { lock (_serverLog) return _serverLog.ToString().Contains("Now listening"); });
        var line = FreeUrl();
        _line.Prefixes.Add(line + "/");
        _line.Start();
        _ = Task.Run(async () => { while (true) _ = Relay(await _line.GetContextAsync()); });
        Directory.CreateDirectory(Home);
        Start("dotnet", Path.Combine("bin", config, "net10.0-desktop", "PelvaDex.App.dll"), Path.Combine(_root, "PelvaDex.App"), new Dictionary<string, string?>
        {
            ["DISPLAY"] = ":" + _display,
            ["HOME"] = Home,
            ["XDG_DATA_HOME"] = null,
            ["PELVADEX_API_BASE_URL"] = line,
            ["PELVADEX_API_TOKEN"] = AppToken,
        });
        await Eventually("a pairing code request", () => Requests("/pairing-code") > 0);
        DeviceKey = Setting("device_key_fallback")!.ToUpperInvariant();
    }

    private async Task Relay(HttpListenerContext context)
    {
        var target = context.Request.RawUrl!;
        if (Slow is { } slow && target.Contains(slow)) await Task.Delay(TimeSpan.FromSeconds(6));
        using var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), BaseUrl + target);
        request.Headers.TryAddWithoutValidation("X-Api-Token", context.Request.Headers["X-Api-Token"]);
        if (context.Request.HasEntityBody)
        {
            request.Content = new StreamContent(context.Request.InputStream);
            request.Content.Headers.TryAddWithoutValidation("Content-Type", context.Request.ContentType);
        }
        using var answer = await _http.SendAsync(request);
        context.Response.StatusCode = (int)answer.StatusCode;
        context.Response.ContentType = answer.Content.Headers.ContentType?.ToString();
        await answer.Content.CopyToAsync(context.Response.OutputStream);
        context.Response.Close();
    }

    /// <summary>How many requests the stand-in has answered whose log line holds <paramref name="fragment"/>.</summary>
    public int Requests(string fragment)
    {
        lock (_serverLog)
        {
            return _serverLog.ToString().Split('\n').Count(l => l.Contains("Request finished") && l.Contains(fragment));
        }
    }

    /// <summary>Waits until the stand-in has answered one more request matching <paramref name="fragment"/> than <paramref name="before"/>.</summary>
    public Task Answered(string fragment, int before = 0) => Eventually(fragment, () => Requests(fragment) > before);

    public string? Setting(string key)
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(Path.Combine(Data, "settings.json")))!.GetValueOrDefault(key); }
        catch (IOException) { return null; }
    }

    /// <summary>Pairs the device through the stand-in's page with the code it was given.</summary>
    public async Task PairAsync(string email)
    {
        var code = (await Api.PairingCodeAsync(DeviceKey)).Data!.Code;
        var paired = await _http.PostAsync(BaseUrl + "/pair",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["code"] = code, ["email"] = email }));
        Assert.True(paired.IsSuccessStatusCode);
    }

    /// <summary>The stand-in's test-only entitlement route.</summary>
    public async Task EntitleAsync(string json)
    {
        var grant = await _http.PostAsync($"{BaseUrl}/test/devices/{DeviceKey}/entitlement", new StringContent(json, Encoding.UTF8, "application/json"));
        Assert.True(grant.IsSuccessStatusCode);
    }

    /// <summary>The API as the paired device calls it.</summary>
    public async Task<HttpTvApi> DeviceApiAsync()
    {
        var token = (await Api.StatusAsync(DeviceKey)).Data!.DeviceToken;
        return new HttpTvApi(BaseUrl, AppToken, () => token);
    }

    private void XDoTool(string args)
    {
        using var tool = Process.Start(new ProcessStartInfo("xdotool", args) { Environment = { ["DISPLAY"] = ":" + _display } })!;
        tool.WaitForExit();
    }

    /// <summary>Clicks a point of the window, then gives the app a moment to draw what follows.</summary>
    public async Task Click(int x, int y, int button = 1)
    {
        XDoTool($"mousemove {x} {y} click {button}");
        await Task.Delay(1500);
    }

    /// <summary>Drags with the left button held, down a column of the window.</summary>
    public async Task Drag(int x, int fromY, int toY)
    {
        XDoTool($"mousemove {x} {fromY} sleep 0.5 mousedown 1 mousemove {x} {(fromY + toY) / 2} mousemove {x} {toY} mouseup 1");
        await Task.Delay(1500);
    }

    public async Task Type(string text)
    {
        XDoTool($"type --delay 80 {text}");
        await Task.Delay(1500);
    }

    public async Task Key(string key)
    {
        XDoTool($"key {key}");
        await Task.Delay(1500);
    }
}
