/*
 * Coordinates one VPN-style tunnel session at a time: it validates a connect request, acquires a
 * proxy session from the provider, starts the runtime with either gateway or direct SOCKS
 * parameters, probes the channel in gateway mode, and then publishes a Connected status. Every
 * piece of mutable state (status, owner, active proxy session, stopwatch, cancellation sources,
 * in-flight connect task, account token) is guarded by one lock object, and most transitions apply
 * only when the stored owner's runtime session id still matches the id that started the work.
 * After a successful connect, two background loops run: a channel health probe and a lease
 * heartbeat. Either loop can tear the session down into Faulted. Runtime fault events and
 * DisconnectAsync share the same release-proxy, disconnect-runtime and reset-status helpers.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using AppTunnel.Core.Models;
using AppTunnel.Core.Validation;
using AppTunnel.Infrastructure.Logging;
using AppTunnel.Service.Runtime;
using AppTunnel.Service.Security;
using AppTunnel.Service.Security.Api;
using AppTunnel.TransparentProxy;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;
using System.Linq;

namespace AppTunnel.Service;

/// <summary>
/// Implements IServiceConnectionManager. Callers see state only through ServiceOperationResult
/// values and GetStatus snapshots, never through the fields directly.
/// </summary>
public sealed class ServiceConnectionCoordinator : IServiceConnectionManager
{
    /// <summary>
    /// The runtime that actually installs and removes the tunnel. Its Faulted event is subscribed
    /// in the constructor so component exits move the status to Faulted.
    /// </summary>
    private readonly IAppTunnelRuntimeOrchestrator _runtime;
    /// <summary>
    /// Acquires, releases and renews proxy sessions against the backend. It is used by connect,
    /// every release helper and the lease heartbeat loop.
    /// </summary>
    private readonly IProxySessionProvider _proxySessionProvider;
    private readonly ILogger<ServiceConnectionCoordinator> _logger;
    /// <summary>
    /// Single monitor guarding every mutable field below. Monitor locks are re-entrant, so helpers
    /// such as GetStatus or StopChannelHealthMonitor can be called while it is already held on the
    /// same thread.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// File path that SessionTrafficSnapshot reads byte counters from and that ResetTrafficFile
    /// zeroes on every session start, fault or reset.
    /// </summary>
    private readonly string _telemetryPath;
    /// <summary>
    /// Stored status without live counters; SnapshotStatus adds elapsed time and traffic when the
    /// state is Connected or Disconnecting.
    /// </summary>
    private RuntimeStatus _status = RuntimeStatus.DisconnectedStatus();
    /// <summary>
    /// Identifies who started the current session and with which runtime session id. The id is the
    /// key that lets stale connect attempts or loops skip state changes that belong to a newer
    /// session.
    /// </summary>
    private SessionOwner? _owner;
    /// <summary>
    /// Proxy session handed to the runtime. It is set only after the owner check in
    /// ConnectCoreAsync, and it is cleared by whichever release path runs first.
    /// </summary>
    private ProxyRuntimeSession? _activeProxySession;
    private Stopwatch? _sessionStopwatch;
    /// <summary>
    /// Linked to the caller's token in ConnectAsync so DisconnectAsync can cancel an in-flight
    /// connect. It is disposed and nulled by AwaitConnectAndClearAsync.
    /// </summary>
    private CancellationTokenSource? _connectCts;
    /// <summary>
    /// Non-null while a connect is running. ConnectAsync uses it to reject a second concurrent
    /// connect, and DisconnectAsync uses it to await cancellation.
    /// </summary>
    private Task<ServiceOperationResult>? _inFlightConnect;
    private CancellationTokenSource? _channelHealthCts;
    /// <summary>
    /// Consecutive failed health probes. The loop updates it with Interlocked outside the lock, and
    /// the stop helpers reset it to zero.
    /// </summary>
    private int _channelHealthFailures;
    private CancellationTokenSource? _leaseHeartbeatCts;
    /// <summary>
    /// Consecutive non-entitlement lease renewal failures; the heartbeat faults the session when
    /// this reaches 2.
    /// </summary>
    private int _leaseHeartbeatFailures;
    /// <summary>
    /// Account token captured after a successful acquire and read by StartLeaseHeartbeat. A null or
    /// whitespace value means no heartbeat is started.
    /// </summary>
    private string? _activeAccountSessionToken;

    /// <summary>
    /// Convenience overload that uses the default telemetry file location from
    /// SessionTrafficSnapshot.
    /// </summary>
    public ServiceConnectionCoordinator(
        IAppTunnelRuntimeOrchestrator runtime,
        IProxySessionProvider proxySessionProvider,
        ILogger<ServiceConnectionCoordinator> logger)
        : this(runtime, proxySessionProvider, logger, SessionTrafficSnapshot.ResolveDefaultPath())
    {
    }

    public ServiceConnectionCoordinator(
        IAppTunnelRuntimeOrchestrator runtime,
        IProxySessionProvider proxySessionProvider,
        ILogger<ServiceConnectionCoordinator> logger,
        string telemetryPath)
    {
        _runtime = runtime;
        _proxySessionProvider = proxySessionProvider;
        _logger = logger;
        _telemetryPath = telemetryPath;
        // Subscription lasts for the coordinator's lifetime. OnRuntimeFaulted may therefore run on
        // the runtime's thread concurrently with connect or disconnect, which is why it takes the
        // lock.
        _runtime.Faulted += OnRuntimeFaulted;
    }

    /// <summary>
    /// Entry point for connecting. It first recovers a Faulted status left by an earlier session,
    /// then registers exactly one in-flight connect under the lock. Any state other than
    /// Disconnected, or any in-flight attempt, is rejected with InvalidState.
    /// </summary>
    public async Task<ServiceOperationResult> ConnectAsync(ConnectRequest request, AuthorizedClientContext client, CancellationToken cancellationToken)
    {
        // The caller-supplied attempt id is kept so service log lines can be correlated with the
        // client; otherwise a fresh one is generated for this attempt.
        var connectAttemptId = request.ConnectAttemptId ?? Guid.NewGuid();
        ConnectAttemptLog.UsePath(ConnectAttemptLog.ServiceLogPath);
        ConnectAttemptLog.AttemptId = connectAttemptId;
        var recoverFromFaulted = false;
        ConnectionState stateBefore;
        lock (_sync)
        {
            stateBefore = _status.State;
            // Recovery only applies when no connect is running. A Faulted state produced by an
            // in-flight attempt is left for that attempt to finish.
            recoverFromFaulted = _status.State == ConnectionState.Faulted && _inFlightConnect is null;
        }

        ConnectAttemptLog.Write(
            "CONNECT_COMMAND_BEGIN",
            $"SERVICE_STATE_BEFORE={stateBefore}; " +
            $"InFlight={_inFlightConnect is not null}");

        if (recoverFromFaulted)
        {
            ConnectAttemptLog.Write("FAULTED_RECOVERY_BEGIN", $"PreviousState={stateBefore}");
            _logger.LogInformation(
                "CONNECT_STATE_RECOVER; PreviousState=Faulted; Action=CleanupAndResetToDisconnected.");
            try
            {
                // Runtime teardown is attempted before resetting status, so a new connect starts
                // from a stopped runtime. Cancellation propagates to the caller, while other
                // failures are only logged and recovery continues.
                await EnsureRuntimeDisconnectedAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                ConnectAttemptLog.Fail(
                    "FAULTED_RECOVERY_CLEANUP",
                    ex,
                    stateBefore.ToString(),
                    null);
                _logger.LogWarning(
                    ex,
                    "CONNECT_STATE_RECOVER_CLEANUP_WARN; ExceptionType={ExceptionType}.",
                    ex.GetType().FullName);
            }

            lock (_sync)
            {
                // Re-checked after the await, because a disconnect, fault or new connect may have
                // changed the state meanwhile. Only a still-Faulted, idle coordinator is reset to
                // Disconnected, and the owner is dropped.
                if (_status.State == ConnectionState.Faulted && _inFlightConnect is null)
                {
                    _owner = null;
                    ClearSessionClock();
                    ResetTrafficFile();
                    _status = RuntimeStatus.DisconnectedStatus();
                }
            }

            ConnectAttemptLog.Write("FAULTED_RECOVERY_END", $"SERVICE_STATE_AFTER={GetStatus().State}");
        }

        Task<ServiceOperationResult> connectTask;
        lock (_sync)
        {
            // Covers Connecting, Connected, Disconnecting, a Faulted state that recovery did not
            // clear, and the window where another caller already registered a connect.
            if (_status.State != ConnectionState.Disconnected || _inFlightConnect is not null)
            {
                ConnectAttemptLog.Fail(
                    "INVALID_STATE",
                    null,
                    _status.State.ToString(),
                    $"InFlight={_inFlightConnect is not null}; RejectedBeforeConnectCore=true");
                _logger.LogWarning(
                    "CONNECT_REJECTED_INVALID_STATE; CurrentState={CurrentState}; InFlight={InFlight}.",
                    _status.State,
                    _inFlightConnect is not null);
                return ServiceOperationResult.Failure(SnapshotStatus(), ServiceErrorCode.InvalidState);
            }

            // Linked source: either the caller's token or DisconnectAsync's explicit Cancel stops
            // the attempt.
            _connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // ConnectCoreAsync runs synchronously up to its first incomplete await, so its
            // validation and the switch to Connecting happen while this lock is still held. For
            // example, a request that fails validation yields an already completed task here, and
            // AwaitConnectAndClearAsync then clears it immediately.
            connectTask = ConnectCoreAsync(request, client, _connectCts.Token);
            _inFlightConnect = connectTask;
        }

        return await AwaitConnectAndClearAsync(connectTask).ConfigureAwait(false);
    }

    /// <summary>
    /// Awaits the registered attempt and always unregisters it, even when it throws or is
    /// cancelled, so a later ConnectAsync is not rejected as in flight.
    /// </summary>
    private async Task<ServiceOperationResult> AwaitConnectAndClearAsync(Task<ServiceOperationResult> connectTask)
    {
        try
        {
            return await connectTask.ConfigureAwait(false);
        }
        finally
        {
            lock (_sync)
            {
                // Only clears the fields if they still belong to this task. This prevents
                // disposing a newer attempt's cancellation source.
                if (ReferenceEquals(_inFlightConnect, connectTask))
                {
                    _inFlightConnect = null;
                    _connectCts?.Dispose();
                    _connectCts = null;
                }
            }
        }
    }

    /// <summary>
    /// Performs the full connect pipeline for one attempt. Every failure branch releases the proxy
    /// session, stops the runtime and sets Faulted or Disconnected for this runtime session id
    /// only, then returns a failure result rather than throwing. Cancellation is the exception: it
    /// resets to Disconnected and rethrows.
    /// </summary>
    private async Task<ServiceOperationResult> ConnectCoreAsync(
        ConnectRequest request,
        AuthorizedClientContext client,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Runtime stage entered; Stage={Stage}; SourceMethod={SourceMethod}; SafeContext=SelectedApplicationCount:{SelectedApplicationCount}.",
            RuntimeDiagnosticStage.CONNECT_VALIDATE_REQUEST,
            "ServiceConnectionCoordinator.ConnectAsync",
            request.SelectedApplications.Count);

        // The normalized request, not the raw one, is used for all later steps.
        var validation = ConnectRequestValidator.ValidateAndNormalize(request);
        if (!validation.IsValid)
        {
            ConnectAttemptLog.Fail(
                "CONNECT_VALIDATE_REQUEST",
                null,
                GetStatus().State.ToString(),
                $"ErrorCode={ServiceErrorCode.InvalidRequest}");
            _logger.LogWarning(
                "Runtime stage failed; Stage={Stage}; SourceMethod={SourceMethod}; ExceptionType=ValidationFailure; ErrorCode={ErrorCode}; SanitizedError=Connect request validation failed.",
                RuntimeDiagnosticStage.CONNECT_VALIDATE_REQUEST,
                "ServiceConnectionCoordinator.ConnectAsync",
                ServiceErrorCode.InvalidRequest);
            return ServiceOperationResult.Failure(GetStatus(), ServiceErrorCode.InvalidRequest);
        }

        var normalized = validation.NormalizedRequest!;
        var selectedApplicationCount = normalized.SelectedApplications.Count;
        // Separate guard so a request that normalizes to an empty selection is rejected even if
        // the validator accepted it.
        if (selectedApplicationCount < 1)
        {
            _logger.LogWarning(
                "Runtime stage failed; Stage={Stage}; SourceMethod={SourceMethod}; ExceptionType=ValidationFailure; ErrorCode={ErrorCode}; SanitizedError=At least one selected application is required.",
                RuntimeDiagnosticStage.CONNECT_VALIDATE_REQUEST,
                "ServiceConnectionCoordinator.ConnectAsync",
                ServiceErrorCode.InvalidRequest);
            return ServiceOperationResult.Failure(GetStatus(), ServiceErrorCode.InvalidRequest);
        }

        _logger.LogInformation(
            "Runtime stage succeeded; Stage={Stage}; SourceMethod={SourceMethod}.",
            RuntimeDiagnosticStage.CONNECT_VALIDATE_REQUEST,
            "ServiceConnectionCoordinator.ConnectAsync");

        // New id per attempt; the owner record, every fault helper and both background loops
        // compare against it.
        var runtimeSessionId = Guid.NewGuid();
        var safeServerId = SanitizeMetadata(normalized.Server.Id);
        lock (_sync)
        {
            // Status must still be Disconnected; otherwise the attempt ends with InvalidState
            // before any session is acquired.
            if (_status.State != ConnectionState.Disconnected)
            {
                return ServiceOperationResult.Failure(SnapshotStatus(), ServiceErrorCode.InvalidState);
            }

            // Clears the previous stopwatch and zeroes the traffic file, so counters read during
            // the new session start from 0.
            ResetSessionTelemetry();
            // Ownership is bound to the client's SID hash and client session id. DisconnectAsync
            // later requires the same pair.
            _owner = new SessionOwner(runtimeSessionId, client.SidHash, client.SessionId, safeServerId);
            _status = new RuntimeStatus
            {
                State = ConnectionState.Connecting,
                SessionId = runtimeSessionId,
                SelectedApplicationCount = selectedApplicationCount
            };
        }

        _logger.LogInformation(
            "Real runtime Connect starting; SessionId={SessionId}; CountryId={CountryId}; SelectedApplicationCount={SelectedApplicationCount}; ClientSidHash={ClientSidHash}.",
            runtimeSessionId,
            safeServerId,
            selectedApplicationCount,
            client.SidHash);

        ProxyRuntimeSession? proxySession = null;
        var runtimeConnectStarted = false;
        try
        {
                var authContext = normalized.AccountSessionToken;
                ConnectAttemptLog.Write(
                    "AUTH_CONTEXT_RECEIVED",
                    $"HasAccountSession={!string.IsNullOrEmpty(authContext)}; " +
                    $"ServerId={safeServerId}");
                ConnectAttemptLog.Write("ACCOUNT_SESSION_REQUEST_BEGIN", $"ServerId={safeServerId}");
                ConnectAttemptLog.Write("BACKEND_VPN_SESSION_BEGIN", $"ServerId={safeServerId}");
                // The first real network step; it can throw LocustVpnAcquireException, which the
                // general catch below maps to specific error codes.
                proxySession = await _proxySessionProvider
                    .AcquireSessionAsync(normalized.Server.Id, normalized.AccountSessionToken, cancellationToken)
                    .ConfigureAwait(false);
                lock (_sync)
                {
                    // Recorded only after acquisition succeeded. Blank tokens become null, so
                    // StartLeaseHeartbeat later skips the heartbeat for this session.
                    _activeAccountSessionToken = string.IsNullOrWhiteSpace(normalized.AccountSessionToken)
                        ? null
                        : normalized.AccountSessionToken;
                }
                ConnectAttemptLog.Write(
                    "ACCOUNT_SESSION_REQUEST_PASS",
                    $"ServerId={SanitizeMetadata(proxySession.ServerId)}");
                ConnectAttemptLog.Write(
                    "BACKEND_VPN_SESSION_PASS",
                    $"RelayMode={proxySession.RelayMode}");

                var gateway = proxySession.GatewaySession;
                if (gateway is not null)
                {
                    ConnectAttemptLog.Write(
                        "GATEWAY_ENDPOINT",
                        $"host={gateway.GatewayHost}; port={gateway.GatewayPort}; " +
                        $"tls={gateway.TransportSecurity}; TlsServerName={gateway.TlsServerName ?? string.Empty}");
                }

                // An already expired session is released and the runtime stopped before faulting
                // with the default ConnectionFailed code. The runtime has not been started yet at
                // this point.
                if (proxySession.IsExpired())
                {
                    await ReleaseActiveProxySessionAsync(runtimeSessionId, proxySession, CancellationToken.None).ConfigureAwait(false);
                    await EnsureRuntimeDisconnectedAsync().ConfigureAwait(false);
                    _logger.LogError(
                        "Real runtime Connect failed; SessionId={SessionId}; Reason=gateway_session_expired.",
                        runtimeSessionId);
                    return SetConnectionFault(runtimeSessionId);
                }

                var effectiveServerId = SanitizeMetadata(proxySession.ServerId);
                lock (_sync)
                {
                    // The backend may return a different server id than requested. The owner is
                    // updated with it, and the session becomes active, only if this attempt still
                    // owns the coordinator.
                    if (_owner?.RuntimeSessionId == runtimeSessionId)
                    {
                        _owner = _owner with { ServerId = effectiveServerId };
                        _activeProxySession = proxySession;
                    }
                }

                var applicationPaths = normalized.SelectedApplications
                    .Select(application => application.ExecutablePath)
                    .ToArray();
                RuntimeConnectParameters runtimeParameters;
                // Gateway relay passes the gateway session and no server. Every other relay mode
                // is turned into a socks5 ServerConnection built from the proxy host, port and
                // credentials and sent as DirectSocks.
                if (proxySession.RelayMode == OutboundRelayMode.LocustGateway)
                {
                    var gatewaySession = proxySession.GatewaySession
                        ?? throw new InvalidOperationException("Gateway relay session is missing GatewayRuntimeSession.");
                    runtimeParameters = new RuntimeConnectParameters(
                        runtimeSessionId,
                        null,
                        applicationPaths,
                        RelayMode: OutboundRelayMode.LocustGateway,
                        GatewaySession: gatewaySession);
                }
                else
                {
                    var effectiveServer = new ServerConnection
                    {
                        Id = proxySession.ServerId,
                        Type = "socks5",
                        Host = proxySession.ProxyHost,
                        Port = proxySession.ProxyPort,
                        Username = proxySession.Username,
                        Password = proxySession.Password
                    };
                    runtimeParameters = new RuntimeConnectParameters(
                        runtimeSessionId,
                        Server: effectiveServer,
                        SelectedExecutablePaths: applicationPaths,
                        RelayMode: OutboundRelayMode.DirectSocks,
                        GatewaySession: null);
                }
                // Set just before the runtime call so the cancellation handler knows whether
                // runtime teardown is needed.
                runtimeConnectStarted = true;

                ConnectAttemptLog.Write(
                    "RUNTIME_PREPARE_BEGIN",
                    $"SessionId={runtimeSessionId:N}");
                await _runtime.ConnectAsync(runtimeParameters, cancellationToken).ConfigureAwait(false);
                ConnectAttemptLog.Write(
                    "RUNTIME_PREPARE_PASS",
                    $"SessionId={runtimeSessionId:N}");

                // The end-to-end probe runs only in gateway mode. It goes through the local
                // transparent proxy on the loopback address and the runtime's listen port, so it
                // exercises the path the selected applications will use.
                if (proxySession.RelayMode == OutboundRelayMode.LocustGateway
                    && proxySession.GatewaySession is { } tunnelGateway)
                {
                    ConnectAttemptLog.Write(
                        "CHANNEL_PROBE_BEGIN",
                        $"SessionId={runtimeSessionId:N}; " +
                        $"ChannelId={SanitizeMetadata(proxySession.ServerId)}; " +
                        $"CountryId={SanitizeMetadata(tunnelGateway.CountryId)}; " +
                        $"ProbePath=TransparentProxy:{WindowsTransparentProxyRuntime.ListenPort}; " +
                        "ProbeTarget=channel-health-check");
                    ConnectAttemptLog.Write(
                        "END_TO_END_HEALTH_BEGIN",
                        $"SessionId={runtimeSessionId:N}");
                    try
                    {
                        await LocustChannelEndToEndProbe
                            .ProbeThroughTransparentProxyAsync("127.0.0.1", WindowsTransparentProxyRuntime.ListenPort, cancellationToken)
                            .ConfigureAwait(false);
                        ConnectAttemptLog.Write(
                            "CHANNEL_PROBE_PASS",
                            $"SessionId={runtimeSessionId:N}; " +
                            $"ChannelId={SanitizeMetadata(proxySession.ServerId)}; " +
                            $"ProbePath=TransparentProxy:{WindowsTransparentProxyRuntime.ListenPort}");
                        ConnectAttemptLog.Write(
                            "END_TO_END_HEALTH_PASS",
                            $"SessionId={runtimeSessionId:N}");
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation skips the probe-failure handling and goes to the outer
                        // cancellation handler, which resets to Disconnected instead of Faulted.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Probe exceptions report their own Kind; anything else is logged by its
                        // type name.
                        var probeKind = ex is ChannelProbeException cpe ? cpe.Kind.ToString() : ex.GetType().Name;
                        ConnectAttemptLog.Fail(
                            "CHANNEL_PROBE_FAIL",
                            ex,
                            ConnectionState.Connecting.ToString(),
                            $"SessionId={runtimeSessionId:N}; " +
                            $"ChannelId={SanitizeMetadata(proxySession.ServerId)}; " +
                            $"Kind={probeKind}");
                        _logger.LogWarning(
                            "Channel probe failed; SessionId={SessionId}; ChannelId={ChannelId}; Kind={Kind}.",
                            runtimeSessionId,
                            SanitizeMetadata(proxySession.ServerId),
                            probeKind);
                        // A failed probe after a successful runtime start releases the session,
                        // stops the runtime and faults with ChannelUnavailable, so the client can
                        // tell it apart from acquisition failures.
                        await ReleaseActiveProxySessionAsync(runtimeSessionId, proxySession, CancellationToken.None).ConfigureAwait(false);
                        await EnsureRuntimeDisconnectedAsync().ConfigureAwait(false);
                        return SetConnectionFault(runtimeSessionId, ServiceErrorCode.ChannelUnavailable);
                    }
                }
        }
        catch (OperationCanceledException)
        {
            ConnectAttemptLog.Fail(
                "CONNECT_CANCELLED",
                null,
                ConnectionState.Connecting.ToString(),
                $"SessionId={runtimeSessionId:N}");
            // proxySession may still be null when cancellation hit during acquisition; the
            // fallback overload then releases only what is registered as active for this id.
            await ReleaseActiveProxySessionAsync(runtimeSessionId, proxySession, CancellationToken.None).ConfigureAwait(false);
            if (runtimeConnectStarted)
            {
                await EnsureRuntimeDisconnectedAsync().ConfigureAwait(false);
            }

            // A cancelled attempt ends as Disconnected, not Faulted, and the exception is rethrown
            // to the awaiting caller.
            ResetIfOwned(runtimeSessionId);
            throw;
        }
        catch (RuntimeStageException ex)
        {
            ConnectAttemptLog.Fail(
                ex.Stage.ToString(),
                ex,
                ConnectionState.Connecting.ToString(),
                $"ErrorCode={ex.ErrorCode}; SanitizedError={ex.SanitizedError}");
            // Runtime stage errors already carry sanitized details, so they are logged in full but
            // mapped to the generic ConnectionFailed code.
            await ReleaseActiveProxySessionAsync(runtimeSessionId, proxySession, CancellationToken.None).ConfigureAwait(false);
            await EnsureRuntimeDisconnectedAsync().ConfigureAwait(false);
            _logger.LogError(
                "Real runtime Connect failed; SessionId={SessionId}; Stage={Stage}; ExceptionType={ExceptionType}; ErrorCode={ErrorCode}; SanitizedError={SanitizedError}; SourceMethod={SourceMethod}.",
                runtimeSessionId,
                ex.Stage,
                ex.ExceptionType,
                ex.ErrorCode,
                ex.SanitizedError,
                ex.SourceMethod);
            return SetConnectionFault(runtimeSessionId);
        }
        catch (Exception ex)
        {
            ConnectAttemptLog.Fail(
                "CONNECT_CORE",
                ex,
                ConnectionState.Connecting.ToString(),
                $"SessionId={runtimeSessionId:N}");
            await ReleaseActiveProxySessionAsync(runtimeSessionId, proxySession, CancellationToken.None).ConfigureAwait(false);
            await EnsureRuntimeDisconnectedAsync().ConfigureAwait(false);
            _logger.LogError(
                "Real runtime Connect failed; SessionId={SessionId}; ExceptionType={ExceptionType}; HRESULT={HResult}; details suppressed.",
                runtimeSessionId,
                ex.GetType().FullName,
                $"0x{ex.HResult:X8}");
            // Acquire exceptions thrown directly are mapped by flag, in priority order:
            // subscription denial, then device limit, then active-device limit.
            if (ex is LocustVpnAcquireException directVpn && directVpn.IsSubscriptionDenial)
            {
                return SetConnectionFault(runtimeSessionId, ServiceErrorCode.SubscriptionRequired);
            }

            if (ex is LocustVpnAcquireException directDeviceLimit && directDeviceLimit.IsDeviceLimitReached)
            {
                return SetConnectionFault(runtimeSessionId, ServiceErrorCode.DeviceLimitReached);
            }

            if (ex is LocustVpnAcquireException directReplacement
                && directReplacement.IsVpnActiveDeviceLimitReached)
            {
                return SetConnectionFault(runtimeSessionId, ServiceErrorCode.VpnActiveDeviceLimitReached);
            }

            // The same flags are looked up on the first acquire exception anywhere in the
            // inner-exception chain. An acquire exception with none of the flags set becomes
            // Unauthorized.
            var vpnEx = TryFindLocustVpnAcquireException(ex);
            if (vpnEx is not null)
            {
                if (vpnEx.IsSubscriptionDenial)
                {
                    return SetConnectionFault(runtimeSessionId, ServiceErrorCode.SubscriptionRequired);
                }

                if (vpnEx.IsDeviceLimitReached)
                {
                    return SetConnectionFault(runtimeSessionId, ServiceErrorCode.DeviceLimitReached);
                }

                if (vpnEx.IsVpnActiveDeviceLimitReached)
                {
                    return SetConnectionFault(runtimeSessionId, ServiceErrorCode.VpnActiveDeviceLimitReached);
                }

                return SetConnectionFault(runtimeSessionId, ServiceErrorCode.Unauthorized);
            }

            if (ex is LocustVpnAcquireException)
            {
                return SetConnectionFault(runtimeSessionId, ServiceErrorCode.Unauthorized);
            }

            // Transport or timeout failures become BackendUnavailable; anything else falls through
            // to ConnectionFailed.
            if (IsBackendUnavailable(ex))
            {
                return SetConnectionFault(runtimeSessionId, ServiceErrorCode.BackendUnavailable);
            }

            return SetConnectionFault(runtimeSessionId);
        }

        // Commit step: the session becomes Connected only if this attempt still owns the
        // coordinator and nothing, such as a disconnect or runtime fault, has moved it out of
        // Connecting during the awaits.
        lock (_sync)
        {
            if (_owner?.RuntimeSessionId == runtimeSessionId && _status.State == ConnectionState.Connecting)
            {
                var connectedAt = DateTimeOffset.UtcNow;
                // Started at commit time, so elapsed time in snapshots counts from Connected, not
                // from the start of the attempt.
                _sessionStopwatch = Stopwatch.StartNew();
                _status = new RuntimeStatus
                {
                    State = ConnectionState.Connected,
                    SessionId = runtimeSessionId,
                    SelectedApplicationCount = selectedApplicationCount,
                    ActiveServerId = _owner.ServerId,
                    ConnectedAtUtc = connectedAt
                };
                _logger.LogInformation("CONNECTED; SessionId={SessionId}; SelectedApplicationCount={SelectedApplicationCount}.", runtimeSessionId, selectedApplicationCount);
                ConnectAttemptLog.Write(
                    "CONNECT_SUCCESS",
                    $"SessionId={runtimeSessionId:N}; SelectedApplicationCount={selectedApplicationCount}; ChannelProbe=Pass");
                // Order matters. StopChannelHealthMonitor also stops the lease heartbeat, so the
                // heartbeat must be started after the health monitor or it would be cancelled
                // right away.
                StartChannelHealthMonitor(runtimeSessionId);
                StartLeaseHeartbeat(runtimeSessionId);
                return ServiceOperationResult.Success(GetStatus());
            }
        }

        // Reached when ownership or state changed during the connect. The attempt undoes its own
        // runtime and session and reports InvalidState.
        ConnectAttemptLog.Fail(
            "INVALID_STATE_POST_RUNTIME",
            null,
            GetStatus().State.ToString(),
            $"SessionId={runtimeSessionId:N}");

        await ReleaseActiveProxySessionAsync(runtimeSessionId, proxySession, CancellationToken.None).ConfigureAwait(false);
        await EnsureRuntimeDisconnectedAsync().ConfigureAwait(false);
        ResetIfOwned(runtimeSessionId);
        return ServiceOperationResult.Failure(GetStatus(), ServiceErrorCode.InvalidState);
    }

    /// <summary>
    /// Disconnect has three paths. An idle coordinator succeeds at once. A Connecting or in-flight
    /// coordinator cancels and awaits the connect, then forces everything down. A settled session
    /// checks ownership, moves to Disconnecting and stops the runtime.
    /// </summary>
    public async Task<ServiceOperationResult> DisconnectAsync(DisconnectRequest request, AuthorizedClientContext client, CancellationToken cancellationToken)
    {
        Task<ServiceOperationResult>? inFlightConnect;
        CancellationTokenSource? inFlightConnectCts;
        lock (_sync)
        {
            if (_status.State == ConnectionState.Disconnected && _inFlightConnect is null)
            {
                return ServiceOperationResult.Success(SnapshotStatus());
            }

            // Connecting status or a registered connect task both count as in flight. The task and
            // its cancellation source are captured under the lock and used outside it.
            if (_status.State == ConnectionState.Connecting || _inFlightConnect is not null)
            {
                inFlightConnect = _inFlightConnect;
                inFlightConnectCts = _connectCts;
            }
            else
            {
                inFlightConnect = null;
                inFlightConnectCts = null;
            }
        }

        if (inFlightConnect is not null || inFlightConnectCts is not null)
        {
            try
            {
                // Cancel can race with AwaitConnectAndClearAsync disposing the source once the
                // connect finishes, hence the ObjectDisposedException guard.
                inFlightConnectCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            if (inFlightConnect is not null)
            {
                try
                {
                    // The connect's result or exception belongs to its own caller. Here it is
                    // awaited only so teardown starts after the attempt has stopped touching
                    // state.
                    await inFlightConnect.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception)
                {
                }
            }

            await EnsureRuntimeDisconnectedAsync().ConfigureAwait(false);
            // ownedOnly is false, so whatever proxy session is active is released regardless of
            // which runtime session id owns it.
            await ReleaseActiveProxySessionAsync(null, ownedOnly: false, CancellationToken.None).ConfigureAwait(false);
            lock (_sync)
            {
                var stateAfterCancel = _status.State;
                // Any non-idle state left by the cancelled attempt, including Faulted, is forced
                // to Disconnected with the owner cleared. A Disconnected state produced by the
                // attempt's own cleanup is left as is.
                if (stateAfterCancel is ConnectionState.Connecting or ConnectionState.Connected or ConnectionState.Faulted)
                {
                    StopChannelHealthMonitor_NoLock();
                    _owner = null;
                    ClearSessionClock();
                    ResetTrafficFile();
                    _status = RuntimeStatus.DisconnectedStatus();
                }
            }

            return ServiceOperationResult.Success(GetStatus());
        }

        RuntimeStatus previousStatus;
        lock (_sync)
        {
            if (_status.State == ConnectionState.Disconnected)
            {
                // Idempotent — already clean.
                return ServiceOperationResult.Success(SnapshotStatus());
            }

            if (_status.State == ConnectionState.Disconnecting)
            {
                return ServiceOperationResult.Failure(SnapshotStatus(), ServiceErrorCode.InvalidState);
            }

            // The short-circuit makes the owner dereference safe: it is reached only when IsOwner
            // returned true, which implies a non-null owner. A supplied session id must also match
            // the owner's runtime session id.
            if (!IsOwner(client) || (request.SessionId.HasValue && request.SessionId != _owner!.RuntimeSessionId))
            {
                return ServiceOperationResult.Failure(SnapshotStatus(), ServiceErrorCode.Unauthorized);
            }

            // Snapshot of the pre-disconnect status so a cancelled disconnect can restore it
            // exactly.
            previousStatus = CopyStored(_status);
            _status = new RuntimeStatus
            {
                State = ConnectionState.Disconnecting,
                SessionId = previousStatus.SessionId,
                SelectedApplicationCount = previousStatus.SelectedApplicationCount,
                ActiveServerId = previousStatus.ActiveServerId,
                ConnectedAtUtc = previousStatus.ConnectedAtUtc
            };
        }

        try
        {
            // Stopping the health monitor also stops the lease heartbeat, so neither loop can
            // fault the session while the runtime is being torn down.
            StopChannelHealthMonitor();
            await _runtime.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            RestoreStatus(previousStatus);
            // Only a previously Connected session gets its background loops restarted. A Faulted
            // session is restored without them.
            if (previousStatus is { State: ConnectionState.Connected, SessionId: { } connectedSessionId })
            {
                StartChannelHealthMonitor(connectedSessionId);
                StartLeaseHeartbeat(connectedSessionId);
            }

            throw;
        }
        catch (Exception)
        {
            _logger.LogError("Real runtime Disconnect failed; SessionId={SessionId}; error details suppressed.", previousStatus.SessionId);
            // A failed runtime disconnect still releases the owned proxy session. The status
            // becomes Faulted with DisconnectionFailed and keeps the owner, so the owner can retry
            // or a later connect can recover.
            await ReleaseActiveProxySessionAsync(previousStatus.SessionId, ownedOnly: true, CancellationToken.None).ConfigureAwait(false);
            lock (_sync)
            {
                ClearSessionClock();
                ResetTrafficFile();
                _status = new RuntimeStatus
                {
                    State = ConnectionState.Faulted,
                    SessionId = previousStatus.SessionId,
                    SelectedApplicationCount = previousStatus.SelectedApplicationCount,
                    Error = ServiceError.FromCode(ServiceErrorCode.DisconnectionFailed)
                };
            }

            return ServiceOperationResult.Failure(GetStatus(), ServiceErrorCode.DisconnectionFailed);
        }

        // Normal completion: release the session for the owner id, then return to Disconnected
        // only if that owner is still current.
        await ReleaseActiveProxySessionAsync(previousStatus.SessionId, ownedOnly: true, CancellationToken.None).ConfigureAwait(false);
        ResetIfOwned(previousStatus.SessionId);
        return ServiceOperationResult.Success(GetStatus());
    }

    public RuntimeStatus GetStatus()
    {
        lock (_sync)
        {
            return SnapshotStatus();
        }
    }

    /// <summary>
    /// Runtime component exit handler. It ignores exits during Disconnected or Disconnecting,
    /// because those are expected teardown. Otherwise it faults the session and detaches the active
    /// proxy session under the lock.
    /// </summary>
    private void OnRuntimeFaulted(object? sender, RuntimeComponentExitedEventArgs eventArgs)
    {
        ProxyRuntimeSession? proxySession = null;
        lock (_sync)
        {
            if (_status.State is ConnectionState.Disconnected or ConnectionState.Disconnecting)
            {
                return;
            }

            proxySession = _activeProxySession;
            _activeProxySession = null;
            ClearSessionClock();
            ResetTrafficFile();
            StopChannelHealthMonitor_NoLock();
            _status = new RuntimeStatus
            {
                State = ConnectionState.Faulted,
                SessionId = _status.SessionId,
                SelectedApplicationCount = _status.SelectedApplicationCount,
                Error = ServiceError.FromCode(ServiceErrorCode.ConnectionFailed)
            };
        }

        if (proxySession is not null)
        {
            // Release and runtime teardown run fire-and-forget because this is a synchronous event
            // handler; both helpers catch and log their own failures.
            _ = ReleaseProxySessionSafeAsync(proxySession);
        }

        _ = EnsureRuntimeDisconnectedAsync();
        _logger.LogError("Runtime component {ComponentName} exited; runtime cleanup completed.", SanitizeMetadata(eventArgs.ComponentName));
    }

    /// <summary>
    /// Best-effort teardown used by every cleanup path. It uses CancellationToken.None so a
    /// cancelled caller cannot abort cleanup, and it logs and swallows any failure.
    /// </summary>
    private async Task EnsureRuntimeDisconnectedAsync()
    {
        try
        {
            await _runtime.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "Runtime disconnect during Connect cleanup failed; ExceptionType={ExceptionType}; details suppressed.",
                ex.GetType().FullName);
        }
    }

    /// <summary>
    /// Must be called with the lock held. Both the SID hash (ordinal comparison) and the client
    /// session id must match the stored owner.
    /// </summary>
    private bool IsOwner(AuthorizedClientContext client)
    {
        return _owner is not null
            && string.Equals(_owner.SidHash, client.SidHash, StringComparison.Ordinal)
            && _owner.ClientSessionId == client.SessionId;
    }

    /// <summary>
    /// Faults the status only when the given id still owns the coordinator, and stops both
    /// background loops. The owner is kept, which lets ConnectAsync's Faulted recovery clean up
    /// later. The returned failure always carries the requested code, even when the status was not
    /// changed.
    /// </summary>
    private ServiceOperationResult SetConnectionFault(Guid sessionId, ServiceErrorCode errorCode = ServiceErrorCode.ConnectionFailed)
    {
        lock (_sync)
        {
            if (_owner?.RuntimeSessionId == sessionId)
            {
                ClearSessionClock();
                ResetTrafficFile();
                StopChannelHealthMonitor_NoLock();
                _status = new RuntimeStatus
                {
                    State = ConnectionState.Faulted,
                    SessionId = sessionId,
                    SelectedApplicationCount = _status.SelectedApplicationCount,
                    Error = ServiceError.FromCode(errorCode)
                };
            }
        }

        return ServiceOperationResult.Failure(GetStatus(), errorCode);
    }

    /// <summary>
    /// Returns to Disconnected only for the current owner. A null id matches when there is no
    /// owner, because two null values compare equal for Guid?.
    /// </summary>
    private void ResetIfOwned(Guid? sessionId)
    {
        lock (_sync)
        {
            if (_owner?.RuntimeSessionId != sessionId)
            {
                return;
            }

            _owner = null;
            ClearSessionClock();
            ResetTrafficFile();
            _status = RuntimeStatus.DisconnectedStatus();
        }
    }

    /// <summary>
    /// Releases the session for a specific attempt. The owner's active session is preferred and the
    /// fallback used only if none is registered. For a non-owning id, only the fallback is
    /// released, and the active field is cleared only if it is that same object.
    /// </summary>
    private async Task ReleaseActiveProxySessionAsync(Guid? runtimeSessionId, ProxyRuntimeSession? fallbackSession, CancellationToken cancellationToken)
    {
        ProxyRuntimeSession? sessionToRelease;
        lock (_sync)
        {
            if (_owner?.RuntimeSessionId == runtimeSessionId)
            {
                sessionToRelease = _activeProxySession ?? fallbackSession;
                _activeProxySession = null;
                // Detaching the active session also stops the lease heartbeat and forgets the
                // account token, since there is nothing left to renew.
                StopLeaseHeartbeat_NoLock();
                ClearActiveAccountSessionToken_NoLock();
            }
            else
            {
                sessionToRelease = fallbackSession;
                if (ReferenceEquals(_activeProxySession, fallbackSession))
                {
                    _activeProxySession = null;
                    StopLeaseHeartbeat_NoLock();
                    ClearActiveAccountSessionToken_NoLock();
                }
            }
        }

        if (sessionToRelease is not null)
        {
            await ReleaseProxySessionSafeAsync(sessionToRelease, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// With ownedOnly true, this does nothing unless the id is the current owner's. With false, it
    /// releases whatever session is active.
    /// </summary>
    private async Task ReleaseActiveProxySessionAsync(Guid? runtimeSessionId, bool ownedOnly, CancellationToken cancellationToken)
    {
        ProxyRuntimeSession? sessionToRelease;
        lock (_sync)
        {
            if (ownedOnly && _owner?.RuntimeSessionId != runtimeSessionId)
            {
                return;
            }

            sessionToRelease = _activeProxySession;
            _activeProxySession = null;
            StopLeaseHeartbeat_NoLock();
            ClearActiveAccountSessionToken_NoLock();
        }

        if (sessionToRelease is not null)
        {
            await ReleaseProxySessionSafeAsync(sessionToRelease, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Release failures are logged but never thrown. The session object is disposed in every case,
    /// including when the backend call fails.
    /// </summary>
    private async Task ReleaseProxySessionSafeAsync(ProxyRuntimeSession session, CancellationToken cancellationToken = default)
    {
        try
        {
            await _proxySessionProvider.ReleaseSessionAsync(session.SessionId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Proxy session release failed; ExceptionType={ExceptionType}; details suppressed.", ex.GetType().FullName);
        }
        finally
        {
            session.Dispose();
        }
    }

    /// <summary>
    /// Puts back a status captured earlier without any ownership check; only the
    /// cancelled-disconnect path uses it.
    /// </summary>
    private void RestoreStatus(RuntimeStatus status)
    {
        lock (_sync)
        {
            _status = status;
        }
    }

    /// <summary>
    /// Caller must hold the lock. Only Connected and Disconnecting states read the traffic file and
    /// stopwatch; every other state returns the stored fields alone.
    /// </summary>
    private RuntimeStatus SnapshotStatus()
    {
        var stored = CopyStored(_status);
        if (stored.State is not (ConnectionState.Connected or ConnectionState.Disconnecting))
        {
            return stored;
        }

        var traffic = SessionTrafficSnapshot.Read(_telemetryPath);
        return new RuntimeStatus
        {
            State = stored.State,
            SessionId = stored.SessionId,
            SelectedApplicationCount = stored.SelectedApplicationCount,
            Error = stored.Error,
            ActiveServerId = stored.ActiveServerId,
            ConnectedAtUtc = stored.ConnectedAtUtc,
            SessionElapsedMilliseconds = _sessionStopwatch?.ElapsedMilliseconds ?? 0,
            BytesUploaded = traffic.BytesUploaded,
            BytesDownloaded = traffic.BytesDownloaded
        };
    }

    /// <summary>
    /// Copies only the six stored fields. The live counters are added per snapshot and never
    /// written back into _status.
    /// </summary>
    private static RuntimeStatus CopyStored(RuntimeStatus status)
    {
        return new RuntimeStatus
        {
            State = status.State,
            SessionId = status.SessionId,
            SelectedApplicationCount = status.SelectedApplicationCount,
            Error = status.Error,
            ActiveServerId = status.ActiveServerId,
            ConnectedAtUtc = status.ConnectedAtUtc
        };
    }

    private void ResetSessionTelemetry()
    {
        ClearSessionClock();
        ResetTrafficFile();
    }

    private void ClearSessionClock()
    {
        _sessionStopwatch?.Stop();
        _sessionStopwatch = null;
    }

    /// <summary>
    /// Writes zero upload and download bytes, so a reader never sees the previous session's totals
    /// after a reset or fault.
    /// </summary>
    private void ResetTrafficFile()
    {
        SessionTrafficSnapshot.Write(_telemetryPath, 0, 0);
    }

    /// <summary>
    /// Replaces any running monitor with a fresh cancellation source and a zero failure count. The
    /// loop receives the token directly, so a later stop only cancels this instance.
    /// </summary>
    private void StartChannelHealthMonitor(Guid sessionId)
    {
        StopChannelHealthMonitor();
        var cts = new CancellationTokenSource();
        _channelHealthCts = cts;
        _channelHealthFailures = 0;
        _ = Task.Run(() => RunChannelHealthLoopAsync(sessionId, cts.Token), cts.Token);
    }

    private void StopChannelHealthMonitor()
    {
        lock (_sync)
        {
            StopChannelHealthMonitor_NoLock();
        }
    }

    /// <summary>
    /// Cancel and Dispose exceptions are ignored so the fields are always cleared. This helper also
    /// stops the lease heartbeat, which ties the lifetime of both loops together.
    /// </summary>
    private void StopChannelHealthMonitor_NoLock()
    {
        try
        {
            _channelHealthCts?.Cancel();
            _channelHealthCts?.Dispose();
        }
        catch
        {
        }

        _channelHealthCts = null;
        _channelHealthFailures = 0;
        StopLeaseHeartbeat_NoLock();
    }

    /// <summary>
    /// The heartbeat starts only when connect captured a non-blank account token. Without one the
    /// method returns after stopping any previous heartbeat.
    /// </summary>
    private void StartLeaseHeartbeat(Guid sessionId)
    {
        StopLeaseHeartbeat();
        string? token;
        lock (_sync)
        {
            token = _activeAccountSessionToken;
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _leaseHeartbeatCts = cts;
        _leaseHeartbeatFailures = 0;
        _ = Task.Run(() => RunLeaseHeartbeatLoopAsync(sessionId, token, cts.Token), cts.Token);
    }

    private void StopLeaseHeartbeat()
    {
        lock (_sync)
        {
            StopLeaseHeartbeat_NoLock();
        }
    }

    private void StopLeaseHeartbeat_NoLock()
    {
        try
        {
            _leaseHeartbeatCts?.Cancel();
            _leaseHeartbeatCts?.Dispose();
        }
        catch
        {
        }

        _leaseHeartbeatCts = null;
        _leaseHeartbeatFailures = 0;
    }

    private void ClearActiveAccountSessionToken_NoLock()
    {
        _activeAccountSessionToken = null;
    }

    /// <summary>
    /// Renews the lease every 25 seconds while this session id is Connected. The first renewal
    /// happens about 25 seconds after connect, because the delay comes first.
    /// </summary>
    private async Task RunLeaseHeartbeatLoopAsync(Guid sessionId, string accountSessionToken, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(25), cancellationToken).ConfigureAwait(false);
                lock (_sync)
                {
                    // Exits quietly once the session is gone or replaced, without faulting
                    // anything.
                    if (_status.State != ConnectionState.Connected || _status.SessionId != sessionId)
                    {
                        return;
                    }
                }

                try
                {
                    await _proxySessionProvider.RenewVpnLeaseAsync(accountSessionToken, cancellationToken).ConfigureAwait(false);
                    Interlocked.Exchange(ref _leaseHeartbeatFailures, 0);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    var vpnEx = TryFindLocustVpnAcquireException(ex);
                    // Entitlement failures fault immediately, without waiting for a second
                    // failure.
                    if (vpnEx is not null
                        && (vpnEx.IsSubscriptionDenial
                            || vpnEx.IsDeviceLimitReached
                            || vpnEx.IsVpnActiveDeviceLimitReached))
                    {
                        _logger.LogWarning(
                            "VPN lease heartbeat entitlement failure; SessionId={SessionId}; Error={Error}.",
                            sessionId,
                            vpnEx.BackendErrorCode);

                        await ReleaseActiveProxySessionAsync(sessionId, ownedOnly: true, CancellationToken.None).ConfigureAwait(false);
                        await EnsureRuntimeDisconnectedAsync().ConfigureAwait(false);
                        // Device limit wins over active-device limit, which wins over subscription
                        // denial. For example, an exception with both device flags set maps to
                        // DeviceLimitReached.
                        var code = vpnEx.IsDeviceLimitReached
                            ? ServiceErrorCode.DeviceLimitReached
                            : vpnEx.IsVpnActiveDeviceLimitReached
                                ? ServiceErrorCode.VpnActiveDeviceLimitReached
                                : ServiceErrorCode.SubscriptionRequired;
                        SetConnectionFault(sessionId, code);
                        return;
                    }

                    var failures = Interlocked.Increment(ref _leaseHeartbeatFailures);
                    _logger.LogWarning(
                        "VPN lease heartbeat failed; SessionId={SessionId}; Failures={Failures}; Type={Type}.",
                        sessionId,
                        failures,
                        ex.GetType().Name);
                    // Two consecutive ordinary failures, such as one at about 25 s and another at
                    // about 50 s after connect, tear the session down with SubscriptionRequired.
                    // Any success in between resets the count to 0.
                    if (failures >= 2)
                    {
                        await ReleaseActiveProxySessionAsync(sessionId, ownedOnly: true, CancellationToken.None).ConfigureAwait(false);
                        await EnsureRuntimeDisconnectedAsync().ConfigureAwait(false);
                        SetConnectionFault(sessionId, ServiceErrorCode.SubscriptionRequired);
                        return;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Returns the first acquire exception found by following InnerException from the given
    /// exception itself, or null if none is found.
    /// </summary>
    private static LocustVpnAcquireException? TryFindLocustVpnAcquireException(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is LocustVpnAcquireException vpnException)
            {
                return vpnException;
            }
        }

        return null;
    }

    /// <summary>
    /// Gateway-only health loop. It waits 90 seconds, then probes through the transparent proxy,
    /// with 120 seconds between probes. For example, probes run at roughly 90 s and 210 s after
    /// connect, plus probe time.
    /// </summary>
    private async Task RunChannelHealthLoopAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(90), cancellationToken).ConfigureAwait(false);
            while (!cancellationToken.IsCancellationRequested)
            {
                lock (_sync)
                {
                    // Stops when the session is no longer Connected, belongs to another id, or has
                    // no gateway session. In DirectSocks mode this means the loop exits at the
                    // first check.
                    if (_status.State != ConnectionState.Connected
                        || _status.SessionId != sessionId
                        || _activeProxySession?.GatewaySession is null)
                    {
                        return;
                    }
                }

                try
                {
                    await LocustChannelEndToEndProbe
                        .ProbeThroughTransparentProxyAsync("127.0.0.1", WindowsTransparentProxyRuntime.ListenPort, cancellationToken)
                        .ConfigureAwait(false);
                    Interlocked.Exchange(ref _channelHealthFailures, 0);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    var failures = Interlocked.Increment(ref _channelHealthFailures);
                    _logger.LogWarning(
                        "Runtime channel health probe failed; SessionId={SessionId}; Failures={Failures}; Type={Type}.",
                        sessionId,
                        failures,
                        ex.GetType().Name);
                    // Two consecutive probe failures release the session, stop the runtime and
                    // fault with ChannelUnavailable. A single failure is only logged and the count
                    // is kept for the next probe.
                    if (failures >= 2)
                    {
                        ConnectAttemptLog.Fail(
                            "CHANNEL_RUNTIME_UNHEALTHY",
                            ex,
                            ConnectionState.Connected.ToString(),
                            $"SessionId={sessionId:N}; Failures={failures}");
                        await ReleaseActiveProxySessionAsync(sessionId, ownedOnly: true, CancellationToken.None).ConfigureAwait(false);
                        await EnsureRuntimeDisconnectedAsync().ConfigureAwait(false);
                        SetConnectionFault(sessionId, ServiceErrorCode.ChannelUnavailable);
                        return;
                    }
                }

                await Task.Delay(TimeSpan.FromSeconds(120), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Walks the inner-exception chain and counts transport, timeout or nested cancellation errors,
    /// and messages containing the acquire-failed text (case-insensitive), as backend
    /// unavailability.
    /// </summary>
    private static bool IsBackendUnavailable(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is HttpRequestException or SocketException)
            {
                return true;
            }

            if (current is TaskCanceledException or TimeoutException)
            {
                return true;
            }

            if (current.Message.Contains("LOCUST API acquire session failed", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Drops control characters and keeps at most 80 characters. For example, an id containing a
    /// newline comes back with the newline removed. An empty or whitespace-only result becomes
    /// "&lt;invalid&gt;", so log fields are never blank.
    /// </summary>
    private static string SanitizeMetadata(string value)
    {
        var text = new string(value.Where(character => !char.IsControl(character)).Take(80).ToArray());
        return string.IsNullOrWhiteSpace(text) ? "<invalid>" : text;
    }

    /// <summary>
    /// Immutable owner record. Updates such as the server id change use a with-expression that
    /// replaces the whole record under the lock.
    /// </summary>
    private sealed record SessionOwner(
        Guid RuntimeSessionId,
        string SidHash,
        int ClientSessionId,
        string ServerId);
}
