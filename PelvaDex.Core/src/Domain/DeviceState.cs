namespace PelvaDex.Core.Domain;

/// <summary>
/// What the session knows about this device, as published by <see cref="SessionCoordinator"/>.
/// Records compare by value, so an unchanged state is not published twice.
/// </summary>
public abstract record DeviceState
{
    private DeviceState() { }

    public sealed record Loading : DeviceState
    {
        public static readonly Loading Instance = new();

        private Loading() { }
    }

    public sealed record Unpaired(string? Code, string? QrImageUrl, string? PairingUrl, long SecondsRemaining) : DeviceState;

    public sealed record Ingesting(string? IngestState, string? Message) : DeviceState;

    public sealed record NotEntitled(string? Message, string? ExpiresAt, string? Reason) : DeviceState;

    public sealed record NoPlaylist(string? Message, string? AccountEmail) : DeviceState;

    public sealed record Ready(bool TrialActive, int TrialDaysLeft, string? AccountEmail, string? PlaylistHost) : DeviceState;

    public sealed record Error(string Message, bool Retryable) : DeviceState
    {
        public bool CanRetry => Retryable;
    }
}
