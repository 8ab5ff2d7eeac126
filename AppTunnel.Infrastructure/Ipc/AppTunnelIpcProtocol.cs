namespace AppTunnel.Infrastructure.Ipc;

/// <summary>
/// ReadAsync and WriteAsync use the 65,536-byte limit when the caller gives none.
/// </summary>
public static class AppTunnelIpcProtocol
{
    /// <summary>Local control protocol version.</summary>
    public const int Version = 1;

    /// <summary>Safety bound for one transport request or response payload.</summary>
    public const int DefaultMaximumMessageBytes = 64 * 1024;

    /// <summary>Local Named Pipe name for the versioned control transport.</summary>
    public const string DefaultPipeName = "AppTunnel.Control.v1";
}
