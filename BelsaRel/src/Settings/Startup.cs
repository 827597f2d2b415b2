using BelsaRel.Foundation;
using Microsoft.Win32;

namespace BelsaRel.Settings;

/// <summary>
/// Start at sign-in: the program's own value under the current user's Run key. Windows' Startup
/// apps page (and Task Manager) can turn a Run entry off without removing it; that is kept in
/// StartupApproved\Run, and such an entry counts as off here. Turning it on clears that mark.
/// </summary>
internal static class Startup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string Name = "BelsaRel";

    /// <summary>The program starts when the user signs in.</summary>
    public static bool IsEnabled
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            if (run?.GetValue(Name) is not string) return false;
            using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
            // An odd first byte (2 on, 3 off) is how the Startup apps page marks an entry off.
            return approved?.GetValue(Name) is not byte[] { Length: > 0 } state || (state[0] & 1) == 0;
        }
    }

    /// <summary>Writes or removes the Run value. A registry that refuses is logged; the page reads IsEnabled back.</summary>
    public static void Set(bool enabled)
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
            {
                run.SetValue(Name, "\"" + Environment.ProcessPath + "\"");
                using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey, true);
                approved?.DeleteValue(Name, false);
            }
            else run.DeleteValue(Name, false);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        {
            AppLog.Write("Startup: the Run key was not changed (" + exception.GetType().Name + ")");
        }
    }
}
