/*
 * Declares a provider that acquires a proxy runtime session for a country, releases sessions by ID
 * and renews VPN leases, plus enums for relay and provider modes.
 */
namespace AppTunnel.Service.Security;

public interface IProxySessionProvider
{
    Task<ProxyRuntimeSession> AcquireSessionAsync(string countryId, string? accountSessionToken = null, CancellationToken cancellationToken = default);

    Task ReleaseSessionAsync(string sessionId, CancellationToken cancellationToken = default);

    Task RenewVpnLeaseAsync(string accountSessionToken, CancellationToken cancellationToken = default);
}

public enum OutboundRelayMode
{
    DirectSocks,
    LocustGateway
}

public enum ProxySessionProviderMode
{
    Development,
    Production
}
