/*
 * Records for the home-screen payload: a HomeResponse carries device and playlist status plus a
 * list of HomeSection entries, and each section lists group names and EntryItem rows. EntryItem
 * keeps every wire field nullable and adds computed helpers marked JsonIgnore, so the serializer
 * skips them.
 */
using System.Text.Json.Serialization;

namespace PelvaDex.Core.Api;

public sealed record EntryItem
{
    public long? Id { get; init; }
    public string? Name { get; init; }
    public string? TvgId { get; init; }
    public string? TvgLogo { get; init; }
    public string? GroupTitle { get; init; }
    public string? StreamUrl { get; init; }
    public string? Kind { get; init; }
    public int? ResumeSeconds { get; init; }
    public int? DurationSeconds { get; init; }
    public bool? Adult { get; init; }
    public string? ProgramTitle { get; init; }
    public string? ProgramDescription { get; init; }
    public string? ProgramStartAt { get; init; }
    public string? ProgramEndAt { get; init; }
    public string? SeriesKey { get; init; }
    public string? SeriesTitle { get; init; }
    public int? SeasonCount { get; init; }
    public int? EpisodeCount { get; init; }
    public int? SeasonNumber { get; init; }
    public int? EpisodeNumber { get; init; }
    public string? VariantGroup { get; init; }
    public string? VariantLabel { get; init; }
    public int? VariantCount { get; init; }

    /// <summary>
    /// Prefers SeriesTitle, then Name, then "Untitled", treating null or whitespace-only strings as
    /// missing.
    /// </summary>
    [JsonIgnore]
    public string DisplayTitle => string.IsNullOrWhiteSpace(SeriesTitle) ? (string.IsNullOrWhiteSpace(Name) ? "Untitled" : Name!) : SeriesTitle!;

    /// <summary>
    /// Needs Kind to equal "series" exactly, case-sensitive, and a non-blank SeriesKey.
    /// </summary>
    [JsonIgnore]
    public bool IsSeries => Kind == "series" && !string.IsNullOrWhiteSpace(SeriesKey);

    [JsonIgnore]
    public bool HasResume => (ResumeSeconds ?? 0) > 0;

    [JsonIgnore]
    public bool IsLive => Kind == "live";

    /// <summary>
    /// Zero unless both duration and resume are positive, then capped at 100. For example, 1800 of
    /// 3600 seconds gives 50, and 4000 of 3600 gives 100.
    /// </summary>
    [JsonIgnore]
    public double ResumePercent => (DurationSeconds ?? 0) > 0 && HasResume ? Math.Min(100d, ((ResumeSeconds ?? 0) * 100d) / (DurationSeconds ?? 1)) : 0d;

    /// <summary>
    /// Empty when EpisodeNumber is null. A missing season defaults to 1, so episode 4 with no
    /// season reads "S1 E4".
    /// </summary>
    [JsonIgnore]
    public string EpisodeBadge => EpisodeNumber is null ? string.Empty : $"S{SeasonNumber ?? 1} E{EpisodeNumber}";
}

public sealed record HomeSection
{
    public string Kind { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public long Count { get; init; }
    public IReadOnlyList<string> Groups { get; init; } = Array.Empty<string>();
    public IReadOnlyList<EntryItem> Items { get; init; } = Array.Empty<EntryItem>();
}

public sealed record HomeResponse
{
    public string DeviceId { get; init; } = string.Empty;
    public bool Paired { get; init; }
    public bool PlaylistReady { get; init; }
    public string? PlaylistUpdatedAt { get; init; }
    public string? PlaylistHost { get; init; }
    public string? IngestState { get; init; }
    public IReadOnlyList<HomeSection> Sections { get; init; } = Array.Empty<HomeSection>();
}
