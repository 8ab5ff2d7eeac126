/*
 * Client contract for a tunnel service: connect, disconnect and status queries return results
 * asynchronously, while StatusChanged pushes RuntimeStatus updates without polling.
 */
using AppTunnel.Core.Models;

namespace AppTunnel.Core.Abstractions;

public interface IAppTunnelServiceClient
{
    Task<ServiceOperationResult> ConnectAsync(
        ConnectRequest request,
        CancellationToken cancellationToken = default);

    Task<ServiceOperationResult> DisconnectAsync(
        DisconnectRequest request,
        CancellationToken cancellationToken = default);

    Task<RuntimeStatus> GetStatusAsync(
        RuntimeStatusRequest request,
        CancellationToken cancellationToken = default);

    event EventHandler<RuntimeStatus>? StatusChanged;
}
