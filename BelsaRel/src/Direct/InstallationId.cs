using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BelsaRel.Direct;

/// <summary>The id this installation is counted and reviewed under.</summary>
internal static class InstallationId
{
    /// <summary>Windows' own id for this PC's Windows installation (MachineGuid), or "" when it cannot be read.</summary>
    public static string MachineId()
    {
        try
        {
            // The 64-bit view, so a 32-bit process reads the same value.
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// An id made from the machine id, so installing again on the same PC keeps it, and hashed, so
    /// the machine id itself never leaves the PC. A random one when there is no machine id.
    /// </summary>
    public static string From(Func<string> machine)
    {
        string id;
        try { id = machine() ?? ""; } catch (Exception) { id = ""; }
        if (id.Length == 0) return Guid.NewGuid().ToString("N");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("belsarel:" + id)), 0, 16);
    }
}
