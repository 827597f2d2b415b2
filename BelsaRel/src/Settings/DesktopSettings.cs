using System.Diagnostics;
using BelsaRel.Platform;

namespace BelsaRel.Settings;

/// <summary>Fixes that live in the desktop rather than in this app's preferences</summary>
public static class DesktopSettings
{
    /// <summary>Plasma's "Keyboard &gt; Shortcuts" page — KGlobalAccel owns the real conflict state
    /// (which combination another component already holds), so Settings opens rather than scolds.
    /// True only on KDE where systemsettings or kcmshell6 is on the system.</summary>
    public static bool CanOpenShortcuts => Desktop.IsKde
        && (Desktop.FindProgram("systemsettings") ?? Desktop.FindProgram("kcmshell6")) != null;

    /// <summary>Fires and forgets; starting the process is the whole action</summary>
    public static void OpenShortcuts()
    {
        try
        {
            // systemsettings is preferred; kcmshell6 is tried only when it is absent. Both open
            // the same kcm_keys page.
            var systemSettings = Desktop.FindProgram("systemsettings");
            if (systemSettings != null)
            {
                var info = new ProcessStartInfo(systemSettings);
                info.ArgumentList.Add("kcm_keys");
                info.UseShellExecute = false;
                // Disposing frees only the handle; the settings app stays open.
                Process.Start(info)?.Dispose();
                return;
            }
            var kcm = Desktop.FindProgram("kcmshell6");
            if (kcm == null) return;
            var fallback = new ProcessStartInfo(kcm);
            fallback.ArgumentList.Add("kcm_keys");
            fallback.UseShellExecute = false;
            Process.Start(fallback)?.Dispose();
        }
        catch { /* a missing settings app is no worse than the absent button it replaces */ }
    }
}
