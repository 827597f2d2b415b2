using System.Runtime.InteropServices;

namespace BelsaRel.Foundation;

internal static partial class Native
{
    /// <summary>IID of IShellItemImageFactory.</summary>
    public static Guid ShellItemImageFactoryId = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");

    /// <summary>Shrinks the picture to fit the size asked for.</summary>
    public const int SIIGBF_RESIZETOFIT = 0x00;
    /// <summary>A thumbnail only, never the file type's icon in its place.</summary>
    public const int SIIGBF_THUMBNAILONLY = 0x08;

    [StructLayout(LayoutKind.Sequential)]
    public struct SIZE
    {
        public int Width, Height;
    }

    /// <summary>The shell's pictures of one item: its thumbnail, made by whatever handler the file type has.</summary>
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(SIZE size, int flags, out nint bitmap);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHCreateItemFromParsingName(string path, nint bindContext, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory item);

    /// <summary>The share panel's hook for a desktop window (IDataTransferManagerInterop).</summary>
    [ComImport, Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDataTransferManagerInterop
    {
        nint GetForWindow(nint window, ref Guid iid);
        void ShowShareUIForWindow(nint window);
    }

    /// <summary>IID of Windows.ApplicationModel.DataTransfer.IDataTransferManager.</summary>
    public static Guid DataTransferManagerId = new("a5caee9b-8708-49d1-8d36-67d25a8da00c");
}
