using System.IO;
using System.Windows;

namespace BelsaRel.Capturing;

/// <summary>
/// Putting text on the clipboard. A secret is marked with the formats that ask clipboard managers,
/// clipboard history and cloud sync not to keep it.
/// </summary>
internal static class ClipboardText
{
    /// <summary>Replace the clipboard with this text, and, if it is a secret, mark it so no manager keeps it.</summary>
    public static void Set(string text, bool secret) =>
        Clipboard.SetDataObject(Data(text, secret), copy: true);

    /// <summary>
    /// The text, and for a secret the formats ExcludeClipboardContentFromMonitorProcessing,
    /// CanIncludeInClipboardHistory and CanUploadToCloudClipboard.
    /// </summary>
    public static DataObject Data(string text, bool secret)
    {
        DataObject data = new();
        data.SetText(text, TextDataFormat.UnicodeText);

        // Plain text gets no markers, so clipboard history and cloud sync treat it as usual.
        if (secret)
        {
            // Each marker carries a four-byte zero; for the two Can formats, zero is what says no.
            data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[4]));
            data.SetData("CanIncludeInClipboardHistory", new MemoryStream(BitConverter.GetBytes(0)));
            data.SetData("CanUploadToCloudClipboard", new MemoryStream(BitConverter.GetBytes(0)));
        }
        return data;
    }
}
