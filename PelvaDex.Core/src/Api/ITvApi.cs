/*
 * Declares the contract for the TV device API, where each operation is keyed by a device key,
 * accepts an optional cancellation token and returns an ApiResult wrapping a typed response. Also
 * holds string constants for home section kinds and playlist entry kinds.
 */
namespace PelvaDex.Core.Api;

/// <summary>
/// Implemented by HttpTvApi, which turns each member into an HTTP call under the device's path.
/// </summary>
public interface ITvApi
{
    Task<ApiResult<PairingCodeResponse>> PairingCodeAsync(string deviceKey, CancellationToken ct = default);
    Task<ApiResult<DeviceStatusResponse>> StatusAsync(string deviceKey, CancellationToken ct = default);
    Task<ApiResult<DeviceStatusResponse>> ResetPairingAsync(string deviceKey, CancellationToken ct = default);
    Task<ApiResult<HomeResponse>> HomeAsync(string deviceKey, bool includeAdult = false, CancellationToken ct = default);
    /// <summary>
    /// Optional filters left null are omitted from the request in HttpTvApi; only page, size and
    /// includeAdult are always sent, and collapse only when true.
    /// </summary>
    Task<ApiResult<PlaylistPageResponse>> EntriesAsync(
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
        CancellationToken ct = default);
    Task<ApiResult<PlaylistPageResponse>> SeriesDetailsAsync(string deviceKey, string seriesKey, CancellationToken ct = default);
    Task<ApiResult<PlaylistRefreshResponse>> RefreshPlaylistAsync(string deviceKey, CancellationToken ct = default);
    /// <summary>
    /// jobId identifies a refresh job returned by the server.
    /// </summary>
    Task<ApiResult<PlaylistRefreshResponse>> RefreshJobAsync(string deviceKey, long jobId, CancellationToken ct = default);
    Task<ApiResult<TitleMetadataResponse>> MetadataLookupAsync(string deviceKey, string name, string? kind = null, CancellationToken ct = default);
    Task<ApiResult<PlaybackProgressResponse>> ClearPlaybackProgressAsync(string deviceKey, CancellationToken ct = default);
    Task<ApiResult<ParentalCodeStatusResponse>> ParentalStatusAsync(string deviceKey, CancellationToken ct = default);
    Task<ApiResult<ParentalCodeStatusResponse>> SetParentalCodeAsync(string deviceKey, string code, CancellationToken ct = default);
    Task<ApiResult<ParentalCodeValidationResponse>> ValidateParentalCodeAsync(string deviceKey, string code, CancellationToken ct = default);
    /// <summary>
    /// Defaults request a four-hour viewport and fetch window for up to 160 channels; a null
    /// startUtc is omitted from the query.
    /// </summary>
    Task<ApiResult<GuideResponse>> GuideAsync(
        string deviceKey,
        int viewportHours = 4,
        int fetchHours = 4,
        int channelLimit = 160,
        string? startUtc = null,
        bool includeAdult = false,
        CancellationToken ct = default);
    Task<ApiResult<PlaybackResolveResponse>> ResolvePlaybackAsync(string deviceKey, PlaybackResolveRequest request, CancellationToken ct = default);
    Task<ApiResult<FavoriteToggleResponse>> ToggleFavoriteAsync(string deviceKey, FavoriteToggleRequest request, CancellationToken ct = default);
    Task<ApiResult<PlaybackProgressResponse>> SaveProgressAsync(string deviceKey, PlaybackProgressRequest request, CancellationToken ct = default);
    /// <summary>
    /// Bootstrap in HttpTvApi, so it works with the app token alone.
    /// </summary>
    Task<ApiResult<CrashReportResponse>> ReportCrashAsync(string deviceKey, CrashReportRequest request, CancellationToken ct = default);
    Task<ApiResult<DeleteAccountResponse>> DeleteAccountAsync(string deviceKey, CancellationToken ct = default);
}

/// <summary>
/// Adds continue and favorites to the three shared kinds; Live, Movies and Series hold the same
/// strings as EntryKinds, so values compare equal across the two classes.
/// </summary>
public static class SectionKinds
{
    public const string Continue = "continue";
    public const string Favorites = "favorites";
    public const string Live = "live";
    public const string Movies = "movies";
    public const string Series = "series";
}

/// <summary>
/// Holds the three entry kind strings, one of which HttpTvApi passes as the kind query value when
/// the caller supplies it.
/// </summary>
public static class EntryKinds
{
    public const string Live = "live";
    public const string Movies = "movies";
    public const string Series = "series";
}
