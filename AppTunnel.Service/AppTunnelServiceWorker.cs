/*
 * Runs the service's lifetime as a hosted background task. It initializes device identity,
 * recovers runtime state, then runs the named-pipe server until stopping is requested, and always
 * disconnects the runtime on the way out.
 */
using AppTunnel.Service.Ipc;
using AppTunnel.Service.Runtime;
using AppTunnel.Service.Security.Identity;

namespace AppTunnel.Service;

public sealed class AppTunnelServiceWorker : BackgroundService
{
    private readonly NamedPipeServiceServer _server;
    private readonly IAppTunnelRuntimeOrchestrator _runtime;
    private readonly DeviceIdentityStartupInitializer _deviceIdentityStartup;
    private readonly ILogger<AppTunnelServiceWorker> _logger;

    public AppTunnelServiceWorker(
        NamedPipeServiceServer server,
        IAppTunnelRuntimeOrchestrator runtime,
        DeviceIdentityStartupInitializer deviceIdentityStartup,
        ILogger<AppTunnelServiceWorker> logger)
    {
        _server = server;
        _runtime = runtime;
        _deviceIdentityStartup = deviceIdentityStartup;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("AppTunnel service host starting.");
        try
        {
            // Identity and recovery are awaited before the server starts, so no pipe client is
            // served until both finish, and a failure in either skips the server.
            await _deviceIdentityStartup.EnsureInitializedAsync(stoppingToken).ConfigureAwait(false);
            await _runtime.RecoverStartupAsync(stoppingToken).ConfigureAwait(false);
            await _server.RunAsync(stoppingToken).ConfigureAwait(false);
        }
        finally
        {
            // Uses CancellationToken.None because stoppingToken is usually already cancelled by
            // now. This runs even when a startup step threw.
            await _runtime.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation("AppTunnel service host stopped.");
        }
    }
}
