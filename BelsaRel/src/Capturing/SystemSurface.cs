using System.Runtime.InteropServices;
using BelsaRel.Foundation;
using DrawingRect = System.Drawing.Rectangle;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;

namespace BelsaRel.Capturing;

/// <summary>The Start menu, search and the other shell flyouts — transient system surfaces. A
/// hover over them captures the surface instead of the window under them. Named by process.</summary>
public static class SystemSurface
{
    /// <summary>
    /// DWMWA_EXTENDED_FRAME_BOUNDS is the visible frame, without the invisible resize border
    /// GetWindowRect includes.
    /// </summary>
    private const int DwmwaExtendedFrameBounds = 9;

    // ShellExperienceHost is notifications, Action Center, the clock and battery flyouts.
    private static readonly HashSet<string> Processes = new(StringComparer.OrdinalIgnoreCase) {
        "StartMenuExperienceHost", "SearchHost", "SearchApp", "ShellExperienceHost",
    };

    /// <summary>
    /// Matched case-insensitively.
    /// </summary>
    public static bool IsSurfaceProcess(string processName) => Processes.Contains(processName);

    /// <summary>The surface that's up right now, if the foreground window is one — its bounds are
    /// the window's extended frame, or its window rectangle where that can't be read.</summary>
    public static WindowInfo? InFront()
    {
        var foreground = Native.GetForegroundWindow();
        if (foreground == IntPtr.Zero) return null;
        _ = Native.GetWindowThreadProcessId(foreground, out uint processId);
        string name;
        // The process may have exited by now; any lookup failure means no surface.
        try { using var process = System.Diagnostics.Process.GetProcessById((int)processId); name = process.ProcessName; }
        catch (Exception) { return null; }
        if (!IsSurfaceProcess(name)) return null;
        Native.RECT bounds;
        // A nonzero HRESULT means the frame couldn't be read, so the plain window rectangle is
        // used.
        if (Native.DwmGetWindowAttribute(foreground, DwmwaExtendedFrameBounds,
            out bounds, Marshal.SizeOf<Native.RECT>()) != 0)
            Native.GetWindowRect(foreground, out bounds);
        return new WindowInfo(foreground, bounds.ToRectangle(), "", Label(name), false);
    }

    /// <summary>
    /// Lowercased so matching stays case-insensitive like the set; ShellExperienceHost and anything
    /// else read as "Windows".
    /// </summary>
    internal static string Label(string processName) => processName.ToLowerInvariant() switch
    {
        "startmenuexperiencehost" => "Start",
        "searchhost" or "searchapp" => "Search",
        _ => "Windows",
    };
}
