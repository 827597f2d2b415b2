using System.Diagnostics;
using BelsaRel.Foundation;

namespace BelsaRel.Editor;

/// <summary>
/// Where the rest of the program opens the editor: a fresh capture, a picture file or a capture
/// kept unsaved. Each goes into the editor that is showing nothing, else into a window of its own.
/// </summary>
internal static class EditorLauncher
{
    /// <summary>Opens a capture at once: it runs while a capture's overlays may still be up.</summary>
    public static void Open(Capture capture) => Show(EditorContent.FromCapture(capture));

    /// <summary>Opens a picture file; false when it could not be read.</summary>
    public static bool OpenFile(string path)
    {
        if (EditorContent.FromFile(path) is not { } content) return false;
        Show(content);
        return true;
    }

    /// <summary>Reopens a capture kept unsaved; false when its record could not be read.</summary>
    public static bool OpenUnsaved(string key)
    {
        if (EditorContent.FromUnsaved(key, UnsavedCaptures.Store) is not { } content) return false;
        Show(content);
        return true;
    }

    /// <summary>The tray's "Open editor": the editor last used comes forward, or an empty one opens.</summary>
    public static void OpenEditor()
    {
        if (EditorWindow.Frontmost is { } editor) WindowHelpers.Present(editor);
        else Show(null);
    }

    /// <summary>
    /// A finished video, in the program the system plays videos with: the Windows program has no
    /// video editor of its own.
    /// </summary>
    public static void OpenVideo(Foundation.Recording recording)
    {
        try { Process.Start(new ProcessStartInfo(recording.Path) { UseShellExecute = true }); }
        catch (Exception error)
        {
            MessageDialog.Show(error.Message, BelsaRel.Resources.Strings.App_UnexpectedErrorTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static void Show(EditorContent content)
    {
        if (content != null && EditorWindow.Empty is { } empty)
        {
            empty.ShowContent(content);
            WindowHelpers.Present(empty);
            return;
        }
        EditorWindow editor = new(content);
        editor.Show();
        WindowHelpers.Present(editor);
    }
}
