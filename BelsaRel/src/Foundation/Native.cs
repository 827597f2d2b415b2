/*
 * Declares the Win32 window functions and constants that the windows share. They cover reading a
 * window's frame, reading and writing its extended style, setting its z-order and position,
 * finding the foreground window and its thread, reading the pointer position and key state, and
 * the desktop window manager's attribute calls. The WS_EX_ values are bits combined with OR into
 * the value that GetWindowLongPtr reads under GWL_EXSTYLE, and SetWindowLongPtr writes the result
 * back. The SWP_ flags let a SetWindowPos call change only the z-order.
 */
using System.Runtime.InteropServices;

namespace BelsaRel.Foundation;

/// <summary>The user32 and dwmapi calls the windows share. Each area adds its own in a file of its own.</summary>
internal static partial class Native
{
    /// <summary>
    /// Laid out field for field like the Win32 RECT, so GetWindowRect and DwmGetWindowAttribute can
    /// fill it; it holds four edges, not a size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left, Top, Right, Bottom;
        /// <summary>
        /// FromLTRB turns the edges into a size: Left 10, Top 20, Right 110, Bottom 70 gives a 100
        /// by 50 rectangle at (10, 20).
        /// </summary>
        public readonly System.Drawing.Rectangle ToRectangle() => System.Drawing.Rectangle.FromLTRB(Left, Top, Right, Bottom);
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X, Y;
    }

    /// <summary>
    /// The index that selects the extended window style in the Get/SetWindowLongPtr calls.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Extended style bits, combined with OR into the value read through GWL_EXSTYLE.
    /// </summary>
    public const long WS_EX_TOPMOST = 0x00000008;
    public const long WS_EX_TRANSPARENT = 0x00000020;
    public const long WS_EX_TOOLWINDOW = 0x00000080;
    public const long WS_EX_LAYERED = 0x00080000;
    public const long WS_EX_NOACTIVATE = 0x08000000;

    /// <summary>
    /// These are not real windows but values that SetWindowPos reads as its insertAfter argument,
    /// to make a window topmost or no longer topmost.
    /// </summary>
    public static readonly nint HWND_TOPMOST = -1;
    public static readonly nint HWND_NOTOPMOST = -2;
    /// <summary>
    /// SetWindowPos flags, combined with OR; NOSIZE with NOMOVE makes the call ignore x, y, width
    /// and height, so only the z-order changes.
    /// </summary>
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;
    public const uint SWP_NOACTIVATE = 0x0010;

    /// <summary>
    /// SetLastError lets a false result be explained through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetWindowRect(nint window, out RECT rect);

    // 32-bit user32 has no GetWindowLongPtrW or SetWindowLongPtrW: there they are the Long calls.
    public static nint GetWindowLongPtr(nint window, int index) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(window, index) : GetWindowLong32(window, index);

    /// <summary>
    /// In a 32-bit process nint is 32 bits wide, so the cast to int keeps the whole value; the
    /// result is the value the index held before.
    /// </summary>
    public static nint SetWindowLongPtr(nint window, int index, nint value) =>
        IntPtr.Size == 8 ? SetWindowLongPtr64(window, index, value) : SetWindowLong32(window, index, (int)value);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr64(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong32(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr64(nint window, int index, nint value);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong32(nint window, int index, int value);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint window);

    /// <summary>
    /// Returns the thread that created the window, and gives that thread's process through
    /// processId.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>
    /// The high bit of the result is set while the key is down, whichever window has the focus.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int virtualKey);

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT point);

    /// <summary>
    /// Returns an HRESULT instead of throwing; size is the byte size of the value, 16 for a RECT.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint window, int attribute, out RECT value, int size);

    /// <summary>
    /// The value goes by reference because the call reads it through a pointer; size is its byte
    /// size, 4 for an int.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
}
