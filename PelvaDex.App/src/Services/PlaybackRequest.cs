using PelvaDex.Core.Api;

namespace PelvaDex.App.Services;

/// <summary>What the PlayerPage is navigated with: the source item, the channel context in play order,
/// and whether this is catch-up.</summary>
public sealed record PlaybackRequest
{
    public required EntryItem Entry { get; init; }
    /// <summary>
    /// Nav fills this only for live entries; direct plays leave it null.
    /// </summary>
    public IReadOnlyList<EntryItem>? ChannelContext { get; init; }
    public bool IsCatchUp { get; init; }
}
