using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace BelsaRel.Platform;

/// <summary>
/// Creates a pipe with both ends close-on-exec and drains its read end.
/// </summary>
public static partial class Pipes
{
    /// <summary>
    /// Close-on-exec keeps spawned processes from inheriting a write end, which would stop the
    /// reader from ever seeing EOF.
    /// </summary>
    const int O_CLOEXEC = 0x80000;

    [LibraryImport("libc", SetLastError = true)]
    private static partial int pipe2([Out] int[] fds, int flags);

    public static (SafeFileHandle Read, SafeFileHandle Write) Create()
    {
        var fds = new int[2];
        // Nonzero means failure; the errno is carried in the message.
        if (pipe2(fds, O_CLOEXEC) != 0)
            throw new IOException($"pipe2 failed ({Marshal.GetLastPInvokeError()})");
        // Ownership of both descriptors belongs to the handles from here on.
        return (new SafeFileHandle(fds[0], true), new SafeFileHandle(fds[1], true));
    }

    /// <summary>
    /// Drains the read end to EOF on the thread pool.
    /// </summary>
    public static Task<byte[]> ReadAllAsync(SafeFileHandle read) => Task.Run(() =>
    {
        using var stream = new FileStream(read, FileAccess.Read, bufferSize: 1 << 16);
        using var memory = new MemoryStream();
        // CopyTo blocks until every write end closes. Task.Run keeps that wait off the caller.
        stream.CopyTo(memory);
        return memory.ToArray();
    });
}
