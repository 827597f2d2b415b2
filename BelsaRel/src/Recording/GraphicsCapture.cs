/*
 * Wraps one capture. The constructor makes a free-threaded pool of two BGRA buffers sized to the
 * item and starts a session. On every FrameArrived it keeps only the newest frame and disposes the
 * one it replaces. LatestAsync takes that frame out under the same lock, copies it through a
 * SoftwareBitmap into a tightly packed byte array and keeps it, so a caller asking faster than
 * frames arrive gets the last picture again. The static helpers build what the constructor takes:
 * a Direct3D 11 device wrapped for WinRT, and a capture item made for a monitor or window handle
 * through the item's interop factory.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;

namespace BelsaRel.Recording;

/// <summary>
/// One Windows.Graphics.Capture session on a monitor or a window: the newest picture it delivered,
/// read back as BGRA bytes when asked for.
/// </summary>
internal sealed class GraphicsCapture : IDisposable
{
    private readonly IDirect3DDevice _device;
    private readonly Direct3D11CaptureFramePool _pool;
    private readonly GraphicsCaptureSession _session;
    /// <summary>
    /// Guards _latest, which FrameArrived writes on a pool thread and LatestAsync takes on the
    /// caller's thread.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The size the pool's buffers were made for; after construction only the FrameArrived handler
    /// reads and changes it.
    /// </summary>
    private Windows.Graphics.SizeInt32 _size;
    /// <summary>
    /// The newest frame not yet read; a frame is disposed once replaced or read, so its buffer goes
    /// back to the pool.
    /// </summary>
    private Direct3D11CaptureFrame _latest;
    /// <summary>
    /// The last picture read back, returned again when no new frame came; null until the first
    /// read.
    /// </summary>
    private (byte[] Pixels, int Width, int Height)? _last;

    public GraphicsCapture(IDirect3DDevice device, GraphicsCaptureItem item, bool cursor)
    {
        _device = device;
        _size = item.Size;
        // A free-threaded pool raises FrameArrived on a worker thread without needing a
        // dispatcher; with two buffers, one can be filled while the other is held.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _size);
        _pool.FrameArrived += (pool, _) =>
        {
            var frame = pool.TryGetNextFrame();
            // TryGetNextFrame gives null when the pool has nothing ready.
            if (frame == null) return;
            lock (_gate)
            {
                // Disposing the frame that was never read gives its buffer back to the pool.
                _latest?.Dispose();
                _latest = frame;
            }
            // A window that changed size gets buffers of its new size from the next picture on.
            if (frame.ContentSize.Width != _size.Width || frame.ContentSize.Height != _size.Height)
            {
                _size = frame.ContentSize;
                pool.Recreate(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _size);
            }
        };
        _session = _pool.CreateCaptureSession(item);
        // Decides whether the pointer is drawn into the frames.
        _session.IsCursorCaptureEnabled = cursor;
        _session.StartCapture();
    }

    /// <summary>The newest picture, or the one before when nothing new came; null before the first.</summary>
    public async Task<(byte[] Pixels, int Width, int Height)?> LatestAsync()
    {
        Direct3D11CaptureFrame frame;
        lock (_gate)
        {
            // The frame is taken out and the field cleared under the lock, so FrameArrived cannot
            // dispose it while it is being read back.
            frame = _latest;
            _latest = null;
        }
        // When no frame has arrived since the last call, the previous picture is returned, or null
        // before any.
        if (frame == null) return _last;
        // using disposes the frame after the copy, which returns its buffer to the pool.
        using (frame)
        {
            // Copies the GPU surface into CPU memory as a SoftwareBitmap.
            using var bitmap = await SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface, BitmapAlphaMode.Premultiplied);
            // Four bytes a pixel in B, G, R, A order, for the whole bitmap.
            var buffer = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
            bitmap.CopyToBuffer(buffer.AsBuffer());
            // The buffer can be larger than the picture in it; only the content is kept.
            var width = Math.Min(frame.ContentSize.Width, bitmap.PixelWidth);
            var height = Math.Min(frame.ContentSize.Height, bitmap.PixelHeight);
            var pixels = new byte[width * height * 4];
            // The copy goes row by row: a 1920-wide buffer holding a 1900-wide window reads row y
            // from y * 7680 and writes it at y * 7600.
            for (var y = 0; y < height; y++)
                Buffer.BlockCopy(buffer, y * bitmap.PixelWidth * 4, pixels, y * width * 4, width * 4);
            // Kept so the next call without a new frame can answer with it.
            _last = (pixels, width, height);
        }
        return _last;
    }

    public void Dispose()
    {
        // The session goes first, then the pool, in the reverse order of their creation.
        _session.Dispose();
        _pool.Dispose();
        // A frame that arrived but was never read is freed under the lock.
        lock (_gate) _latest?.Dispose();
    }

    /// <summary>A Direct3D 11 device in the form Windows.Graphics.Capture takes.</summary>
    public static IDirect3DDevice CreateDevice()
    {
        // Uses the hardware driver on the default adapter. BgraSupport allows the BGRA format the
        // frame pool uses. An empty feature-level list lets the runtime pick its defaults, and
        // CheckError throws on a failed HRESULT.
        Vortice.Direct3D11.D3D11.D3D11CreateDevice((Vortice.DXGI.IDXGIAdapter)null, Vortice.Direct3D.DriverType.Hardware,
            Vortice.Direct3D11.DeviceCreationFlags.BgraSupport, System.Array.Empty<Vortice.Direct3D.FeatureLevel>(), out Vortice.Direct3D11.ID3D11Device device, out Vortice.Direct3D11.ID3D11DeviceContext context).CheckError();
        // The Vortice wrappers are released at the end, because the WinRT device returned holds
        // its own reference to the native device.
        using (context)
        using (device)
        using (var dxgi = device.QueryInterface<Vortice.DXGI.IDXGIDevice>())
        {
            // The interop call returns an HRESULT, which becomes an exception on failure, and an
            // IInspectable pointer with one reference owned here.
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var inspectable));
            // FromAbi takes its own reference, so the finally block releases the one from the
            // call, even when wrapping throws.
            try { return WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(inspectable); }
            finally { Marshal.Release(inspectable); }
        }
    }

    /// <summary>
    /// ItemId asks for the IGraphicsCaptureItem interface; it is a plain static field because it is
    /// passed by ref.
    /// </summary>
    public static GraphicsCaptureItem ForMonitor(nint monitor) => Item(interop => interop.CreateForMonitor(monitor, ref ItemId));

    public static GraphicsCaptureItem ForWindow(nint window) => Item(interop => interop.CreateForWindow(window, ref ItemId));

    private static GraphicsCaptureItem Item(Func<IGraphicsCaptureItemInterop, nint> create)
    {
        // The activation factory of GraphicsCaptureItem also implements the interop interface,
        // reached here through its COM runtime wrapper.
        var factory = WinRT.ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
        var interop = (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factory.ThisPtr);
        // The returned pointer carries one reference owned here, which is released once FromAbi
        // has taken its own.
        var pointer = create(interop);
        try { return GraphicsCaptureItem.FromAbi(pointer); }
        finally { Marshal.Release(pointer); }
    }

    /// <summary>IID of IGraphicsCaptureItem.</summary>
    private static Guid ItemId = new("79c3f95b-31f7-4ec2-a464-632ef5d30760");

    /// <summary>
    /// The method order must match the native vtable after IUnknown, so CreateForWindow has to stay
    /// first.
    /// </summary>
    [ComImport, Guid("3628e81b-3cac-4c60-b7f4-23ce0e0c3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, ref Guid iid);
        nint CreateForMonitor(nint monitor, ref Guid iid);
    }

    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
}
