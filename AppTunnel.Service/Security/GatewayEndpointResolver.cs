using AppTunnel.Service.Security.Api;
using Locust.Gateway.Contracts;

namespace AppTunnel.Service.Security;

/// <summary>Gateway endpoint for a session: the backend's when it sends one, else the configured one.</summary>
public static class GatewayEndpointResolver
{
    public static GatewayEndpointInfo Resolve(LocustSessionOptions options, AcquireVpnSessionResponse response)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(response);

        return response.GatewayEndpoint
            ?? GatewayEndpointPolicy.Create(
                options.GatewayHost,
                options.GatewayPort,
                options.GatewayTransportSecurity,
                options.GatewayTlsServerName);
    }
}
