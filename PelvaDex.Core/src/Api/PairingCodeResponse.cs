/*
 * Immutable record for a pairing-code reply: the code, its expiry as text and seconds, and pairing
 * and QR image URLs.
 */
namespace PelvaDex.Core.Api;

public sealed record PairingCodeResponse
{
    public string DeviceId { get; init; }
    public string Code { get; init; }
    public string ExpiresAt { get; init; }
    public long ExpiresInSeconds { get; init; }
    public bool Paired { get; init; }
    public string PairingUrl { get; init; }
    public string QrImageUrl { get; init; }
}
