using System;
using System.Runtime.InteropServices;

namespace AppTunnel.Infrastructure.Processes;

/// <summary>
/// Full image path of a process through QueryFullProcessImageNameW, which also reads
/// elevated and other-bitness processes that Process.MainModule cannot open.
/// </summary>
public static class NativeProcessPath
{
    /// <summary>
    /// Limited query access is enough for QueryFullProcessImageName and is granted for more
    /// processes than full query access.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    /// <summary>
    /// A path longer than 1024 characters makes the query fail, and the result is null.
    /// </summary>
    private const int PathBufferLength = 1024;

    /// <summary>Returns null when the path cannot be read.</summary>
    public static string? TryGetExecutablePath(int processId)
    {
        // Non-positive ids return null without calling into kernel32.
        if (!OperatingSystem.IsWindows() || processId <= 0)
        {
            return null;
        }

        var handle = OpenProcess(ProcessQueryLimitedInformation, false, (uint)processId);
        if (handle == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var buffer = new char[PathBufferLength];
            // On input this is the buffer size in characters; on output it is the characters
            // written, without the terminator.
            var length = (uint)buffer.Length;
            return QueryFullProcessImageName(handle, 0, buffer, ref length) && length > 0
                ? new string(buffer, 0, (int)length)
                : null;
        }
        finally
        {
            // Every handle that opened successfully is closed here.
            CloseHandle(handle);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageName(
        IntPtr process,
        uint flags,
        [Out] char[] exeName,
        ref uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);
}
