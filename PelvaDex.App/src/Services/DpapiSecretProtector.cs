using System.Security.Cryptography;
using System.Text;
using PelvaDex.Core.Storage;

namespace PelvaDex.App.Services;

/// <summary>
/// Windows secret protection: the device token is DPAPI-protected
/// with current-user scope, so the stored blob is useless on another account or
/// machine.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// Fixed entropy: changing these bytes makes every previously stored token unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PelvaDex.Windows.v1");

    public string Protect(string plaintext)
    {
        byte[] blob = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(blob);
    }

    public string? Unprotect(string stored)
    {
        try
        {
            // Bad base64 also throws into the catch, giving null instead of an exception.
            byte[] plain = ProtectedData.Unprotect(
                Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // Different account/machine, or a tampered file. The settings store
            // treats null as "no secret" and stays usable.
            return null;
        }
    }
}
