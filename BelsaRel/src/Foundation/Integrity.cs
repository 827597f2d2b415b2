using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BelsaRel.Foundation;

/// <summary>
/// Reads process integrity levels, to tell when a window belongs to a
/// process running above this one.
/// </summary>
internal static class Integrity
{
    /// <summary>
    /// The medium integrity level.
    /// </summary>
    public const int Medium = 8192;

    /// <summary>
    /// This process's integrity level, or Medium if it cannot be read.
    /// </summary>
    public static int Own { get; } = Of(Environment.ProcessId) ?? Medium;

    /// <summary>
    /// Limited query access is the only right asked for on the target process before opening its
    /// token.
    /// </summary>
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint TOKEN_QUERY = 0x0008;
    private const int TokenIntegrityLevel = 25;

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll")]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll")]
    private static extern bool GetTokenInformation(
        nint token, int infoClass, nint info, int length, out int returned);

    [DllImport("advapi32.dll")]
    private static extern nint GetSidSubAuthority(nint sid, uint index);

    [DllImport("advapi32.dll")]
    private static extern nint GetSidSubAuthorityCount(nint sid);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>
    /// The integrity level of a process, or null if it cannot be read.
    /// </summary>
    public static int? Of(int processId)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == nint.Zero)
        {
            return null;
        }

        try
        {
            if (!OpenProcessToken(process, TOKEN_QUERY, out var token))
            {
                return null;
            }

            try
            {
                // Called only to learn the buffer size; its failure here is expected.
                GetTokenInformation(
                    token, TokenIntegrityLevel, nint.Zero, 0, out var needed);
                // No size reported means the token cannot be read.
                if (needed <= 0)
                {
                    return null;
                }

                var buffer = Marshal.AllocHGlobal(needed);
                try
                {
                    if (!GetTokenInformation(
                        token, TokenIntegrityLevel, buffer, needed, out _))
                    {
                        return null;
                    }

                    // The buffer starts with a pointer to the label SID, which lives in the same
                    // buffer, so it is only valid until the buffer is freed.
                    var sid = Marshal.ReadIntPtr(buffer);
                    // The integrity level is the SID's last sub-authority.
                    var count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                    return count == 0
                        ? null
                        : Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(count - 1)));
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                // The token is closed before the process handle, in reverse order of opening.
                CloseHandle(token);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>
    /// Whether the window belongs to another process whose integrity
    /// level is unknown or higher than this one's.
    /// </summary>
    public static bool KeysUnheard(nint window)
    {
        // A zero window or one owned by this process is never reported; an unreadable level is.
        return App(window) is { } app && Unheard(app.Level, Own);
    }

    /// <summary>
    /// A level that cannot be read counts as higher.
    /// </summary>
    internal static bool Unheard(int? level, int own) => level is not int l || l > own;

    /// <summary>
    /// The name and integrity level of the process owning a window,
    /// unless it is this process.
    /// </summary>
    public static (string Name, int? Level)? App(nint window)
    {
        if (window == nint.Zero)
        {
            return null;
        }

        // The thread id is ignored; the process id stays 0 for an invalid window.
        GetWindowThreadProcessId(window, out var processId);
        if (processId == 0 || (int)processId == Environment.ProcessId)
        {
            return null;
        }

        string name;
        try
        {
            // The process can exit or deny access before its name is read, so the id stands in for
            // the name.
            using var process = Process.GetProcessById((int)processId);
            name = process.ProcessName;
        }
        catch (Exception)
        {
            name = $"process {processId}";
        }

        // The level is null when the process cannot be opened, which Unheard counts as higher.
        return (name, Of((int)processId));
    }
}
