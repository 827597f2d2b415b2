using System.Diagnostics;
using BelsaRel.Platform;

namespace BelsaRel.Settings;

/// <summary>
/// Plays the desktop's warning sound through canberra-gtk-play, fire and forget; does nothing
/// when the tool is missing.
/// </summary>
static class Sounds
{
    /// <summary>Fires and forgets</summary>
    public static void Beep()
    {
        try
        {
            var program = Desktop.FindProgram("canberra-gtk-play");
            if (program is null) return;
            var info = new ProcessStartInfo(program);
            info.ArgumentList.Add("-i");
            info.ArgumentList.Add("dialog-warning");
            // The binary runs directly with the argument list, no shell involved.
            info.UseShellExecute = false;
            // Disposing releases only this process handle. The player keeps running to finish the
            // sound.
            using var process = Process.Start(info);
        }
        catch { }
    }
}
