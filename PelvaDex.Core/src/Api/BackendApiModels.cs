/*
 * Request and response shapes for a backend: saving playback progress, toggling favorites,
 * resolving a playable stream and submitting crash reports. Each request record pairs with a
 * response record of the same prefix. All are sealed records with init-only properties, so an
 * instance is set up in one object initializer and compared by value.
 */
namespace PelvaDex.Core.Api;

public sealed record PlaybackProgressRequest
{
    /// <summary>
    /// Every descriptive field here is nullable, so a caller may leave any of them unset.
    /// </summary>
    public long? EntryId { get; init; }
    public string? Name { get; init; }
    public string? TvgLogo { get; init; }
    public string? GroupTitle { get; init; }
    public string? StreamUrl { get; init; }
    public string? Kind { get; init; }
    public string? SeriesKey { get; init; }
    public string? SeriesTitle { get; init; }
    public int? SeasonNumber { get; init; }
    public int? EpisodeNumber { get; init; }
    public string? VariantGroup { get; init; }
    public string? VariantLabel { get; init; }
    public int? VariantCount { get; init; }
    /// <summary>
    /// ResumeSeconds, DurationSeconds and Completed are not nullable, so an initializer that omits
    /// them carries 0, 0 and false.
    /// </summary>
    public int ResumeSeconds { get; init; }
    public int DurationSeconds { get; init; }
    public bool Completed { get; init; }
}

public sealed record PlaybackProgressResponse
{
    public bool Saved { get; init; }
    public bool Cleared { get; init; }
    public int ResumeSeconds { get; init; }
    public int DurationSeconds { get; init; }
}

public sealed record FavoriteToggleResponse
{
    public bool Favorite { get; init; }
    public string Message { get; init; }
    public long FavoritesCount { get; init; }
}

public sealed record FavoriteToggleRequest
{
    /// <summary>
    /// A series is toggled by its series key; any other title by its entry id.
    /// </summary>
    public long? EntryId { get; init; }
    public string? Name { get; init; }
    public string? TvgLogo { get; init; }
    public string? GroupTitle { get; init; }
    public string? StreamUrl { get; init; }
    public string? Kind { get; init; }
    public string? SeriesKey { get; init; }
    public string? SeriesTitle { get; init; }
    /// <summary>
    /// Favorite is a plain bool, so an initializer that leaves it out carries false.
    /// </summary>
    public bool Favorite { get; init; }
}

public sealed record PlaybackResolveRequest
{
    public long? EntryId { get; init; }
    /// <summary>
    /// The program start and end times are strings, not date types, so their format is whatever the
    /// caller writes.
    /// </summary>
    public string? ProgramTitle { get; init; }
    public string? ProgramStartAt { get; init; }
    public string? ProgramEndAt { get; init; }
}

public sealed record PlaybackResolveResponse
{
    /// <summary>
    /// StreamUrl and Message are both nullable, so a response may carry either, both or neither
    /// alongside Success.
    /// </summary>
    public bool Success { get; init; }
    public string? StreamUrl { get; init; }
    public string? Message { get; init; }
}

public sealed record CrashReportRequest
{
    public string? Report { get; init; }
    public string? AppVersion { get; init; }
    public string? DeviceModel { get; init; }
    /// <summary>
    /// The wire name is shared with other clients; this client sends its OS build in it.
    /// </summary>
    public string? AndroidApi { get; init; }
}

public sealed record CrashReportResponse
{
    public bool Saved { get; init; }
}
