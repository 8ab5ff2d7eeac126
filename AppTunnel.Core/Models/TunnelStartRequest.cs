/*
 * Inputs for starting the tunnel core; ControllerPort defaults to 33331 unless set.
 */
namespace AppTunnel.Core.Models;

public sealed class TunnelStartRequest
{
    public required string CoreExecutablePath { get; init; }

    public required string ConfigPath { get; init; }

    public required string RuntimeDirectory { get; init; }

    public int ControllerPort { get; init; } = 33331;
}
