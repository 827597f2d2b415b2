namespace BelsaRel.Core;

public static class DeviceAccess
{
    // Each control carries its effective value (own value, else inherited); Deny anywhere
    // blocks the camera.
    public static bool IsAllowed(string device, string user, string app) =>
        !IsDenied(device) && !IsDenied(user) && !IsDenied(app);

    /// <summary>
    /// Only "Deny", in any case, blocks. Empty, null or any other value allows.
    /// </summary>
    private static bool IsDenied(string value) =>
        string.Equals(value, "Deny", StringComparison.OrdinalIgnoreCase);
}
