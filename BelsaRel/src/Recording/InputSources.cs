using System.Runtime.InteropServices;
using System.IO;

namespace BelsaRel.Recording;

/// <summary>
/// Which input devices carry keys an application typed rather than keys the
/// user pressed.
/// </summary>
internal static class InputSources
{
    public const string UinputFolder = "/sys/devices/virtual/input/";

    /// <summary>Key remappers, whose virtual keyboards pass on what the user types.</summary>
    private static readonly string[] Remappers =
    [
        "keyd", "kmonad", "kanata", "xremap", "input-remapper", "evremap",
        "interception", "keymapper", "makima", "kbct", "hawck", "actkbd", "evsieve",
    ];

    /// <summary>Resolves a path through its symbolic links.</summary>
    [DllImport("libc", EntryPoint = "realpath", CharSet = CharSet.Ansi)]
    private static extern nint realpath(string path, nint resolved);

    /// <summary>
    /// realpath with no buffer allocates the result with malloc, so it is released with libc free.
    /// </summary>
    [DllImport("libc", EntryPoint = "free")]
    private static extern void free(nint pointer);

    public static bool IsTypedByAnApp(string sysfsPath, string name, IEnumerable<string> realKeyboards)
    {
        // Only devices created under the virtual input folder can count; a physical device never
        // does.
        if (string.IsNullOrEmpty(sysfsPath) || !sysfsPath.StartsWith(UinputFolder, StringComparison.Ordinal))
            return false;
        // A remapper's device types what the user typed.
        var n = (name ?? "").Trim();
        // Matched as a case-insensitive substring, so "keyd virtual keyboard" counts as a
        // remapper.
        if (Remappers.Any(r => n.Contains(r, StringComparison.OrdinalIgnoreCase)))
            return false;
        // A virtual device named like one of the real keyboards stands in for it.
        if (n.Length > 0 && realKeyboards.Any(k => string.Equals(k.Trim(), n, StringComparison.Ordinal)))
            return false;
        return true;
    }

    /// <summary>Whether the device is an XTEST one, through which X clients fake input.</summary>
    public static bool IsXTestDevice(string name) => name != null && name.Contains("XTEST", StringComparison.Ordinal);

    /// <summary>The real path of an event node's device folder, ending in a separator, and the device's name.</summary>
    public static (string Folder, string Name) Describe(string eventNode)
    {
        try
        {
            var node = Path.GetFileName(eventNode);
            var link = Path.Combine("/sys/class/input", node, "device");
            // The device link in sysfs is resolved to show whether the device really lives under
            // the virtual input folder.
            var tree = RealPath(link);
            var name = File.Exists(Path.Combine(link, "name")) ? File.ReadAllText(Path.Combine(link, "name")).Trim() : null;
            // The folder is given with a trailing separator.
            return (tree == null ? null : tree.EndsWith(Path.DirectorySeparatorChar) ? tree : tree + Path.DirectorySeparatorChar, name);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An unreadable node gets no folder and so is never counted as typed by an
            // application.
            return (null, null);
        }
    }

    private static string RealPath(string path)
    {
        var resolved = realpath(path, IntPtr.Zero);
        if (resolved == IntPtr.Zero) return null;
        try { return Marshal.PtrToStringUTF8(resolved); }
        finally { free(resolved); }
    }

    /// <summary>The event nodes, among those given, whose keys an application types.</summary>
    public static HashSet<string> TypedByApps(IEnumerable<string> eventNodes)
    {
        // Listed once because the descriptions are walked twice below.
        var described = eventNodes.Select(n => (Node: n, Device: Describe(n))).ToList();
        // The names of the devices that are not virtual.
        var real = described
            .Where(d => d.Device.Folder != null && !d.Device.Folder.StartsWith(UinputFolder, StringComparison.Ordinal) && d.Device.Name != null)
            .Select(d => d.Device.Name)
            .ToList();
        var nodes = new HashSet<string>();
        foreach (var node in described.Where(d => IsTypedByAnApp(d.Device.Folder, d.Device.Name, real)).Select(d => d.Node))
            nodes.Add(node);
        return nodes;
    }
}
