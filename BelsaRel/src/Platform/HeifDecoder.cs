using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BelsaRel.Platform;

/// <summary>
/// Decoding HEIF to PNG through whichever command-line decoder is installed, in a scratch
/// directory and with a timeout:
///
///   1. heif-dec &lt;input&gt; &lt;output.png&gt;
///   2. heif-convert &lt;input&gt; &lt;output.png&gt;
///   3. magick &lt;input&gt;[0] &lt;output.png&gt;
///   4. convert &lt;input&gt;[0] &lt;output.png&gt;
///
/// with, last of all, whatever `picture*.png` file the command actually produced when
/// it was not the requested PNG. They are tried in that order, stopping at the first
/// that produces a file.
/// </summary>
internal static class HeifDecoder
{
    /// <summary>
    /// Order is the order of preference. The "[0]" suffix asks ImageMagick for the first image
    /// only.
    /// </summary>
    static readonly (string Tool, Func<string, string, string[]> Command)[] Decoders =
    {
        ("heif-dec", (input, output) => [input, output]),
        ("heif-convert", (input, output) => [input, output]),
        ("magick", (input, output) => [input + "[0]", output]),
        ("convert", (input, output) => [input + "[0]", output]),
    };

    /// <summary>
    /// True when any decoder is on PATH; it says nothing about whether a given file will decode.
    /// </summary>
    public static bool IsAvailable => Decoders.Any(d => Desktop.FindProgram(d.Tool) is not null);

    public static byte[]? ToPng(byte[] heif)
    {
        // A fresh directory per call keeps concurrent calls apart; the finally block removes it
        // with everything in it.
        var dir = Path.Combine(Path.GetTempPath(), "belsarel-heif-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            var input = Path.Combine(dir, "picture.heic");
            var target = Path.Combine(dir, "picture.png");
            File.WriteAllBytes(input, heif);

            foreach (var (tool, build) in Decoders)
            {
                var program = Desktop.FindProgram(tool);
                if (program is null) continue;
                // Any exception from one decoder moves on to the next.
                try
                {
                    var psi = new ProcessStartInfo(program)
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    };
                    foreach (var argument in build(input, target)) psi.ArgumentList.Add(argument);
                    using var process = Process.Start(psi);
                    if (process is null) continue;
                    // Both pipes are drained so a decoder that writes a lot cannot stall on a full
                    // pipe; the text is discarded.
                    process.StandardOutput.ReadToEndAsync();
                    process.StandardError.ReadToEndAsync();
                    // 30 seconds per decoder; one that runs over is killed and the next is tried.
                    if (!process.WaitForExit(30_000))
                    {
                        try { process.Kill(); } catch { }
                        continue;
                    }
                    // The requested PNG, else whatever PNG the command produced at all.
                    var produced = File.Exists(target)
                        ? target
                        : Directory.EnumerateFiles(dir, "picture*.png").OrderBy(f => f, System.StringComparer.Ordinal).FirstOrDefault();
                    // A PNG counts only when the exit code is 0; a file left by a failing run is
                    // not returned.
                    if (process.ExitCode == 0 && produced is not null)
                        return File.ReadAllBytes(produced);
                }
                catch { }
            }
            // Null when no decoder is installed or none succeeded.
            return null;
        }
        catch { return null; }
        finally
        {
            // The bytes are already in memory, so a failed cleanup does not affect the result.
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
