/*
 * Declares calls to acquire a VPN session, release it by session ID, and send a lease heartbeat
 * keyed by the account session token.
 */
using Locust.Gateway.Contracts;

namespace AppTunnel.Service.Security.Api;

public interface ILocustApiClient
{
    Task<AcquireVpnSessionResponse> AcquireVpnSessionAsync(AcquireVpnSessionRequest request, string? accountSessionToken = null, CancellationToken cancellationToken = default);

    Task ReleaseVpnSessionAsync(string sessionId, CancellationToken cancellationToken = default);

    Task HeartbeatVpnLeaseAsync(string accountSessionToken, CancellationToken cancellationToken = default);
}
