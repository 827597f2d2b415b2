namespace BelsaRel.Foundation;

using System;
using System.Runtime.InteropServices;
using BelsaRel.Resources;
using Microsoft.Win32;

/// <summary>Decides whether the Media Foundation runtime — what video encoding sits on — is
/// present, and picks the message to show when it is not.</summary>
internal static class MediaFoundation
{
    const uint MF_VERSION = 0x0002_0070, MFSTARTUP_FULL = 0;

    /// <summary>
    /// Null until the first query; after that it holds the answer for the life of the process.
    /// </summary>
    static bool? s_present;

    [DllImport("mfplat.dll")] static extern int MFStartup(uint version, uint flags);
    [DllImport("mfplat.dll")] static extern int MFShutdown();

    /// <summary>True when the Media Foundation libraries load and <c>MFStartup</c> succeeds.
    /// Cached after the first check.</summary>
    public static bool IsPresent
    {
        get
        {
            // The result is cached, so a runtime installed while the app is running is not noticed
            // until restart.
            if (s_present is bool present) { return present; }
            s_present = Ask();
            return s_present.Value;
        }
    }

    static bool Ask()
    {
        try
        {
            // Load the libraries the writer uses before starting the runtime.
            foreach (string dll in new[] { "mfplat.dll", "mfreadwrite.dll" })
                if (!NativeLibrary.TryLoad(dll, System.Reflection.Assembly.GetExecutingAssembly(), DllImportSearchPath.System32, out _))
                    return false;
            // A negative HRESULT is a failure. In that case no shutdown is called, because nothing
            // was started.
            if (MFStartup(MF_VERSION, MFSTARTUP_FULL) < 0) { return false; }
            // Pairs the successful startup so the probe leaves the runtime's startup count where
            // it found it.
            MFShutdown();
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>True on a server installation; the remedy for a missing runtime differs there,
    /// so the message says which this is.</summary>
    public static bool IsServer
    {
        get
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                string? t = k?.GetValue("InstallationType") as string;   // Client / Server / Server Core
                // A missing key or value counts as a client installation, as does any failure
                // reading the registry.
                return t != null && t.StartsWith("Server", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }
    }

    public static string MissingMessage(bool server)
        => server ? Strings.Recording_NeedsServerMediaFoundation : Strings.Recording_NeedsMediaFeaturePack;
}
