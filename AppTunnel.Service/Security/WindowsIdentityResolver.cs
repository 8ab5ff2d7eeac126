/*
 * Supplies the identity a pipe client must match: either the user and session of the running
 * process, or the user logged on at the active console session, read through the Windows Terminal
 * Services API.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace AppTunnel.Service.Security;

public sealed record AuthorizedWindowsIdentity(SecurityIdentifier Sid, int SessionId);

public sealed class CurrentProcessIdentityResolver : IAuthorizedIdentityResolver
{
    public AuthorizedWindowsIdentity Resolve()
    {
        using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
        var sid = identity.User
                  ?? throw new InvalidOperationException("The current Windows SID is unavailable.");
        using var currentProcess = Process.GetCurrentProcess();
        return new AuthorizedWindowsIdentity(sid, currentProcess.SessionId);
    }
}

public sealed class ActiveConsoleIdentityResolver : IAuthorizedIdentityResolver
{
    private const uint InvalidSessionId = 0xFFFFFFFFu;

    public AuthorizedWindowsIdentity Resolve()
    {
        var sessionId = NativeMethods.WTSGetActiveConsoleSessionId();
        // The sentinel means no console session is attached; in that case, or if no user token can
        // be obtained, resolution throws.
        if (sessionId == InvalidSessionId || !NativeMethods.WTSQueryUserToken(sessionId, out var token))
        {
            throw new InvalidOperationException("No authorized interactive Windows session is available.");
        }

        try
        {
            using var identity = new WindowsIdentity(token);
            var sid = identity.User
                      ?? throw new InvalidOperationException("The active console SID is unavailable.");
            return new AuthorizedWindowsIdentity(sid, checked((int)sessionId));
        }
        finally
        {
            // The token handle is closed even when the SID lookup throws.
            _ = NativeMethods.CloseHandle(token);
        }
    }
}
