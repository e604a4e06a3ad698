// Stand-in for the TV device API that Core's HttpTvApi calls (see the README): every route it
// uses, the token rules, the /pair page that stands in for the web dashboard's sign-in, and the
// media clips. Bound to 127.0.0.1 on the port of PELVADEX_STUB_PORT; the app token is
// PELVADEX_API_TOKEN.
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using PelvaDex.Backend;
using PelvaDex.Core.Api;
using QRCoder;

var builder = WebApplication.CreateBuilder(args);
var here = builder.Environment.ContentRootPath;
var appToken = Environment.GetEnvironmentVariable("PELVADEX_API_TOKEN")
    ?? throw new InvalidOperationException("Set PELVADEX_API_TOKEN.");
var port = Environment.GetEnvironmentVariable("PELVADEX_STUB_PORT") ?? "5080";
var ingestSeconds = double.Parse(Environment.GetEnvironmentVariable("PELVADEX_STUB_INGEST_SECONDS") ?? "5");
var store = new Store(Path.Combine(here, "data"), TimeSpan.FromSeconds(ingestSeconds));

builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = JsonDefaults.Options.PropertyNamingPolicy;
    o.SerializerOptions.DefaultIgnoreCondition = JsonDefaults.Options.DefaultIgnoreCondition;
    o.SerializerOptions.NumberHandling = JsonDefaults.Options.NumberHandling;
});
var app = builder.Build();

var mediaDir = Path.Combine(here, "media");
Directory.CreateDirectory(mediaDir);
var types = new FileExtensionContentTypeProvider();
types.Mappings[".mkv"] = "video/x-matroska";
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(mediaDir),
    RequestPath = "/media",
    ContentTypeProvider = types,
});

string BaseUrl(HttpRequest r) => $"{r.Scheme}://{r.Host}";

// Bootstrap routes take the app token or the device's current token; every other route only the latter.
bool Authorized(HttpRequest r, Device d, bool bootstrap)
{
    var token = r.Headers["X-Api-Token"].ToString();
    return (bootstrap && token == appToken) || (d.Token != null && token == d.Token);
}

var devices = app.MapGroup("/api/tv/devices/{deviceKey}");

// Resolves the device for a route and applies the token rule, then, beyond the bootstrap routes, the
// subscription rule; the handler runs under the store's lock.
IResult Guard(HttpContext ctx, string key, bool bootstrap, Func<Device, IResult> handler)
{
    var device = store.DeviceFor(key);
    lock (store.Gate)
    {
        if (!Authorized(ctx.Request, device, bootstrap))
        {
            return Results.Json(new { message = "Not authorized" }, statusCode: 401);
        }
        if (!bootstrap && !store.Entitled(device))
        {
            return Results.Json(new { message = "This device has no active subscription or trial." }, statusCode: 403);
        }
        return handler(device);
    }
}

DeviceStatusResponse Status(string key, Device d)
{
    var e = d.Entitlement;
    var status = e?.Status.ToUpperInvariant();
    // Every paired device gets the same fixed PlaylistHost name here, and /home reports the same
    // name. Unpaired devices get null.
    return new DeviceStatusResponse
    {
        DeviceId = key,
        Paired = d.Paired,
        Message = d.Paired ? "paired" : "not paired",
        PairedAccountEmail = d.Email,
        DeviceToken = d.Token,
        PlaylistReady = d.PlaylistReady,
        PlaylistHost = d.Paired ? "playlist.stand-in.local" : null,
        PlaylistUpdatedAt = d.PlaylistUpdatedAt is { } at ? Store.Utc(at) : null,
        IngestState = d.Ingest?.State ?? IngestStates.Idle,
        RefreshAvailable = d.Paired && store.Entitled(d),
        EntitlementStatus = status,
        ExpiresAt = e?.ExpiresAt,
        TrialActive = status == "TRIAL",
        TrialDaysLeft = status == "TRIAL" ? e!.TrialDaysLeft ?? 0 : 0,
        DaysRemaining = status == "TRIAL" ? e!.TrialDaysLeft : null,
        AccessBlockedReason = !d.Paired ? null : status switch
        {
            null => "NO_SUBSCRIPTION",
            "EXPIRED" => "SUBSCRIPTION_EXPIRED",
            _ => null,
        },
    };
}

// The subscription belongs to the pairing and ends with it.
void Unpair(Device d)
{
    d.Token = null;
    d.Entitlement = null;
    d.Email = null;
    d.Code = null;
    d.PlaylistReady = false;
    d.Ingest = null;
}

// ---- bootstrap -------------------------------------------------------------

devices.MapGet("/pairing-code", (HttpContext ctx, string deviceKey) => Guard(ctx, deviceKey, true, d =>
{
    if (!d.Paired && (d.Code is null || d.CodeExpiresAt <= DateTimeOffset.UtcNow))
    {
        d.Code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
        d.CodeExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10);
    }
    var url = $"{BaseUrl(ctx.Request)}/pair?code={d.Code}";
    return Results.Json(new PairingCodeResponse
    {
        DeviceId = deviceKey,
        Paired = d.Paired,
        Code = d.Paired ? null! : d.Code!,
        ExpiresAt = Store.Utc(d.CodeExpiresAt),
        ExpiresInSeconds = Math.Max(0, (long)(d.CodeExpiresAt - DateTimeOffset.UtcNow).TotalSeconds),
        PairingUrl = url,
        QrImageUrl = $"{BaseUrl(ctx.Request)}/pair/qr.png?code={d.Code}",
    });
}));

devices.MapGet("/status", (HttpContext ctx, string deviceKey) => Guard(ctx, deviceKey, true, d =>
{
    return Results.Json(Status(deviceKey, d));
}));

devices.MapGet("/reset-pairing", (HttpContext ctx, string deviceKey) => Guard(ctx, deviceKey, true, d =>
{
    Unpair(d);
    return Results.Json(Status(deviceKey, d));
}));

devices.MapPost("/crash", (HttpContext ctx, string deviceKey, CrashReportRequest report) =>
    Guard(ctx, deviceKey, true, d =>
{
    var saved = !string.IsNullOrWhiteSpace(report.Report);
    if (saved)
    {
        // The log line is the record of each report.
        app.Logger.LogWarning("Crash report from {Device} ({Version}): {First}",
            deviceKey, report.AppVersion, report.Report!.Split('\n')[0]);
    }
    return Results.Json(new CrashReportResponse { Saved = saved });
}));

// ---- the paired device ----------------------------------------------------

devices.MapGet("/home", (HttpContext ctx, string deviceKey, bool includeAdult = false, bool collapse = false) =>
    Guard(ctx, deviceKey, false, d =>
{
    var b = BaseUrl(ctx.Request);
    HomeSection Section(string kind, string title, List<EntryItem> rows) => new()
    {
        Kind = kind,
        Title = title,
        Count = rows.Count,
        Groups = rows.Select(r => r.GroupTitle).OfType<string>().Distinct().Order().ToList(),
        Items = rows.Take(20).ToList(),
    };
    // Continue watching: the entries with a resume point, the most recently watched first.
    var continuing = d.Progress.Where(p => p.Value.Resume > 0).OrderByDescending(p => p.Value.At)
        .Select(p => store.Catalog.FirstOrDefault(e => e.Id == p.Key)).OfType<EntryItem>()
        .Where(e => includeAdult || e.Adult != true).Select(e => store.View(d, e, b)).ToList();
    var rows = store.Rows(d, b, includeAdult, collapse);
    var favorites = rows
        .Where(r => d.Favorites.Contains(r.SeriesKey is { } k ? "series:" + k : r.Id.ToString()!))
        .ToList();
    return Results.Json(new HomeResponse
    {
        DeviceId = deviceKey,
        Paired = true,
        PlaylistReady = d.PlaylistReady,
        PlaylistUpdatedAt = d.PlaylistUpdatedAt is { } at ? Store.Utc(at) : null,
        PlaylistHost = "playlist.stand-in.local",
        IngestState = d.Ingest?.State,
        Sections = new[]
        {
            Section(SectionKinds.Continue, "Continue watching", continuing),
            Section(SectionKinds.Favorites, "Favorites", favorites),
            Section(SectionKinds.Live, "Live TV", rows.Where(r => r.Kind == EntryKinds.Live).ToList()),
            Section(SectionKinds.Movies, "Movies", rows.Where(r => r.Kind == EntryKinds.Movies).ToList()),
            Section(SectionKinds.Series, "Series", rows.Where(r => r.Kind == EntryKinds.Series).ToList()),
        },
    });
}));

devices.MapGet("/playlist/entries", (HttpContext ctx, string deviceKey, int page = 0, int size = 100,
    string? kind = null, string? group = null, string? q = null, bool includeAdult = false, bool collapse = false,
    string? variantsOf = null, int? dayOffset = null, int? hour = null) => Guard(ctx, deviceKey, false, d =>
{
    var b = BaseUrl(ctx.Request);
    IEnumerable<EntryItem> rows;
    if (variantsOf != null)
    {
        rows = store.Catalog.Where(e => e.VariantGroup == variantsOf && (includeAdult || e.Adult != true))
            .Select(e => store.View(d, e, b));
    }
    else if (dayOffset is { } days && hour is { } h)
    {
        // Live channels with every programme that aired in that local hour of that day.
        var from = new DateTimeOffset(DateTime.Now.Date.AddDays(-days).AddHours(h));
        rows = store.Rows(d, b, includeAdult, false).Where(r => r.Kind == EntryKinds.Live)
            .SelectMany(c => store.Airings(c.TvgId, from, from.AddHours(1)).Select(a => Store.WithProgramme(c, a)));
    }
    else
    {
        rows = store.Rows(d, b, includeAdult, collapse);
    }
    var list = rows.Where(r => (kind == null || r.Kind == kind) && (group == null || r.GroupTitle == group)
        && (q == null || r.DisplayTitle.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
    var items = list.Skip(page * size).Take(size).ToList();
    return Results.Json(new PlaylistPageResponse
    {
        Kind = kind,
        Page = page,
        Size = size,
        Count = list.Count,
        HasMore = (page + 1) * size < list.Count,
        Items = items,
    });
}));

devices.MapGet("/playlist/series/{seriesKey}", (HttpContext ctx, string deviceKey, string seriesKey) =>
    Guard(ctx, deviceKey, false, d =>
{
    var episodes = store.Catalog.Where(e => e.SeriesKey == seriesKey)
        .OrderBy(e => e.SeasonNumber ?? 1).ThenBy(e => e.EpisodeNumber ?? 0)
        .Select(e => store.View(d, e, BaseUrl(ctx.Request))).ToList();
    if (episodes.Count == 0)
    {
        return Results.NotFound();
    }
    return Results.Json(new PlaylistPageResponse
    {
        Kind = EntryKinds.Series,
        Size = episodes.Count,
        Count = episodes.Count,
        Items = episodes,
    });
}));

devices.MapGet("/playlist/guide", (HttpContext ctx, string deviceKey, int viewportHours = 4, int fetchHours = 4,
    int channelLimit = 160, string? startUtc = null, bool includeAdult = false) => Guard(ctx, deviceKey, false, d =>
{
    // The window starts at the given time, or now rounded down to the half hour.
    var now = DateTimeOffset.UtcNow;
    var start = startUtc != null && DateTimeOffset.TryParse(startUtc, out var s)
        ? s.ToUniversalTime()
        : new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, now.Minute < 30 ? 0 : 30, 0, TimeSpan.Zero);
    var end = start.AddHours(fetchHours);
    var items = store.Rows(d, BaseUrl(ctx.Request), includeAdult, false).Where(r => r.Kind == EntryKinds.Live)
        .Where(c => store.Guides.ContainsKey(c.TvgId ?? string.Empty)).Take(channelLimit)
        .SelectMany(c => store.Airings(c.TvgId, start, end).Select(a => Store.WithProgramme(c, a))).ToList();
    return Results.Json(new GuideResponse
    {
        DeviceId = deviceKey,
        WindowStartUtc = Store.Utc(start),
        WindowEndUtc = Store.Utc(end),
        ViewportHours = viewportHours,
        FetchHours = fetchHours,
        ChannelLimit = channelLimit,
        EpgAvailable = items.Count > 0,
        Items = items,
    });
}));

devices.MapGet("/playlist/refresh", (HttpContext ctx, string deviceKey) => Guard(ctx, deviceKey, false, d =>
{
    if (d.Ingest?.State == IngestStates.Processing)
    {
        return Results.Json(new { message = "A refresh is already running." }, statusCode: 409);
    }
    var job = store.StartIngest(d);
    return Results.Json(new PlaylistRefreshResponse { JobId = job.Id, State = job.State, Message = "Refresh queued." });
}));

devices.MapGet("/playlist/refresh/jobs/{jobId:long}", (HttpContext ctx, string deviceKey, long jobId) =>
    Guard(ctx, deviceKey, false, d =>
{
    if (d.Ingest is not { } job || job.Id != jobId)
    {
        return Results.NotFound();
    }
    return Results.Json(new PlaylistRefreshResponse
    {
        JobId = job.Id,
        State = job.State,
        Inserted = job.Inserted,
        Message = job.Message,
    });
}));

devices.MapGet("/metadata/lookup", (HttpContext ctx, string deviceKey, string name) => Guard(ctx, deviceKey, false, d =>
{
    var row = store.Metadata
        .FirstOrDefault(m => string.Equals(m.Title, name.Trim(), StringComparison.OrdinalIgnoreCase));
    if (row is null)
    {
        return Results.Json(new TitleMetadataResponse { Available = false });
    }
    return Results.Json(new TitleMetadataResponse
    {
        Available = true,
        Source = "stand-in table",
        Title = row.Title,
        Year = row.Year,
        Runtime = row.Runtime,
        ImdbRating = row.ImdbRating,
        ImdbId = row.ImdbId,
    });
}));

devices.MapPost("/playback/progress", (HttpContext ctx, string deviceKey, PlaybackProgressRequest p) =>
    Guard(ctx, deviceKey, false, d =>
{
    if (p.EntryId is not { } id)
    {
        return Results.BadRequest(new { message = "entryId is required." });
    }
    // A completed title leaves Continue watching.
    if (p.Completed) d.Progress.Remove(id);
    else d.Progress[id] = (p.ResumeSeconds, p.DurationSeconds, DateTimeOffset.UtcNow);
    return Results.Json(new PlaybackProgressResponse
    {
        Saved = true,
        Cleared = p.Completed,
        ResumeSeconds = p.Completed ? 0 : p.ResumeSeconds,
        DurationSeconds = p.DurationSeconds,
    });
}));

devices.MapGet("/playback/clear", (HttpContext ctx, string deviceKey) => Guard(ctx, deviceKey, false, d =>
{
    d.Progress.Clear();
    return Results.Json(new PlaybackProgressResponse { Cleared = true });
}));

devices.MapPost("/playback/resolve", (HttpContext ctx, string deviceKey, PlaybackResolveRequest r) =>
    Guard(ctx, deviceKey, false, d =>
{
    var channel = store.Catalog.FirstOrDefault(e => e.Id == r.EntryId && e.Kind == EntryKinds.Live);
    var catchup = channel?.TvgId is { } tvg && store.Guides.TryGetValue(tvg, out var g) ? g.CatchupDays : 0;
    var timed = DateTimeOffset.TryParse(r.ProgramStartAt, out var start)
        & DateTimeOffset.TryParse(r.ProgramEndAt, out var end);
    // Catch-up: only a programme that has ended, on a channel with catch-up, within its catch-up days.
    string? refuse = null;
    if (channel is null) refuse = "This channel is not in your playlist.";
    else if (catchup <= 0) refuse = "This channel has no catch-up.";
    else if (!timed || end <= start) refuse = "The programme's times are missing.";
    else if (end > DateTimeOffset.UtcNow) refuse = "This programme has not finished yet.";
    else if (start < DateTimeOffset.UtcNow.AddDays(-catchup))
        refuse = $"This channel keeps only {catchup} days of catch-up.";
    if (refuse != null)
    {
        return Results.Json(new PlaybackResolveResponse { Success = false, Message = refuse });
    }

    // The channel's stream with the programme's start and length.
    var url = store.View(d, channel!, BaseUrl(ctx.Request)).StreamUrl
        + $"?utc={start.ToUnixTimeSeconds()}&duration={(long)(end - start).TotalSeconds}";
    return Results.Json(new PlaybackResolveResponse { Success = true, StreamUrl = url });
}));

devices.MapPost("/favorites/toggle", (HttpContext ctx, string deviceKey, FavoriteToggleRequest r) =>
    Guard(ctx, deviceKey, false, d =>
{
    // A series is a favorite as a whole, by its key; anything else by its entry id.
    var key = !string.IsNullOrEmpty(r.SeriesKey) ? "series:" + r.SeriesKey : r.EntryId?.ToString();
    if (key is null)
    {
        return Results.BadRequest(new { message = "entryId or seriesKey is required." });
    }
    if (r.Favorite) d.Favorites.Add(key);
    else d.Favorites.Remove(key);
    return Results.Json(new FavoriteToggleResponse
    {
        Favorite = r.Favorite,
        FavoritesCount = d.Favorites.Count,
        Message = r.Favorite ? "Added to favorites." : "Removed from favorites.",
    });
}));

bool SixDigits(string? code) => code is { Length: 6 } && code.All(char.IsAsciiDigit);

devices.MapGet("/parental-code", (HttpContext ctx, string deviceKey) => Guard(ctx, deviceKey, false, d =>
{
    return Results.Json(new ParentalCodeStatusResponse
    {
        Configured = d.ParentalHash != null,
        Message = d.ParentalHash != null ? "A parental code is set." : "No parental code is set.",
    });
}));

devices.MapPut("/parental-code", (HttpContext ctx, string deviceKey, ParentalCodeRequest r) =>
    Guard(ctx, deviceKey, false, d =>
{
    if (!SixDigits(r.Code))
    {
        var refused = new ParentalCodeStatusResponse
        {
            Configured = d.ParentalHash != null,
            Message = "The code must be exactly 6 digits.",
        };
        return Results.Json(refused, statusCode: 400);
    }
    // Only a hash of the code is kept.
    d.ParentalHash = Store.Hash(r.Code);
    return Results.Json(new ParentalCodeStatusResponse { Configured = true, Message = "Parental code saved." });
}));

devices.MapPost("/parental-code/validate", (HttpContext ctx, string deviceKey, ParentalCodeRequest r) =>
    Guard(ctx, deviceKey, false, d =>
{
    var valid = d.ParentalHash != null && SixDigits(r.Code) && Store.Hash(r.Code) == d.ParentalHash;
    return Results.Json(new ParentalCodeValidationResponse
    {
        Valid = valid,
        Message = valid ? "Code accepted." : d.ParentalHash == null ? "No parental code is set." : "Wrong code.",
    });
}));

// The account and its other devices, favorites and history stay; this device leaves it.
devices.MapPost("/account/delete", (HttpContext ctx, string deviceKey) => Guard(ctx, deviceKey, false, d =>
{
    Unpair(d);
    return Results.Json(new DeleteAccountResponse
    {
        Deleted = true,
        Message = "This device was removed from your account.",
    });
}));

// ---- the web dashboard's stand-in ---------------------------------------------

app.MapGet("/pair", (string? code) => Results.Content($"""
    <!doctype html><title>Pair a device</title>
    <h1>Pair a device</h1>
    <form method="post" action="/pair">
      <p><label>Code <input name="code" value="{WebUtility.HtmlEncode(code)}" required></label></p>
      <p><label>Account e-mail <input name="email" type="email" required></label></p>
      <p><button type="submit">Pair</button></p>
    </form>
    """, "text/html"));

app.MapPost("/pair", (HttpContext ctx) =>
{
    var form = ctx.Request.Form;
    var code = form["code"].ToString().Trim().ToUpperInvariant();
    var email = form["email"].ToString().Trim();
    lock (store.Gate)
    {
        var device = store.Devices.Values
            .FirstOrDefault(d => !d.Paired && d.Code == code && d.CodeExpiresAt > DateTimeOffset.UtcNow);
        if (device is null || email.Length == 0)
        {
            const string invalid =
                "<!doctype html><p>That code is not valid or has expired.</p><p><a href=\"/pair\">Try again</a></p>";
            return Results.Content(invalid, "text/html", statusCode: 400);
        }
        device.Email = email;
        // The device token is 24 random bytes as hex, 48 characters. From here on it is what
        // Authorized accepts for every non-bootstrap route, until Unpair clears it.
        device.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        device.Code = null;
        if (store.Entitled(device)) store.StartIngest(device);
        return Results.Content($"<!doctype html><p>Paired to {WebUtility.HtmlEncode(email)}.</p>", "text/html");
    }
});

app.MapGet("/pair/qr.png", (HttpContext ctx, string code) =>
{
    var url = $"{BaseUrl(ctx.Request)}/pair?code={Uri.EscapeDataString(code)}";
    using var data = QRCodeGenerator.GenerateQrCode(url, QRCodeGenerator.ECCLevel.M);
    return Results.Bytes(new PngByteQRCode(data).GetGraphic(8), "image/png");
});

// ---- TEST-ONLY ------------------------------------------------------------------
// Entitlement stays in force: a device has no subscription and no trial until a test's own call
// gives it one here. No start script, setting or default calls this route.
app.MapPost("/test/devices/{deviceKey}/entitlement", (string deviceKey, EntitlementRequest r) =>
{
    var d = store.DeviceFor(deviceKey);
    lock (store.Gate)
    {
        d.Entitlement = r;
        // The first entitlement of a pairing starts its playlist's ingest.
        var ingesting = d.Ingest?.State == IngestStates.Processing;
        if (d.Paired && store.Entitled(d) && !d.PlaylistReady && !ingesting) store.StartIngest(d);
        return Results.Json(Status(deviceKey, d));
    }
});

app.Run();
