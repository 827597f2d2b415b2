using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BelsaRel.Core;
using Size = Avalonia.Size;

namespace BelsaRel.Recording;

/// <summary>
/// Paint the annotation and keystroke layers over the window and feed them to the recording. Each layer is rendered by Avalonia into its own
/// off-screen bitmap, placed where it appears in the recorded window and pushed to the recorder, at most every 33 ms and only after a change.
/// </summary>
internal sealed class OverlayCompositor : IDisposable
{
    /// <summary>
    /// 33 ms caps pushes at about 30 frames per second.
    /// </summary>
    private readonly Avalonia.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly Dictionary<Visual, RenderTargetBitmap> _layers = [];
    private readonly VideoRecorder _recorder;
    private readonly (int Width, int Height) _output;
    private readonly Func<PixelRect> _window;
    private readonly Func<IEnumerable<(Visual Layer, PixelRect Bounds)>> _sources;
    private RenderTargetBitmap? _canvas;
    /// <summary>
    /// Starts dirty so the first tick pushes a frame even before any Invalidate.
    /// </summary>
    private bool _dirty = true;

    public OverlayCompositor(VideoRecorder recorder, Func<PixelRect> window,
        Func<IEnumerable<(Visual Layer, PixelRect Bounds)>> sources)
    {
        _recorder = recorder; _output = recorder.OutputSize; _window = window; _sources = sources;
        // The flag is cleared before rendering, so a change made during the render marks the next
        // tick dirty again.
        _timer.Tick += (_, _) => { if (_dirty) { _dirty = false; Render(); } };
        _timer.Start();
    }

    public void Invalidate() => _dirty = true;

    public void Dispose()
    {
        _timer.Stop();
        foreach (var layer in _layers.Values) layer.Dispose();
        _layers.Clear();
        _canvas?.Dispose();
    }

    private void Render()
    {
        var (width, height) = _output;
        if (width <= 0 || height <= 0) return;
        try
        {
            var window = _window();
            var area = new Box(window.X, window.Y, window.Width, window.Height);
            // Created once, since the output size is fixed when the compositor is built.
            _canvas ??= new RenderTargetBitmap(new PixelSize(width, height));
            // Clearing each frame keeps a layer that moved or vanished from leaving its old pixels
            // behind.
            using (var context = _canvas.CreateDrawingContext(true))
            {
                foreach (var (layer, bounds) in _sources())
                {
                    if (layer is null || bounds.Width <= 0 || bounds.Height <= 0) continue;
                    var bitmap = Layer(layer, bounds.Size);
                    var at = WindowRecording.Place(new Box(bounds.X, bounds.Y, bounds.Width, bounds.Height), area, (width, height));
                    context.DrawImage(bitmap, new Rect(at.X, at.Y, at.Width, at.Height));
                }
            }

            // Four bytes per pixel with a stride of width * 4; 1920x1080 gives 8,294,400 bytes.
            var bgra = new byte[width * height * 4];
            // Pinned so the collector cannot move the array while CopyPixels writes through its
            // address.
            var pinned = System.Runtime.InteropServices.GCHandle.Alloc(bgra, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { _canvas.CopyPixels(new PixelRect(0, 0, width, height), pinned.AddrOfPinnedObject(), bgra.Length, width * 4); }
            finally { pinned.Free(); }
            Unpremultiply(bgra);
            _recorder.PushOverlay(bgra);
        }
        catch (Exception)
        {
            // A frame that fails to render is skipped; the recorder keeps the last overlay it was given.
        }
    }

    /// <summary>Render one layer into its own bitmap at the given pixel size, scaled from the layer's own width.</summary>
    private RenderTargetBitmap Layer(Visual root, PixelSize size)
    {
        // A layer's bitmap is reused until its pixel size changes.
        if (!_layers.TryGetValue(root, out var bitmap) || bitmap.PixelSize != size)
        {
            bitmap?.Dispose();
            // Scaling the DPI makes the layer, laid out at its own width, fill the bitmap: 260
            // wide into 520 pixels gives scale 2, or 192 DPI.
            var scale = root.Bounds.Width is > 0 ? size.Width / root.Bounds.Width : 1d;
            bitmap = new RenderTargetBitmap(size, new Vector(96 * scale, 96 * scale));
            _layers[root] = bitmap;
        }
        bitmap.Render(root);
        return bitmap;
    }

    /// <summary>The recorder expects straight alpha; undo the premultiplication of the rendered pixels.</summary>
    private static void Unpremultiply(byte[] bgra)
    {
        for (var i = 0; i < bgra.Length; i += 4)
        {
            var alpha = bgra[i + 3];
            // Alpha 0 would divide by zero, and 255 needs no change.
            if (alpha is 0 or 255) continue;
            // Premultiplied 64 at alpha 128 becomes 64 * 255 / 128 = 127; Min keeps rounding from
            // going past 255.
            bgra[i] = (byte)Math.Min(255, bgra[i] * 255 / alpha);
            bgra[i + 1] = (byte)Math.Min(255, bgra[i + 1] * 255 / alpha);
            bgra[i + 2] = (byte)Math.Min(255, bgra[i + 2] * 255 / alpha);
        }
    }
}
