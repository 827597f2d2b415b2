/*
 * Writes animated GIFs in two independent ways. An instance created by CreateAsync encodes BGRA
 * frames one at a time through a Windows.Graphics.Imaging encoder, and each frame's delay comes
 * from a shared GifClock. For that path, call AddFrameAsync at least once, then FinishAsync, then
 * Dispose. WritePaletted is separate: it encodes already indexed frames in a single call through
 * hand-declared Windows Imaging Component COM interfaces, and releases every COM object it made
 * before it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BelsaRel.Core;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace BelsaRel.Recording;

/// <summary>
/// Writes recordings as animated GIF files. Frames go one at a time through a
/// Windows.Graphics.Imaging encoder, or all at once from paletted frames through
/// Windows Imaging Component.
/// </summary>
internal sealed partial class GifWriter : IDisposable
{
    /// <summary>
    /// Owned by the writer from the moment the constructor runs; Dispose is what closes it.
    /// </summary>
    private readonly IRandomAccessStream _stream;
    private readonly BitmapEncoder _encoder;
    /// <summary>
    /// Count of frames given pixel data so far; it decides whether the encoder must advance and
    /// whether FinishAsync has anything to write.
    /// </summary>
    private int _frames;

    /// <summary>
    /// Holds the running total of written delay, so frames ending at 33, 67 and 100 ms get delays
    /// of 3, 4 and 3, which total 10 with no drift.
    /// </summary>
    private readonly GifClock _clock = new();

    private GifWriter(IRandomAccessStream stream, BitmapEncoder encoder)
    {
        _stream = stream;
        _encoder = encoder;
    }

    /// <summary>
    /// Creates or replaces the file through VideoExport and opens it for reading and writing, then
    /// sets up a GIF encoder with container metadata that makes the animation loop.
    /// </summary>
    public static async Task<GifWriter> CreateAsync(string path)
    {
        var stream = await (await VideoExport.CreateFileAsync(path))
            .OpenAsync(FileAccessMode.ReadWrite);
        // Until the writer exists nothing else owns the stream, so any failure in here disposes it
        // before the exception is rethrown.
        try
        {
            var encoder = await BitmapEncoder.CreateAsync(
                BitmapEncoder.GifEncoderId, stream);

            // NETSCAPE2.0 is what makes a viewer play the GIF again once it reaches the end.
            await encoder.BitmapContainerProperties.SetPropertiesAsync(
                new BitmapPropertySet
                {
                    ["/appext/Application"] =
                        new BitmapTypedValue(
                            System.Text.Encoding.ASCII.GetBytes("NETSCAPE2.0"),
                            PropertyType.UInt8Array),
                    ["/appext/Data"] =
                        new BitmapTypedValue(new byte[] { 3, 1, 0, 0, 0 }, PropertyType.UInt8Array)
                });

            return new GifWriter(stream, encoder);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <param name="frameEnd">How far into the recording this frame is shown until.</param>
    public async Task AddFrameAsync(byte[] bgra, int width, int height, TimeSpan frameEnd)
    {
        // The encoder starts on an empty first frame, so it only moves to a new frame once one has
        // already been filled.
        if (_frames > 0)
            await _encoder.GoToNextFrameAsync();
        // Set before the pixels so the delay belongs to the current frame; the clock turns the
        // absolute end time into this frame's share.
        await _encoder.BitmapProperties.SetPropertiesAsync(
            new BitmapPropertySet
            {
                // The Graphic Control Extension's Delay, in 10 ms units
                ["/grctlext/Delay"] = new BitmapTypedValue(
                    _clock.DelayUntil(frameEnd), PropertyType.UInt16)
            });

        // Alpha is ignored and the resolution is fixed at 96 dpi; the array must hold width ×
        // height × 4 bytes.
        _encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore,
            (uint)width,
            (uint)height,
            96,
            96,
            bgra);
        _frames++;
    }

    public async Task FinishAsync()
    {
        // A GIF with no frames is refused here, before anything is flushed.
        if (_frames == 0)
            throw new InvalidOperationException(BelsaRel.Resources.Strings.Recording_NothingRecorded);

        // The encoder writes into the stream first, and only then is the stream flushed, so the
        // order of these two calls matters.
        await _encoder.FlushAsync();
        await _stream.FlushAsync();
    }

    /// <summary>
    /// Disposes the stream without finishing the encoder.
    /// </summary>
    public void Dispose() => _stream.Dispose();

    /// <summary>
    /// Writes a GIF straight from its 8-bit frames, encoded with Windows Imaging Component
    /// through raw COM calls. The COM interfaces are private and exist only here.
    /// </summary>
    public static void WritePaletted(
        string path,
        IReadOnlyList<(PalettedImage Image, int DelayHundredths)> frames,
        bool loop)
    {
        // Fails before the path is touched, so an empty list leaves no file behind.
        if (frames.Count == 0)
            throw new InvalidOperationException(BelsaRel.Resources.Strings.Recording_NothingRecorded);

        var absolute = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);

        // Removes any file already at the path; the finally block removes a partly written one
        // again if encoding fails.
        File.Delete(absolute);
        var success = false;

        // Every COM object made, in order, so they can be released in the opposite order.
        var made = new List<object>();
        // Records a COM object as it is obtained and hands it back, so the cleanup loop can
        // release it even if a later call throws.
        T Keep<T>(T com) where T : class
        {
            made.Add(com);
            return com;
        }

        try
        {
            var factory = Keep((Wic.IImagingFactory)new Wic.ImagingFactory());
            factory.CreateStream(out var stream);
            Keep(stream);
            // Binds the WIC stream to the output file with write access.
            stream.InitializeFromFilename(absolute, Wic.GenericWrite);

            var gif = Wic.GifContainer;
            factory.CreateEncoder(ref gif, nint.Zero, out var encoder);
            Keep(encoder);
            // After this, everything the encoder writes goes through the stream into the file.
            encoder.Initialize(stream, Wic.EncoderNoCache);

            // Only a looping GIF gets the application extension; without it viewers play the
            // animation once.
            if (loop)
            {
                encoder.GetMetadataQueryWriter(out var containerMeta);
                Keep(containerMeta);
                // NETSCAPE2.0, so viewers play the GIF again once it reaches the end
                Wic.SetBytes(containerMeta, "/appext/Application", "NETSCAPE2.0"u8.ToArray());
                Wic.SetBytes(containerMeta, "/appext/Data", [3, 1, 0, 0, 0]);
            }

            foreach (var (frame, delayHundredths) in frames)
            {
                // Checked per frame before any frame encoder is made, e.g. a 10×10 frame needs at
                // least 100 indexes and a palette of 1 to 256 entries.
                if (frame.Palette.Length is 0 or > 256 ||
                    frame.Indexes.Length < frame.Width * frame.Height)
                    throw new ArgumentException(
                        "A frame needs 1 to 256 colours and an index for every pixel.",
                        nameof(frames));

                // Each frame gets its own frame encoder, metadata writer and palette, all kept for
                // release.
                encoder.CreateNewFrame(out var frameEncoder, nint.Zero);
                Keep(frameEncoder);
                frameEncoder.Initialize(nint.Zero);
                frameEncoder.SetSize((uint)frame.Width, (uint)frame.Height);

                // SetPixelFormat may replace the requested format with the nearest one it
                // supports, so the returned value is checked.
                var pixelFormat = Wic.Indexed8;
                frameEncoder.SetPixelFormat(ref pixelFormat);
                if (pixelFormat != Wic.Indexed8)
                    throw new InvalidOperationException(
                        "The GIF encoder does not take indexed pixels.");

                factory.CreatePalette(out var palette);
                Keep(palette);
                // Sets the alpha byte of each colour to fully opaque, e.g. 0x336699 becomes
                // 0xFF336699.
                var colours = frame.Palette
                    .Select(c => 0xFF000000 | c)
                    .ToArray();
                palette.InitializeCustom(colours, (uint)colours.Length);
                frameEncoder.SetPalette(palette);

                frameEncoder.GetMetadataQueryWriter(out var meta);
                Keep(meta);
                // Out-of-range delays are clamped, so 0 or 1 becomes 2 and anything above 65535
                // becomes 65535.
                Wic.SetUInt16(meta, "/grctlext/Delay", (ushort)Math.Clamp(delayHundredths, 2, ushort.MaxValue));

                // One byte per pixel, so the stride equals the width: a 320×240 frame is 240 lines
                // of 320 bytes, 76800 bytes in all.
                frameEncoder.WritePixels(
                    (uint)frame.Height, (uint)frame.Width, (uint)(frame.Width * frame.Height),
                    frame.Indexes);
                // Each frame is committed before the next is created; the encoder itself is
                // committed only after the last frame.
                frameEncoder.Commit();
            }

            encoder.Commit();
            success = true;
        }
        finally
        {
            // Releases run newest first, so frame-level objects go before the encoder, stream and
            // factory they came from.
            for (var i = made.Count - 1; i >= 0; i--)
                Marshal.ReleaseComObject(made[i]);
            // A failure deletes the partial file, and delete errors are swallowed so the original
            // exception is the one that propagates.
            if (!success)
                try { File.Delete(absolute); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Windows Imaging Component reached through COM interop. See WritePaletted.
    /// </summary>
    private static partial class Wic
    {
        public static readonly Guid GifContainer =
            new("1f8a5601-7d4d-4cbd-9c82-1bc8d4eeb9a5");

        public static readonly Guid Indexed8 =
            new("6fddc324-4e03-4bfe-b185-3d77768dc904");

        public const uint GenericWrite = 0x40000000;
        public const int EncoderNoCache = 2;

        /// <summary>
        /// COM calls go by vtable slot, so each interface lists its methods in vtable order; the
        /// parameterless declarations only hold the slots ahead of the methods that are used.
        /// </summary>
        [ComImport, Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IImagingFactory
        {
            void CreateDecoderFromFilename();
            void CreateDecoderFromStream();
            void CreateDecoderFromFileHandle();
            void CreateComponentInfo();
            void CreateDecoder();
            void CreateEncoder(ref Guid containerFormat, nint vendor, out IBitmapEncoder encoder);
            void CreatePalette(out IPalette palette);
            void CreateFormatConverter();
            void CreateBitmapScaler();
            void CreateBitmapClipper();
            void CreateBitmapFlipRotator();
            void CreateStream(out IStream stream);
        }

        /// <summary>
        /// Declared flat on IUnknown, so the stream methods come first and InitializeFromFilename
        /// sits in the slot after them.
        /// </summary>
        [ComImport, Guid("135ff860-22b7-4ddf-b0f6-218f4f299a43"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IStream
        {
            void Read();
            void Write();
            void Seek();
            void SetSize();
            void CopyTo();
            void Commit();
            void Revert();
            void LockRegion();
            void UnlockRegion();
            void Stat();
            void Clone();
            void InitializeFromIStream();
            void InitializeFromFilename(
                [MarshalAs(UnmanagedType.LPWStr)] string fileName,
                uint desiredAccess);
        }

        [ComImport, Guid("00000103-a8f2-4877-ba0a-fd2b6645fb94"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IBitmapEncoder
        {
            void Initialize(IStream stream, int cacheOption);
            void GetContainerFormat();
            void GetEncoderInfo();
            void SetColorContexts();
            void SetPalette();
            void SetThumbnail();
            void SetPreview();
            void CreateNewFrame(out IBitmapFrameEncode frame, nint options);
            void Commit();
            void GetMetadataQueryWriter(out IMetadataQueryWriter writer);
        }

        [ComImport, Guid("00000040-a8f2-4877-ba0a-fd2b6645fb94"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IPalette
        {
            void InitializePredefined();

            void InitializeCustom(
                [MarshalAs(UnmanagedType.LPArray)] uint[] colors,
                uint count);
        }

        [ComImport, Guid("00000105-a8f2-4877-ba0a-fd2b6645fb94"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IBitmapFrameEncode
        {
            void Initialize(nint options);
            void SetSize(uint width, uint height);
            void SetResolution(double dpiX, double dpiY);
            void SetPixelFormat(ref Guid format);
            void SetColorContexts();
            void SetPalette(IPalette palette);
            void SetThumbnail();
            void WritePixels(
                uint lines, uint stride, uint size,
                [MarshalAs(UnmanagedType.LPArray)] byte[] pixels);
            void WriteSource();
            void Commit();
            void GetMetadataQueryWriter(out IMetadataQueryWriter writer);
        }

        [ComImport, Guid("a721791a-0def-4d06-bd91-2118bf1db10b"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMetadataQueryWriter
        {
            void GetContainerFormat();
            void GetLocation();
            void GetMetadataByName();
            void GetEnumerator();
            /// <summary>
            /// Takes the value by reference as a PROPVARIANT laid out as in PropVariant below.
            /// </summary>
            void SetMetadataByName(
                [MarshalAs(UnmanagedType.LPWStr)] string name,
                ref PropVariant value);
        }

        // A PROPVARIANT: the type at offset 0, the value or a vector's count at offset 8
        // and a vector's element pointer at offset 16
        [StructLayout(LayoutKind.Explicit, Size = 24)]
        public struct PropVariant
        {
            /// <summary>
            /// Fields at the same offset overlap, so only the ones matching Type are meaningful.
            /// </summary>
            [FieldOffset(0)] public ushort Type;
            [FieldOffset(8)] public ushort UInt16;
            [FieldOffset(8)] public uint Count;
            [FieldOffset(16)] public nint Elements;
        }

        /// <summary>VT_UI2</summary>
        private const ushort VtUI2 = 18;
        /// <summary>VT_UI1 | VT_VECTOR</summary>
        private const ushort VtUI1Vector = 4113;

        /// <summary>
        /// Builds a scalar PROPVARIANT with no heap memory, so nothing has to be freed afterwards.
        /// </summary>
        public static void SetUInt16(IMetadataQueryWriter writer, string name, ushort value)
        {
            var v = new PropVariant { Type = VtUI2, UInt16 = value };
            writer.SetMetadataByName(name, ref v);
        }

        /// <summary>
        /// Builds a byte-vector PROPVARIANT whose elements live in task memory for the duration of
        /// the call.
        /// </summary>
        public static void SetBytes(IMetadataQueryWriter writer, string name, byte[] value)
        {
            // Allocated, filled and then freed once SetMetadataByName returns, whether or not the
            // call throws.
            var buffer = Marshal.AllocCoTaskMem(value.Length);
            try
            {
                Marshal.Copy(value, 0, buffer, value.Length);
                var v = new PropVariant
                {
                    Type = VtUI1Vector,
                    Count = (uint)value.Length,
                    Elements = buffer
                };
                writer.SetMetadataByName(name, ref v);
            }
            finally
                { Marshal.FreeCoTaskMem(buffer); }
        }
    }
}
