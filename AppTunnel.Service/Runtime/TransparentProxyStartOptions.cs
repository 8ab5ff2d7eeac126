using AppTunnel.Service.Security;
using AppTunnel.TransparentProxy;
using Locust.Gateway.Contracts;

namespace AppTunnel.Service.Runtime;

/// <summary>
/// Options that determine which local relay transport the runtime starts.
/// </summary>
public sealed record TransparentProxyStartOptions(
    OutboundRelayMode RelayMode,
    string? GatewayHost = null,
    int GatewayPort = 7444,
    string? GatewaySessionFilePath = null,
    GatewayTransportSecurity GatewayTransportSecurity = default,
    string? GatewayTlsServerName = null,
    TransparentProxyInboundMode InboundMode = TransparentProxyInboundMode.WfpRedirect);
