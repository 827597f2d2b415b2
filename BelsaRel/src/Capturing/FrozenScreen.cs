using System.Windows.Interop;
using BelsaRel.Core;
using BelsaRel.Foundation;
using DrawingRect = System.Drawing.Rectangle;

namespace BelsaRel.Capturing;

/// <summary>The screen as the capture sees it: read once and kept, so every pass reads the same
/// picture instead of grabbing the desktop again.</summary>
public sealed class FrozenScreen
{
    private readonly IReadOnlyList<(DrawingRect Bounds, PixelFrame Pixels)> _displays;

    // One bitmap per display, built on first use.
    private readonly Dictionary<DrawingRect, System.Windows.Media.Imaging.BitmapSource> _pictures = new();

    public FrozenScreen(IEnumerable<(DrawingRect Bounds, PixelFrame Pixels)> displays)
    {
        // Copied once, so a lazy sequence isn't enumerated again by later reads.
        _displays = displays.ToList();
    }

    /// <summary>Reads every display once, one frame per monitor.</summary>
    public static FrozenScreen Grab(IEnumerable<MonitorInfo> monitors) =>
        new(monitors.Select(m => (m.Bounds, ScreenCapture.Grab(m.Bounds, false))).ToList());

    /// <summary>The pixels of an area, copied from the displays it covers; whatever no display
    /// covers stays opaque black.</summary>
    public PixelFrame Read(DrawingRect area)
    {
        // A zero or negative size becomes 1 pixel, so the frame is never empty.
        int width = Math.Max(1, area.Width);
        int height = Math.Max(1, area.Height);
        var frame = new PixelFrame(width, height);
        // Opaque up front — the alpha component of the fourth byte in every four.
        for (int index = 3; index < frame.Pixels.Length; index += 4) frame.Pixels[index] = 255;

        foreach (var (bounds, pixels) in _displays)
        {
            // Intersected with the clamped size, so the copy never runs past the frame's own rows.
            var part = DrawingRect.Intersect(bounds, new DrawingRect(area.X, area.Y, width, height));
            if (part.IsEmpty) continue;
            for (int row = 0; row < part.Height; row++)
            {
                // Four bytes a pixel and a stride of width × 4: row 2, column 5 of a 1920-wide
                // display starts at byte (2 × 1920 + 5) × 4 = 15380.
                int source = ((part.Y - bounds.Y + row) * pixels.Width + (part.X - bounds.X)) * 4;
                int destination = ((part.Y - area.Y + row) * width + (part.X - area.X)) * 4;
                Buffer.BlockCopy(pixels.Pixels, source, frame.Pixels, destination, part.Width * 4);
            }
        }
        return frame;
    }

    /// <summary>The display's picture, built once and kept for every later call.</summary>
    public System.Windows.Media.Imaging.BitmapSource Picture(MonitorInfo monitor)
    {
        // Keyed by bounds, so monitors reporting the same bounds share one bitmap.
        if (!_pictures.TryGetValue(monitor.Bounds, out var picture))
            _pictures[monitor.Bounds] = picture = ScreenCapture.ToBitmap(Read(monitor.Bounds), monitor.Scale);
        return picture;
    }
}
