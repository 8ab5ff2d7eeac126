using AppTunnel.Core.Models;
using AppTunnel.Service.Security;
namespace AppTunnel.Service.Runtime;
/// <summary>
/// Describes one per-app AppTunnel runtime with one or more selected executable paths.
/// </summary>
/// <param name="SessionId">The session identifier.</param>
/// <param name="Server">The requested server connection.</param>
/// <param name="SelectedExecutablePaths">Executable paths selected for the runtime.</param>
/// <param name="RelayMode">The outbound relay mode.</param>
/// <param name="GatewaySession">Optional gateway runtime session for relay mode.</param>
public sealed record RuntimeConnectParameters(
    Guid SessionId,
    ServerConnection Server,
    IReadOnlyList<string> SelectedExecutablePaths,
    OutboundRelayMode RelayMode = OutboundRelayMode.DirectSocks,
    GatewayRuntimeSession? GatewaySession = null)
{
    /// <summary>
    /// Convenience overload for a single executable: the path is wrapped in a one-element array, so
    /// SelectedExecutablePath returns it unchanged. A null argument is not rejected; it becomes a
    /// one-element list holding null, and SelectedExecutablePath then returns null rather than the
    /// empty-string fallback, which applies only when the list is null or empty. Relay mode and
    /// gateway session keep the same defaults as the primary constructor: DirectSocks and no
    /// gateway session.
    /// </summary>
    public RuntimeConnectParameters(
        Guid sessionId,
        ServerConnection server,
        string selectedExecutablePath,
        OutboundRelayMode relayMode = OutboundRelayMode.DirectSocks,
        GatewayRuntimeSession? gatewaySession = null)
        : this(sessionId, server, new[] { selectedExecutablePath }, relayMode, gatewaySession)
    {
    }

    /// <summary>Primary selected executable path.</summary>
    public string SelectedExecutablePath => SelectedExecutablePaths is { Count: > 0 }
        ? SelectedExecutablePaths[0]
        : string.Empty;
}
/// <summary>
/// Describes files created for an isolated runtime configuration.
/// </summary>
/// <param name="RuntimeDirectory">Runtime directory.</param>
/// <param name="ConfigPath">Runtime config path.</param>
/// <param name="GatewaySessionFilePath">Gateway runtime session sidecar path.</param>
public sealed record RuntimeConfigLease(string RuntimeDirectory, string ConfigPath, string? GatewaySessionFilePath = null);
/// <summary>
/// Snapshot of network configuration.
/// </summary>
/// <param name="DefaultRoutes">Default route summaries.</param>
/// <param name="DnsServers">DNS servers.</param>
public sealed record NetworkConfigurationSnapshot(IReadOnlyList<string> DefaultRoutes, IReadOnlyList<string> DnsServers);
/// <summary>
/// Identifies a WFP filter committed by AppTunnel.
/// </summary>
/// <param name="FilterKey">Filter key.</param>
/// <param name="ProviderKey">Provider key.</param>
/// <param name="SublayerKey">Sublayer key.</param>
/// <param name="LayerKey">WFP layer key.</param>
/// <param name="ActionType">Filter action type.</param>
/// <param name="CalloutKey">Callout key.</param>
/// <param name="Flags">Filter flags.</param>
/// <param name="ApplicationId">Application identifier.</param>
/// <param name="IpProtocol">IP protocol number.</param>
public sealed record CommittedWfpFilter(
    Guid FilterKey,
    Guid ProviderKey,
    Guid SublayerKey,
    Guid LayerKey,
    uint ActionType,
    Guid CalloutKey,
    uint Flags,
    string ApplicationId,
    byte IpProtocol);
