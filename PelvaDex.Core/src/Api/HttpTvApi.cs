/*
 * Sends the TV device API calls over HTTP, each public method mapping to a GET or a JSON-bodied
 * request under /api/tv/devices/{deviceKey}. Every call goes through ExecuteAsync, which builds a
 * fresh request from a factory, attaches the token chosen by ApplyAuth, and has CallAsync turn the
 * response into an ApiResult. The bootstrap flag marks endpoints that also accept the app-wide
 * token: after a 401 sent with a device token, the rejection callback runs and bootstrap calls are
 * retried once with the app token. Network and parsing failures come back as failed results, while
 * cancellation requested by the caller is rethrown.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace PelvaDex.Core.Api;

public sealed class HttpTvApi : ITvApi
{
    private readonly string _base;
    private readonly string _apiToken;
    private readonly HttpClient _client;
    /// <summary>
    /// Read on every request rather than cached, so a token stored or cleared after construction
    /// applies to the next call.
    /// </summary>
    private readonly Func<string?> _deviceToken;
    /// <summary>
    /// Invoked whenever a request that carried a device token gets a 401, for bootstrap and
    /// non-bootstrap endpoints alike.
    /// </summary>
    private readonly Action _onDeviceTokenRejected;

    public HttpTvApi(
        string baseUrl,
        string apiToken,
        Func<string?>? deviceToken = null,
        Action? onDeviceTokenRejected = null,
        HttpClient? client = null)
    {
        // Trailing slashes are removed because every path starts with '/'; a base ending in '/'
        // would otherwise yield '//' before 'api'.
        _base = baseUrl.TrimEnd('/');
        _apiToken = apiToken;
        // With no provider, no device token is ever sent, so only bootstrap endpoints get a token
        // (the app token).
        _deviceToken = deviceToken ?? (() => null);
        _onDeviceTokenRejected = onDeviceTokenRejected ?? (() => { });
        // Without a supplied client, one is created by DefaultClient with its 30-second timeout.
        _client = client ?? DefaultClient();
    }

    /// <summary>
    /// Returns a new instance on each call.
    /// </summary>
    public static HttpClient DefaultClient() => new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Bootstrap, so the app token is sent when no device token exists; the platform query value is
    /// fixed.
    /// </summary>
    public Task<ApiResult<PairingCodeResponse>> PairingCodeAsync(string deviceKey, CancellationToken ct = default) =>
        GetAsync<PairingCodeResponse>($"/api/tv/devices/{deviceKey}/pairing-code", new Dictionary<string, string>
        {
            ["platform"] = "Windows",
        }, bootstrap: true, ct);

    public Task<ApiResult<DeviceStatusResponse>> StatusAsync(string deviceKey, CancellationToken ct = default) =>
        GetAsync<DeviceStatusResponse>($"/api/tv/devices/{deviceKey}/status", null, bootstrap: true, ct);

    /// <summary>
    /// Issued as a GET like the other read endpoints, despite resetting state.
    /// </summary>
    public Task<ApiResult<DeviceStatusResponse>> ResetPairingAsync(string deviceKey, CancellationToken ct = default) =>
        GetAsync<DeviceStatusResponse>($"/api/tv/devices/{deviceKey}/reset-pairing", null, bootstrap: true, ct);

    /// <summary>
    /// collapse is always sent as true here, unlike EntriesAsync where it is opt-in.
    /// </summary>
    public Task<ApiResult<HomeResponse>> HomeAsync(string deviceKey, bool includeAdult = false, CancellationToken ct = default) =>
        GetAsync<HomeResponse>($"/api/tv/devices/{deviceKey}/home", new Dictionary<string, string>
        {
            ["includeAdult"] = Bool(includeAdult),
            ["collapse"] = Bool(true),
        }, bootstrap: false, ct);

    /// <summary>
    /// Only page, size and includeAdult are always sent; the rest appear only when given, e.g. kind
    /// "live" with hour 20 adds kind=live and hour=20 and nothing else.
    /// </summary>
    public Task<ApiResult<PlaylistPageResponse>> EntriesAsync(
        string deviceKey,
        int page = 0,
        int size = 100,
        string? kind = null,
        string? group = null,
        string? query = null,
        bool includeAdult = false,
        int? dayOffset = null,
        int? hour = null,
        bool collapse = false,
        string? variantsOf = null,
        CancellationToken ct = default)
    {
        var q = new Dictionary<string, string>
        {
            ["page"] = page.ToString(),
            ["size"] = size.ToString(),
            ["includeAdult"] = Bool(includeAdult),
        };
        if (kind != null) q["kind"] = kind;
        if (group != null) q["group"] = group;
        if (query != null) q["q"] = query;
        if (dayOffset is { } d) q["dayOffset"] = d.ToString();
        if (hour is { } h) q["hour"] = h.ToString();
        // false is expressed by omitting the parameter, never by sending collapse=false.
        if (collapse) q["collapse"] = "true";
        if (variantsOf != null) q["variantsOf"] = variantsOf;

        return GetAsync<PlaylistPageResponse>($"/api/tv/devices/{deviceKey}/playlist/entries", q, bootstrap: false, ct);
    }

    public Task<ApiResult<PlaylistPageResponse>> SeriesDetailsAsync(string deviceKey, string seriesKey, CancellationToken ct = default) =>
        GetAsync<PlaylistPageResponse>(
            $"/api/tv/devices/{deviceKey}/playlist/series/{Uri.EscapeDataString(seriesKey)}",
            null, bootstrap: false, ct);

    public Task<ApiResult<PlaylistRefreshResponse>> RefreshPlaylistAsync(string deviceKey, CancellationToken ct = default) =>
        GetAsync<PlaylistRefreshResponse>($"/api/tv/devices/{deviceKey}/playlist/refresh", null, bootstrap: false, ct);

    /// <summary>
    /// Polls a refresh job by the id the server returned.
    /// </summary>
    public Task<ApiResult<PlaylistRefreshResponse>> RefreshJobAsync(string deviceKey, long jobId, CancellationToken ct = default) =>
        GetAsync<PlaylistRefreshResponse>($"/api/tv/devices/{deviceKey}/playlist/refresh/jobs/{jobId}", null, bootstrap: false, ct);

    public Task<ApiResult<TitleMetadataResponse>> MetadataLookupAsync(string deviceKey, string name, string? kind = null, CancellationToken ct = default)
    {
        var q = new Dictionary<string, string> { ["name"] = name };
        if (kind != null) q["kind"] = kind;
        return GetAsync<TitleMetadataResponse>($"/api/tv/devices/{deviceKey}/metadata/lookup", q, bootstrap: false, ct);
    }

    /// <summary>
    /// Sent as a GET with no body.
    /// </summary>
    public Task<ApiResult<PlaybackProgressResponse>> ClearPlaybackProgressAsync(string deviceKey, CancellationToken ct = default) =>
        GetAsync<PlaybackProgressResponse>($"/api/tv/devices/{deviceKey}/playback/clear", null, bootstrap: false, ct);

    public Task<ApiResult<GuideResponse>> GuideAsync(
        string deviceKey,
        int viewportHours = 4,
        int fetchHours = 4,
        int channelLimit = 160,
        string? startUtc = null,
        bool includeAdult = false,
        CancellationToken ct = default)
    {
        var q = new Dictionary<string, string>
        {
            ["viewportHours"] = viewportHours.ToString(),
            ["fetchHours"] = fetchHours.ToString(),
            ["channelLimit"] = channelLimit.ToString(),
            ["includeAdult"] = Bool(includeAdult),
        };
        // startUtc is passed through as the caller formatted it; null leaves the server to pick
        // the start.
        if (startUtc != null) q["startUtc"] = startUtc;

        return GetAsync<GuideResponse>($"/api/tv/devices/{deviceKey}/playlist/guide", q, bootstrap: false, ct);
    }

    public Task<ApiResult<ParentalCodeStatusResponse>> ParentalStatusAsync(string deviceKey, CancellationToken ct = default) =>
        GetAsync<ParentalCodeStatusResponse>($"/api/tv/devices/{deviceKey}/parental-code", null, bootstrap: false, ct);

    public Task<ApiResult<ParentalCodeStatusResponse>> SetParentalCodeAsync(string deviceKey, string code, CancellationToken ct = default) =>
        SendJsonAsync<ParentalCodeRequest, ParentalCodeStatusResponse>(HttpMethod.Put,
            $"/api/tv/devices/{deviceKey}/parental-code",
            new ParentalCodeRequest(code),
            bootstrap: false,
            ct);

    public Task<ApiResult<ParentalCodeValidationResponse>> ValidateParentalCodeAsync(string deviceKey, string code, CancellationToken ct = default) =>
        SendJsonAsync<ParentalCodeRequest, ParentalCodeValidationResponse>(HttpMethod.Post,
            $"/api/tv/devices/{deviceKey}/parental-code/validate",
            new ParentalCodeRequest(code),
            bootstrap: false,
            ct);

    public Task<ApiResult<PlaybackResolveResponse>> ResolvePlaybackAsync(string deviceKey, PlaybackResolveRequest request, CancellationToken ct = default) =>
        SendJsonAsync<PlaybackResolveRequest, PlaybackResolveResponse>(HttpMethod.Post,
            $"/api/tv/devices/{deviceKey}/playback/resolve",
            request, bootstrap: false, ct);

    public Task<ApiResult<FavoriteToggleResponse>> ToggleFavoriteAsync(string deviceKey, FavoriteToggleRequest request, CancellationToken ct = default) =>
        SendJsonAsync<FavoriteToggleRequest, FavoriteToggleResponse>(HttpMethod.Post,
            $"/api/tv/devices/{deviceKey}/favorites/toggle",
            request, bootstrap: false, ct);

    public Task<ApiResult<PlaybackProgressResponse>> SaveProgressAsync(string deviceKey, PlaybackProgressRequest request, CancellationToken ct = default) =>
        SendJsonAsync<PlaybackProgressRequest, PlaybackProgressResponse>(HttpMethod.Post,
            $"/api/tv/devices/{deviceKey}/playback/progress",
            request, bootstrap: false, ct);

    /// <summary>
    /// Bootstrap, so a crash can be reported with the app token even on an unpaired device.
    /// </summary>
    public Task<ApiResult<CrashReportResponse>> ReportCrashAsync(string deviceKey, CrashReportRequest request, CancellationToken ct = default) =>
        SendJsonAsync<CrashReportRequest, CrashReportResponse>(HttpMethod.Post,
            $"/api/tv/devices/{deviceKey}/crash",
            request, bootstrap: true, ct);

    /// <summary>
    /// Posts a literal empty JSON object through SendRawAsync, skipping serialization.
    /// </summary>
    public Task<ApiResult<DeleteAccountResponse>> DeleteAccountAsync(string deviceKey, CancellationToken ct = default) =>
        SendRawAsync<DeleteAccountResponse>(HttpMethod.Post,
            $"/api/tv/devices/{deviceKey}/account/delete",
            "{}", bootstrap: false, ct);

    /// <summary>
    /// Gives lowercase text, where bool.ToString would give "True" or "False".
    /// </summary>
    private static string Bool(bool value) => value ? "true" : "false";

    private Task<ApiResult<T>> GetAsync<T>(string path, Dictionary<string, string>? query, bool bootstrap, CancellationToken ct)
    {
        // A factory is passed instead of a message because an HttpRequestMessage cannot be sent
        // twice and the 401 retry needs a new one.
        return ExecuteAsync<T>(bootstrap, () => new HttpRequestMessage(HttpMethod.Get, BuildUrl(path, query)), ct);
    }

    private Task<ApiResult<TOut>> SendJsonAsync<TIn, TOut>(HttpMethod method, string path, TIn body, bool bootstrap, CancellationToken ct)
    {
        // Serialized once, before ExecuteAsync, so a retry reuses the same payload; a
        // serialization exception escapes this call instead of becoming a failed ApiResult.
        var payload = JsonSerializer.Serialize(body, JsonDefaults.Options);
        return SendRawAsync<TOut>(method, path, payload, bootstrap, ct);
    }

    private Task<ApiResult<T>> SendRawAsync<T>(HttpMethod method, string path, string payload, bool bootstrap, CancellationToken ct)
    {
        // Each invocation of the factory builds new StringContent, as the first content is spent
        // after sending.
        return ExecuteAsync<T>(bootstrap, () => new HttpRequestMessage(method, BuildUrl(path, null))
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        }, ct);
    }

    /// <summary>
    /// Keys and values are escaped, e.g. name "Tom &amp; Jerry" becomes name=Tom%20%26%20Jerry, so
    /// a value cannot break the query apart.
    /// </summary>
    private string BuildUrl(string path, Dictionary<string, string>? query)
    {
        if (query == null || query.Count == 0) return _base + path;
        var joined = string.Join('&', query.Select(kv =>
            $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}"));
        return _base + path + "?" + joined;
    }

    private void ApplyAuth(HttpRequestMessage request, bool bootstrap, bool preferDevice)
    {
        // The device token is sent everywhere when present, so a paired
        // device is authenticated for the whole app and a revoked one is cut
        // off at one chokepoint. Bootstrap endpoints fall back to the app token.
        var device = _deviceToken();
        // With preferDevice true and a device token present, that token wins; otherwise bootstrap
        // calls use the app token and other calls get no token at all.
        var token = preferDevice && !string.IsNullOrWhiteSpace(device)
            ? device
            : (bootstrap ? _apiToken : null);
        // No header is added when the chosen token is empty or whitespace.
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.TryAddWithoutValidation("X-Api-Token", token);
    }

    private async Task<ApiResult<T>> ExecuteAsync<T>(bool bootstrap, Func<HttpRequestMessage> newRequest, CancellationToken ct)
    {
        try
        {
            // Captured before sending so the retry decision reflects whether a device token was
            // available for this call.
            var usedDeviceToken = !string.IsNullOrWhiteSpace(_deviceToken());
            var request = newRequest();
            ApplyAuth(request, bootstrap, preferDevice: true);
            var result = await CallAsync<T>(request, ct).ConfigureAwait(false);

            // A revoked device token (401). Bootstrap endpoints accept the app
            // token too, so once the device token is gone we can drop back to
            // it instead of locking the device out; other endpoints stay 401.
            if (!result.IsSuccess && result.HttpCode == 401 && usedDeviceToken)
            {
                _onDeviceTokenRejected();
                if (bootstrap)
                {
                    // A new request is built because the first message has already been sent.
                    var retry = newRequest();
                    // preferDevice false forces the app token even if the provider still returns
                    // the rejected device token.
                    ApplyAuth(retry, bootstrap, preferDevice: false);
                    return await CallAsync<T>(retry, ct).ConfigureAwait(false);
                }
            }

            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // HttpClient's timeout surfaces as TaskCanceledException, so timeouts get this
            // connection message with no status code.
            return ApiResult<T>.Failure("Cannot reach the server. Check your connection.", null, ex);
        }
        catch (Exception ex)
        {
            // Includes JSON deserialization errors from CallAsync, reported without a status code.
            return ApiResult<T>.Failure("Unexpected response from server.", null, ex);
        }
    }

    private async Task<ApiResult<T>> CallAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        using var response = await _client.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check, though only successful responses use it.
        var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return ApiResult<T>.Failure(HttpMessage(response.StatusCode), (int)response.StatusCode);
        if (string.IsNullOrWhiteSpace(json))
            return ApiResult<T>.Failure("Empty response from server");
        var value = JsonSerializer.Deserialize<T>(json, JsonDefaults.Options);
        // A body of JSON null deserializes to null and is treated like an empty response.
        return value is null
            ? ApiResult<T>.Failure("Empty response from server")
            : ApiResult<T>.Success(value);
    }

    /// <summary>
    /// Maps status codes to user-facing text, e.g. 503 gives the server-error message and 403 gives
    /// "Request failed (HTTP 403).".
    /// </summary>
    private static string HttpMessage(System.Net.HttpStatusCode code) => (int)code switch
    {
        401 => "Not authorized. The app's API token is missing or wrong.",
        404 => "Not found on the server.",
        409 => "Already in progress.",
        429 => "Server busy, try again shortly.",
        >= 500 and < 600 => "Server error. Try again later.",
        _ => $"Request failed (HTTP {(int)code}).",
    };
}
