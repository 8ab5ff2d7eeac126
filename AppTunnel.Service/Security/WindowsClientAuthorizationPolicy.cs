/*
 * Decides whether a connected pipe client is the expected user in the expected Windows session. It
 * impersonates the client to read its SID, asks Windows for the client's process id, and compares
 * both with the expected identity. Any of the listed exception types raised during these checks
 * yields false instead of propagating.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace AppTunnel.Service.Security;

/// <summary>Authorizes a connected client from its impersonation identity and process identity.</summary>
public sealed class WindowsClientAuthorizationPolicy : IClientAuthorizationPolicy
{
    public bool TryAuthorize(
        NamedPipeServerStream pipe,
        AuthorizedWindowsIdentity expectedIdentity,
        out AuthorizedClientContext? client)
    {
        client = null;
        try
        {
            string? actualSid = null;
            // The SID is read inside RunAsClient because the current token belongs to the client
            // only while impersonating.
            pipe.RunAsClient(new PipeStreamImpersonationWorker(() =>
            {
                using var current = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                actualSid = current.User?.Value;
            }));

            if (string.IsNullOrWhiteSpace(actualSid)
                || string.Equals(
                    actualSid,
                    new SecurityIdentifier(WellKnownSidType.AnonymousSid, null).Value,
                    StringComparison.OrdinalIgnoreCase)
                || !NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId))
            {
                return false;
            }

            // checked makes a process id above int.MaxValue throw OverflowException, which the
            // catch turns into false.
            using var process = Process.GetProcessById(checked((int)processId));
            if (!string.Equals(actualSid, expectedIdentity.Sid.Value, StringComparison.OrdinalIgnoreCase)
                || process.SessionId != expectedIdentity.SessionId)
            {
                return false;
            }

            client = new AuthorizedClientContext(HashSid(actualSid), process.SessionId);
            return true;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
            or UnauthorizedAccessException
            or Win32Exception
            or ArgumentException
            or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps only the first 8 bytes of the SHA-256 digest, giving a 16-character hex string.
    /// </summary>
    private static string HashSid(string sid)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sid)).AsSpan(0, 8));
}
