namespace BelsaRel.Core;

/// <summary>Accès aux appareils de capture : caméra et micro. Seul un refus explicite bloque.</summary>
public static class DeviceAccess
{
    /// <summary>Les trois niveaux, stratégie du système comprise. Seul « Deny » bloque.</summary>
    public static bool IsAllowed(string device, string user, string app) =>
        !IsDenied(device) && !IsDenied(user) && !IsDenied(app);

    /// <summary>
    /// Only "Deny", in any letter case, blocks. Null, empty or any other value allows.
    /// </summary>
    private static bool IsDenied(string value) => string.Equals(value, "Deny", StringComparison.OrdinalIgnoreCase);
}
