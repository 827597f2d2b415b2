using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelsaRel.Platform;

/// <summary>
/// NixOS: when NIX_LD_LIBRARY_PATH is set and not yet part of
/// LD_LIBRARY_PATH, the program re-executes itself once with it appended so
/// that native libraries can be found. Runs under the dotnet host are left
/// alone.
/// </summary>
public static partial class NixOS
{
    private const string Marker = "BELSAREL_NIXLD_REEXEC";

    public static void EnsureLibraryPath(string[] args)
    {
        // The marker, set in the child's environment, allows at most one re-exec.
        if (!File.Exists("/etc/NIXOS")
            || Environment.GetEnvironmentVariable(Marker) is not null)
            return;
        var extra = Environment.GetEnvironmentVariable("NIX_LD_LIBRARY_PATH");
        if (extra is not { Length: > 0 })
            return;
        var current = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") ?? "";
        // Only an exact path segment equal to the whole value counts as already present.
        if (current.Split(':').Contains(extra))
            return;
        var exe = Environment.ProcessPath;
        // Under the dotnet host, args lacks the assembly path, so a re-exec could not restart the
        // application.
        if (exe is null || Path.GetFileNameWithoutExtension(exe) == "dotnet")
            return;

        var env = Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(e => (string)e.Key, e => (string?)e.Value ?? "");
        env["LD_LIBRARY_PATH"] = current.Length == 0 ? extra : current + ":" + extra;
        env[Marker] = "1";

        // Both envp and argv end in a null entry, as execve requires. The last argv slot stays
        // null.
        var envp = env.Select(e => e.Key + "=" + e.Value).Append(null).ToArray();
        var argv = new string?[args.Length + 2];
        argv[0] = exe;
        args.CopyTo(argv, 1);
        // On success this never returns. If execve fails, startup continues in the current
        // process.
        execve(exe, argv, envp);
    }
}
