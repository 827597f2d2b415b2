using System.Runtime.InteropServices;

namespace BelsaRel.Foundation;

/// <summary>
/// Checks whether the Windows Imaging Component has a decoder for an
/// image container, without decoding any picture.
/// </summary>
internal static partial class ImageCodecs
{
    /// <summary>
    /// The part of the WIC imaging factory used here.
    /// </summary>
    [ComImport, Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70")]
    [InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    private interface IImagingFactory
    {
        /// <summary>
        /// Placeholders keep the vtable slots in order so CreateDecoder lands on its own slot; they
        /// must not be removed, reordered or called.
        /// </summary>
        void CreateDecoderFromFilename();
        void CreateDecoderFromStream();
        void CreateDecoderFromFileHandle();
        void CreateComponentInfo();
        /// <summary>
        /// HRESULT is returned instead of thrown; a negative value means no decoder.
        /// </summary>
        [PreserveSig] int CreateDecoder(
            ref Guid containerFormat, IntPtr vendor, out IntPtr decoder);
    }

    /// <summary>
    /// Whether the format's container has a decoder.
    /// </summary>
    /// <remarks>
    /// Formats without a listed container are always treated as readable.
    /// </remarks>
    public static bool CanRead(BelsaRel.Core.PictureFormat format)
    {
        if (Container(format) is not { } guid)
        {
            // Unlisted formats never touch COM.
            return true;
        }

        return HasDecoder(guid);
    }

    private static Guid? Container(BelsaRel.Core.PictureFormat format) =>
        format switch
        {
            BelsaRel.Core.PictureFormat.Heic =>
                new(0xE1E62521, 0x6787, 0x405B, 0xA3, 0x39, 0x50, 0x07, 0x15, 0xB5, 0x76, 0x3F),
            BelsaRel.Core.PictureFormat.WebP =>
                new(0xE094B0E2, 0x67F2, 0x45B3, 0xB0, 0xEA, 0x11, 0x53, 0x37, 0xCA, 0x7C, 0xF3),
            _ => null,
        };

    private static bool HasDecoder(Guid container)
    {
        IImagingFactory? factory = null;
        try
        {
            // Creating the factory can throw COMException, which counts as no decoder.
            factory = (IImagingFactory)new ImagingFactory();
            // Only whether a decoder could be created matters; the
            // decoder itself is released at once.
            var succeeded = factory.CreateDecoder(
                ref container, IntPtr.Zero, out var decoder) >= 0;
            if (decoder != IntPtr.Zero)
            {
                Marshal.Release(decoder);
            }

            return succeeded;
        }
        catch (COMException)
        {
            return false;
        }
        finally
        {
            if (factory is not null)
            {
                // Releases the factory now rather than when the runtime wrapper is collected.
                Marshal.ReleaseComObject(factory);
            }
        }
    }
}
