/*
 * Declares sealed, immutable records for API request and response bodies, covering playlist pages,
 * the guide window, refresh jobs, title metadata, parental codes and account deletion, with values
 * set once through init accessors and compared by value.
 */
namespace PelvaDex.Core.Api;

public sealed record PlaylistPageResponse
{
    /// <summary>
    /// The identifiers are nullable, so a page can be built without naming its user or playlist.
    /// </summary>
    public long? UserId { get; init; }
    public long? PlaylistId { get; init; }
    public string? SourceUrl { get; init; }
    /// <summary>
    /// This timestamp is kept as a string and is not parsed here.
    /// </summary>
    public string? UpdatedAt { get; init; }
    public string? Kind { get; init; }
    public int Page { get; init; }
    public int Size { get; init; }
    public long Count { get; init; }
    public bool HasMore { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an instance built without Items has no entries instead of
    /// null.
    /// </summary>
    public IReadOnlyList<EntryItem> Items { get; init; } = Array.Empty<EntryItem>();
}

public sealed record GuideResponse
{
    public string? DeviceId { get; init; }
    public long? UserId { get; init; }
    public long? PlaylistId { get; init; }
    /// <summary>
    /// Both window bounds are kept as plain strings.
    /// </summary>
    public string? WindowStartUtc { get; init; }
    public string? WindowEndUtc { get; init; }
    public int ViewportHours { get; init; }
    public int FetchHours { get; init; }
    public int ChannelLimit { get; init; }
    public bool EpgAvailable { get; init; }
    /// <summary>
    /// Defaults to an empty array, like the playlist page's Items.
    /// </summary>
    public IReadOnlyList<EntryItem> Items { get; init; } = Array.Empty<EntryItem>();
}

public sealed record PlaylistRefreshResponse
{
    public long? JobId { get; init; }
    public string? State { get; init; }
    public string? Message { get; init; }
    public long? Inserted { get; init; }
}

public sealed record TitleMetadataResponse
{
    public bool Available { get; init; }
    public string? Source { get; init; }
    public string? Title { get; init; }
    /// <summary>
    /// Year, runtime and rating are held as text, not numbers.
    /// </summary>
    public string? Year { get; init; }
    public string? Runtime { get; init; }
    public string? ImdbRating { get; init; }
    public string? ImdbId { get; init; }
}

/// <summary>
/// Positional record whose single constructor argument becomes its only property.
/// </summary>
public sealed record ParentalCodeRequest(string Code);

public sealed record ParentalCodeStatusResponse
{
    public bool Configured { get; init; }
    public string? Message { get; init; }
}

public sealed record ParentalCodeValidationResponse
{
    public bool Valid { get; init; }
    public string? Message { get; init; }
}

public sealed record DeleteAccountResponse
{
    public bool Deleted { get; init; }
    public string? Message { get; init; }
}
