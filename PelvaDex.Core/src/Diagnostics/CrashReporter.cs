using System.Text.Json;
using PelvaDex.Core.Api;

namespace PelvaDex.Core.Diagnostics;

/// <summary>
/// Stores crash reports on disk and uploads them later. Reporting must never make a failure
/// worse, so nothing in this class throws.
/// </summary>
public sealed class CrashReporter
{
    private const int MaxPendingReports = 5;
    private const int MaxReportChars = 64000;

    private readonly string _directory;

    public CrashReporter(string directory) => _directory = directory;

    /// <summary>Runs on the thread that just threw; keeps the work there minimal.</summary>
    public void Capture(Exception exception, string appVersion, string? deviceModel, string osBuild)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            // Once five reports are pending, new crashes are dropped instead of replacing older
            // ones.
            if (Directory.EnumerateFiles(_directory, "crash-*.json").Count() >= MaxPendingReports)
            {
                return; // Older reports are worth more than this one.
            }

            var text = exception.ToString();
            // The report is cut to 64,000 characters, which can cut through the end of the stack
            // trace.
            if (text.Length > MaxReportChars) { text = text[..MaxReportChars]; }

            var request = new CrashReportRequest
            {
                Report = text,
                AppVersion = appVersion,
                DeviceModel = deviceModel,
                AndroidApi = osBuild,
            };

            // Millisecond timestamps keep names distinct; two crashes within the same millisecond
            // would overwrite each other.
            var file = Path.Combine(_directory, $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.json");
            File.WriteAllText(file, JsonSerializer.Serialize(request, JsonDefaults.Options));
        }
        catch
        {
            // Crash handler: losing a report beats failing inside the crash path.
        }
    }

    /// <summary>Best effort; delete only on a successful save so nothing is uploaded twice.</summary>
    public async Task UploadPendingAsync(ITvApi api, string deviceKey, CancellationToken ct = default)
    {
        string[] files;
        try
        {
            if (!Directory.Exists(_directory)) { return; }
            files = Directory.GetFiles(_directory, "crash-*.json");
        }
        catch
        {
            return;
        }

        foreach (var file in files)
        {
            try
            {
                var request = JsonSerializer.Deserialize<CrashReportRequest>(
                    await File.ReadAllTextAsync(file, ct).ConfigureAwait(false),
                    JsonDefaults.Options);
                // A file holding the JSON literal null can never be uploaded, so it is removed and
                // not retried forever.
                if (request is null)
                {
                    File.Delete(file);
                    continue;
                }

                var result = await api.ReportCrashAsync(deviceKey, request, ct).ConfigureAwait(false);
                // A transport success is not enough; the file stays unless the server confirms
                // Saved.
                if (result.IsSuccess && result.Data?.Saved == true)
                {
                    File.Delete(file);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the whole batch; remaining files stay for the next attempt.
                break;
            }
            catch
            {
                // Keep the file; the next launch will try again.
            }
        }
    }
}
