/*
 * Builds a floating, click-through window over the recorded region with two layers: a canvas for
 * click rings and a caption for keystrokes, placed by the KeystrokePosition. Low-level hooks,
 * installed only for what was asked, run OnMouse and OnKey. These take what they need from the
 * event and post the drawing to the window's dispatcher. A click inside the region becomes a ring
 * that grows and fades out. A key press is turned into a KeyPress and given to the formatter, and
 * any line it returns stays on screen until the hide timer fades it. Stop removes the hooks and
 * closes the window.
 */
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using BelsaRel.Core;
using BelsaRel.Foundation;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Recording;

/// <summary>
/// What a recording shows of the input: a ring where the mouse is clicked, and a caption of the keys
/// pressed (through the core KeystrokeFormatter). A transparent, click-through window over the
/// recorded area draws them; low-level mouse and keyboard hooks tell it what happened.
/// </summary>
internal sealed class RecordingOverlay
{
    /// <summary>Caption sizes in DIPs, as the caption is drawn at scale 1.</summary>
    private const double TextSize = 22, PaddingX = 20, PaddingY = 11, CaptionMargin = 28, Radius = 26;
    /// <summary>
    /// Diameter of a click ring in DIPs.
    /// </summary>
    private const double Ring = 44;

    private readonly MonitorInfo _monitor;
    /// <summary>
    /// Whether clicks are shown; the mouse hook is installed only when this is true.
    /// </summary>
    private readonly bool _clicks;
    /// <summary>
    /// True when a window rather than an area is recorded; decides how Fit trims the region.
    /// </summary>
    private readonly bool _window;
    /// <summary>
    /// Null when keystrokes are not shown; then no keyboard hook is installed and ShowKey does
    /// nothing.
    /// </summary>
    private readonly KeystrokeFormatter _keys;
    private readonly Window _surface;
    private readonly Canvas _rings = new();
    private readonly Border _caption;
    private readonly TextBlock _text;
    private readonly DispatcherTimer _hide;
    private readonly Native.HookProc _mouseProc;
    private readonly Native.LowLevelKeyboardProc _keyProc;
    /// <summary>
    /// Zero when that hook was not installed; Stop checks for zero before unhooking.
    /// </summary>
    private readonly nint _mouseHook, _keyHook;
    /// <summary>
    /// The screen pixels the surface covers; a click outside them draws nothing.
    /// </summary>
    private Rectangle _region;

    public RecordingOverlay(MonitorInfo monitor, Rectangle region, bool clicks, KeystrokeMode? keys, KeystrokePosition position, bool window)
    {
        _monitor = monitor;
        _clicks = clicks;
        _window = window;
        // _monitor and _window are set first because Fit reads them.
        _region = Fit(region);
        _keys = keys is { } mode ? new KeystrokeFormatter(mode) : null;

        _text = new TextBlock
        {
            FontSize = TextSize,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The position sets the caption's alignment: any value other than Left or Right centres it
        // across, and any other than Top or Bottom centres it down.
        _caption = new Border
        {
            Child = _text,
            Background = new SolidColorBrush(Color.FromArgb(0xBF, 0, 0, 0)),
            Padding = new Thickness(PaddingX, PaddingY, PaddingX, PaddingY),
            Margin = new Thickness(CaptionMargin),
            CornerRadius = new CornerRadius(Radius),
            Opacity = 0,
            HorizontalAlignment = position is KeystrokePosition.Left ? HorizontalAlignment.Left
                : position is KeystrokePosition.Right ? HorizontalAlignment.Right : HorizontalAlignment.Center,
            VerticalAlignment = position is KeystrokePosition.Top ? VerticalAlignment.Top
                : position is KeystrokePosition.Bottom ? VerticalAlignment.Bottom : VerticalAlignment.Center,
            Effect = new DropShadowEffect { BlurRadius = PaddingX, ShadowDepth = 3, Direction = 270, Opacity = 0.3 },
        };
        // Hit testing is off for the layers as well as through the window style, so nothing here
        // takes a click.
        var layers = new Grid { IsHitTestVisible = false };
        layers.Children.Add(_rings);
        layers.Children.Add(_caption);

        _surface = WindowHelpers.Floating(layers);
        _surface.SourceInitialized += (_, _) =>
        {
            WindowHelpers.MakeClickThrough(_surface);
            WindowHelpers.MakeNoActivate(_surface);
            // Placed once the handle exists, topmost over the region.
            WindowHelpers.PlaceAt(_surface, _region, true);
        };
        _surface.Show();

        // The display time comes from the formatter; each key starts it over.
        _hide = new DispatcherTimer { Interval = KeystrokeFormatter.DisplayTime };
        _hide.Tick += (_, _) =>
        {
            _hide.Stop();
            // The fade holds its end value, so the caption stays at 0 until ShowKey clears the
            // animation.
            _caption.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(250)));
        };

        // The delegates are kept in fields so the collector cannot take them while Windows calls them.
        _mouseProc = OnMouse;
        _keyProc = OnKey;
        // The hooks are given the process's module handle; thread 0 makes them see input from
        // every thread on the desktop.
        var module = Native.GetModuleHandle(null);
        if (clicks) _mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, _mouseProc, module, 0);
        if (_keys != null) _keyHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, _keyProc, module, 0);
    }

    public nint Handle => WindowHelpers.Handle(_surface);

    /// <summary>A window's region is kept whole, as its recording is; an area is kept to its monitor.</summary>
    private Rectangle Fit(Rectangle region) => _window ? region : Rectangle.Intersect(region, _monitor.Bounds);

    /// <summary>Follows the recorded window to its new frame.</summary>
    public void Move(Rectangle region)
    {
        _region = Fit(region);
        // Placing it again moves and resizes the surface, and later clicks are measured from the
        // new origin.
        WindowHelpers.PlaceAt(_surface, _region, true);
    }

    public void Stop()
    {
        // The hooks are removed before the window closes, so no further events post work to it.
        if (_mouseHook != 0) Native.UnhookWindowsHookEx(_mouseHook);
        if (_keyHook != 0) Native.UnhookWindowsHookEx(_keyHook);
        _hide.Stop();
        WindowClosing.CloseSafely(_surface);
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        // A negative code means the event must be passed on untouched; only button-down messages
        // make rings.
        if (code >= 0 && (int)message is Native.WM_LBUTTONDOWN or Native.WM_RBUTTONDOWN or Native.WM_MBUTTONDOWN)
        {
            // data points at an MSLLHOOKSTRUCT whose pt is the pointer's position on the screen.
            var point = Marshal.PtrToStructure<Native.MSLLHOOKSTRUCT>(data).pt;
            // The hook must return at once; the ring is drawn afterwards.
            _surface.Dispatcher.BeginInvoke(() => ShowClick(point.X, point.Y));
        }
        // The event is always passed on, so clicks still reach the windows under the overlay.
        return Native.CallNextHookEx(_mouseHook, code, message, data);
    }

    private void ShowClick(int x, int y)
    {
        // The hook sees clicks everywhere on the screen, so those outside the region are dropped
        // here.
        if (!_region.Contains(x, y)) return;
        // Converts pixels to DIPs: at scale 1.5, a click 300 pixels right of the region's left
        // edge is 200 DIPs into the canvas, and the ring's left is 200 - 22 = 178.
        var scale = WindowHelpers.Scale(_surface);
        // Starts at 0.4 of its size and is scaled around its centre, so it grows in place.
        var ring = new Ellipse
        {
            Width = Ring,
            Height = Ring,
            Fill = new SolidColorBrush(Color.FromArgb(0x55, 0xFF, 0xD0, 0x00)),
            Stroke = new SolidColorBrush(Color.FromArgb(0xD0, 0xFF, 0xB0, 0x00)),
            StrokeThickness = 3,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(0.4, 0.4),
        };
        Canvas.SetLeft(ring, (x - _region.X) / scale - Ring / 2);
        Canvas.SetTop(ring, (y - _region.Y) / scale - Ring / 2);
        _rings.Children.Add(ring);
        var time = TimeSpan.FromMilliseconds(450);
        var grow = new DoubleAnimation(0.4, 1.2, time) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        ((ScaleTransform)ring.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        ((ScaleTransform)ring.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        var fade = new DoubleAnimation(1, 0, time);
        // Removed once it has faded, so rings do not pile up on the canvas.
        fade.Completed += (_, _) => _rings.Children.Remove(ring);
        ring.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private nint OnKey(int code, nint message, ref Native.KBDLLHOOKSTRUCT key)
    {
        // WM_SYSKEYDOWN is taken too, since it is what arrives while Alt is held, so Alt
        // combinations are shown as well.
        if (code >= 0 && (int)message is Native.WM_KEYDOWN or Native.WM_SYSKEYDOWN)
        {
            // Read inside the hook, so the modifiers are those held at this press rather than when
            // the dispatcher runs.
            var press = Press(key.VirtualKey, key.ScanCode);
            _surface.Dispatcher.BeginInvoke(() => ShowKey(press));
        }
        return Native.CallNextHookEx(_keyHook, code, message, ref key);
    }

    /// <summary>The press as the formatter reads it: the modifiers held, the shortcut text ("Ctrl+Shift+S")
    /// and what the key types in the layout of the window in front.</summary>
    private static KeystrokeFormatter.KeyPress Press(uint vk, uint scan)
    {
        // The high bit of GetAsyncKeyState is set while the key is down.
        static bool Down(int key) => (Native.GetAsyncKeyState(key) & 0x8000) != 0;
        // Either of the two Windows keys counts.
        bool ctrl = Down(0x11), alt = Down(0x12), shift = Down(0x10), win = Down(0x5B) || Down(0x5C);
        var modifiers = (ctrl ? ModifierKeys.Control : 0) | (alt ? ModifierKeys.Alt : 0) | (shift ? ModifierKeys.Shift : 0)
            | (win ? ModifierKeys.Windows : 0);
        // The shortcut text from HotKey, for example Ctrl+Shift+S.
        var combination = new HotKey(modifiers, KeyInterop.KeyFromVirtualKey((int)vk)).ToString();

        // A key state holding only the modifiers, so ToUnicodeEx types the key as those modifiers
        // would.
        var state = new byte[256];
        if (shift) state[0x10] = 0x80;
        if (ctrl) state[0x11] = 0x80;
        if (alt) state[0x12] = 0x80;
        // The low bit of GetKeyState is a key's toggle state, so this key is copied in as toggled,
        // not as held.
        if ((Native.GetKeyState(0x14) & 1) != 0) state[0x14] = 0x01;
        // The layout of the thread that owns the foreground window, so the characters are those
        // that app receives.
        var layout = Native.GetKeyboardLayout(Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out _));
        var text = new System.Text.StringBuilder(8);
        // Flag 4 leaves the keyboard state alone, so a dead key still works in the app being typed in.
        var count = Native.ToUnicodeEx(vk, scan, state, text, text.Capacity, 4, layout);
        // A count of zero or less, meaning no character or a dead key, gives empty text.
        var characters = count > 0 ? text.ToString(0, count) : "";
        return new KeystrokeFormatter.KeyPress((int)vk, ctrl, alt, shift, win, combination, characters);
    }

    private void ShowKey(KeystrokeFormatter.KeyPress press)
    {
        // When the formatter returns null for this press, the caption is left as it is.
        if (_keys?.Press(press, DateTime.Now) is not { } line) return;
        _text.Text = line;
        // Clearing the animation first lets the opacity set next take effect; a running or
        // finished fade would override it.
        _caption.BeginAnimation(UIElement.OpacityProperty, null);
        _caption.Opacity = 1;
        // Restarted so the caption stays for the full display time after the last key.
        _hide.Stop();
        _hide.Start();
    }
}
