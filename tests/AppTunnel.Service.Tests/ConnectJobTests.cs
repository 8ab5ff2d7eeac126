using AppTunnel.Core.Models;
using AppTunnel.Infrastructure.Logging;
using AppTunnel.Infrastructure.Servers;
using AppTunnel.Service.Runtime;
using AppTunnel.Service.Runtime.Interception;
using AppTunnel.Service.Security;
using AppTunnel.TransparentProxy;
using Locust.Gateway.Contracts;
using Microsoft.Extensions.Logging.Abstractions;

namespace AppTunnel.Service.Tests;

/// <summary>
/// The connect/disconnect job through ServiceConnectionCoordinator, DevLocalProxySessionProvider (a temp
/// servers file), AppTunnelRuntimeOrchestrator and the real SecureRuntimeConfigStore; the Windows-bound
/// runtimes (processes, driver, WFP, WMI) are in-test doubles that record their calls.
/// </summary>
public sealed class ConnectJobTests : IDisposable
{
    /// <summary>
    /// Every call runs as this owner. The stranger contexts below differ from it only in the hash,
    /// and they are refused.
    /// </summary>
    private static readonly AuthorizedClientContext Owner = new("owner-hash", 1);
    private readonly string _directory = Directory.CreateTempSubdirectory("apptunnel-runtime-").FullName;
    /// <summary>
    /// All fakes append to this one list, so the ordering assertions see the calls across
    /// components in the order they happened.
    /// </summary>
    private readonly List<string> _calls = [];
    private readonly FakeMihomo _mihomo;
    private readonly FakeProxy _proxy;
    private readonly FakeDriver _driver;
    private readonly FakeWfp _wfp;
    private readonly string _runtimeRoot;
    private readonly string _telemetryPath;
    private readonly string[] _apps;
    private CountingSessions? _sessions;

    public ConnectJobTests()
    {
        _mihomo = new FakeMihomo(_calls);
        _proxy = new FakeProxy(_calls);
        _driver = new FakeDriver(_calls);
        _wfp = new FakeWfp(_calls);
        _runtimeRoot = Path.Combine(_directory, "runtime");
        _telemetryPath = Path.Combine(_directory, "session-traffic.bin");
        // These are real files. The expected "wfp.open 2" and the application count of 2 both come
        // from this two-entry array.
        _apps = new[] { "a.exe", "b.exe" }.Select(name => Path.Combine(_directory, name)).ToArray();
        foreach (var app in _apps) File.WriteAllText(app, "app");
    }

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task OwnerConnectsToTheCatalogServerReadsItsTrafficAndAloneDisconnects()
    {
        var coordinator = CreateCoordinator();
        var connected = await coordinator.ConnectAsync(Request(), Owner, CancellationToken.None);

        Assert.True(connected.Succeeded);
        Assert.Equal((ConnectionState.Connected, "de-1", 2), (connected.Status.State, connected.Status.ActiveServerId, connected.Status.SelectedApplicationCount));
        // Stale WFP objects are cleaned up before anything starts, and filters are opened last.
        // 4242 is FakeProxy.ProcessId; no fake sets 57892, so the orchestrator supplies that port.
        Assert.Equal(["wfp.cleanup", "mihomo.start", "proxy.start WfpRedirect", "driver.start", "driver.configure 4242:57892", "wfp.open 2"], _calls);
        // Assert.Single fails if a config from an earlier session is still on disk. The request's
        // host is empty, so the host and password found here must come from the servers file.
        var config = File.ReadAllText(Assert.Single(Directory.GetFiles(_runtimeRoot, "*.yaml", SearchOption.AllDirectories)));
        Assert.Contains("server: \"upstream.test\"", config);
        Assert.Contains("password: \"secret\"", config);

        // Traffic is written straight to the telemetry file, and GetStatus must pick it up for the
        // same session.
        SessionTrafficSnapshot.Write(_telemetryPath, 1500, 64000);
        var status = coordinator.GetStatus();
        Assert.Equal((connected.Status.SessionId, 1500L, 64000L), (status.SessionId, status.BytesUploaded, status.BytesDownloaded));

        // This disconnect carries no session id. The refusal must leave every component running.
        var stranger = await coordinator.DisconnectAsync(new DisconnectRequest(), new AuthorizedClientContext("other-hash", 1), CancellationToken.None);
        Assert.Equal((ServiceErrorCode.Unauthorized, ConnectionState.Connected), (stranger.Error?.Code, stranger.Status.State));
        Assert.True(_proxy.IsRunning && _mihomo.IsRunning);

        // Clear the list so that only teardown calls are compared.
        _calls.Clear();
        var disconnected = await coordinator.DisconnectAsync(new DisconnectRequest { SessionId = status.SessionId }, Owner, CancellationToken.None);

        Assert.True(disconnected.Succeeded);
        Assert.Equal(ConnectionState.Disconnected, disconnected.Status.State);
        // Filters close first and the driver stops last.
        Assert.Equal(["wfp.close", "proxy.stop", "mihomo.stop", "driver.stop"], _calls);
        Assert.Empty(Directory.GetDirectories(_runtimeRoot));
        // Disconnect resets the telemetry file to zero so the next session starts from 0 bytes.
        Assert.Equal(SessionTrafficSnapshot.Zero, SessionTrafficSnapshot.Read(_telemetryPath));
    }

    [Fact]
    public async Task ComponentFailureFaultsTheConnectLeavesNothingRunningAndTheNextConnectRecovers()
    {
        var coordinator = CreateCoordinator();
        // The driver starts after mihomo and the proxy, so this failure checks that both of them
        // are rolled back.
        _driver.FailStart = true;

        var failed = await coordinator.ConnectAsync(Request(), Owner, CancellationToken.None);

        Assert.False(failed.Succeeded);
        Assert.Equal((ConnectionState.Faulted, ServiceErrorCode.ConnectionFailed), (failed.Status.State, failed.Error?.Code));
        Assert.False(_mihomo.IsRunning || _proxy.IsRunning || _driver.IsRunning);
        Assert.Empty(Directory.GetDirectories(_runtimeRoot));

        // Reconnecting after a fault must work without any manual reset.
        _driver.FailStart = false;
        var connected = await coordinator.ConnectAsync(Request(), Owner, CancellationToken.None);
        Assert.Equal(ConnectionState.Connected, connected.Status.State);
        Assert.True(_driver.IsRunning);
    }

    [Fact]
    public async Task DisconnectDuringAConnectThatStillSucceedsEndsDisconnectedAndReleasesTheSession()
    {
        var coordinator = CreateCoordinator();
        // Hold keeps driver StartAsync pending after it has set IsRunning, which leaves the
        // connect in flight.
        _driver.Hold = new TaskCompletionSource();
        var connecting = coordinator.ConnectAsync(Request(), Owner, CancellationToken.None);
        // Polls for at most 500 × 10 ms = 5 s until the driver reports running.
        for (var wait = 0; wait < 500 && !_driver.IsRunning; wait++) await Task.Delay(10);

        // This disconnect is queued while the connect is still pending. The hold is released only
        // afterwards.
        var disconnecting = coordinator.DisconnectAsync(new DisconnectRequest(), Owner, CancellationToken.None);
        _driver.Hold.SetResult();

        // The connect itself reports success, but the queued disconnect decides the final state
        // and releases the session exactly once.
        Assert.True((await connecting).Succeeded);
        Assert.Equal(ConnectionState.Disconnected, (await disconnecting).Status.State);
        Assert.Equal(ConnectionState.Disconnected, coordinator.GetStatus().State);
        Assert.Equal(1, _sessions!.Released);
        Assert.False(_proxy.IsRunning);
    }

    [Fact]
    public async Task DisconnectThatCannotRemoveTheFiltersReleasesTheSessionAndTheNextConnectFinishesTheCleanup()
    {
        var coordinator = CreateCoordinator();
        await coordinator.ConnectAsync(Request(), Owner, CancellationToken.None);
        // The close throws after it has been recorded and before the filter ids are cleared, so
        // the filters stay behind.
        _wfp.FailClose = true;

        var failed = await coordinator.DisconnectAsync(new DisconnectRequest(), Owner, CancellationToken.None);

        Assert.Equal((ConnectionState.Faulted, ServiceErrorCode.DisconnectionFailed), (failed.Status.State, failed.Error?.Code));
        // The session is released even though teardown failed.
        Assert.Equal(1, _sessions!.Released);
        _wfp.FailClose = false;
        var reconnected = await coordinator.ConnectAsync(Request(), Owner, CancellationToken.None);
        Assert.Equal(ConnectionState.Connected, reconnected.Status.State);
        // Only one directory may remain, the new session's, so the reconnect also removed the
        // failed session's directory.
        Assert.Single(Directory.GetDirectories(_runtimeRoot));
    }

    [Fact]
    public async Task GatewayConnectGivesTransparentProxyASessionFileItCanRead()
    {
        var orchestrator = Create(TrafficInterceptionEngineKind.WfpCallout);
        var expires = DateTimeOffset.UtcNow.AddHours(1);
        using var gateway = new GatewayRuntimeSession("backend-1", "gw-session-1", "de", "gateway.test", 7443, expires, "gw-token-1", GatewayTransportSecurity.Tls, "gateway.test");

        // Gateway mode passes no server (null!) and must not start mihomo.
        await orchestrator.ConnectAsync(
            new RuntimeConnectParameters(Guid.NewGuid(), null!, _apps, OutboundRelayMode.LocustGateway, gateway),
            CancellationToken.None);

        Assert.DoesNotContain("mihomo.start", _calls);
        var options = _proxy.Options!;
        Assert.Equal(("gateway.test", 7443, GatewayTransportSecurity.Tls), (options.GatewayHost, options.GatewayPort, options.GatewayTransportSecurity));
        // The proxy gets only a file path, so the test reads the token back through the same
        // loader the proxy uses.
        var material = GatewaySessionMaterial.LoadFromFile(options.GatewaySessionFilePath!);
        Assert.Equal(("gw-session-1", "gw-token-1", expires), (material.GatewaySessionId, material.GatewayToken, material.ExpiresAtUtc));

        await orchestrator.DisconnectAsync(CancellationToken.None);
        // The session file holds the gateway token and must be gone once disconnect returns.
        Assert.False(File.Exists(options.GatewaySessionFilePath));
    }

    [Fact]
    public async Task ProxyBridgeConnectPointsInterceptionAtTheLocalSocksFrontend()
    {
        var engine = new FakeInterception(_calls);
        var orchestrator = Create(TrafficInterceptionEngineKind.ProxyBridge, engine);
        await orchestrator.ConnectAsync(new RuntimeConnectParameters(Guid.NewGuid(), Server(), _apps), CancellationToken.None);

        // In ProxyBridge mode there is no WFP cleanup or driver start. The proxy listens as
        // SOCKS5, and interception gets the app count and the pid:port.
        Assert.Equal(["mihomo.start", "proxy.start Socks5", "interception.start 2 4242:57892"], _calls);
        _calls.Clear();
        await orchestrator.DisconnectAsync(CancellationToken.None);
        // driver.stop still appears here even though the driver was never started.
        Assert.Equal(["interception.stop", "proxy.stop", "mihomo.stop", "driver.stop"], _calls);
    }

    [Fact]
    public async Task UnexpectedComponentExitTearsDownTheSessionAndRaisesFaulted()
    {
        var orchestrator = Create(TrafficInterceptionEngineKind.WfpCallout);
        var faulted = new TaskCompletionSource<string>();
        orchestrator.Faulted += (_, e) => faulted.TrySetResult(e.ComponentName);
        await orchestrator.ConnectAsync(new RuntimeConnectParameters(Guid.NewGuid(), Server(), _apps), CancellationToken.None);

        // Exit raises ExitedUnexpectedly without a stop call, as a crash would.
        _proxy.Exit();

        // The 5 s timeout keeps the test from hanging if Faulted is never raised.
        Assert.Equal("TransparentProxy", await faulted.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Contains("wfp.close", _calls);
        Assert.False(_mihomo.IsRunning);
        Assert.Empty(Directory.GetDirectories(_runtimeRoot));
    }

    private AppTunnelRuntimeOrchestrator Create(TrafficInterceptionEngineKind kind, FakeInterception? engine = null)
    {
        // This redirects the static connect log into the temp directory, which Dispose deletes.
        ConnectAttemptLog.UsePath(Path.Combine(_directory, "connect.log"));
        return new AppTunnelRuntimeOrchestrator(
            new SecureRuntimeConfigStore(_runtimeRoot), _mihomo, _proxy, _driver, _wfp,
            engine, kind,
            new FakeNetwork(), NullLogger<AppTunnelRuntimeOrchestrator>.Instance);
    }

    private ServiceConnectionCoordinator CreateCoordinator()
    {
        var servers = Path.Combine(_directory, "servers.local.json");
        // This is the only catalog entry. Request() asks for "de-1", which has to match it.
        File.WriteAllText(servers, """[{"id":"de-1","name":"Germany","host":"upstream.test","port":1080,"username":"user","password":"secret"}]""");
        return new ServiceConnectionCoordinator(
            Create(TrafficInterceptionEngineKind.WfpCallout),
            _sessions = new CountingSessions(new DevLocalProxySessionProvider(new JsonServerCatalog(servers))),
            NullLogger<ServiceConnectionCoordinator>.Instance,
            _telemetryPath);
    }

    private ConnectRequest Request() => new()
    {
        Server = new ServerConnection { Id = "de-1", Host = string.Empty },
        SelectedApplications = [.. _apps.Select(app => new SelectedApplication { ExecutablePath = app })],
    };

    private static ServerConnection Server() => new()
    {
        Id = "de-1", Host = "upstream.test", Port = 1080, Username = "user", Password = "secret"
    };

    private static Task Record(List<string> calls, string call, Action change)
    {
        calls.Add(call);
        change();
        return Task.CompletedTask;
    }

    private sealed class FakeMihomo(List<string> calls) : IMihomoRuntime
    {
        /// <summary>
        /// Never raised. The empty accessors let the orchestrator subscribe.
        /// </summary>
        public event EventHandler? ExitedUnexpectedly { add { } remove { } }
        public bool IsRunning { get; private set; }
        public Task StartAsync(RuntimeConfigLease config, ServerConnection server, CancellationToken cancellationToken)
            => Record(calls, "mihomo.start", () => IsRunning = File.Exists(config.ConfigPath));
        public Task StopAsync(CancellationToken cancellationToken) => Record(calls, "mihomo.stop", () => IsRunning = false);
        public Task CleanupOrphansAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed class FakeProxy(List<string> calls) : ITransparentProxyRuntime
    {
        public event EventHandler? ExitedUnexpectedly;
        public bool IsRunning { get; private set; }
        public int ProcessId => 4242;
        public TransparentProxyStartOptions? Options { get; private set; }
        public Task StartAsync(string selectedExecutablePath, TransparentProxyStartOptions startOptions, CancellationToken cancellationToken)
            => Record(calls, $"proxy.start {startOptions.InboundMode}", () => (Options, IsRunning) = (startOptions, true));
        public Task StopAsync(CancellationToken cancellationToken) => Record(calls, "proxy.stop", () => IsRunning = false);
        public Task CleanupOrphansAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public void Exit()
        {
            IsRunning = false;
            ExitedUnexpectedly?.Invoke(this, EventArgs.Empty);
        }
    }

    private sealed class FakeDriver(List<string> calls) : IDriverRuntime
    {
        public bool FailStart { get; set; }
        public TaskCompletionSource? Hold { get; set; }
        public bool IsRunning { get; private set; }
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // Throws before recording, so a failed start leaves no "driver.start" entry and
            // IsRunning stays false.
            if (FailStart) throw new InvalidOperationException("The AppTunnel WFP callout driver service did not start.");
            await Record(calls, "driver.start", () => IsRunning = true);
            // Waits only after IsRunning is true, so the test can detect that the start is
            // underway.
            if (Hold is not null) await Hold.Task;
        }
        public Task ConfigureProxyAsync(int proxyProcessId, int proxyPort, CancellationToken cancellationToken)
            => Record(calls, $"driver.configure {proxyProcessId}:{proxyPort}", () => { });
        public Task StopIfOwnedAsync(CancellationToken cancellationToken) => Record(calls, "driver.stop", () => IsRunning = false);
        public Task CleanupStaleAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed class FakeWfp(List<string> calls) : IWfpRuntime, IWfpRuntimeSession
    {
        private IReadOnlyList<string> _ids = [];

        public bool FailClose { get; set; }

        /// <summary>
        /// Lowercasing keeps application ids deterministic for the filter check.
        /// </summary>
        public string ResolveApplicationId(string executablePath) => executablePath.ToLowerInvariant();

        public IReadOnlyList<string> CleanupStaleObjects()
        {
            calls.Add("wfp.cleanup");
            return [];
        }

        public IWfpRuntimeSession OpenSession(IReadOnlyList<string> executablePaths)
        {
            calls.Add($"wfp.open {executablePaths.Count}");
            _ids = executablePaths.Select(ResolveApplicationId).ToArray();
            return this;
        }

        public IReadOnlyList<CommittedWfpFilter> EnumerateAndVerify(IReadOnlyList<string> expectedApplicationIds)
            => _ids.SelectMany(id => Enumerable.Range(0, 4).Select(_ =>
                new CommittedWfpFilter(Guid.NewGuid(), Guid.Empty, Guid.Empty, Guid.Empty, 0, Guid.Empty, 0, id, 6))).ToArray();

        public void VerifyNoFilters()
        {
            // Throws while any filter ids remain. Only a successful Dispose clears them.
            if (_ids.Count != 0) throw new InvalidOperationException("filters remain");
        }

        /// <summary>
        /// The throw happens inside the change delegate, after "wfp.close" has been recorded, so
        /// the failed close still shows in the call list.
        /// </summary>
        public void Dispose() => Record(calls, "wfp.close", () => _ids = FailClose ? throw new InvalidOperationException("close failed") : []);
    }

    private sealed class CountingSessions(IProxySessionProvider inner) : IProxySessionProvider
    {
        public int Released { get; private set; }
        public Task<ProxyRuntimeSession> AcquireSessionAsync(string countryId, string? accountSessionToken = null, CancellationToken cancellationToken = default)
            => inner.AcquireSessionAsync(countryId, accountSessionToken, cancellationToken);
        public Task ReleaseSessionAsync(string sessionId, CancellationToken cancellationToken = default)
        {
            // Counted before delegating, so a release whose inner call fails is still counted.
            Released++;
            return inner.ReleaseSessionAsync(sessionId, cancellationToken);
        }
        public Task RenewVpnLeaseAsync(string accountSessionToken, CancellationToken cancellationToken = default)
            => inner.RenewVpnLeaseAsync(accountSessionToken, cancellationToken);
    }

    private sealed class FakeNetwork : INetworkConfigurationMonitor
    {
        public Task<NetworkConfigurationSnapshot> CaptureAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(new NetworkConfigurationSnapshot(["0.0.0.0/0 via gw"], ["dns"]));
        public void VerifyUnchanged(NetworkConfigurationSnapshot baseline, NetworkConfigurationSnapshot current) { }
    }

    private sealed class FakeInterception(List<string> calls) : ITrafficInterceptionEngine, ITrafficInterceptionEngineFactory
    {
        public string EngineName => "fake";
        public TrafficInterceptionEngineKind Kind => TrafficInterceptionEngineKind.ProxyBridge;
        public bool RequiresWfpCalloutDriver => false;
        public bool IsRunning { get; private set; }
        public int ActiveRuleCount => 1;
        /// <summary>
        /// Returns itself so the test drives and inspects the same instance the orchestrator uses.
        /// </summary>
        public ITrafficInterceptionEngine Create(TrafficInterceptionEngineKind kind) => this;
        public Task StartAsync(TrafficInterceptionStartRequest request, CancellationToken cancellationToken) => Record(calls,
            $"interception.start {request.SelectedExecutablePaths.Count} {request.TransparentProxyProcessId}:{request.LocalSocksPort}", () => IsRunning = true);
        public Task StopAsync(CancellationToken cancellationToken) => Record(calls, "interception.stop", () => IsRunning = false);
        public Task CleanupStaleAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
