using System.Diagnostics;
using BelsaRel.Foundation;

namespace BelsaRel.Direct;

/// <summary>The PC the app runs on: its Windows version, and opening an address or file the way Windows would.</summary>
internal static class ThisPC
{
    /// <summary>The running Windows' version, such as 10.0.22631 (Windows 11 reports 10.0 with a build of 22000 or more).</summary>
    public static Version WindowsVersion => Environment.OSVersion.Version;

    public static void Open(Uri address) => Open(address.AbsoluteUri);

    /// <summary>Opens a web address in the browser, or a file with its program. A failure is logged, not shown.</summary>
    public static void Open(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e)
        {
            AppLog.Write($"Could not open {target}: {e.Message}");
        }
    }
}
