using System.Diagnostics;
using Tmds.DBus.Protocol;

namespace BelsaRel.Platform;

/// <summary>
/// org.freedesktop.FileManager1.ShowItems highlights a file in the desktop's own file
/// manager; xdg-open is what would open a file rather than where it sits.
/// </summary>
public static class FileManager
{
    /// <summary>
    /// async void: callers cannot await this or observe its failures.
    /// </summary>
    public static async void ShowItem(string path)
    {
        try
        {
            // ShowItems takes an array of URIs and a startup id, passed empty here.
            await Bus.CallAsync("org.freedesktop.FileManager1", "/org/freedesktop/FileManager1",
                "org.freedesktop.FileManager1", "ShowItems", "ass",
                (ref MessageWriter w) => { w.WriteArray(new[] { new System.Uri(path).AbsoluteUri }); w.WriteString(""); });
        }
        catch
        {
            // Any failure of the bus call falls back to opening the containing folder; a path with
            // no directory part is opened as it is.
            OpenFolder(System.IO.Path.GetDirectoryName(path) ?? path);
        }
    }

    public static void OpenFolder(string folder) => Open(folder);

    /// <summary>
    /// Through xdg-open, which consults the desktop's own opener configuration, with the
    /// portal as the fallback when xdg-open cannot be started.
    /// </summary>
    public static void Open(string pathOrUri)
    {
        try
        {
            var psi = new ProcessStartInfo("xdg-open");
            psi.ArgumentList.Add(pathOrUri);
            // Without a shell, the path reaches xdg-open as one argument, with no quoting.
            psi.UseShellExecute = false;
            Process.Start(psi)?.Dispose();
        }
        catch
        {
            Portal.OpenUriAsync(pathOrUri.Contains("://") ? pathOrUri : new System.Uri(pathOrUri).AbsoluteUri);
        }
    }
}
