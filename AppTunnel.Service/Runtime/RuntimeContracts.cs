using AppTunnel.Core.Models;
using AppTunnel.Service.Security;

namespace AppTunnel.Service.Runtime;

/// <summary>Single active proxy session runtime: connect, disconnect and startup recovery.</summary>
public interface IAppTunnelRuntimeOrchestrator
{
    event EventHandler<RuntimeComponentExitedEventArgs>? Faulted;

    Task ConnectAsync(RuntimeConnectParameters parameters, CancellationToken cancellationToken);

    Task DisconnectAsync(CancellationToken cancellationToken);

    Task RecoverStartupAsync(CancellationToken cancellationToken);
}

/// <summary>Per-session runtime files: mihomo configuration or gateway session file.</summary>
public interface IRuntimeConfigStore
{
    Task<RuntimeConfigLease> CreateAsync(Guid sessionId, ServerConnection server, CancellationToken cancellationToken);

    Task<RuntimeConfigLease> CreateGatewaySessionAsync(Guid sessionId, GatewayRuntimeSession gatewaySession, CancellationToken cancellationToken);

    Task DeleteAsync(RuntimeConfigLease lease, CancellationToken cancellationToken);

    Task CleanupStaleAsync(CancellationToken cancellationToken);
}

/// <summary>The mihomo child process with its local SOCKS listener.</summary>
public interface IMihomoRuntime
{
    event EventHandler? ExitedUnexpectedly;

    bool IsRunning { get; }

    Task StartAsync(RuntimeConfigLease config, ServerConnection server, CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);

    Task CleanupOrphansAsync(CancellationToken cancellationToken);
}

/// <summary>The TransparentProxy child process (local relay on 57892).</summary>
public interface ITransparentProxyRuntime
{
    event EventHandler? ExitedUnexpectedly;

    bool IsRunning { get; }

    int ProcessId { get; }

    Task StartAsync(string selectedExecutablePath, TransparentProxyStartOptions startOptions, CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);

    Task CleanupOrphansAsync(CancellationToken cancellationToken);
}

/// <summary>The AppTunnel WFP callout driver service and its proxy setting.</summary>
public interface IDriverRuntime
{
    bool IsRunning { get; }

    Task StartAsync(CancellationToken cancellationToken);

    Task ConfigureProxyAsync(int proxyProcessId, int proxyPort, CancellationToken cancellationToken);

    Task StopIfOwnedAsync(CancellationToken cancellationToken);

    Task CleanupStaleAsync(CancellationToken cancellationToken);
}

/// <summary>WFP APP_ID resolution, dynamic filter sessions and committed-filter checks.</summary>
public interface IWfpRuntime
{
    string ResolveApplicationId(string executablePath);

    IReadOnlyList<string> CleanupStaleObjects();

    IWfpRuntimeSession OpenSession(IReadOnlyList<string> executablePaths);

    IReadOnlyList<CommittedWfpFilter> EnumerateAndVerify(IReadOnlyList<string> expectedApplicationIds);

    void VerifyNoFilters();
}

/// <summary>An open dynamic WFP session; disposing it removes its filters.</summary>
public interface IWfpRuntimeSession : IDisposable
{
}

/// <summary>Default route and DNS snapshots taken around a connect.</summary>
public interface INetworkConfigurationMonitor
{
    Task<NetworkConfigurationSnapshot> CaptureAsync(CancellationToken cancellationToken = default);

    void VerifyUnchanged(NetworkConfigurationSnapshot baseline, NetworkConfigurationSnapshot current);
}
