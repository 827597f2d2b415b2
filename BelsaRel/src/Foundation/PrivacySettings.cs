using System.Diagnostics;
using Microsoft.Win32;

namespace BelsaRel.Foundation;

/// <summary>
/// Whether Windows itself has switched given capture hardware off. Unpackaged
/// apps keep a consent per store key and therefore may be absent from the list,
/// so absence is a genuine "unknown", which the deciding rule's absent-tolerant
/// default then settles as Allowed (see <see cref="BelsaRel.Core.DeviceAccess"/>).
/// </summary>
public static class PrivacySettings
{
    private const string ConsentStore =
        @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

    /// <summary>
    /// Reads three levels: the machine-wide switch, the user's switch, and this app's own entry
    /// under it. Each comes back null when it cannot be read, and the decision is left to
    /// DeviceAccess.
    /// </summary>
    public static bool IsAllowed(Device device)
    {
        var capability = Capability(device);
        // For a packaged app the store is keyed by the Package Family Name,
        // and that is the key the Settings toggle writes. An unpackaged
        // process has no family name and falls back to NonPackaged.
        var app = AppPackage.IsPackaged
            ? Windows.ApplicationModel.Package.Current.Id.FamilyName
            : "NonPackaged";
        return Core.DeviceAccess.IsAllowed(
            Read(Registry.LocalMachine, capability),
            Read(Registry.CurrentUser, capability),
            Read(Registry.CurrentUser, $"{capability}\\{app}"));
    }

    /// <summary>
    /// Opens the right page of the system's Privacy settings, where the user can
    /// give the application permission again.
    /// </summary>
    public static void Open(Device device)
        => Process.Start(new ProcessStartInfo(device == Device.Camera
            ? "ms-settings:privacy-webcam"
            : "ms-settings:privacy-microphone")
        { UseShellExecute = true });

    /// <summary>
    /// Every device other than Webcam is treated as the microphone.
    /// </summary>
    private static string Capability(Device device)
        => device == Device.Camera ? "webcam" : "microphone";

    /// <summary>
    /// Returns null for a missing key, a non-string value or any registry error, so a failure reads
    /// as unknown rather than denied.
    /// </summary>
    private static string Read(RegistryKey root, string path)
    {
        try
        {
            using var key = root.OpenSubKey(ConsentStore + path);
            return key?.GetValue("Value") as string;
        }
        catch
        {
            return null;
        }
    }
}
