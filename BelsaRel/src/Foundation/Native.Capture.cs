/*
 * Declares the Win32 entry points, constants and structs behind window listing, keyboard hooking,
 * global shortcuts, synthetic mouse input and screen reading. There is no logic here, only
 * signatures marshalled straight to user32, kernel32, gdi32 and dwmapi. The sequential structs
 * must keep the native field order and sizes. Callers own the handles they get and release each
 * with its pair: GetDC with ReleaseDC, CreateCompatibleDC with DeleteDC, bitmaps with
 * DeleteObject, hooks with UnhookWindowsHookEx and shortcuts with UnregisterHotKey.
 */
using System.Runtime.InteropServices;

namespace BelsaRel.Foundation;

// The calls the capture commands make: listing windows, hooking the keyboard, global shortcuts,
// moving and scrolling the mouse, and reading the screen through GDI.
internal static partial class Native
{
    public const int GWL_STYLE = -16;
    /// <summary>
    /// Attribute id for DwmGetWindowFlag. A nonzero result means the window is cloaked: present but
    /// not drawn.
    /// </summary>
    public const int DWMWA_CLOAKED = 14;

    /// <summary>
    /// Return true to keep EnumWindows going, false to stop early.
    /// </summary>
    public delegate bool EnumWindowsProc(nint window, nint data);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, nint data);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint window);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint window);

    [DllImport("user32.dll")]
    public static extern nint GetShellWindow();

    /// <summary>
    /// count is the buffer length in chars, including the terminating null. Returns the number of
    /// chars copied, 0 when there is no title.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint window, char[] text, int count);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint window, char[] name, int count);

    [DllImport("user32.dll")]
    public static extern bool GetWindowDisplayAffinity(nint window, out uint affinity);

    /// <summary>
    /// alpha is meaningful only when flags contains LWA_ALPHA.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool GetLayeredWindowAttributes(nint window, out uint key, out byte alpha, out uint flags);

    public const uint LWA_ALPHA = 0x2;

    /// <summary>
    /// Declared with an out int, so size must be 4. Returns an HRESULT, 0 on success.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    public static extern int DwmGetWindowFlag(nint window, int attribute, out int value, int size);

    /// <summary>
    /// The window paints itself into dc. With PW_RENDERFULLCONTENT, that includes content composed
    /// by DWM.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool PrintWindow(nint window, nint dc, uint flags);

    public const uint PW_RENDERFULLCONTENT = 0x2;

    // Low-level keyboard hook.
    public const int WH_KEYBOARD_LL = 13;
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_KEYUP = 0x0101;
    public const int WM_SYSKEYDOWN = 0x0104;
    public const int WM_SYSKEYUP = 0x0105;

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    /// <summary>
    /// The delegate must stay referenced while the hook is installed, or the garbage collector
    /// frees what native code still calls. A negative code must be passed on to CallNextHookEx.
    /// </summary>
    public delegate nint LowLevelKeyboardProc(int code, nint message, ref KBDLLHOOKSTRUCT key);

    /// <summary>
    /// Low-level hooks take thread 0 and a module handle. They call back on the installing thread,
    /// which needs a message loop.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int hook, LowLevelKeyboardProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    public static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hook, int code, nint message, ref KBDLLHOOKSTRUCT key);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? name);

    // Global shortcuts.
    public const int WM_HOTKEY = 0x0312;
    public const uint MOD_ALT = 0x1;
    public const uint MOD_CONTROL = 0x2;
    public const uint MOD_SHIFT = 0x4;
    public const uint MOD_WIN = 0x8;
    /// <summary>
    /// A held-down combination then sends one WM_HOTKEY instead of repeats.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;

    /// <summary>
    /// Fails when the combination is already registered, by this or another process. WM_HOTKEY
    /// carries id in its wParam.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint window, int id);

    // The mouse, for the auto-scroll.
    [DllImport("user32.dll")]
    public static extern bool SetCursorPos(int x, int y);

    public const uint INPUT_MOUSE = 0;
    /// <summary>
    /// With this flag, MouseData is the wheel distance: 120 per notch, positive away from the user.
    /// </summary>
    public const uint MOUSEEVENTF_WHEEL = 0x0800;

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int X, Y;
        public int MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    // The union's largest member is MOUSEINPUT, so an INPUT carrying one has the right size.
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint Type;
        public MOUSEINPUT Mouse;
    }

    /// <summary>
    /// size must be the marshalled size of INPUT. Returns the count of events actually inserted.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint count, INPUT[] inputs, int size);

    // GDI, for reading the screen and a window's own picture.
    public const uint SRCCOPY = 0x00CC0020;
    /// <summary>
    /// Combined with SRCCOPY, so BitBlt from the screen also copies layered windows.
    /// </summary>
    public const uint CAPTUREBLT = 0x40000000;
    public const int DI_NORMAL = 0x0003;
    public const int CURSOR_SHOWING = 0x1;

    /// <summary>
    /// Size must hold the struct size. A negative Height gives a top-down bitmap.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int Size;
        public int Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    /// <summary>
    /// Size must be set before GetCursorInfo. Flags includes CURSOR_SHOWING when the cursor is
    /// visible.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CURSORINFO
    {
        public int Size;
        public int Flags;
        public nint Cursor;
        public POINT Position;
    }

    /// <summary>
    /// GetIconInfo creates the Mask and Color bitmaps, which the caller deletes with DeleteObject.
    /// The hotspot is subtracted from the cursor position when drawing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ICONINFO
    {
        public bool IsIcon;
        public int HotspotX, HotspotY;
        public nint Mask, Color;
    }

    [DllImport("user32.dll")]
    public static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint window, nint dc);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint dc);

    /// <summary>
    /// bits points at pixel memory owned by the bitmap and stays valid until the bitmap is deleted.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER info, uint usage, out nint bits, nint section, uint offset);

    /// <summary>
    /// Returns the previously selected object, which should be selected back before the DC or
    /// bitmap is deleted.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint dc, nint gdiObject);

    [DllImport("gdi32.dll")]
    public static extern bool BitBlt(nint dc, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint operation);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint gdiObject);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint dc);

    [DllImport("user32.dll")]
    public static extern bool GetCursorInfo(ref CURSORINFO info);

    [DllImport("user32.dll")]
    public static extern bool GetIconInfo(nint icon, out ICONINFO info);

    [DllImport("user32.dll")]
    public static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int width, int height, int step, nint brush, int flags);
}
