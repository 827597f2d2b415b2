using System.Diagnostics;
using BelsaRel.Core;
using BelsaRel.Foundation;
using Drawing = System.Drawing;

namespace BelsaRel.Capturing;

/// <summary>The windows a pick can land on, front to back.</summary>
public static class WindowList
{
    // Process names by id: the list is read again every few hundred milliseconds while a pick runs.
    private static readonly Dictionary<uint, string> s_names = new();

    /// <summary>
    /// Every visible top-level window that can be picked, frontmost first: not minimized, not
    /// cloaked (another virtual desktop, a suspended app), not the desktop itself, no tooltip or
    /// other helper; of this program's own windows only those core's OwnWindows allows.
    /// </summary>
    public static List<WindowInfo> OnScreenWindows()
    {
        var windows = new List<WindowInfo>();
        var shell = Native.GetShellWindow();
        var own = (uint)Environment.ProcessId;
        // EnumWindows goes through the top-level windows in z-order, the topmost first.
        Native.EnumWindows((handle, data) =>
        {
            if (handle == shell || !Native.IsWindowVisible(handle) || Native.IsIconic(handle)) return true;
            if (Native.DwmGetWindowFlag(handle, Native.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0)
                return true;
            var frame = WindowHelpers.FrameOf(handle);
            if (frame.Width <= 1 || frame.Height <= 1) return true;
            var className = ClassName(handle);
            // The desktop's icons live in WorkerW and Progman windows behind everything else.
            if (className is "WorkerW" or "Progman") return true;
            long style = Native.GetWindowLongPtr(handle, Native.GWL_STYLE).ToInt64();
            long exStyle = Native.GetWindowLongPtr(handle, Native.GWL_EXSTYLE).ToInt64();
            _ = Native.GetWindowThreadProcessId(handle, out uint processId);
            bool isOwn = processId == own;
            if (isOwn)
            {
                Native.GetWindowDisplayAffinity(handle, out uint affinity);
                if (!OwnWindows.IsPickable(style, affinity)) return true;
            }
            else
            {
                byte? alpha = null;
                if ((exStyle & Native.WS_EX_LAYERED) != 0
                    && Native.GetLayeredWindowAttributes(handle, out _, out byte value, out uint flags)
                    && (flags & Native.LWA_ALPHA) != 0)
                    alpha = value;
                if (WindowKinds.IsHelper(exStyle, alpha)) return true;
            }
            windows.Add(new WindowInfo(handle, frame, Title(handle), ProcessName(processId), isOwn));
            return true;
        }, 0);
        return windows;
    }

    /// <summary>The frontmost window whose frame holds the point (physical pixels), or null over bare desktop.</summary>
    public static WindowInfo? At(Drawing.Point point, IReadOnlyList<WindowInfo> windows) =>
        windows.FirstOrDefault(w => w.Frame.Contains(point));

    private static string Title(nint handle)
    {
        var text = new char[512];
        int length = Native.GetWindowText(handle, text, text.Length);
        return new string(text, 0, Math.Max(0, length));
    }

    private static string ClassName(nint handle)
    {
        var name = new char[256];
        int length = Native.GetClassName(handle, name, name.Length);
        return new string(name, 0, Math.Max(0, length));
    }

    private static string ProcessName(uint processId)
    {
        lock (s_names)
        {
            if (s_names.TryGetValue(processId, out var known)) return known;
            string name;
            // A process that has gone, or one this program may not look into, has no name to show.
            try { using var process = Process.GetProcessById((int)processId); name = process.ProcessName; }
            catch (Exception) { name = ""; }
            s_names[processId] = name;
            return name;
        }
    }
}
