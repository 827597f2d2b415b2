using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using BelsaRel.Foundation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;

namespace BelsaRel.Editor;

/// <summary>
/// The Windows share panel for a file, opened over a desktop window through the data transfer
/// manager's interop hook, as a packaged app would get it from its own view.
/// </summary>
internal static class SharePicker
{
    /// <summary>Opens the share panel for <paramref name="path"/> beside <paramref name="owner"/>.</summary>
    public static void Show(Window owner, string path)
    {
        nint window = new WindowInteropHelper(owner).EnsureHandle();
        var factory = WinRT.ActivationFactory.Get("Windows.ApplicationModel.DataTransfer.DataTransferManager");
        var interop = (Native.IDataTransferManagerInterop)Marshal.GetObjectForIUnknown(factory.ThisPtr);
        nint pointer = interop.GetForWindow(window, ref Native.DataTransferManagerId);
        DataTransferManager manager;
        try { manager = DataTransferManager.FromAbi(pointer); }
        finally { Marshal.Release(pointer); }

        // The manager belongs to the window and lives as long as it does, so the handler is taken
        // off again once it has answered, and a later share offers only its own file.
        Windows.Foundation.TypedEventHandler<DataTransferManager, DataRequestedEventArgs> handler = null;
        handler = async (sender, args) =>
        {
            manager.DataRequested -= handler;
            DataRequest request = args.Request;
            request.Data.Properties.Title = Path.GetFileName(path);
            // Reading the file back as a storage item is asynchronous: the deferral keeps the
            // request open until it is filled.
            DataRequestDeferral deferral = request.GetDeferral();
            try
            {
                StorageFile file = await StorageFile.GetFileFromPathAsync(path);
                request.Data.SetStorageItems([file]);
                request.Data.SetBitmap(RandomAccessStreamReference.CreateFromFile(file));
            }
            catch (Exception error)
            {
                request.FailWithDisplayText(error.Message);
            }
            finally
            {
                deferral.Complete();
            }
        };
        manager.DataRequested += handler;
        interop.ShowShareUIForWindow(window);
    }
}
