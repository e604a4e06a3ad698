/*
 * Checks the crash reporter against a per-test temp folder and the FakeServer handler. Captured
 * exceptions become crash-*.json files. An upload posts each file to the device's crash path with
 * the app token, and a file is deleted only when the server replies that it saved it. No more than
 * five files are kept pending, and the captures past that limit are the ones that never get
 * written.
 */
using System.Text.Json;
using PelvaDex.Core.Api;
using PelvaDex.Core.Diagnostics;

namespace PelvaDex.Tests;

public sealed class CrashReporterTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own uniquely named folder, so parallel tests never see each
    /// other's crash files; Dispose removes it recursively.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pelvadex-crash-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private void CaptureSeveral(CrashReporter reporter, int count)
    {
        for (var i = 0; i < count; i++)
        {
            reporter.Capture(new InvalidOperationException("boom " + i), "1.2.3", "PC", "os");
            Thread.Sleep(3);
        }
    }

    [Fact]
    public async Task CapturedCrashIsUploadedAndThenDeleted()
    {
        var reporter = new CrashReporter(_dir);
        CaptureSeveral(reporter, 1);
        var server = new FakeServer(_ => FakeServer.Json("""{"saved":true}"""));

        await reporter.UploadPendingAsync(server.Api(), "DEV");

        Assert.Equal("/api/tv/devices/DEV/crash", server.Requests.Single().Path);
        Assert.Equal("app-token", server.Requests.Single().Token);
        Assert.Empty(Directory.GetFiles(_dir));
    }

    [Fact]
    public void AtMostFivePendingReportsAreKept()
    {
        var reporter = new CrashReporter(_dir);
        CaptureSeveral(reporter, 7);

        var files = Directory.GetFiles(_dir, "crash-*.json");
        Assert.Equal(5, files.Length);
        var reports = files.Select(f => JsonSerializer.Deserialize<CrashReportRequest>(File.ReadAllText(f), JsonDefaults.Options)!.Report!);
        // With seven captures and a cap of five, "boom 5" and "boom 6" are absent: captures past
        // the cap are not written, rather than replacing older ones.
        Assert.DoesNotContain(reports, r => r.Contains("boom 5") || r.Contains("boom 6"));
    }

    [Theory]
    [InlineData("""{"saved":false}""", 200)]
    [InlineData("", 503)]
    public async Task ReportsStayUnlessTheServerSavedThem(string body, int code)
    {
        var reporter = new CrashReporter(_dir);
        CaptureSeveral(reporter, 2);
        // Covers a 200 whose body says saved is false and a 503 with an empty body; both count as
        // not saved, so both files remain after each was sent once.
        var server = new FakeServer(_ => FakeServer.Json(body, (System.Net.HttpStatusCode)code));

        await reporter.UploadPendingAsync(server.Api(), "DEV");

        Assert.Equal(2, server.Requests.Count);
        Assert.Equal(2, Directory.GetFiles(_dir).Length);
    }
}
