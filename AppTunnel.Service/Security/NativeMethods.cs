using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace AppTunnel.Service.Security;

/// <summary>Win32 calls that identify the pipe client process and the interactive console user.</summary>
internal static class NativeMethods
{
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    /// <summary>
    /// Returns 0xFFFFFFFF when no session is attached to the console. SetLastError is not
    /// requested.
    /// </summary>
    [DllImport("kernel32.dll")]
    internal static extern uint WTSGetActiveConsoleSessionId();

    /// <summary>
    /// The returned token is a raw handle, so callers must close it with CloseHandle.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseHandle(IntPtr handle);
}
