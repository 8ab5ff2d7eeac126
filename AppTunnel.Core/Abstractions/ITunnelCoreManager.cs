/*
 * Contract for starting, stopping and restarting the tunnel core from a start request, exposing
 * collected log lines and an event raised when the core exits unexpectedly.
 */
using AppTunnel.Core.Models;

namespace AppTunnel.Core.Abstractions;

public interface ITunnelCoreManager
{
    bool IsRunning { get; }

    Task StartAsync(
        TunnelStartRequest request,
        CancellationToken cancellationToken = default);

    Task StopAsync(
        CancellationToken cancellationToken = default);

    Task RestartAsync(
        TunnelStartRequest request,
        CancellationToken cancellationToken = default);

    IReadOnlyList<string> GetLogs();

    event EventHandler<EventArgs>? ExitedUnexpectedly;
}
