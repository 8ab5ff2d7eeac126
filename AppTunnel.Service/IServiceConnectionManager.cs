using AppTunnel.Core.Models;

namespace AppTunnel.Service;

/// <summary>Connect, disconnect and status operations that the control pipe dispatches.</summary>
public interface IServiceConnectionManager
{
    Task<ServiceOperationResult> ConnectAsync(
        ConnectRequest request,
        AuthorizedClientContext client,
        CancellationToken cancellationToken);

    Task<ServiceOperationResult> DisconnectAsync(
        DisconnectRequest request,
        AuthorizedClientContext client,
        CancellationToken cancellationToken);

    /// <summary>
    /// Synchronous snapshot; the pipe server answers GetStatus with Succeeded true and passes on
    /// any error code the status carries.
    /// </summary>
    RuntimeStatus GetStatus();
}
