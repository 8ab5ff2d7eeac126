/*
 * Launches and supervises one TransparentProxy child process inside a job object, listening on
 * port 57892. StartAsync builds the command line from TransparentProxyStartOptions and starts the
 * child in its own executable's directory. It then waits up to 10 seconds for an output line
 * announcing the listener. Failures while starting are cleaned up through StopAsync before
 * rethrowing, and unexpected exits are forwarded through ExitedUnexpectedly.
 */
using AppTunnel.TransparentProxy;

namespace AppTunnel.Service.Runtime;

public sealed class WindowsTransparentProxyRuntime : ITransparentProxyRuntime, IDisposable
{
    /// <summary>
    /// Fixed listener port: it is passed as --listen-port and also matched in the ready line.
    /// </summary>
    public const int ListenPort = 57892;

    private readonly RuntimeExecutablePaths _paths;
    private readonly WindowsJobObject _job;
    private readonly Microsoft.Extensions.Logging.ILogger<WindowsTransparentProxyRuntime> _logger;
    private SupervisedChildProcess? _process;

    public WindowsTransparentProxyRuntime(
        RuntimeExecutablePaths paths,
        WindowsJobObject job,
        Microsoft.Extensions.Logging.ILogger<WindowsTransparentProxyRuntime> logger)
    {
        _paths = paths;
        _job = job;
        _logger = logger;
    }

    public event EventHandler? ExitedUnexpectedly;
    public bool IsRunning => _process?.IsRunning == true;
    /// <summary>
    /// Throws rather than returning a placeholder when no child is owned, for example before
    /// StartAsync or after StopAsync.
    /// </summary>
    public int ProcessId => (_process ?? throw new InvalidOperationException("TransparentProxy is not running.")).ProcessId;

    public async Task StartAsync(string selectedExecutablePath, CancellationToken cancellationToken)
    {
        // Convenience overload that uses a direct SOCKS relay with WFP-redirect inbound and no
        // gateway host, session file or TLS name. BuildArguments ignores the gateway fields in
        // this mode.
        await StartAsync(selectedExecutablePath, new TransparentProxyStartOptions(
            Security.OutboundRelayMode.DirectSocks,
            null,
            7444,
            null,
            default(Locust.Gateway.Contracts.GatewayTransportSecurity),
            null,
            TransparentProxyInboundMode.WfpRedirect), cancellationToken).ConfigureAwait(false);
    }

    public async Task StartAsync(string selectedExecutablePath, TransparentProxyStartOptions startOptions, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(startOptions);
        if (_process is not null)
        {
            throw new InvalidOperationException("TransparentProxy is already owned by this service.");
        }

        var process = new SupervisedChildProcess(
            _job,
            _logger,
            "TransparentProxy",
            Array.Empty<string>(),
            line => line.Contains($"listen=127.0.0.1/[::1]:{ListenPort}", StringComparison.Ordinal));
        process.ExitedUnexpectedly += OnExitedUnexpectedly;
        _process = process;

        try
        {
            var args = BuildArguments(selectedExecutablePath, startOptions);
            RuntimeStageDiagnostics.Run(
                _logger,
                RuntimeDiagnosticStage.CONNECT_START_TRANSPARENT_PROXY,
                "SupervisedChildProcess.Start",
                () => process.Start(
                    _paths.TransparentProxyExecutable,
                    Path.GetDirectoryName(_paths.TransparentProxyExecutable)!,
                    args),
                _paths.TransparentProxyExecutable);
            await RuntimeStageDiagnostics.RunAsync(
                _logger,
                RuntimeDiagnosticStage.CONNECT_WAIT_TRANSPARENT_PROXY,
                "SupervisedChildProcess.WaitForReadyOutputAsync",
                () => process.WaitForReadyOutputAsync(TimeSpan.FromSeconds(10), cancellationToken),
                $"Listen=127.0.0.1/[::1]:{ListenPort}").ConfigureAwait(false);
            // Checked again after the ready line, so a child that announced its listener and then
            // exited still fails the start.
            if (!process.IsRunning)
            {
                throw new InvalidOperationException("TransparentProxy exited during startup.");
            }
        }
        catch
        {
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    private static string[] BuildArguments(string selectedExecutablePath, TransparentProxyStartOptions startOptions)
    {
        // Gateway mode requires a host and a session file. A blank value throws before anything is
        // launched, and the caller's catch then stops the supervisor that was already registered.
        if (startOptions.RelayMode == Security.OutboundRelayMode.LocustGateway)
        {
            if (string.IsNullOrWhiteSpace(startOptions.GatewayHost) || string.IsNullOrWhiteSpace(startOptions.GatewaySessionFilePath))
            {
                throw new InvalidOperationException("Gateway TransparentProxy start requires host and session file.");
            }

            // Only the file name of the selected executable is passed, so C:\Apps\game.exe becomes
            // game.exe. Ports are formatted with the invariant culture so the text never contains
            // group separators.
            var gatewayArgs = new List<string>
            {
                "--listen-port", ListenPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "--relay-mode", "gateway",
                "--gateway-host", startOptions.GatewayHost,
                "--gateway-port", startOptions.GatewayPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "--gateway-transport", startOptions.GatewayTransportSecurity.ToString(),
                "--gateway-session-file", startOptions.GatewaySessionFilePath,
                "--selected", Path.GetFileName(selectedExecutablePath),
                "--telemetry-file", Core.Models.SessionTrafficSnapshot.ResolveDefaultPath()
            };
            // The --inbound-mode socks5 pair is added only for Socks5 inbound; for any other
            // inbound mode the flag is left out.
            if (startOptions.InboundMode == TransparentProxyInboundMode.Socks5)
            {
                gatewayArgs.Add("--inbound-mode");
                gatewayArgs.Add("socks5");
            }

            // The TLS server name is optional and is added only when it is not blank.
            if (!string.IsNullOrWhiteSpace(startOptions.GatewayTlsServerName))
            {
                gatewayArgs.Add("--gateway-tls-server-name");
                gatewayArgs.Add(startOptions.GatewayTlsServerName);
            }

            return gatewayArgs.ToArray();
        }

        // Every relay mode other than LocustGateway takes this path, which points the child at the
        // local SOCKS port 57891 and not at a gateway.
        var args = new List<string>
        {
            "--listen-port", ListenPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--mihomo-port", 57891.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--selected", Path.GetFileName(selectedExecutablePath),
            "--telemetry-file", Core.Models.SessionTrafficSnapshot.ResolveDefaultPath()
        };
        if (startOptions.InboundMode == TransparentProxyInboundMode.Socks5)
        {
            args.Add("--inbound-mode");
            args.Add("socks5");
        }

        return args.ToArray();
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Takes ownership atomically, so the child is stopped and disposed at most once.
        // Unsubscribing before the stop keeps a deliberate stop from being forwarded as an
        // unexpected exit.
        var process = Interlocked.Exchange(ref _process, null);
        if (process is null)
        {
            return;
        }

        process.ExitedUnexpectedly -= OnExitedUnexpectedly;
        await process.StopAsync(cancellationToken).ConfigureAwait(false);
        process.Dispose();
    }

    public async Task CleanupOrphansAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await StopAsync(cancellationToken).ConfigureAwait(false);
        // Stops this instance's own child first, then passes the executable path to
        // OrphanProcessCleaner.
        OrphanProcessCleaner.CleanupTransparentProxy(_paths.TransparentProxyExecutable);
    }

    public void Dispose()
    {
        _process?.Dispose();
        _process = null;
    }

    private void OnExitedUnexpectedly(object? sender, EventArgs eventArgs)
    {
        ExitedUnexpectedly?.Invoke(this, EventArgs.Empty);
    }
}
