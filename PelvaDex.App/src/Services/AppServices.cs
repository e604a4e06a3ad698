using PelvaDex.Core.Api;
using PelvaDex.Core.Diagnostics;
using PelvaDex.Core.Domain;
using PelvaDex.Core.Storage;

namespace PelvaDex.App.Services;

/// <summary>
/// Process-wide composition root. One instance, one session coordinator:
/// the main window and the player window share the same state.
/// </summary>
public sealed class AppServices
{
    public SettingsStore Settings { get; }
    public string DeviceKey { get; }
    public ITvApi Api { get; }
    public SessionCoordinator Session { get; }
    public CrashReporter Crashes { get; }

    /// <summary>Last /api/tv/home payload, shown while connectivity returns.</summary>
    public HomeResponse? CachedHome { get; set; }

    /// <summary>Favorite overrides made offline; applied until the server agrees.</summary>
    public Dictionary<string, bool> FavoriteOverrides { get; } = new();

    public AppServices()
    {
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaDex");
        Settings = new SettingsStore(
            new JsonFileKeyValueStore(Path.Combine(dir, "settings.json")),
            new DpapiSecretProtector());

        // The device key comes from the machine GUID and settings, so it stays the same across
        // launches on one machine.
        DeviceKey = DeviceIdentity.DeviceKey(MachineIdentity.MachineGuid(), Settings);

        // The final callback clears the stored device token when the API invokes it, and polls
        // again so a revoked device leaves the Shell for the pairing screen.
        Api = new HttpTvApi(
            AppConfig.BaseUrl,
            AppConfig.ApiToken,
            Settings.DeviceToken,
            () => { Settings.SetDeviceToken(null); Session.Start(); });

        // The session persists newly issued device tokens through the settings store.
        Session = new SessionCoordinator(DeviceKey, Api, Settings.SetDeviceToken);

        Crashes = new CrashReporter(Path.Combine(dir, "crashes"));

        // A retryable error is retried the moment the network comes back.
        Connectivity.Changed += online =>
        {
            // Only retryable errors are retried automatically; other states wait for the user.
            if (online && Session.State is DeviceState.Error err && err.CanRetry)
                Session.Retry();
        };
    }

    /// <summary>Persists an unhandled exception for the next launch to upload.</summary>
    public void CaptureCrash(Exception? exception)
    {
        // Null exceptions are ignored.
        if (exception == null) return;
        Crashes.Capture(exception, AppConfig.AppVersion,
            "Windows PC", Environment.OSVersion.VersionString); // no MachineName
    }

    public Task UploadPendingCrashesAsync() =>
        Crashes.UploadPendingAsync(Api, DeviceKey);
}
