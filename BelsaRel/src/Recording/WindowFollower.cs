using BelsaRel.Foundation;
using Rectangle = System.Drawing.Rectangle;

namespace BelsaRel.Recording;

/// <summary>
/// Follows one window while it is recorded alone: Moved with its new frame (physical pixels) when it
/// moves or changes size, Closed once when it goes away. Window events of its own process are
/// hooked; the events arrive on this (the dispatcher) thread.
/// </summary>
internal sealed class WindowFollower : IDisposable
{
    private readonly nint _window;
    private readonly Native.WinEventProc _callback;
    private readonly nint _hook;
    private Rectangle _frame;
    private bool _closed;

    public event Action<Rectangle> Moved;
    public event Action Closed;

    public WindowFollower(nint window, Rectangle frame)
    {
        _window = window;
        _frame = frame;
        // The delegate is kept in a field so the collector cannot take it while Windows calls it.
        _callback = OnEvent;
        var thread = Native.GetWindowThreadProcessId(window, out var process);
        _hook = Native.SetWinEventHook(Native.EVENT_OBJECT_DESTROY, Native.EVENT_OBJECT_LOCATIONCHANGE, 0, _callback,
            process, thread, Native.WINEVENT_OUTOFCONTEXT);
    }

    private void OnEvent(nint hook, uint eventType, nint window, int objectId, int childId, uint thread, uint time)
    {
        if (_closed || window != _window || objectId != Native.OBJID_WINDOW) return;
        if (eventType == Native.EVENT_OBJECT_DESTROY || !Native.IsWindow(_window))
        {
            _closed = true;
            Closed?.Invoke();
            return;
        }
        if (eventType != Native.EVENT_OBJECT_LOCATIONCHANGE) return;
        var frame = WindowHelpers.FrameOf(_window);
        if (frame.IsEmpty || frame == _frame) return;
        _frame = frame;
        Moved?.Invoke(frame);
    }

    public void Dispose()
    {
        _closed = true;
        if (_hook != 0) Native.UnhookWinEvent(_hook);
    }
}
