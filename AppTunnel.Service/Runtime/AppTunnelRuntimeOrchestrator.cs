/*
 * Runs at most one proxy session at a time. ConnectAsync validates the selected executables,
 * obtains a config lease, starts mihomo only for DirectSocks, then starts the transparent proxy
 * and installs interception. Interception is either a ProxyBridge engine or the driver plus WFP
 * filters, chosen once at construction. _active and _health are set only after every component is
 * re-checked as running and the network configuration matches the baseline captured before
 * startup. Every public entry point and the unexpected-exit handler hold one semaphore, so those
 * two fields only change under it. Connect failures, disconnects and component exits all tear down
 * through CleanupAsync, which removes interception before stopping the proxy.
 */
using System.Runtime.ExceptionServices;
using AppTunnel.Service.Runtime.Interception;
using AppTunnel.Infrastructure.Logging;
using AppTunnel.Service.Security;
using AppTunnel.TransparentProxy;
using Microsoft.Extensions.Logging;

namespace AppTunnel.Service.Runtime;

/// <summary>
/// Serialized, all-or-none runtime coordinator for the single active proxy session.
/// </summary>
public sealed class AppTunnelRuntimeOrchestrator : IAppTunnelRuntimeOrchestrator
{
    /// <summary>
    /// Fixed redirect target given to the ProxyBridge engine and to the driver's proxy
    /// configuration, and written into connect logs. It is not passed to
    /// _transparentProxy.StartAsync.
    /// </summary>
    private const int TransparentProxyPort = 57892;

    private readonly IRuntimeConfigStore _configStore;
    private readonly IMihomoRuntime _mihomo;
    private readonly ITransparentProxyRuntime _transparentProxy;
    private readonly IDriverRuntime _driver;
    private readonly IWfpRuntime _wfp;
    /// <summary>
    /// Null when the seven-argument constructor is used. In that case a ProxyBridge connect fails
    /// validation and startup recovery skips the bridge's stale cleanup.
    /// </summary>
    private readonly ITrafficInterceptionEngineFactory? _interceptionFactory;
    /// <summary>
    /// Picks the connect path in ConnectAsync. It also decides whether CleanupAsync must prove zero
    /// WFP filters before stopping the proxy.
    /// </summary>
    private readonly TrafficInterceptionEngineKind _interceptionKind;
    private readonly INetworkConfigurationMonitor _network;
    private readonly ILogger<AppTunnelRuntimeOrchestrator> _logger;
    /// <summary>
    /// Single-slot gate taken by connect, disconnect, startup recovery and exit handling.
    /// SemaphoreSlim is not reentrant, so code holding it must not call back into those methods.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only by a successful connect and cleared by disconnect, recovery or an unexpected exit.
    /// While it is set, another connect fails with Validation.
    /// </summary>
    private ActiveRuntime? _active;
    /// <summary>
    /// Replaced as a whole snapshot. It returns to Stopped after any failed connect, disconnect,
    /// recovery or handled exit.
    /// </summary>
    private RuntimeHealthStatus _health = RuntimeHealthStatus.Stopped;

    /// <summary>
    /// Convenience overload with no interception factory and the WfpCallout engine, so only the
    /// driver/WFP connect path can succeed.
    /// </summary>
    public AppTunnelRuntimeOrchestrator(
        IRuntimeConfigStore configStore,
        IMihomoRuntime mihomo,
        ITransparentProxyRuntime transparentProxy,
        IDriverRuntime driver,
        IWfpRuntime wfp,
        INetworkConfigurationMonitor network,
        ILogger<AppTunnelRuntimeOrchestrator> logger)
        : this(configStore, mihomo, transparentProxy, driver, wfp, interceptionFactory: null, TrafficInterceptionEngineKind.WfpCallout, network, logger)
    {
    }

    public AppTunnelRuntimeOrchestrator(
        IRuntimeConfigStore configStore,
        IMihomoRuntime mihomo,
        ITransparentProxyRuntime transparentProxy,
        IDriverRuntime driver,
        IWfpRuntime wfp,
        ITrafficInterceptionEngineFactory? interceptionFactory,
        TrafficInterceptionEngineKind interceptionKind,
        INetworkConfigurationMonitor network,
        ILogger<AppTunnelRuntimeOrchestrator> logger)
    {
        _configStore = configStore;
        _mihomo = mihomo;
        _transparentProxy = transparentProxy;
        _driver = driver;
        _wfp = wfp;
        _interceptionFactory = interceptionFactory;
        _interceptionKind = interceptionKind;
        _network = network;
        _logger = logger;
        // The handlers only queue work, so the component raising the event never waits on _gate.
        _mihomo.ExitedUnexpectedly += (_, _) => QueueUnexpectedExit("mihomo");
        _transparentProxy.ExitedUnexpectedly += (_, _) => QueueUnexpectedExit("TransparentProxy");
    }

    /// <summary>
    /// Raised only after an unexpected exit that found an active session, once its cleanup has run.
    /// It is raised outside the gate.
    /// </summary>
    public event EventHandler<RuntimeComponentExitedEventArgs>? Faulted;

    /// <summary>
    /// Read without taking _gate, so a caller may see the previous snapshot while a connect or
    /// disconnect is in progress.
    /// </summary>
    public RuntimeHealthStatus Health => _health;

    public async Task ConnectAsync(
        RuntimeConnectParameters parameters,
        CancellationToken cancellationToken)
    {
        // Each path acquires _gate itself. Any value other than ProxyBridge takes the WFP callout
        // path.
        if (_interceptionKind == TrafficInterceptionEngineKind.ProxyBridge)
        {
            await ConnectProxyBridgeAsync(parameters, cancellationToken).ConfigureAwait(false);
            return;
        }

        await ConnectWfpCalloutAsync(parameters, cancellationToken).ConfigureAwait(false);
    }

    private async Task ConnectProxyBridgeAsync(
        RuntimeConnectParameters parameters,
        CancellationToken cancellationToken)
    {
        // Acquired before the try, so a cancellation here throws without reaching the finally that
        // releases the gate.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // These locals hold resources owned by this attempt. They are nulled once ownership passes
        // to _active, so the catch rolls back only what was not committed.
        RuntimeConfigLease? config = null;
        ITrafficInterceptionEngine? interception = null;
        try
        {
            // Refuses a second session. This fails before anything starts, so the running session
            // is left untouched.
            if (_active is not null) throw new AppTunnelRuntimeException(RuntimeStage.Validation);
            if (_interceptionFactory is null) throw new AppTunnelRuntimeException(RuntimeStage.Validation);

            // Path checks run before any component is touched, so a missing or non-.exe path fails
            // without side effects.
            var executablePaths = RuntimeStageDiagnostics.Run(
                _logger,
                RuntimeDiagnosticStage.CONNECT_CANONICALIZE_APP,
                "AppTunnelRuntimeOrchestrator.CanonicalizeSelectedExecutables",
                () => CanonicalizeSelectedExecutables(parameters.SelectedExecutablePaths),
                $"SelectedCount={parameters.SelectedExecutablePaths.Count}");
            ConnectAttemptLog.Write("INTERCEPTION_ENGINE_SELECT", "Engine=ProxyBridge");
            // Created here but not started until the proxy is up. If any later step throws, the
            // catch passes it to CleanupAsync, which calls StopAsync on it.
            interception = _interceptionFactory.Create(TrafficInterceptionEngineKind.ProxyBridge);

            // Taken before any component starts and compared at the end. A change made while
            // connecting rolls the whole attempt back.
            var baseline = await RuntimeStageDiagnostics.RunAsync(
                _logger,
                RuntimeDiagnosticStage.CONNECT_CAPTURE_NETWORK_BASELINE,
                "WindowsNetworkConfigurationMonitor.CaptureAsync",
                () => _network.CaptureAsync(cancellationToken)).ConfigureAwait(false);

            // LocustGateway needs GatewaySession and the other modes need Server. A missing value
            // throws Validation while the arguments are built, before the store is called.
            if (parameters.RelayMode == OutboundRelayMode.LocustGateway)
            {
                config = await _configStore.CreateGatewaySessionAsync(
                    parameters.SessionId,
                    parameters.GatewaySession ?? throw new AppTunnelRuntimeException(RuntimeStage.Validation),
                    cancellationToken).ConfigureAwait(false);
            }
            else
            {
                config = await _configStore.CreateAsync(
                    parameters.SessionId,
                    parameters.Server ?? throw new AppTunnelRuntimeException(RuntimeStage.Validation),
                    cancellationToken).ConfigureAwait(false);
            }

            // Mode-specific safety policy: DirectSocks remains fail-closed before any
            // redirect/interception is applied. LocustGateway defers upstream validation
            // to the already-tested LocalGatewayFrontend/gateway chain.
            var mihomoStarted = false;
            // Only DirectSocks starts mihomo. mihomoStarted keeps the later health checks from
            // demanding mihomo in gateway mode.
            if (parameters.RelayMode == OutboundRelayMode.DirectSocks)
            {
                ConnectAttemptLog.Write("MIHOMO_START_BEGIN", "RelayMode=DirectSocks");
                await _mihomo.StartAsync(config, parameters.Server ?? throw new AppTunnelRuntimeException(RuntimeStage.Validation), cancellationToken).ConfigureAwait(false);
                EnsureRunning(_mihomo.IsRunning, RuntimeStage.Mihomo);
                mihomoStarted = true;
                ConnectAttemptLog.Write("MIHOMO_START_PASS", "IsRunning=true");
            }
            else
            {
                ConnectAttemptLog.Write("MIHOMO_START_BEGIN", "RelayMode=LocustGateway;Skipped=true");
            }

            ConnectAttemptLog.Write("LOCAL_GATEWAY_FRONTEND_START", $"Port={TransparentProxyPort}; Inbound=socks5");
            // The first canonical path is handed to the proxy. CanonicalizeSelectedExecutables
            // guarantees the list is non-empty.
            var relayApp = executablePaths[0];
            _logger.LogInformation("RUNTIME_START; Component=TransparentProxy; RelayMode={RelayMode}; Inbound=socks5.", parameters.RelayMode);
            // Without a GatewaySession the options carry a null host, port 7444, Plaintext
            // transport and no TLS name. Socks5 inbound is the bridge variant; the WFP path uses
            // WfpRedirect.
            await _transparentProxy.StartAsync(relayApp, new TransparentProxyStartOptions(
                parameters.RelayMode,
                parameters.GatewaySession?.GatewayHost,
                parameters.GatewaySession?.GatewayPort ?? 7444,
                config.GatewaySessionFilePath,
                parameters.GatewaySession?.TransportSecurity ?? Locust.Gateway.Contracts.GatewayTransportSecurity.Plaintext,
                parameters.GatewaySession?.TlsServerName,
                TransparentProxyInboundMode.Socks5), cancellationToken).ConfigureAwait(false);
            EnsureRunning(_transparentProxy.IsRunning, RuntimeStage.TransparentProxy);
            ConnectAttemptLog.Write("LOCAL_GATEWAY_FRONTEND_READY", $"Port={TransparentProxyPort}");

            // Interception gets every selected path, the fixed port and the proxy's process id, so
            // it must start after the proxy is running.
            await interception.StartAsync(new TrafficInterceptionStartRequest(
                executablePaths,
                TransparentProxyPort,
                _transparentProxy.ProcessId), cancellationToken).ConfigureAwait(false);
            // Each component is re-checked after the last start, because an earlier one may have
            // exited while later ones were starting.
            EnsureRunning(interception.IsRunning, RuntimeStage.Interception);
            if (mihomoStarted) EnsureRunning(_mihomo.IsRunning, RuntimeStage.Mihomo);
            EnsureRunning(_transparentProxy.IsRunning, RuntimeStage.TransparentProxy);

            // VerifyUnchanged is expected to throw on a difference, which sends the attempt into
            // the rollback below.
            await RuntimeStageDiagnostics.RunAsync(
                _logger,
                RuntimeDiagnosticStage.CONNECT_VERIFY_NETWORK_STATE,
                "WindowsNetworkConfigurationMonitor.VerifyUnchanged",
                async () =>
                {
                    var current = await _network.CaptureAsync(cancellationToken).ConfigureAwait(false);
                    _network.VerifyUnchanged(baseline, current);
                }).ConfigureAwait(false);

            // On this path application ids are plain file names; for example C:\Apps\Tool.exe
            // becomes Tool.exe.
            var fileNames = executablePaths.Select(Path.GetFileName).ToArray();
            // Ownership moves to _active here. Nulling the locals stops the catch from tearing
            // down a committed session.
            _active = new ActiveRuntime(config, null, interception, executablePaths, fileNames, interception.ActiveRuleCount);
            config = null;
            interception = null;
            // DriverRunning is false because this path never starts the driver. The filter count
            // comes from the engine's ActiveRuleCount.
            _health = new RuntimeHealthStatus(
                DriverRunning: false,
                MihomoRunning: mihomoStarted && _mihomo.IsRunning,
                TransparentProxyRunning: true,
                CommittedFilterCount: _active.FilterCount,
                SelectedExecutablePath: executablePaths[0],
                SelectedApplicationId: fileNames[0],
                TunEnabled: false,
                RouteConfigurationChanged: false,
                DnsConfigurationChanged: false,
                SelectedExecutablePaths: executablePaths,
                SelectedApplicationIds: fileNames);
        }
        catch (Exception connectFailure)
        {
            // Rollback uses CancellationToken.None so a cancelled caller token cannot stop
            // teardown halfway. A rollback error is logged only by type and HRESULT, and the
            // original failure wins.
            try { await CleanupAsync(config, null, interception, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception cleanupFailure)
            {
                _logger.LogError(
                    "Runtime rollback encountered an additional sanitized error; ExceptionType={ExceptionType}; HRESULT={HResult}.",
                    cleanupFailure.GetType().FullName,
                    $"0x{cleanupFailure.HResult:X8}");
            }
            _health = RuntimeHealthStatus.Stopped;
            // Rethrows the connect failure with its original stack trace, even though cleanup ran
            // since it was caught.
            ExceptionDispatchInfo.Capture(connectFailure).Throw();
            throw;
        }
        finally { _gate.Release(); }
    }

    private async Task ConnectWfpCalloutAsync(
        RuntimeConnectParameters parameters,
        CancellationToken cancellationToken)
    {
        // Same gate discipline as the ProxyBridge path: acquired outside the try and released in
        // the finally.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        RuntimeConfigLease? config = null;
        IWfpRuntimeSession? wfpSession = null;
        try
        {
            if (_active is not null)
            {
                throw new AppTunnelRuntimeException(RuntimeStage.Validation);
            }

            ConnectAttemptLog.Write("INTERCEPTION_ENGINE_SELECT", "Engine=WfpCallout");
            // Validation comes first, so bad paths fail before stale WFP cleanup or any component
            // start.
            var executablePaths = RuntimeStageDiagnostics.Run(
                _logger,
                RuntimeDiagnosticStage.CONNECT_CANONICALIZE_APP,
                "AppTunnelRuntimeOrchestrator.CanonicalizeSelectedExecutables",
                () => CanonicalizeSelectedExecutables(parameters.SelectedExecutablePaths),
                $"SelectedCount={parameters.SelectedExecutablePaths.Count}");
            // Resolves one WFP application id per path and removes duplicates case-insensitively.
            // If two paths map to the same id, applicationIds ends up shorter than
            // executablePaths.
            var applicationIds = RuntimeStageDiagnostics.Run(
                _logger,
                RuntimeDiagnosticStage.CONNECT_RESOLVE_APP_ID,
                "WindowsWfpRuntime.ResolveApplicationId",
                () =>
                {
                    var resolved = new List<string>(executablePaths.Count);
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var executablePath in executablePaths)
                    {
                        var id = _wfp.ResolveApplicationId(executablePath);
                        if (seen.Add(id)) resolved.Add(id);
                    }
                    if (resolved.Count == 0) throw new AppTunnelRuntimeException(RuntimeStage.Validation);
                    return (IReadOnlyList<string>)resolved;
                },
                $"ExecutableCount={executablePaths.Count}");
            // Leftover objects are removed and zero filters demanded before this session installs
            // anything. The later count check then sees only this session's filters.
            RuntimeStageDiagnostics.Run(
                _logger,
                RuntimeDiagnosticStage.CONNECT_STALE_CLEANUP,
                "WindowsWfpRuntime.CleanupStaleObjects",
                () =>
                {
                    _wfp.CleanupStaleObjects();
                    _wfp.VerifyNoFilters();
                });
            var baseline = await RuntimeStageDiagnostics.RunAsync(
                _logger,
                RuntimeDiagnosticStage.CONNECT_CAPTURE_NETWORK_BASELINE,
                "WindowsNetworkConfigurationMonitor.CaptureAsync",
                () => _network.CaptureAsync(cancellationToken)).ConfigureAwait(false);
            if (parameters.RelayMode == OutboundRelayMode.LocustGateway)
            {
                config = await _configStore.CreateGatewaySessionAsync(
                    parameters.SessionId,
                    parameters.GatewaySession ?? throw new AppTunnelRuntimeException(RuntimeStage.Validation),
                    cancellationToken).ConfigureAwait(false);
            }
            else
            {
                config = await _configStore.CreateAsync(
                    parameters.SessionId,
                    parameters.Server ?? throw new AppTunnelRuntimeException(RuntimeStage.Validation),
                    cancellationToken).ConfigureAwait(false);
            }
            // Mode-specific safety policy: DirectSocks remains fail-closed before any
            // redirect/interception is applied. LocustGateway defers upstream validation
            // to the already-tested LocalGatewayFrontend/gateway chain.
            var mihomoStarted = false;
            if (parameters.RelayMode == OutboundRelayMode.DirectSocks)
            {
                ConnectAttemptLog.Write("MIHOMO_START_BEGIN", "RelayMode=DirectSocks");
                _logger.LogInformation("RUNTIME_START; Component=mihomo.");
                await _mihomo.StartAsync(config, parameters.Server ?? throw new AppTunnelRuntimeException(RuntimeStage.Validation), cancellationToken).ConfigureAwait(false);
                EnsureRunning(_mihomo.IsRunning, RuntimeStage.Mihomo);
                mihomoStarted = true;
                ConnectAttemptLog.Write("MIHOMO_START_PASS", "IsRunning=true");
                _logger.LogInformation("RUNTIME_READY; Component=mihomo.");
            }
            else
            {
                ConnectAttemptLog.Write("MIHOMO_START_BEGIN", "RelayMode=LocustGateway;Skipped=true");
            }

            // Non-empty by canonicalization, and reused for the health snapshot.
            var firstApplicationPath = executablePaths[0];
            _logger.LogInformation("RUNTIME_START; Component=TransparentProxy; RelayMode={RelayMode}.", parameters.RelayMode);
            // WfpRedirect inbound mode pairs the proxy with the driver redirect configured below.
            await _transparentProxy.StartAsync(
                firstApplicationPath,
                new TransparentProxyStartOptions(
                    parameters.RelayMode,
                    parameters.GatewaySession?.GatewayHost,
                    parameters.GatewaySession?.GatewayPort ?? 7444,
                    config.GatewaySessionFilePath,
                    parameters.GatewaySession?.TransportSecurity ?? Locust.Gateway.Contracts.GatewayTransportSecurity.Plaintext,
                    parameters.GatewaySession?.TlsServerName,
                    TransparentProxyInboundMode.WfpRedirect),
                cancellationToken).ConfigureAwait(false);
            EnsureRunning(_transparentProxy.IsRunning, RuntimeStage.TransparentProxy);
            _logger.LogInformation("RUNTIME_READY; Component=TransparentProxy.");

            // The driver starts after the proxy because ConfigureProxyAsync needs the running
            // proxy's process id.
            await RuntimeStageDiagnostics.RunAsync(
                _logger,
                RuntimeDiagnosticStage.CONNECT_START_DRIVER,
                "WindowsDriverRuntime.StartAsync",
                () => _driver.StartAsync(cancellationToken)).ConfigureAwait(false);
            EnsureRunning(_driver.IsRunning, RuntimeStage.Driver);

            await RuntimeStageDiagnostics.RunAsync(
                _logger,
                RuntimeDiagnosticStage.CONNECT_CONFIGURE_DRIVER,
                "WindowsDriverRuntime.ConfigureProxyAsync",
                () => _driver.ConfigureProxyAsync(_transparentProxy.ProcessId, TransparentProxyPort, cancellationToken),
                $"ProxyPid={_transparentProxy.ProcessId}; ProxyPort={TransparentProxyPort}").ConfigureAwait(false);

            // Kept in a local until commit so a failure below disposes it during rollback. The
            // next step expects its filters to be enumerable.
            wfpSession = RuntimeStageDiagnostics.Run(
                _logger,
                RuntimeDiagnosticStage.CONNECT_CREATE_WFP_SESSION,
                "WindowsWfpRuntime.OpenSession",
                () => _wfp.OpenSession(executablePaths),
                $"SelectedCount={executablePaths.Count}");
            // Four filters per distinct application id; for example, 3 ids give 12. checked makes
            // an overflow throw instead of wrapping.
            var expectedFilterCount = checked(applicationIds.Count * 4);
            ConnectAttemptLog.Write("WFP_APPLY_BEGIN", $"SelectedCount={executablePaths.Count}; ExpectedFilterCount={expectedFilterCount}");
            _logger.LogInformation("WFP_APPLY; SelectedCount={SelectedCount}; ExpectedFilterCount={ExpectedFilterCount}.", executablePaths.Count, expectedFilterCount);
            var filters = RuntimeStageDiagnostics.Run(
                _logger,
                RuntimeDiagnosticStage.CONNECT_VERIFY_FILTERS,
                "WindowsWfpRuntime.EnumerateAndVerify",
                () =>
                {
                    var committed = _wfp.EnumerateAndVerify(applicationIds);
                    // Rejects the set if the total differs, if any filter is not protocol 6 (TCP),
                    // or if any id lacks exactly four filters. For example, 2 ids need 8 filters
                    // split 4 and 4.
                    if (committed.Count != expectedFilterCount ||
                        committed.Any(filter => filter.IpProtocol != 6) ||
                        applicationIds.Any(id => committed.Count(filter =>
                            string.Equals(filter.ApplicationId, id, StringComparison.OrdinalIgnoreCase)) != 4))
                    {
                        throw new InvalidOperationException("Committed filters did not match the expected multi-app APP_ID/TCP set.");
                    }

                    return committed;
                },
                $"ExpectedFilterCount={expectedFilterCount}; Protocol=TCP; AppCount={applicationIds.Count}");
            ConnectAttemptLog.Write("WFP_APPLY_PASS", $"CommittedFilterCount={filters.Count}; AppCount={applicationIds.Count}");
            ConnectAttemptLog.Write("INTERCEPTION_RULES_READY", $"RuleCount={filters.Count}");
            _logger.LogInformation(
                "ROUTING_ACTIVE; CommittedFilterCount={CommittedFilterCount}; AppCount={AppCount}.",
                filters.Count,
                applicationIds.Count);

            // Components are re-checked after filters are live, in case one exited while WFP was
            // being applied.
            if (mihomoStarted) EnsureRunning(_mihomo.IsRunning, RuntimeStage.Mihomo);
            EnsureRunning(_transparentProxy.IsRunning, RuntimeStage.TransparentProxy);
            EnsureRunning(_driver.IsRunning, RuntimeStage.Driver);
            await RuntimeStageDiagnostics.RunAsync(
                _logger,
                RuntimeDiagnosticStage.CONNECT_VERIFY_NETWORK_STATE,
                "WindowsNetworkConfigurationMonitor.VerifyUnchanged",
                async () =>
                {
                    var current = await _network.CaptureAsync(cancellationToken).ConfigureAwait(false);
                    _network.VerifyUnchanged(baseline, current);
                }).ConfigureAwait(false);

            // On this path the session goes into _active and ProxyBridge is null, the reverse of
            // the bridge path.
            _active = new ActiveRuntime(config, wfpSession, null, executablePaths, applicationIds, filters.Count);
            config = null;
            wfpSession = null;
            // DriverRunning is true because the driver was checked just above.
            // SelectedApplicationId is the first resolved WFP id, not a file name.
            _health = new RuntimeHealthStatus(
                DriverRunning: true,
                MihomoRunning: mihomoStarted && _mihomo.IsRunning,
                TransparentProxyRunning: true,
                CommittedFilterCount: filters.Count,
                SelectedExecutablePath: firstApplicationPath,
                SelectedApplicationId: applicationIds[0],
                TunEnabled: false,
                RouteConfigurationChanged: false,
                DnsConfigurationChanged: false,
                SelectedExecutablePaths: executablePaths,
                SelectedApplicationIds: applicationIds);
        }
        catch (Exception connectFailure)
        {
            // Passes null for the bridge because this path never creates one. The WFP session, if
            // opened, is disposed first.
            try { await CleanupAsync(config, wfpSession, null, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception cleanupFailure)
            {
                _logger.LogError(
                    "Runtime rollback encountered an additional sanitized error; ExceptionType={ExceptionType}; HRESULT={HResult}.",
                    cleanupFailure.GetType().FullName,
                    $"0x{cleanupFailure.HResult:X8}");
            }
            _health = RuntimeHealthStatus.Stopped;
            ExceptionDispatchInfo.Capture(connectFailure).Throw();
            throw;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// With nothing active it still runs CleanupAsync with null arguments. That stops the proxy,
    /// mihomo and driver, and in WfpCallout mode verifies zero filters.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var active = _active;
            // If cleanup throws, _active and _health are left as they were, so a retry sees the
            // same lease and session.
            await CleanupAsync(active?.Config, active?.WfpSession, active?.ProxyBridge, cancellationToken).ConfigureAwait(false);
            _active = null;
            _health = RuntimeHealthStatus.Stopped;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Clears leftovers from every component whatever _active holds. Bridge and WFP leftovers go
    /// before the proxy, mihomo, driver and config store.
    /// </summary>
    public async Task RecoverStartupAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Any failure here is replaced by a StartupRecovery exception without the original
        // attached, and the remaining steps are skipped.
        try
        {
            if (_interceptionFactory is not null)
            {
                await _interceptionFactory.Create(TrafficInterceptionEngineKind.ProxyBridge).CleanupStaleAsync(cancellationToken).ConfigureAwait(false);
            }
            _wfp.CleanupStaleObjects();
            _wfp.VerifyNoFilters();
            await _transparentProxy.CleanupOrphansAsync(cancellationToken).ConfigureAwait(false);
            await _mihomo.CleanupOrphansAsync(cancellationToken).ConfigureAwait(false);
            await _driver.CleanupStaleAsync(cancellationToken).ConfigureAwait(false);
            await _configStore.CleanupStaleAsync(cancellationToken).ConfigureAwait(false);
            _active = null;
            _health = RuntimeHealthStatus.Stopped;
        }
        catch { throw new AppTunnelRuntimeException(RuntimeStage.StartupRecovery); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Removes interception before stopping the services traffic is redirected to. Apart from the
    /// WFP filter check, each step runs even if an earlier one failed, and the first error decides
    /// the final outcome.
    /// </summary>
    private async Task CleanupAsync(
        RuntimeConfigLease? config,
        IWfpRuntimeSession? wfpSession,
        ITrafficInterceptionEngine? proxyBridge,
        CancellationToken cancellationToken)
    {
        // Holds only the first failure; later ones are dropped, and all of them are reported as
        // one Cleanup exception.
        Exception? firstError = null;
        _logger.LogInformation("DISCONNECT_START; Cleaning runtime components.");
        if (proxyBridge is not null)
        {
            await TryCleanupAsync(() => proxyBridge.StopAsync(cancellationToken), error => firstError ??= error).ConfigureAwait(false);
        }
        // Disposing the session is expected to remove its filters. The check that follows confirms
        // this independently.
        TryCleanup(() =>
        {
            wfpSession?.Dispose();
            if (wfpSession is not null) _logger.LogInformation("ROUTING_REMOVED; WFP session disposed.");
        }, ref firstError);

        // WfpCallout mode only. If zero filters cannot be proven even after a retry, it throws
        // before the proxy, mihomo, driver or config are touched. Redirected traffic then still
        // reaches a listener.
        if (_interceptionKind == TrafficInterceptionEngineKind.WfpCallout && !TryEnsureNoCommittedFilters(ref firstError))
        {
            _logger.LogError("Runtime cleanup could not verify zero LOCUST WFP filters; proxy/relay left running to avoid redirect black-hole.");
            throw new AppTunnelRuntimeException(RuntimeStage.Cleanup);
        }

        // Proxy, then mihomo, then driver, then the config lease. The lease is deleted last, after
        // the processes using it have stopped.
        await TryCleanupAsync(() => _transparentProxy.StopAsync(cancellationToken), error => firstError ??= error).ConfigureAwait(false);
        _logger.LogInformation("RUNTIME_STOP; Component=TransparentProxy.");
        await TryCleanupAsync(() => _mihomo.StopAsync(cancellationToken), error => firstError ??= error).ConfigureAwait(false);
        _logger.LogInformation("RUNTIME_STOP; Component=mihomo.");
        // As its name says, only stops the driver if this service owns it; the rule lives in the
        // driver runtime.
        await TryCleanupAsync(() => _driver.StopIfOwnedAsync(cancellationToken), error => firstError ??= error).ConfigureAwait(false);
        if (config is not null)
            await TryCleanupAsync(() => _configStore.DeleteAsync(config, cancellationToken), error => firstError ??= error).ConfigureAwait(false);
        // Reached only after every step was attempted. The caller gets a bare Cleanup stage, and
        // details stay out of the log.
        if (firstError is not null)
        {
            _logger.LogError("Runtime cleanup encountered a sanitized error after filter removal.");
            throw new AppTunnelRuntimeException(RuntimeStage.Cleanup);
        }
    }

    /// <summary>
    /// Verifies, and on failure removes stale objects once and verifies again. Either failure is
    /// recorded into firstError.
    /// </summary>
    private bool TryEnsureNoCommittedFilters(ref Exception? firstError)
    {
        if (TryVerifyNoFilters(ref firstError))
        {
            return true;
        }

        TryCleanup(() => _wfp.CleanupStaleObjects(), ref firstError);
        return TryVerifyNoFilters(ref firstError);
    }

    /// <summary>
    /// Turns the throwing VerifyNoFilters into a bool so cleanup can decide whether to go on.
    /// </summary>
    private bool TryVerifyNoFilters(ref Exception? firstError)
    {
        try
        {
            _wfp.VerifyNoFilters();
            return true;
        }
        catch (Exception error)
        {
            firstError ??= error;
            return false;
        }
    }

    /// <summary>
    /// The task is discarded, so the raising component returns at once and the handler runs when
    /// the gate is free.
    /// </summary>
    private void QueueUnexpectedExit(string componentName)
        => _ = HandleUnexpectedExitAsync(componentName);

    private async Task HandleUnexpectedExitAsync(string componentName)
    {
        // No token: it waits for any connect or disconnect in progress, which may already have
        // handled the exit.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // An exit that arrives after a disconnect, or during a failed connect, finds no
            // session and raises no Faulted.
            if (_active is null) return;
            var active = _active;
            // Cleared before cleanup, so the session is dropped even if cleanup fails.
            _active = null;
            try { await CleanupAsync(active.Config, active.WfpSession, active.ProxyBridge, CancellationToken.None).ConfigureAwait(false); }
            catch (AppTunnelRuntimeException) { }
            _health = RuntimeHealthStatus.Stopped;
        }
        finally { _gate.Release(); }
        // Raised after releasing the gate, so a subscriber can call ConnectAsync or
        // DisconnectAsync without deadlocking.
        Faulted?.Invoke(this, new RuntimeComponentExitedEventArgs(componentName));
    }

    /// <summary>
    /// Converts a false running flag into a stage-tagged failure that rolls the connect back.
    /// </summary>
    private static void EnsureRunning(bool isRunning, RuntimeStage stage)
    {
        if (!isRunning) throw new AppTunnelRuntimeException(stage);
    }

    /// <summary>
    /// Needs at least one path. Duplicates are removed case-insensitively, keeping the first
    /// spelling and order; for example, C:\A\x.exe and c:\a\X.EXE yield one entry.
    /// </summary>
    private static IReadOnlyList<string> CanonicalizeSelectedExecutables(
        IReadOnlyList<string> executablePaths)
    {
        ArgumentNullException.ThrowIfNull(executablePaths);
        if (executablePaths.Count == 0) throw new AppTunnelRuntimeException(RuntimeStage.Validation);

        var canonical = new List<string>(executablePaths.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var executablePath in executablePaths)
        {
            var path = CanonicalizeExistingExecutable(executablePath);
            if (seen.Add(path)) canonical.Add(path);
        }

        if (canonical.Count == 0) throw new AppTunnelRuntimeException(RuntimeStage.Validation);
        return canonical;
    }

    /// <summary>
    /// GetFullPath resolves relative input against the process's current directory, so "tool.exe"
    /// is checked there. The result must end in .exe and exist on disk.
    /// </summary>
    private static string CanonicalizeExistingExecutable(string executablePath)
    {
        var fullPath = Path.GetFullPath(executablePath);
        if (!Path.IsPathFullyQualified(fullPath) ||
            !string.Equals(Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(fullPath))
        {
            throw new AppTunnelRuntimeException(RuntimeStage.Validation);
        }

        return fullPath;
    }

    /// <summary>
    /// Synchronous variant that records into a ref. The async variant takes a callback instead,
    /// because async methods cannot have ref parameters.
    /// </summary>
    private static void TryCleanup(Action action, ref Exception? firstError)
    {
        try { action(); }
        catch (Exception error) { firstError ??= error; }
    }

    /// <summary>
    /// Swallows the step's exception after handing it to recordError, so the next cleanup step
    /// still runs.
    /// </summary>
    private static async Task TryCleanupAsync(Func<Task> action, Action<Exception> recordError)
    {
        try { await action().ConfigureAwait(false); }
        catch (Exception error) { recordError(error); }
    }

    /// <summary>
    /// Exactly one of WfpSession and ProxyBridge is set, depending on the connect path.
    /// ApplicationIds holds WFP ids or file names to match.
    /// </summary>
    private sealed record ActiveRuntime(
        RuntimeConfigLease Config,
        IWfpRuntimeSession? WfpSession,
        ITrafficInterceptionEngine? ProxyBridge,
        IReadOnlyList<string> ExecutablePaths,
        IReadOnlyList<string> ApplicationIds,
        int FilterCount);
}
