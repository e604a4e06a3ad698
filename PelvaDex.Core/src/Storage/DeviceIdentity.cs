using System.Security.Cryptography;
using System.Text;

namespace PelvaDex.Core.Storage;

/// <summary>
/// Windows device-key derivation: a hardware id (a normalized SHA-256 of the machine GUID, so the raw
/// GUID never crosses the wire) or, when unavailable, a random key that is generated once and persisted.
/// Successive launches of the same installation therefore keep the same identity.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>
    /// Changing this salt changes every hashed device key, so existing installs would get a new
    /// identity.
    /// </summary>
    private const string Salt = "PelvaDex.Windows.v1";

    /// <summary>Normalize a device key for use as a profile id: uppercase, separators stripped.</summary>
    public static string Normalize(string value) => (value ?? string.Empty).Replace(":", string.Empty).Replace("-", string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Stable device key. Hardware identity is used when available (hashed so the raw GUID never
    /// leaves the machine); otherwise a random key is generated once and persisted so that successive
    /// launches of the same installation keep the same key.
    /// </summary>
    public static string DeviceKey(string machineId, SettingsStore settings)
    {
        // Hardware id takes priority; the saved fallback is only consulted or created when no
        // machine id is given.
        if (!string.IsNullOrWhiteSpace(machineId))
        {
            return Normalize(HashedKey(machineId));
        }

        var fallback = settings.DeviceKeyFallback();
        if (string.IsNullOrWhiteSpace(fallback))
        {
            // Format "N" yields 32 hex digits without dashes, the same length as the hashed key.
            fallback = Guid.NewGuid().ToString("N");
            settings.SetDeviceKeyFallback(fallback);
        }

        return Normalize(fallback);
    }

    /// <summary>
    /// 64 hex characters of SHA-256 cut to the first 32; the machine id is trimmed so surrounding
    /// whitespace does not change the key.
    /// </summary>
    internal static string HashedKey(string machineId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Salt + ":" + machineId.Trim()))).Substring(0, 32);
}
