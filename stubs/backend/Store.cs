// Stand-in for the TV device API: the catalogue, the EPG and every device's state, in memory.
// Everything an answer says is computed from the data files and this state.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelvaDex.Core.Api;

namespace PelvaDex.Backend;

public sealed record Programme(string Start, int Minutes, string Title, string? Description);

public sealed record ChannelGuide(int CatchupDays, List<Programme> Schedule);

public sealed record MetadataRow(string Title, string? Year, string? Runtime, string? ImdbRating, string? ImdbId);

public sealed record EntitlementRequest(string Status, int? TrialDaysLeft, string? ExpiresAt);

public sealed class RefreshJob
{
    public long Id { get; init; }
    public string State { get; set; } = IngestStates.Processing;
    public long? Inserted { get; set; }
    public string? Message { get; set; }
}

public sealed class Device
{
    public string? Code { get; set; }
    public DateTimeOffset CodeExpiresAt { get; set; }
    public string? Email { get; set; }
    public string? Token { get; set; }
    public bool PlaylistReady { get; set; }
    public DateTimeOffset? PlaylistUpdatedAt { get; set; }
    public RefreshJob? Ingest { get; set; }
    public EntitlementRequest? Entitlement { get; set; }
    public HashSet<string> Favorites { get; } = new();
    public Dictionary<long, (int Resume, int Duration, DateTimeOffset At)> Progress { get; } = new();
    public string? ParentalHash { get; set; }
    public bool Paired => Token != null;
}

public sealed class Store
{
    public static readonly JsonSerializerOptions Json = new(JsonDefaults.Options) { WriteIndented = false };

    private readonly string _dataDir;
    private readonly TimeSpan _ingestTime;
    private long _nextJob = 1;

    public Store(string dataDir, TimeSpan ingestTime)
    {
        _dataDir = dataDir;
        _ingestTime = ingestTime;
        Guides = Read<Dictionary<string, ChannelGuide>>("epg.json");
        Metadata = Read<List<MetadataRow>>("metadata.json");
    }

    public object Gate { get; } = new();
    public List<EntryItem> Catalog { get; private set; } = new();
    public Dictionary<string, ChannelGuide> Guides { get; }
    public List<MetadataRow> Metadata { get; }
    public Dictionary<string, Device> Devices { get; } = new();

    private T Read<T>(string file) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(_dataDir, file)), Json)!;

    public Device DeviceFor(string key)
    {
        lock (Gate)
        {
            if (!Devices.TryGetValue(key, out var device)) Devices[key] = device = new Device();
            return device;
        }
    }

    public bool Entitled(Device d) => d.Entitlement?.Status.ToUpperInvariant() is "ACTIVE" or "TRIAL";

    /// <summary>Re-reads the catalogue in the background: PROCESSING for the ingest time, then the outcome.</summary>
    public RefreshJob StartIngest(Device device)
    {
        var job = new RefreshJob { Id = Interlocked.Increment(ref _nextJob) };
        lock (Gate) device.Ingest = job;
        _ = Task.Run(async () =>
        {
            await Task.Delay(_ingestTime);
            try
            {
                var entries = Read<List<EntryItem>>("catalog.json");
                lock (Gate)
                {
                    Catalog = entries;
                    job.Inserted = entries.Count;
                    job.State = IngestStates.Succeeded;
                    device.PlaylistReady = true;
                    device.PlaylistUpdatedAt = DateTimeOffset.UtcNow;
                }
            }
            catch (Exception ex)
            {
                lock (Gate)
                {
                    job.State = IngestStates.Failed;
                    job.Message = "The playlist could not be read: " + ex.Message;
                }
            }
        });
        return job;
    }

    public static string Hash(string code) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("parental:" + code)));

    // ---- catalogue views ------------------------------------------------

    /// <summary>One entry as this device sees it: absolute stream URL, its resume point, its version count.</summary>
    public EntryItem View(Device d, EntryItem e, string baseUrl)
    {
        var progress = e.Id is { } id && d.Progress.TryGetValue(id, out var p) ? p : default;
        return e with
        {
            StreamUrl = e.StreamUrl is { } url && url.StartsWith('/') ? baseUrl + url : e.StreamUrl,
            ResumeSeconds = progress.Resume > 0 ? progress.Resume : null,
            DurationSeconds = progress.Duration > 0 ? progress.Duration : e.DurationSeconds,
            VariantCount = e.VariantGroup is null ? null : Catalog.Count(o => o.VariantGroup == e.VariantGroup),
        };
    }

    /// <summary>A series is one row: its first episode's fields, with season and episode counts.</summary>
    public EntryItem SeriesRow(Device d, string seriesKey, string baseUrl)
    {
        var episodes = Catalog.Where(e => e.SeriesKey == seriesKey).ToList();
        return View(d, episodes[0], baseUrl) with
        {
            Name = episodes[0].SeriesTitle,
            SeasonCount = episodes.Select(e => e.SeasonNumber ?? 1).Distinct().Count(),
            EpisodeCount = episodes.Count,
            SeasonNumber = null,
            EpisodeNumber = null,
            ResumeSeconds = null,
        };
    }

    /// <summary>Rows for listings: series folded into one row each, versions folded when collapsing.</summary>
    public List<EntryItem> Rows(Device d, string baseUrl, bool includeAdult, bool collapse)
    {
        var rows = new List<EntryItem>();
        var seen = new HashSet<string>();
        foreach (var e in Catalog)
        {
            if (e.Adult == true && !includeAdult) continue;
            if (e.SeriesKey is { } key)
            {
                if (seen.Add("series:" + key)) rows.Add(SeriesRow(d, key, baseUrl));
            }
            else if (!collapse || e.VariantGroup is null || seen.Add("variant:" + e.VariantGroup))
            {
                rows.Add(View(d, e, baseUrl));
            }
        }
        return rows;
    }

    // ---- EPG --------------------------------------------------------------

    /// <summary>
    /// Every programme of a channel that overlaps [from, to), laid out from its daily schedule. A
    /// schedule shorter than a day repeats back to back until the day is full.
    /// </summary>
    public IEnumerable<(DateTimeOffset Start, DateTimeOffset End, Programme Programme)> Airings(string? tvgId, DateTimeOffset from, DateTimeOffset to)
    {
        if (tvgId is null || !Guides.TryGetValue(tvgId, out var guide) || guide.Schedule.Count == 0) yield break;
        var slots = guide.Schedule.Select(p => (Offset: TimeSpan.ParseExact(p.Start, "hh\\:mm", CultureInfo.InvariantCulture), p)).ToList();
        var span = slots.Max(s => s.Offset + TimeSpan.FromMinutes(s.p.Minutes)) - slots.Min(s => s.Offset);
        for (var day = new DateTimeOffset(from.ToLocalTime().Date.AddDays(-1)); day < to; day = day.AddDays(1))
        {
            for (var rep = TimeSpan.Zero; rep < TimeSpan.FromDays(1); rep += span)
            {
                foreach (var (offset, p) in slots)
                {
                    var start = day + rep + offset;
                    var end = start.AddMinutes(p.Minutes);
                    if (end > from && start < to && rep + offset < TimeSpan.FromDays(1)) yield return (start, end, p);
                }
            }
        }
    }

    public static EntryItem WithProgramme(EntryItem channel, (DateTimeOffset Start, DateTimeOffset End, Programme Programme) airing) =>
        channel with
        {
            ProgramTitle = airing.Programme.Title,
            ProgramDescription = airing.Programme.Description,
            ProgramStartAt = Utc(airing.Start),
            ProgramEndAt = Utc(airing.End),
        };

    public static string Utc(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
