using System.Runtime.InteropServices;
using Drawing = System.Drawing;

namespace BelsaRel.Foundation;

/// <summary>One display: its bounds and work area in physical pixels, its DPI scale and its device name.</summary>
public sealed class MonitorInfo
{
    public nint Handle { get; }
    public Drawing.Rectangle Bounds { get; }
    public Drawing.Rectangle WorkArea { get; }

    /// <summary>Physical pixels per DIP: 1.5 at 144 DPI.</summary>
    public double Scale { get; }

    /// <summary>\\.\DISPLAY1 and the like, as display settings name it.</summary>
    public string DeviceName { get; }

    private MonitorInfo(nint handle)
    {
        Handle = handle;
        var info = new MONITORINFOEX { Size = Marshal.SizeOf<MONITORINFOEX>() };
        GetMonitorInfo(handle, ref info);
        Bounds = info.Monitor.ToRectangle();
        WorkArea = info.Work.ToRectangle();
        DeviceName = info.Device;
        Scale = GetDpiForMonitor(handle, 0, out uint dpi, out _) == 0 && dpi > 0 ? dpi / 96.0 : 1.0;
    }

    /// <summary>Every display, in the system's order.</summary>
    public static IReadOnlyList<MonitorInfo> All()
    {
        var handles = new List<nint>();
        EnumDisplayMonitors(0, 0, (monitor, _, _, _) => { handles.Add(monitor); return true; }, 0);
        return handles.Select(h => new MonitorInfo(h)).ToList();
    }

    /// <summary>The display a physical point is on, or the nearest one.</summary>
    public static MonitorInfo FromPoint(Drawing.Point point) =>
        new(MonitorFromPoint(new Native.POINT { X = point.X, Y = point.Y }, MONITOR_DEFAULTTONEAREST));

    /// <summary>The mouse pointer, in physical pixels.</summary>
    public static Drawing.Point Cursor => Native.GetCursorPos(out var p) ? new(p.X, p.Y) : Drawing.Point.Empty;

    public static MonitorInfo UnderCursor => FromPoint(Cursor);

    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int Size;
        public Native.RECT Monitor;
        public Native.RECT Work;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Device;
    }

    private delegate bool MonitorEnumProc(nint monitor, nint dc, nint rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(Native.POINT point, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
}
