using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BelsaRel.Core;
using BelsaRel.Foundation;
using Drawing = System.Drawing;

namespace BelsaRel.Capturing;

/// <summary>
/// A pick across every monitor at once - Area, or Window when Tab flips it. Escape backs out,
/// also while an app whose keys the overlay cannot hear holds the keyboard.
/// </summary>
public sealed class SelectionSession
{
    public enum Mode { Area, Window }

    public abstract record Outcome
    {
        public sealed record Area(MonitorInfo Monitor, Int32Rect Rect, BitmapSource Image) : Outcome;
        public sealed record Window(WindowInfo Info, MonitorInfo Monitor, BitmapSource Image)
            : Outcome { public bool FromStill { get; init; } }
        public sealed record Display(MonitorInfo Monitor, BitmapSource Image) : Outcome;
        public sealed record Cancelled : Outcome;
    }

    Action<Outcome>? _completion;
    Func<Outcome, bool>? _opensWindow;
    OverlayKeys? _keys;
    DispatcherTimer? _windowWatch;
    DispatcherTimer? _raise;
    DispatcherTimer? _foregroundWatch;
    private nint _lastForeground;
    private nint _keyboardFrom;
    private bool _tookKeyboard;
    private DispatcherTimer? _escapeWatch;
    private bool _escapeWasDown;
    private string? _unheardApp;
    private string? _escapeFrom;
    private readonly List<OverlayWindow> _overlays = new();
    private readonly List<nint> _raised = new();
    private IReadOnlyList<nint> _order = Array.Empty<nint>();

    /// <summary>The mode the pick is in; Tab switches it when allowed.</summary>
    public Mode CurrentMode { get; private set; }
    public IReadOnlyList<MonitorInfo> Monitors { get; }
    public IReadOnlyList<WindowInfo> Windows { get; private set; }
    /// <summary>Asked again while a pick runs, so a window that opens mid-pick can be hovered.</summary>
    public Func<IReadOnlyList<WindowInfo>>? WindowSource { get; init; }
    public bool AllowsModeSwitch { get; init; } = true;
    public bool BringsHoveredWindowForward { get; init; }
    public bool ShowsMagnifier { get; init; } = true;
    public bool ShowsCrosshair { get; init; } = true;
    public string? Hint { get; init; }

    /// <summary>Still mode only: the pixels the display on the overlay came from.</summary>
    public FrozenScreen? Frozen { get; init; }

    /// <summary>Only the overlays' own windows, so the magnifier can exclude them from its grab.</summary>
    internal IReadOnlyList<OverlayWindow> Overlays => _overlays;
    internal WindowInfo? HoveredWindow { get; private set; }
    internal MonitorInfo? HoveredMonitor { get; private set; }

    /// <summary>The magnifier's pixels unless still's mode does not have them readily.</summary>
    internal Func<Drawing.Rectangle, Core.PixelFrame>? MagnifierSource { get; init; }

    /// <summary>Stands in for the foreground window in tests.</summary>
    internal Func<nint>? ForegroundSource { get; init; }
    internal Func<nint, bool>? KeysUnheardIn { get; init; }

    /// <summary>Stands in for handing a window the keyboard in tests.</summary>
    internal Func<nint, bool>? Activator { get; init; }

    /// <summary>Stands in for the polled state of the Esc key in tests.</summary>
    internal Func<bool>? EscapeKeyState { get; init; }

    /// <summary>Receives the log lines instead of the app log.</summary>
    internal Action<string>? Log { get; init; }

    /// <summary>Off where the real keyboard must not be read or moved.</summary>
    internal bool ReadsKeys { get; init; } = true;

    public SelectionSession(IReadOnlyList<MonitorInfo> monitors, IReadOnlyList<WindowInfo> windows,
        Mode mode)
    {
        Monitors = monitors;
        Windows = windows;
        CurrentMode = mode;
    }

    /// <summary>Takes over the cursor. opensWindow, when true, means it has created and opened a window.</summary>
    public void Begin(Action<Outcome> completion, Func<Outcome, bool>? opensWindow = null)
    {
        _completion = completion;
        _opensWindow = opensWindow;
        // A front-to-back snapshot taken before any window is raised. RestoreOrder works from it.
        _order = Windows.Select(w => w.Handle).ToList();
        // The hovered window is raised once it has been hovered for a moment.
        if (BringsHoveredWindowForward)
        {
            _raise = new DispatcherTimer(DispatcherPriority.Background, Application.Current.Dispatcher)
            { Interval = TimeSpan.FromMilliseconds(150) };
            // One-shot. The raise fires 150 ms after the hover settles on a window.
            _raise.Tick += (_, _) => { _raise.Stop(); BringHoveredForward(); };
        }

        var cursor = MonitorInfo.Cursor;
        foreach (var monitor in Monitors)
        {
            var window = new OverlayWindow(monitor, this);
            _overlays.Add(window);
            window.Show();
            window.PointerAt(cursor);
        }

        UpdateHover(cursor);

        // A window that opens while the shot is being picked must be hoverable before it is
        // clicked - otherwise the click lands on the window behind it.
        if (WindowSource != null)
            _windowWatch = new DispatcherTimer(TimeSpan.FromMilliseconds(120), DispatcherPriority.Background,
                (_, _) => { if (CurrentMode == Mode.Window) RefreshWindows(); }, Application.Current.Dispatcher);

        if (ReadsKeys)
            _keys = new OverlayKeys(from => Escape(from), () => ToggleMode());
        WatchForeground();
        // On a still, the keyboard is taken at once, with no window to give it back to.
        if (Frozen != null)
            TakeKeyboard(IntPtr.Zero);
        _foregroundWatch = new DispatcherTimer(TimeSpan.FromMilliseconds(200),
            DispatcherPriority.Background, (_, _) => WatchForeground(), Dispatcher.CurrentDispatcher);
    }

    /// <summary>
    /// Cancels the pick; from names what delivered the Esc, for the log.
    /// </summary>
    internal void Escape(string from)
    {
        if (_completion == null) return;
        // The first source to deliver Esc is the one logged.
        _escapeFrom ??= from;
        Finish(new Outcome.Cancelled());
    }

    // The test source when given; otherwise the real foreground window, or none when keys
    // are not read.
    private nint Foreground() => ForegroundSource != null ? ForegroundSource()
        : !ReadsKeys ? nint.Zero : Native.GetForegroundWindow();

    /// <summary>
    /// A test override wins. Otherwise keys count as unheard only when real keys are read.
    /// </summary>
    private bool KeysUnheard(nint window) => KeysUnheardIn?.Invoke(window)
        ?? (ReadsKeys && Integrity.KeysUnheard(window));

    // With ReadsKeys off, none of these touch the real keyboard.
    private bool Activate(nint window) => Activator?.Invoke(window)
        ?? (ReadsKeys && WindowHelpers.TakeForeground(window));

    /// <summary>
    /// 0x1B is the Esc virtual-key code, and bit 0x8000 means the key is down now. A press while
    /// KeyboardHook.ShortcutHeld counts as not down.
    /// </summary>
    private bool EscapeDown() => EscapeKeyState?.Invoke()
        ?? (ReadsKeys && ((Native.GetAsyncKeyState(0x1B) & 0x8000) != 0)
            && !KeyboardHook.ShortcutHeld);

    private void WatchForeground()
    {
        if (_completion == null) return;
        var foreground = Foreground();
        if (foreground == _lastForeground) return;
        _lastForeground = foreground;
        // The overlay itself coming to the front changes nothing. The keyboard state and the app
        // name stay as they are.
        if (_overlays.Any(o => o.Handle == foreground)) return;
        // Any other new foreground window starts over: the keyboard is no longer held, and there
        // is no window to hand it back to.
        _tookKeyboard = false;
        _keyboardFrom = IntPtr.Zero;
        // An app that hears the overlay's keys needs no polling of Esc.
        if (!KeysUnheard(foreground)) { _escapeWatch?.Stop(); _escapeWatch = null; return; }
        // Named once, when the keyboard is first handed away - the same window keeps it.
        _unheardApp ??= ReadsKeys && ForegroundSource == null
            ? Integrity.App(foreground) is (var name, var level)
              ? $"{name} (integrity {IntegrityLevelText(level)}; BelsaRel {IntegrityLevelText(Integrity.Own)})"
              : "an app with more rights"
            : "an app with more rights";
        TakeKeyboard(foreground);
    }

    private void TakeKeyboard(IntPtr from)
    {
        if (_completion == null || _tookKeyboard) return;
        var cursor = MonitorInfo.Cursor;
        // The overlay under the cursor takes the keyboard, else the first one. With no overlays,
        // nothing happens.
        var overlay = _overlays.FirstOrDefault(o => o.Monitor.Bounds.Contains(cursor))
            ?? _overlays.FirstOrDefault();
        if (overlay == null) return;
        if (overlay.TakeKeyboard(Activate))
        {
            _tookKeyboard = true;
            // A Zero source, as when a still takes the keyboard at start, keeps any window
            // recorded earlier.
            if (from != IntPtr.Zero) _keyboardFrom = from;
            // Recorded so the next poll sees no change while the overlay holds the keyboard.
            _lastForeground = overlay.Handle;
            _escapeWatch?.Stop();
            _escapeWatch = null;
            return;
        }
        // No keyboard for the overlay either. Keep an eye on it as a last resort.
        if (_escapeWatch != null) return;
        // The watch starts from the key's current state, so an Esc already held at this point does
        // not cancel. Only a fresh press counts.
        _escapeWasDown = EscapeDown();
        _escapeWatch = new DispatcherTimer(TimeSpan.FromMilliseconds(20),
            DispatcherPriority.Input, (_, _) =>
            {
                var down = EscapeDown();
                // Cancels on the up-to-down edge alone. A held key fires once, not every 20 ms.
                if (down && !_escapeWasDown) Escape("key state");
                _escapeWasDown = down;
            }, Dispatcher.CurrentDispatcher);
    }

    /// <summary>
    /// A press on an overlay tries again to take the keyboard from a foreground window
    /// that does not hear the overlay's keys.
    /// </summary>
    internal void OverlayPressed()
    {
        // A retry is made only once a window that does not hear the overlay's keys has been seen.
        if (_completion == null || _tookKeyboard || _unheardApp == null) return;
        var foreground = Foreground();
        if (KeysUnheard(foreground)) TakeKeyboard(foreground);
    }

    // The given log when there is one, otherwise the app log when keys are read.
    private void AppLogOrTest(string text)
    {
        if (Log != null) Log(text);
        else if (ReadsKeys) AppLog.Write(text);
    }

    internal void Finish(Outcome outcome)
    {
        // The completion is taken and cleared before anything else. Every entry point checks
        // _completion, so a second Finish, or an Escape, click or tick arriving during teardown,
        // returns at once. The completion therefore runs at most once.
        var completion = _completion;
        if (completion == null) return;
        _completion = null;

        _keys?.Dispose();
        _keys = null;
        _windowWatch?.Stop();
        _windowWatch = null;
        _raise?.Stop();
        _raise = null;
        _foregroundWatch?.Stop();
        _foregroundWatch = null;
        _escapeWatch?.Stop();
        _escapeWatch = null;

        // A failed restore is logged and does not stop the overlays closing or the completion
        // running.
        try { RestoreOrder(); }
        catch (Exception ex) { AppLogOrTest($"Putting the windows back in their order failed: {ex}"); }

        foreach (var window in _overlays) window.Stop();
        // Hiding before the tool window opens would take the ground away under the thing
        // that opens - and show the screen without the annotation toolbar.
        var opensWindow = _opensWindow?.Invoke(outcome) == true;

        // Logged when the pick ran over an app that does not hear the overlay's keys.
        if (_unheardApp != null)
            AppLogOrTest(
                $"Selection over {_unheardApp}: the overlay " +
                $"{(_tookKeyboard ? "took the keyboard" : "could not take the keyboard")}; " +
                $"Esc {(_escapeFrom == null ? "was not pressed or not heard" : $"came by {_escapeFrom}")}; " +
                $"it ended with {outcome.GetType().Name}.");
        // The keyboard goes back to the window it was taken from, unless a window is about
        // to open. A window that opens is completed before the overlays close; anything else
        // is completed after they have closed.
        if (_tookKeyboard && !opensWindow && _keyboardFrom != IntPtr.Zero)
            Activate(_keyboardFrom);
        // A window that opens gets the outcome while the overlays are still up. Otherwise the
        // overlays close first and the completion is queued at Background priority, after the
        // close.
        if (opensWindow)
        {
            try { completion(outcome); }
            finally { CloseOverlays(); }
        }
        else
        {
            CloseOverlays();
            Dispatcher.CurrentDispatcher.BeginInvoke(() => completion(outcome), DispatcherPriority.Background);
        }
    }

    private void CloseOverlays()
    {
        // The list is copied and cleared first, so nothing reached while closing sees the windows
        // being closed.
        var toClose = _overlays.ToList();
        _overlays.Clear();
        foreach (var window in toClose)
            WindowClosing.CloseSafely(window);
    }

    internal void FinishArea(MonitorInfo monitor, Int32Rect rect)
    {
        if (_completion == null) return;
        var area = monitor.Bounds;
        // The rectangle is relative to the monitor and is shifted by its origin. Example: a
        // monitor at (1920, 0) and a rect of (10, 20, 300, 200) read the screen at (1930, 20, 300,
        // 200).
        Finish(new Outcome.Area(monitor, rect,
            Read(monitor, new Drawing.Rectangle(area.X + rect.X, area.Y + rect.Y, rect.Width, rect.Height))));
    }

    internal void ClickInWindowMode(MonitorInfo monitor, Drawing.Point point)
    {
        if (_completion == null) return;
        RefreshWindows();
        UpdateHover(point);
        if (HoveredWindow is { } window)
        {
            // Still - crop the window's frame off the still rather than grabbing the screen
            // again: what the overlay shows behind the halo is the frozen screen, so the
            // capture has to be too.
            var clip = Drawing.Rectangle.Intersect(window.Frame, monitor.Bounds);
            // A window lying wholly off this monitor leaves an empty clip, and then its whole
            // frame is read.
            Finish(new Outcome.Window(window, monitor,
                Read(monitor, clip.IsEmpty ? window.Frame : clip)) { FromStill = Frozen != null });
        }
        else Finish(new Outcome.Display(monitor, Read(monitor, monitor.Bounds)));
    }

    /// <summary>
    /// On a still, the frozen pixels are read. Otherwise, or when Read returns null, the screen is
    /// grabbed live.
    /// </summary>
    private BitmapSource Read(MonitorInfo monitor, Drawing.Rectangle area)
        => ScreenCapture.ToBitmap(Frozen?.Read(area) ?? ScreenCapture.Grab(area), monitor.Scale);

    /// <summary>The magnifier's own source, else the frozen screen's pixels.</summary>
    internal Func<Drawing.Rectangle, Core.PixelFrame>? MagnifierReads
    {
        get
        {
            if (MagnifierSource != null) return MagnifierSource;
            var frozen = Frozen;
            return frozen == null ? null : new Func<Drawing.Rectangle, Core.PixelFrame>(frozen.Read);
        }
    }

    internal void ButtonReleased()
    {
        // The loop runs over a copy, so it survives the overlays being cleared if a drag's end
        // finishes the pick.
        foreach (var overlay in _overlays.ToList())
            overlay.EndDrag();
    }

    internal void ToggleMode()
    {
        if (!AllowsModeSwitch || _completion == null) return;
        CurrentMode = CurrentMode == Mode.Area ? Mode.Window : Mode.Area;
        if (CurrentMode == Mode.Window) RefreshWindows();
        UpdateHover(MonitorInfo.Cursor);
        foreach (var overlay in _overlays)
            overlay.ModeChanged();
    }

    internal void RefreshWindows()
    {
        if (WindowSource == null || _completion == null) return;
        var fresh = WindowSource();
        // Geometry, not just the handles: a window that moved or resized must be picked up too.
        if (fresh.Select(w => (w.Handle, w.Frame))
                .SequenceEqual(Windows.Select(w => (w.Handle, w.Frame)))) return;
        Windows = fresh;
        UpdateHover(MonitorInfo.Cursor, redraw: true);
    }

    /// <summary>Also called by the watch: a window opening under a still cursor has to show up.</summary>
    internal void UpdateHover(Drawing.Point point, bool redraw = false)
    {
        var monitor = Monitors.FirstOrDefault(m => m.Bounds.Contains(point));
        var window = CurrentMode == Mode.Window ? WindowList.At(point, Windows) : null;
        var changed = window != HoveredWindow || monitor?.DeviceName != HoveredMonitor?.DeviceName;
        // The handle, not the rectangle: a poll that reads the same window must not raise
        // it again.
        var newlyHovered = window?.Handle != HoveredWindow?.Handle;
        HoveredWindow = window;
        HoveredMonitor = monitor;
        if (changed || redraw)
            foreach (var overlay in _overlays) overlay.Redraw();
        // Each new hovered window restarts the delay. Passing over windows quickly raises none of
        // them.
        if (newlyHovered && _raise != null)
        {
            // The raise re-reads the order a tick later - which has to still be the pointed-at one.
            _raise.Stop();
            if (window != null) _raise.Start();
        }
    }

    private void BringHoveredForward()
    {
        if (_completion == null || CurrentMode != Mode.Window
            || HoveredWindow is not { } window) return;
        var all = Windows.ToList();
        var index = all.FindIndex(w => w.Handle == window.Handle);
        // An index of -1 (the hovered window is not in the list) also returns below.
        var before = all.Select(w => new Box(w.Frame.X, w.Frame.Y, w.Frame.Width, w.Frame.Height)).ToList();
        // Raising a window that is already on top or that nothing covers buys nothing.
        if (index <= 0 || WindowCover.Covering(index, before).Count == 0) return;
        // A window that is already topmost is left alone. The round trip through HWND_NOTOPMOST
        // would strip its topmost state.
        if ((Native.GetWindowLongPtr(window.Handle, Native.GWL_EXSTYLE).ToInt64() & Native.WS_EX_TOPMOST) != 0)
            return;
        if (!Native.SetWindowPos(window.Handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE)) return;
        // Topmost and back again leaves the window on top of the ordinary windows without
        // activating it.
        Native.SetWindowPos(window.Handle, Native.HWND_NOTOPMOST, 0, 0, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE);
        if (!_raised.Contains(window.Handle)) _raised.Add(window.Handle);
        // Re-read so the hover and the cover test see the new stacking.
        RefreshWindows();
    }

    private void RestoreOrder()
    {
        // Only the windows the session raised go back, and a window that went away is skipped.
        foreach (var (handle, below) in Restoring(_order, _raised))
            if (below != IntPtr.Zero)
                Native.SetWindowPos(handle, below, 0, 0, 0, 0,
                    Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE);
            else
            {
                // With nothing to go under, the same topmost-and-back trick puts the window in
                // front of the ordinary windows without activating it.
                Native.SetWindowPos(handle, Native.HWND_TOPMOST, 0, 0, 0, 0,
                    Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE);
                Native.SetWindowPos(handle, Native.HWND_NOTOPMOST, 0, 0, 0, 0,
                    Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE);
            }
        _raised.Clear();
    }

    /// <summary>
    /// Where each raised window belongs again: right under the window that used to be above
    /// it, or on top when nothing was above it - in the order the windows had.
    /// </summary>
    internal static IReadOnlyList<(nint Handle, nint Below)> Restoring(IReadOnlyList<nint> order,
        IEnumerable<nint> raised)
    {
        var before = order.ToList();
        // Windows not in the snapshot are dropped, as are duplicates. The rest are sorted into
        // their old front-to-back order. Example: order [A, B, C] and raised [C, A, C] give (A,
        // none), then (C, B).
        return raised.Where(before.Contains).Distinct().OrderBy(before.IndexOf)
            .Select(handle =>
            {
                var index = before.IndexOf(handle);
                // Index 0 was the front window, so it has no window to go under and returns Zero,
                // which means "on top".
                return (handle, index <= 0 ? IntPtr.Zero : before[index - 1]);
            }).ToList();
    }

    /// <summary>
    /// A level of 4096 gives "0x1000", and null gives "unknown".
    /// </summary>
    internal static string IntegrityLevelText(int? level) => level is { } value ? $"0x{value:X4}" : "unknown";
}
