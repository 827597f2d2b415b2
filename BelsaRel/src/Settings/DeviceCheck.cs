using System.Diagnostics;
using System.IO;
using BelsaRel.Platform;

namespace BelsaRel.Settings;

/// <summary>System checks for cameras, microphones and input devices — plain filesystem reads or
/// an external tool.</summary>
public static class DeviceCheck
{
    /// <summary>Video devices — only the first node (index 0) of each — as (device path, name)
    /// pairs</summary>
    public static IReadOnlyList<(string Path, string Name)> Cameras()
    {
        var cards = new List<(string, string)>();
        try
        {
            // Without the video4linux class there are no V4L devices, and the answer is an empty
            // list.
            if (!Directory.Exists("/sys/class/video4linux")) return cards;
            // Ordinal sorting gives a stable order, though "video10" sorts before "video2".
            foreach (var directory in Directory.GetDirectories("/sys/class/video4linux")
                                               .Order(StringComparer.Ordinal))
            {
                var path = "/dev/" + Path.GetFileName(directory);
                // A sysfs entry with no matching /dev node is skipped.
                if (!(File.Exists(path) || Path.Exists(path))) continue;
                // A missing index file counts as 0, so the device is still listed.
                if ((ReadAttribute(Path.Combine(directory, "index")) ?? "0") != "0") continue;
                // With no readable name the entry falls back to its directory name, such as
                // "video0".
                cards.Add((path, ReadAttribute(Path.Combine(directory, "name")) ?? Path.GetFileName(directory)));
            }
        }
        catch { /* no video devices is a valid answer */ }
        return cards;
    }

    /// <summary>True when an audio source that is not a monitor stream exists — asked of
    /// <c>pactl</c> first, then <c>pw-dump</c>, then the ALSA capture nodes in /dev/snd.</summary>
    public static async Task<bool> HasMicrophoneAsync()
    {
        // Any non-empty line without ".monitor" counts as a real source. If pactl runs and lists
        // none, the answer is false with no fallback.
        var sources = await RunAsync("pactl", "list", "short", "sources");
        if (sources is not null)
            return sources.Split('\n').Any(line => line.Trim().Length > 0
                && !line.Contains(".monitor", StringComparison.Ordinal));
        // Reached only when pactl is missing, fails or times out.
        var dump = await RunAsync("pw-dump");
        if (dump is not null)
            return dump.Contains("\"media.class\": \"Audio/Source\"", StringComparison.Ordinal);
        // ALSA capture nodes end in "c", as in pcmC0D0c; playback nodes end in "p".
        try { return Directory.Exists("/dev/snd") && Directory.EnumerateFiles("/dev/snd", "pcmC*D*c").Any(); }
        catch { return false; }
    }

    /// <summary>True when at least one /dev/input event device can be opened for reading</summary>
    public static bool CanReadInput()
    {
        try
        {
            // The first device that opens wins. A permission or I/O error on one moves on to the
            // next.
            foreach (var device in Directory.EnumerateFiles("/dev/input", "event*"))
            {
                try
                {
                    // ReadWrite sharing avoids clashing with other processes holding the device
                    // open.
                    using var handle = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    return true;
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Returns null when the program is missing, fails to start, exits non-zero, or exceeds the
    /// 3-second limit.
    /// </summary>
    static async Task<string?> RunAsync(string program, params string[] arguments)
    {
        var executable = Desktop.FindProgram(program);
        if (executable is null) return null;
        try
        {
            var info = new ProcessStartInfo(executable)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            using var process = Process.Start(info);
            if (process is null) return null;
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Standard output is read before waiting for exit, so a full pipe cannot stall the
            // child.
            var output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            return process.ExitCode == 0 ? output : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns trimmed file contents, or null when the file is missing or unreadable.
    /// </summary>
    internal static string? ReadAttribute(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch { return null; }
    }
}
