/*
 * Shows a camera preview bubble on one monitor and streams camera frames into it. The bubble
 * either follows a recorded window or sits at a position saved for that monitor. Its position is
 * held in monitor-local units: screen pixels minus the monitor origin, divided by the monitor
 * scale. Layout turns that box back into screen pixels, with room for the shadow. The window
 * reports drags through DragStarted, Dragged and DragEnded, and preference changes reshape the
 * bubble or restart the feed. Close can be called more than once; only the first call unsubscribes
 * and stops the feed.
 */
using System.Windows;
using BelsaRel.Core;
using BelsaRel.Foundation;
using BelsaRel.Resources;

using Shape = BelsaRel.Core.CameraShape;
using Size = BelsaRel.Core.CameraSize;
using System.Drawing;

namespace BelsaRel.Recording;

/// The camera preview.
internal sealed class CameraBubble
{
    private readonly CameraBubbleWindow _window;
    private readonly MonitorInfo _monitor;
    private Rectangle? _recordedWindow;
    private readonly CameraFeed _feed = new();
    private readonly Preferences _preferences = Preferences.Shared;
    /// <summary>
    /// Bubble box in monitor-local units. Every resize, drag and follow updates it, and Layout
    /// turns it into screen pixels.
    /// </summary>
    private Box _frame;
    private string? _deviceId;
    private bool _closed;
    /// <summary>
    /// Snapshot of _frame taken when a drag begins. Each drag step offsets this snapshot, not the
    /// current frame.
    /// </summary>
    private Box _dragStart;

    // Counts feed starts, so a slower start that finishes last is ignored
    // once a newer one has begun
    private int _feedStarts;

    public Action? OnHide { get; set; }
    public event Action? Moved;

    public CameraBubble(MonitorInfo monitor, Rectangle? recordedWindow = null)
    {
        _monitor = monitor;
        _recordedWindow = recordedWindow;
        _window = new CameraBubbleWindow(this);
        // Closing the window by any route releases the preference subscription and the feed. If
        // Closed fires after Close, the _closed flag makes that call return at once.
        _window.Closed += (_, _) => Close();

        var size = CameraBubbleGeometry.Size(_preferences.CameraSize, _preferences.CameraShape);
        // With a recorded window, the bubble is placed against that window. Otherwise it uses this
        // monitor's saved position, found by device name, or null if none is saved.
        _frame = recordedWindow is { } window
            ? CameraBubbleGeometry.Frame(size, ToLocal(window))
            : CameraBubbleGeometry.Frame(
                size,
                _preferences.CameraPositions.TryGetValue(monitor.DeviceName, out var position)
                    ? (position.X, position.Y) : null,
                ScreenBox, ToLocal(monitor.WorkArea));

        _window.Show();
        Layout();

        _preferences.PropertyChanged += PreferenceChanged;
        StartFeed();
    }

    public nint Handle => _window.Handle();

    public Rectangle Bounds => _window.PixelBounds();

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        _preferences.PropertyChanged -= PreferenceChanged;
        _ = _feed.StopAsync();
        WindowClosing.CloseSafely(_window);
    }

    /// Keeps the bubble attached to the moving window it records.
    public void WindowMoved(Rectangle window)
    {
        // Only a bubble that follows a window reacts, and an unchanged rectangle skips the
        // relayout. Following maps the frame from the old window box to the new one.
        if (_recordedWindow is not { } last || last == window) return;
        _recordedWindow = window;
        _frame = CameraBubbleGeometry.Following(_frame, ToLocal(last), ToLocal(window));
        Layout();
    }

    /// Its whole monitor.
    private Box ScreenBox => new(
        0,
        0,
        _monitor.Bounds.Width / _monitor.Scale,
        _monitor.Bounds.Height / _monitor.Scale);

    private Box Allowed => _recordedWindow is { } window ? ToLocal(window) : ScreenBox;

    /// <summary>
    /// For example, a monitor at X=1920 with scale 1.5 maps a rect at X=2220 to local X=200.
    /// </summary>
    private Box ToLocal(Rectangle rect) => new(
        (rect.X - _monitor.Bounds.X) / _monitor.Scale,
        (rect.Y - _monitor.Bounds.Y) / _monitor.Scale,
        rect.Width / _monitor.Scale,
        rect.Height / _monitor.Scale);

    /// Sizes the bubble and places its window, with room for the shadow.
    private void Layout()
    {
        _window.Apply(
            _frame.Width,
            _frame.Height,
            CameraBubbleGeometry.CornerRadius(_preferences.CameraShape, _frame.Width, _frame.Height),
            _preferences.CameraMirrored);

        var room = CameraBubbleWindow.ShadowRoom;
        var scale = _monitor.Scale;
        // For example, frame X=100, room 16, scale 1.5 and monitor X=0 give a window left of
        // (100-16)*1.5=126. A width of 200 gives (200+32)*1.5=348.
        WindowHelpers.PlaceAt(
            _window,
            new Rectangle(
                (int)Math.Round(_monitor.Bounds.X + (_frame.X - room) * scale),
                (int)Math.Round(_monitor.Bounds.Y + (_frame.Y - room) * scale),
                (int)Math.Round((_frame.Width + 2 * room) * scale),
                (int)Math.Round((_frame.Height + 2 * room) * scale)),
            true);
        // Raised after every layout, so drags, follows and preference changes all report a move.
        Moved?.Invoke();
    }

    public void DragStarted() => _dragStart = _frame;

    public void Dragged(double dx, double dy)
    {
        // dx and dy are the total screen-pixel offsets since the drag began. Dividing by the scale
        // converts them to local units, and clamping keeps the bubble inside the recorded window
        // or the screen.
        _frame = CameraBubbleGeometry.Clamped(
            _dragStart.Offset(dx / _monitor.Scale, dy / _monitor.Scale),
            Allowed);
        Layout();
    }

    public void DragEnded()
    {
        // Positions are saved only for a free-standing bubble. Each one is stored as the frame's
        // center, normalized against the whole monitor.
        if (_recordedWindow is not null) return;
        var (x, y) = CameraBubbleGeometry.NormalizedCenter(_frame, ScreenBox);
        _preferences.SetCameraPosition(_monitor.DeviceName, new CameraPosition(x, y));
    }

    private void PreferenceChanged(object? _, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_closed) return;
        switch (e.PropertyName)
        {
            case nameof(Preferences.CameraShape)
              or nameof(Preferences.CameraSize)
              or nameof(Preferences.CameraMirrored):
                var size = CameraBubbleGeometry.Size(
                    _preferences.CameraSize,
                    _preferences.CameraShape);
                // Resizing keeps the center. For example, center (150,150) with size 200 gives box
                // (50,50,200,200), which is then clamped.
                _frame = CameraBubbleGeometry.Clamped(
                    new Box(
                        _frame.CenterX - size.Width / 2,
                        _frame.CenterY - size.Height / 2,
                        size.Width,
                        size.Height),
                    Allowed);
                Layout();
                break;
            case nameof(Preferences.CameraDeviceId):
                // The feed restarts only when the device differs from the one last started.
                if (_preferences.CameraDeviceId != _deviceId) StartFeed();
                break;
        }
    }

    private async void StartFeed()
    {
        // Each call takes a new token. A later call makes this call's awaits stale.
        var start = ++_feedStarts;
        _deviceId = _preferences.CameraDeviceId;
        await _feed.StopAsync();
        // Stopping may finish after Close or after a newer start. In either case this call stops
        // here.
        if (_closed || start != _feedStarts) return;

        // The feed width is sized from the Large bubble, so size changes never need a restart.
        var width = (int)Math.Round(CameraBubbleGeometry.Width(Size.Large) * _monitor.Scale * 1.5);
        var started = await _feed.StartAsync(
            _deviceId,
            width,
            frame => { if (!_closed) _window.ShowFrame(frame); });
        // Only the latest start updates the indicator. A failed start shows the unavailable icon.
        if (!_closed && start == _feedStarts) _window.ShowUnavailable(!started);
    }

    public System.Windows.Controls.ContextMenu Menu()
    {
        var menu = new System.Windows.Controls.ContextMenu();

        var shape = new System.Windows.Controls.MenuItem
        {
            Header = Strings.Camera_Shape
        };
        foreach (var (title, value) in new[]
        {
            (Strings.Camera_Circle, Shape.Circle),
            (Strings.Camera_RoundedRectangle, Shape.RoundedRectangle),
        })
        {
            // Each item is checked when it matches the current preference. Setting the preference
            // raises PreferenceChanged, which relays the bubble out.
            shape.Items.Add(Item(title, _preferences.CameraShape == value,
                () => _preferences.CameraShape = value));
        }

        var size = new System.Windows.Controls.MenuItem
        {
            Header = Strings.Camera_Size
        };
        foreach (var (title, value) in new[]
        {
            (Strings.Camera_Small, Size.Small),
            (Strings.Camera_Medium, Size.Medium),
            (Strings.Camera_Large, Size.Large),
        })
        {
            size.Items.Add(Item(title, _preferences.CameraSize == value,
                () => _preferences.CameraSize = value));
        }

        menu.Items.Add(shape);
        menu.Items.Add(size);
        menu.Items.Add(Item(Strings.Camera_Mirror, _preferences.CameraMirrored,
            () => _preferences.CameraMirrored = !_preferences.CameraMirrored));
        menu.Items.Add(new System.Windows.Controls.Separator());
        // Hide is never checked. It only calls OnHide, which may be unset.
        menu.Items.Add(Item(Strings.Camera_Hide, false, () => OnHide?.Invoke()));
        return menu;
    }

    /// <summary>
    /// IsCheckable follows on, so only the current choice shows a check mark.
    /// </summary>
    internal static System.Windows.Controls.MenuItem Item(string title, bool on, Action action)
    {
        var item = new System.Windows.Controls.MenuItem
        {
            Header = title,
            IsCheckable = on,
            IsChecked = on
        };
        item.Click += (_, _) => action();
        return item;
    }
}
