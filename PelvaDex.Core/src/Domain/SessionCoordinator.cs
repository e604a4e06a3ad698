using PelvaDex.Core.Api;

namespace PelvaDex.Core.Domain;

/// <summary>
/// Drives the activation-code pairing flow and the steady-state entitlement gate.
///
/// One coordinator per screen instance. It polls the backend on a fixed cadence and publishes a
/// <see cref="DeviceState"/>; the UI observes <see cref="State"/> and renders it.
/// </summary>
public sealed class SessionCoordinator : IDisposable
{
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(5);

    private static readonly HashSet<string> DeniedEntitlementStates = new()
    {
        "EXPIRED", "CANCELLED", "SUSPENDED", "REVOKED", "UNASSIGNED",
    };

    internal const int MaxPollsWhileUnpaired = 240;
    internal const int MaxPollsWhileIngesting = 360;
    internal static readonly TimeSpan MaxErrorInterval = TimeSpan.FromSeconds(60);
    internal const double ErrorJitterFraction = 0.25;

    private readonly string _deviceKey;
    private readonly ITvApi _api;
    private readonly Action<string?> _onDeviceToken;
    private readonly TimeSpan _pollInterval;
    private readonly object _gate = new();

    private DeviceState _state = DeviceState.Loading.Instance;
    private CancellationTokenSource? _pollCts;

    public SessionCoordinator(
        string deviceKey,
        ITvApi api,
        Action<string?>? onDeviceToken = null,
        TimeSpan? pollInterval = null)
    {
        _deviceKey = deviceKey;
        _api = api;
        _onDeviceToken = onDeviceToken ?? (static _ => { });
        _pollInterval = pollInterval ?? DefaultPollInterval;
    }

    /// <summary>
    /// Invoked on whatever thread changed the state — background loop or caller. The UI
    /// layer must marshal back to its own thread.
    /// </summary>
    public event Action<DeviceState>? StateChanged;

    public DeviceState State
    {
        get { lock (_gate) { return _state; } }
    }

    private void SetState(DeviceState next)
    {
        lock (_gate)
        {
            // Equal states are dropped so observers see only real changes; the event is raised
            // outside the lock so a handler cannot deadlock against State.
            if (next.Equals(_state)) { return; }
            _state = next;
        }

        StateChanged?.Invoke(next);
    }

    /// <summary>Cheap and idempotent: cancels any running poll loop before starting a new one.</summary>
    public void Start()
    {
        // A blank device key is a permanent error, so Retry will not recover from it and no loop
        // starts.
        if (string.IsNullOrWhiteSpace(_deviceKey))
        {
            SetState(new DeviceState.Error("Could not read this device's identifier.", Retryable: false));
            return;
        }

        CancellationTokenSource cts;
        lock (_gate)
        {
            // Cancelling the previous source stops the older loop at its next await, so only the
            // newest loop keeps publishing.
            _pollCts?.Cancel();
            _pollCts = cts = new CancellationTokenSource();
        }

        // Fire-and-forget: the loop catches its own cancellation, and Start returns at once.
        _ = PollLoopAsync(cts.Token);
    }

    /// <summary>Re-enters the polling loop after the user taps Retry.</summary>
    public void Retry() => Start();

    /// <summary>
    /// How long to wait before the next refresh. A failed refresh backs off exponentially to
    /// <see cref="MaxErrorInterval"/>, plus a random jitter of up to
    /// <see cref="ErrorJitterFraction"/> of the backoff; the first failure starts from the
    /// normal interval.
    /// </summary>
    internal static TimeSpan PollDelay(
        TimeSpan pollInterval, int failedPolls, TimeSpan? jitter = null)
    {
        if (failedPolls <= 0) { return pollInterval; }

        // The exponent is capped at 20 so Math.Pow stays finite however many failures pile up; the
        // clamp below then takes over.
        var exponent = Math.Min(failedPolls - 1, 20);
        // Example with a 5 s interval: failures 1, 2, 3, 4 give 5, 10, 20, 40 s, and the fifth
        // reaches 80 s, clamped to 60 s.
        var backoff = pollInterval * Math.Pow(2, exponent);
        if (backoff >= MaxErrorInterval) { backoff = MaxErrorInterval; }

        // A caller may pass a fixed jitter to make the delay predictable; otherwise up to 25%
        // extra is added, so 60 s becomes 60 to 75 s.
        var extra = jitter
            ?? TimeSpan.FromMilliseconds(
                Random.Shared.NextDouble() * backoff.TotalMilliseconds * ErrorJitterFraction);
        return backoff + extra;
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        var unpairedPolls = 0;
        var ingestingPolls = 0;
        var failedPolls = 0;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A true result ends the loop for good; a ready device is not polled again until
                // Start is called.
                if (await RefreshOnceAsync(ct).ConfigureAwait(false))
                {
                    break;
                }

                // The counters react to the state just published by this refresh, so a later
                // Unpaired or Ingesting resets the error backoff.
                switch (State)
                {
                    case DeviceState.Unpaired:
                    {
                        failedPolls = 0;
                        // With the default 5 second interval, 240 polls give a pairing window of
                        // roughly 20 minutes before a retryable error.
                        if (++unpairedPolls >= MaxPollsWhileUnpaired)
                        {
                            SetState(new DeviceState.Error("Pairing timed out. Retry for a new code.", Retryable: true));
                            return;
                        }
                        break;
                    }
                    case DeviceState.Ingesting:
                    {
                        // A running ingest isn't an error, but it can't poll forever.
                        failedPolls = 0;
                        // 360 polls at the default 5 seconds is about 30 minutes of ingest before
                        // giving up.
                        if (++ingestingPolls >= MaxPollsWhileIngesting)
                        {
                            SetState(new DeviceState.Error(
                                "Preparing your playlist is taking longer than expected. Retry to check again.",
                                Retryable: true));
                            return;
                        }
                        break;
                    }
                    // Only errors grow the backoff; every other state sets failedPolls back to
                    // zero, so the next wait is the plain interval.
                    case DeviceState.Error:
                    {
                        failedPolls++;
                        break;
                    }
                    default:
                    {
                        failedPolls = 0;
                        break;
                    }
                }

                await Task.Delay(PollDelay(_pollInterval, failedPolls), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped by a newer Start() or by Dispose().
        }
    }

    /// <summary>
    /// Fetches one snapshot of the device's state and publishes it if the device is paired;
    /// restarts polling unless the device is ready.
    /// </summary>
    public async Task ReloadStatusAsync(CancellationToken ct = default)
    {
        // Unlike the poll loop, a failed call or an unpaired device leaves the current state
        // untouched.
        var status = await _api.StatusAsync(_deviceKey, ct).ConfigureAwait(false);
        if (!status.IsSuccess || status.Data is null) { return; }

        if (status.Data.DeviceToken != null) { _onDeviceToken(status.Data.DeviceToken); }

        if (!status.Data.Paired) { return; }

        var next = ToPairedState(status.Data);
        SetState(next);
        // Any paired state other than Ready restarts the loop, which also cancels a loop that is
        // already running.
        if (next is not DeviceState.Ready) { Start(); }
    }

    /// <summary>Returns true once the device reaches the ready state.</summary>
    private async Task<bool> RefreshOnceAsync(CancellationToken ct)
    {
        var response = await _api.StatusAsync(_deviceKey, ct).ConfigureAwait(false);
        if (!response.IsSuccess || response.Data is null)
        {
            SetState(new DeviceState.Error(response.Message, Retryable: true));
            return false;
        }

        var status = response.Data;
        if (status.Paired)
        {
            if (status.DeviceToken != null) { _onDeviceToken(status.DeviceToken); }
            var paired = ToPairedState(status);
            SetState(paired);
            return paired is DeviceState.Ready;
        }

        // Not paired: clear the stored token and show a pairing code.
        _onDeviceToken(null);

        var code = await LoadPairingCodeAsync(ct).ConfigureAwait(false);
        SetState(code);
        return false;
    }

    private async Task<DeviceState> LoadPairingCodeAsync(CancellationToken ct)
    {
        var response = await _api.PairingCodeAsync(_deviceKey, ct).ConfigureAwait(false);
        if (!response.IsSuccess || response.Data is null)
        {
            return new DeviceState.Error(response.Message, Retryable: true);
        }

        var data = response.Data;
        // The device may become paired between the two calls; Loading is shown until the next
        // status poll reports it properly.
        return data.Paired
            ? DeviceState.Loading.Instance
            : new DeviceState.Unpaired(data.Code, data.QrImageUrl, data.PairingUrl, data.ExpiresInSeconds);
    }

    public static DeviceState ToPairedState(DeviceStatusResponse status)
    {
        // A subscription blocker takes precedence over the entitlement status.
        if (!string.IsNullOrEmpty(status.AccessBlockedReason))
        {
            // The generic "paired" message carries no blocker detail, so a local message for the
            // reason code replaces it.
            var message = status.Message is "paired" or null
                ? BlockedReasonMessage(status.AccessBlockedReason!)
                : status.Message;
            return new DeviceState.NotEntitled(
                message, status.ExpiresAt, status.AccessBlockedReason!.ToUpperInvariant());
        }

        var entitlement = status.EntitlementStatus;
        // Matching ignores case, so "expired" and "EXPIRED" are both denied.
        if (entitlement is not null && DeniedEntitlementStates.Contains(entitlement.ToUpperInvariant()))
        {
            return new DeviceState.NotEntitled(status.Message, status.ExpiresAt, null);
        }

        // A running ingest only blocks when no playlist is ready yet; an older ready playlist
        // still yields Ready.
        if (IngestStates.IsRunning(status.IngestState) && !status.PlaylistReady)
        {
            return new DeviceState.Ingesting(status.IngestState, status.Message);
        }

        if (!status.PlaylistReady)
        {
            return new DeviceState.NoPlaylist(status.Message, status.PairedAccountEmail);
        }

        return new DeviceState.Ready(
            status.TrialActive,
            status.TrialDaysLeft,
            status.PairedAccountEmail,
            status.PlaylistHost);
    }

    /// <summary>
    /// The match is case-sensitive on the raw reason, while NotEntitled gets the upper-cased code.
    /// </summary>
    private static string BlockedReasonMessage(string reason) => reason switch
    {
        "TRIAL_LIMIT_REACHED" => "Your account has already used its free trials, so this device didn't get one. Add a subscription for it and it will start playing straight away.",
        "SUBSCRIPTION_EXPIRED" => "Your subscription has ended. Renew it on your account and this device will pick up right where it left off.",
        _ => "This device has no active subscription yet. Add one on your account and it will start playing straight away.",
    };

    public void Dispose()
    {
        lock (_gate)
        {
            // After Dispose a later Start would still create a fresh source and loop.
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            _pollCts = null;
        }
    }
}
