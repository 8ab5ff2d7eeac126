/*
 * Connection details for one server, with Type defaulting to "socks5". Credentials are hidden from
 * the debugger member list and left out of both ToString and the debugger display, which show only
 * Id and Type.
 */
using System.Diagnostics;

namespace AppTunnel.Core.Models;

[DebuggerDisplay("{DebuggerDisplay,nq}")]
public sealed class ServerConnection
{
    public required string Id { get; init; }

    public required string Host { get; init; }

    public int Port { get; init; }

    public string Type { get; init; } = "socks5";

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string Username { get; init; } = string.Empty;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string Password { get; init; } = string.Empty;

    private string DebuggerDisplay => ToString();

    public override string ToString()
    {
        return $"ServerConnection {{ Id = {Id}, Type = {Type} }}";
    }
}
