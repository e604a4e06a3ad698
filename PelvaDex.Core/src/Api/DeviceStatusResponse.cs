/*
 * Immutable record describing a device's status: pairing, playlist readiness, trial and
 * entitlement state, and an optional device token. Properties are init-only, so values are fixed
 * once built or deserialized.
 */
using System.Text.Json.Serialization;

namespace PelvaDex.Core.Api;

public sealed record DeviceStatusResponse
{
    public string DeviceId { get; init; }
    public bool Paired { get; init; }
    public bool PlaylistReady { get; init; }
    public string Message { get; init; }
    public string? PlaylistUpdatedAt { get; init; }
    public string? PlaylistHost { get; init; }
    public string? IngestState { get; init; }
    public bool RefreshAvailable { get; init; }
    public bool TrialActive { get; init; }
    public int TrialDaysLeft { get; init; }
    public string? PairedAccountEmail { get; init; }
    public string? EntitlementStatus { get; init; }
    /// <summary>
    /// The JSON key "entitlementExpiresAt" maps to ExpiresAt, so renaming this property leaves the
    /// wire name unchanged.
    /// </summary>
    [JsonPropertyName("entitlementExpiresAt")]
    public string? ExpiresAt { get; init; }
    public int? DaysRemaining { get; init; }
    public string? DeviceToken { get; init; }
    public string? AccessBlockedReason { get; init; }
}
