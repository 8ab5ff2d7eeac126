/*
 * Contract to check whether the service is installed and running, and to start it within a given
 * timeout.
 */
namespace AppTunnel.Core.Abstractions;

public interface IAppTunnelServiceControl
{
    const string DefaultServiceName = "AppTunnel Service";

    bool IsInstalled();

    bool IsRunning();

    Task<AppTunnelServiceEnsureResult> EnsureRunningAsync(
        TimeSpan timeout,
        CancellationToken cancellationToken = default);
}
