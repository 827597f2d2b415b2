using System;
using System.Threading.Tasks;
using BelsaRel.Foundation;

namespace BelsaRel.Platform;

/// <summary>
/// What the desktop offers, in one place, with errors rather than exceptions.
/// Capture is a capture tool, so "grab one frame from KWin now" is here beside the desktop
/// report. A capture that cannot talk to the compositor needs to say so plainly.
/// </summary>
public static class Diagnostics
{
    /// <summary>
    /// Always returns 0. Each step reports its own failure, so one failing check does not hide the
    /// ones after it.
    /// </summary>
    public static async Task<int> RunAsync()
    {
        Console.WriteLine("BelsaRel Capture " + AppInfo.Version);
        Console.WriteLine($"Session: {(Desktop.IsWayland ? "Wayland" : Desktop.IsX11 ? "X11" : "unknown")}, KDE: {Desktop.IsKde}, "
            + $"XDG_CURRENT_DESKTOP={Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP")}");
        Console.WriteLine("Executable: " + AppInfo.ExecutablePath);

        await Check("KWin on the bus", Desktop.HasKWinAsync);
        await Check("KWin screenshots for BelsaRel Capture", KWinScreenshot.IsAvailableAsync);
        await Check("Desktop portal", Desktop.HasPortalAsync);
        await Check("KGlobalAccel", Desktop.HasKGlobalAccelAsync);
        // With --diagnose on the command line, ConnectAsync rethrows, so the cause is printed here
        // rather than just "failed".
        try
        {
            // Disposed at once: the report only tests that the component can be set up.
            using var global = await KGlobalAccel.ConnectAsync();
            Console.WriteLine("  KGlobalAccel connect: " + (global is null ? "failed" : "ok"));
        }
        catch (Exception e) { Console.WriteLine("  KGlobalAccel connect: " + e.GetType().Name + ": " + e.Message); }

        try
        {
            var shot = await KWinScreenshot.WorkspaceAsync(false);
            Console.WriteLine($"  Workspace screenshot: {shot.Frame.Width}x{shot.Frame.Height}, scale {shot.Scale}");
        }
        catch (Exception e) { Console.WriteLine("  Workspace screenshot: " + e.ToString()); }

        // Only presence on PATH is checked; none of these programs is run.
        foreach (var helper in new[] { "wl-copy", "xclip", "tesseract", "ffmpeg", "gst-launch-1.0", "pw-play", "xdg-open" })
            Console.WriteLine($"  {helper}: " + (Desktop.FindProgram(helper) ?? "missing"));
        return 0;
    }

    static async Task Check(string what, Func<Task<bool>> test)
    {
        try { Console.WriteLine($"  {what}: " + (await test() ? "yes" : "no")); }
        catch (Exception e) { Console.WriteLine($"  {what}: {e.GetType().Name}: {e.Message}"); }
    }
}
