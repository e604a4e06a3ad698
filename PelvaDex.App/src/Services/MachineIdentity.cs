using Microsoft.Win32;

namespace PelvaDex.App.Services;

/// <summary>Helpers for identifying this PC: its stable machine GUID (for per-PC pinned profiles).</summary>
public static class MachineIdentity
{
    /// <summary>The Windows machine GUID (HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid), or null if unavailable.</summary>
    public static string? MachineGuid()
    {
        // Missing key, denied access or a non-string value all yield null, so callers must cope
        // without a GUID.
        try { using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"); return k?.GetValue("MachineGuid") as string; } catch { return null; }
    }
}
