/*
 * Simulates a tunnel connection lifecycle without opening any real tunnel. Connect validates the
 * request, records who started the session, then moves from Disconnected through Connecting to
 * Connected after a configurable delay. Disconnect lets that same client go from Connected or
 * Faulted through Disconnecting to Disconnected. All state sits in `_status`, `_session` and
 * `_sessionStopwatch` under `_sync`, while the delays are awaited outside the lock, so each method
 * rechecks state and session id afterwards. ReportFault can move to Faulted at any point, and the
 * next Connect resets it; readers get copies via GetStatus.
 */
using AppTunnel.Core.Models;
using AppTunnel.Core.Validation;
using Microsoft.Extensions.Logging;

namespace AppTunnel.Service;

public sealed class FakeRuntimeStateMachine : IServiceConnectionManager
{
    private readonly ServiceHostOptions _options;
    private readonly ILogger<FakeRuntimeStateMachine> _logger;
    /// <summary>
    /// Guards `_status`, `_session` and `_sessionStopwatch`; every read or write of them here
    /// happens while this lock is held.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// The stored status never carries SessionElapsedMilliseconds; SnapshotStatus adds it on each
    /// read.
    /// </summary>
    private RuntimeStatus _status = RuntimeStatus.DisconnectedStatus();
    /// <summary>
    /// Set when Connect is accepted and cleared by disconnect, cancelled connect or Faulted
    /// recovery; ReportFault keeps it, so the owner can still disconnect a faulted session.
    /// </summary>
    private SanitizedSessionMetadata? _session;
    /// <summary>
    /// Runs only from reaching Connected until the session is cleared or faulted; null otherwise.
    /// </summary>
    private System.Diagnostics.Stopwatch? _sessionStopwatch;

    public FakeRuntimeStateMachine(
        ServiceHostOptions options,
        ILogger<FakeRuntimeStateMachine> logger)
    {
        _options = options;
        _logger = logger;
    }

    public async Task<ServiceOperationResult> ConnectAsync(
        ConnectRequest request,
        AuthorizedClientContext client,
        CancellationToken cancellationToken)
    {
        // Validation runs before the lock, so an invalid request never touches state and just
        // returns the current status with InvalidRequest.
        var validation = ConnectRequestValidator.ValidateAndNormalize(request);
        if (!validation.IsValid)
        {
            _logger.LogWarning(
                "Rejected invalid Connect request from client {ClientSidHash}.",
                client.SidHash);
            return ServiceOperationResult.Failure(GetStatus(), ServiceErrorCode.InvalidRequest);
        }

        var normalized = validation.NormalizedRequest;
        // Generated up front so the steps after each await can tell whether the session they
        // started is still the current one.
        var sessionId = Guid.NewGuid();

        lock (_sync)
        {
            // A faulted session is dropped here so a new Connect can start from a clean
            // Disconnected state.
            if (_status.State == ConnectionState.Faulted)
            {
                _logger.LogInformation(
                    "CONNECT_STATE_RECOVER; PreviousState=Faulted; Action=ResetToDisconnected.");
                _session = null;
                ClearSessionClock();
                _status = RuntimeStatus.DisconnectedStatus();
            }

            // Only Disconnected may start a session; Connecting, Connected and Disconnecting all
            // get InvalidState.
            if (_status.State != ConnectionState.Disconnected)
            {
                _logger.LogWarning(
                    "Rejected Connect in state {ConnectionState} from client {ClientSidHash}.",
                    _status.State,
                    client.SidHash);
                return ServiceOperationResult.Failure(
                    SnapshotStatus(),
                    ServiceErrorCode.InvalidState);
            }

            // The server id is sanitized because it goes into logs; the client's SidHash and
            // SessionId are kept for the ownership check in Disconnect.
            _session = new SanitizedSessionMetadata(
                sessionId,
                SanitizeMetadata(normalized.Server.Id),
                normalized.SelectedApplications.Count,
                client.SidHash,
                client.SessionId);

            _status = new RuntimeStatus
            {
                State = ConnectionState.Connecting,
                SessionId = sessionId,
                SelectedApplicationCount = _session.SelectedApplicationCount
            };
        }

        // Logged after leaving the lock; LogTransition reads `_session` under the lock itself.
        LogTransition(ConnectionState.Disconnected, ConnectionState.Connecting);

        try
        {
            // The delay runs outside the lock so GetStatus and other calls are not blocked during
            // the transition.
            await DelayAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            lock (_sync)
            {
                // Rolls back only if this exact attempt is still Connecting; if ReportFault ran
                // meanwhile, the Faulted state is left alone. The cancellation is then rethrown to
                // the caller.
                if (_status.State == ConnectionState.Connecting && _status.SessionId == sessionId)
                {
                    _status = RuntimeStatus.DisconnectedStatus();
                    _session = null;
                    ClearSessionClock();
                }
            }

            LogTransition(ConnectionState.Connecting, ConnectionState.Disconnected);
            throw;
        }

        lock (_sync)
        {
            // Once Connecting, other Connects and Disconnects are rejected, so a change here comes
            // from ReportFault, or a fault followed by another Connect with a new id; this attempt
            // then fails with the current status.
            if (_status.State != ConnectionState.Connecting || _status.SessionId != sessionId)
            {
                return ServiceOperationResult.Failure(
                    SnapshotStatus(),
                    ServiceErrorCode.InvalidState);
            }

            var connectedAt = DateTimeOffset.UtcNow;
            // Started with ConnectedAtUtc and read by SnapshotStatus for
            // SessionElapsedMilliseconds.
            _sessionStopwatch = System.Diagnostics.Stopwatch.StartNew();
            _status = new RuntimeStatus
            {
                State = ConnectionState.Connected,
                SessionId = sessionId,
                SelectedApplicationCount = _session!.SelectedApplicationCount,
                ActiveServerId = _session.ServerId,
                ConnectedAtUtc = connectedAt
            };
        }

        LogTransition(ConnectionState.Connecting, ConnectionState.Connected);
        return ServiceOperationResult.Success(GetStatus());
    }

    public async Task<ServiceOperationResult> DisconnectAsync(
        DisconnectRequest request,
        AuthorizedClientContext client,
        CancellationToken cancellationToken)
    {
        RuntimeStatus previousStatus;

        lock (_sync)
        {
            // Disconnecting when already disconnected succeeds without any transition.
            if (_status.State == ConnectionState.Disconnected)
            {
                return ServiceOperationResult.Success(SnapshotStatus());
            }

            // Requests during a transition in progress are rejected rather than queued.
            if (_status.State is ConnectionState.Connecting or ConnectionState.Disconnecting)
            {
                return ServiceOperationResult.Failure(
                    SnapshotStatus(),
                    ServiceErrorCode.InvalidState);
            }

            // The caller must match the recorded SidHash (ordinal) and SessionId; a supplied
            // request SessionId must also match, while a null one skips that check.
            if (!IsSessionOwner(client) ||
                request.SessionId.HasValue && request.SessionId != _status.SessionId)
            {
                return ServiceOperationResult.Failure(
                    SnapshotStatus(),
                    ServiceErrorCode.Unauthorized);
            }

            // Kept so a cancelled disconnect can restore the exact prior state.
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

        LogTransition(previousStatus.State, ConnectionState.Disconnecting);

        try
        {
            await DelayAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            lock (_sync)
            {
                // Restores only if this disconnect is still in progress for the same session; a
                // fault reported during the delay stays Faulted.
                if (_status.State == ConnectionState.Disconnecting &&
                    _status.SessionId == previousStatus.SessionId)
                {
                    _status = previousStatus;
                }
            }

            LogTransition(ConnectionState.Disconnecting, previousStatus.State);
            throw;
        }

        lock (_sync)
        {
            // Ends in Disconnected without rechecking state, clearing the session and stopping the
            // clock.
            _status = RuntimeStatus.DisconnectedStatus();
            _session = null;
            ClearSessionClock();
        }

        LogTransition(ConnectionState.Disconnecting, ConnectionState.Disconnected);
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
    /// Works from any state: keeps SessionId and the application count, drops ActiveServerId and
    /// ConnectedAtUtc, and attaches the error; `_session` stays for a later owner Disconnect.
    /// </summary>
    public void ReportFault(ServiceErrorCode errorCode)
    {
        ConnectionState previousState;
        lock (_sync)
        {
            previousState = _status.State;
            ClearSessionClock();
            _status = new RuntimeStatus
            {
                State = ConnectionState.Faulted,
                SessionId = _status.SessionId,
                SelectedApplicationCount = _status.SelectedApplicationCount,
                Error = ServiceError.FromCode(errorCode)
            };
        }

        LogTransition(previousState, ConnectionState.Faulted);
    }

    /// <summary>
    /// False when there is no session, which makes Disconnect report Unauthorized.
    /// </summary>
    private bool IsSessionOwner(AuthorizedClientContext client)
    {
        return _session is not null &&
            string.Equals(_session.OwnerSidHash, client.SidHash, StringComparison.Ordinal) &&
            _session.OwnerSessionId == client.SessionId;
    }

    /// <summary>
    /// A zero or negative delay completes at once, so transitions still pass through the
    /// intermediate states but the token is never observed.
    /// </summary>
    private Task DelayAsync(CancellationToken cancellationToken)
    {
        return _options.SimulatedTransitionDelay > TimeSpan.Zero
            ? Task.Delay(_options.SimulatedTransitionDelay, cancellationToken)
            : Task.CompletedTask;
    }

    private void LogTransition(ConnectionState from, ConnectionState to)
    {
        SanitizedSessionMetadata? session;
        lock (_sync)
        {
            session = _session;
        }

        _logger.LogInformation(
            "State transition {PreviousState} -> {CurrentState}; SessionId={SessionId}; ServerId={ServerId}; SelectedApplicationCount={SelectedApplicationCount}; ClientSidHash={ClientSidHash}.",
            from,
            to,
            session?.SessionId,
            session?.ServerId ?? "<none>",
            session?.SelectedApplicationCount ?? 0,
            session?.OwnerSidHash ?? "<none>");
    }

    /// <summary>
    /// The caller must already hold `_sync`. Only Connected and Disconnecting get
    /// SessionElapsedMilliseconds, which is 0 if no stopwatch exists.
    /// </summary>
    private RuntimeStatus SnapshotStatus()
    {
        var status = CopyStored(_status);
        if (status.State is not (ConnectionState.Connected or ConnectionState.Disconnecting))
        {
            return status;
        }

        return new RuntimeStatus
        {
            State = status.State,
            SessionId = status.SessionId,
            SelectedApplicationCount = status.SelectedApplicationCount,
            Error = status.Error,
            ActiveServerId = status.ActiveServerId,
            ConnectedAtUtc = status.ConnectedAtUtc,
            SessionElapsedMilliseconds = _sessionStopwatch?.ElapsedMilliseconds ?? 0L
        };
    }

    /// <summary>
    /// Copies every stored field except SessionElapsedMilliseconds into a new RuntimeStatus, so
    /// callers never receive the shared `_status` instance.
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

    private void ClearSessionClock()
    {
        _sessionStopwatch?.Stop();
        _sessionStopwatch = null;
    }

    /// <summary>
    /// Drops control characters and keeps at most 80 of the rest; for example "srv\n01" becomes
    /// "srv01", and a value left empty or whitespace becomes "&lt;invalid&gt;".
    /// </summary>
    private static string SanitizeMetadata(string value)
    {
        var safeValue = new string(value.Where(character => !char.IsControl(character)).Take(80).ToArray());
        return !string.IsNullOrWhiteSpace(safeValue)
            ? safeValue
            : "<invalid>";
    }

    /// <summary>
    /// Holds only what logging and the ownership check need.
    /// </summary>
    private sealed record SanitizedSessionMetadata(
        Guid SessionId,
        string ServerId,
        int SelectedApplicationCount,
        string OwnerSidHash,
        int OwnerSessionId);
}
