using System.IO.Pipes;
using AppTunnel.Core.Models;
using AppTunnel.Infrastructure.Ipc;
using AppTunnel.Service.Security;

namespace AppTunnel.Service.Ipc;

/// <summary>
/// Serves the versioned control protocol on secured pipe instances: one length-prefixed
/// request and one response per connection, the client authorized before any request is served.
/// </summary>
public sealed class NamedPipeServiceServer
{
    /// <summary>
    /// Wait between attempts when no pipe instance can be created; cancellation during the wait
    /// ends the accept loop.
    /// </summary>
    private static readonly TimeSpan InstanceRetryDelay = TimeSpan.FromSeconds(2);

    private readonly ServiceHostOptions _options;
    private readonly SecuredNamedPipeFactory _pipeFactory;
    private readonly IClientAuthorizationPolicy _authorizationPolicy;
    private readonly IServiceConnectionManager _connectionManager;
    private readonly ILogger<NamedPipeServiceServer> _logger;

    public NamedPipeServiceServer(
        ServiceHostOptions options,
        SecuredNamedPipeFactory pipeFactory,
        IClientAuthorizationPolicy authorizationPolicy,
        IServiceConnectionManager connectionManager,
        ILogger<NamedPipeServiceServer> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _pipeFactory = pipeFactory ?? throw new ArgumentNullException(nameof(pipeFactory));
        _authorizationPolicy = authorizationPolicy ?? throw new ArgumentNullException(nameof(authorizationPolicy));
        _connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // In-flight client tasks, so shutdown can wait for started requests to finish answering.
        var clients = new List<Task>();
        _logger.LogInformation("Control pipe server listening; PipeName={PipeName}.", _options.PipeName);
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                SecuredNamedPipeInstance instance;
                try
                {
                    instance = _pipeFactory.Create();
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    // No interactive user yet, or every instance is busy: try again shortly.
                    _logger.LogWarning(
                        "Control pipe instance unavailable; ExceptionType={ExceptionType}.",
                        ex.GetType().FullName);
                    // A cancelled delay throws OperationCanceledException, which the outer catch
                    // turns into a normal stop.
                    await Task.Delay(InstanceRetryDelay, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                try
                {
                    // Until a serve task takes the instance, this loop owns the stream, so it must
                    // dispose it on cancellation or any other failure.
                    await instance.Stream.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    await instance.Stream.DisposeAsync().ConfigureAwait(false);
                    throw;
                }

                // Finished tasks are pruned on each accept, so the list stays bounded by
                // concurrent connections.
                clients.RemoveAll(client => client.IsCompleted);
                // CancellationToken.None makes sure the task always starts, because
                // ServeInstanceAsync is what disposes the stream. The loop does not wait and goes
                // straight back to accepting.
                clients.Add(Task.Run(() => ServeInstanceAsync(instance, cancellationToken), CancellationToken.None));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }

        // Reached only on cancellation; any other exception from the loop leaves without waiting.
        // A serve task that faulted rethrows here.
        await Task.WhenAll(clients).ConfigureAwait(false);
        _logger.LogInformation("Control pipe server stopped.");
    }

    /// <summary>Reads one request, authorizes the client, validates, dispatches and answers.</summary>
    internal async Task HandleClientAsync(
        NamedPipeServerStream pipe,
        AuthorizedWindowsIdentity expectedIdentity,
        CancellationToken cancellationToken)
    {
        // Per-request deadline linked to host shutdown; reading and dispatch use it, the final
        // write does not.
        using var requestLifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        requestLifetime.CancelAfter(_options.ClientRequestTimeout);

        // Keeps its default when the read fails before a request envelope is parsed.
        var requestId = Guid.Empty;
        IpcResponseEnvelope response;
        try
        {
            var request = await LengthPrefixedJsonChannel.ReadAsync<IpcRequestEnvelope>(
                pipe,
                _options.MaximumMessageBytes,
                requestLifetime.Token).ConfigureAwait(false);
            requestId = request.RequestId;
            response = await AnswerAsync(pipe, expectedIdentity, request, requestLifetime.Token).ConfigureAwait(false);
        }
        catch (IpcProtocolException ex)
        {
            response = Refuse(requestId, ex.ErrorCode);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the per-request timeout maps to RequestTimeout; host cancellation propagates
            // and no answer is written.
            response = Refuse(requestId, ProtocolErrorCode.RequestTimeout);
        }
        catch (Exception ex) when (ex is not (OperationCanceledException or IOException))
        {
            _logger.LogError(
                "Control pipe request failed; ExceptionType={ExceptionType}; details suppressed.",
                ex.GetType().FullName);
            // Only the exception type is logged and the client sees a generic code. Cancellation
            // and IOException propagate to ServeInstanceAsync instead.
            response = Refuse(requestId, ProtocolErrorCode.InternalError);
        }

        // Written with the host token, not the request deadline, so a timed-out request can still
        // be answered.
        await LengthPrefixedJsonChannel.WriteAsync(
            pipe,
            response,
            _options.MaximumMessageBytes,
            cancellationToken).ConfigureAwait(false);
        if (OperatingSystem.IsWindows())
        {
            // Blocks until the client has read the whole response, so disposing the stream cannot
            // cut it off. This API is Windows-only.
            pipe.WaitForPipeDrain();
        }
    }

    private async Task ServeInstanceAsync(SecuredNamedPipeInstance instance, CancellationToken cancellationToken)
    {
        // Disposes the pipe whatever the outcome, so each instance serves exactly one request.
        await using var pipe = instance.Stream;
        try
        {
            await HandleClientAsync(pipe, instance.ExpectedIdentity, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // An early client close is routine and logged at debug; any other exception faults the
            // task and surfaces from WhenAll at shutdown.
            _logger.LogDebug("Control pipe client closed early; ExceptionType={ExceptionType}.", ex.GetType().FullName);
        }
    }

    private async Task<IpcResponseEnvelope> AnswerAsync(
        NamedPipeServerStream pipe,
        AuthorizedWindowsIdentity expectedIdentity,
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        // Authorization runs before the version check and dispatch, so an unauthorized client gets
        // only Unauthorized.
        if (!_authorizationPolicy.TryAuthorize(pipe, expectedIdentity, out var client))
        {
            _logger.LogWarning("Control pipe client rejected; ProtocolErrorCode={ProtocolErrorCode}.", ProtocolErrorCode.Unauthorized);
            return Refuse(request.RequestId, ProtocolErrorCode.Unauthorized);
        }

        if (request.ProtocolVersion != AppTunnelIpcProtocol.Version)
        {
            return Refuse(request.RequestId, ProtocolErrorCode.VersionMismatch);
        }

        // The guarded Connect and Disconnect cases must stay above the Connect-or-Disconnect case,
        // which catches requests missing their payload.
        switch (request.Operation)
        {
            case IpcOperation.Connect when request.ConnectRequest is not null:
                var connected = await _connectionManager
                    .ConnectAsync(request.ConnectRequest, client, cancellationToken)
                    .ConfigureAwait(false);
                return ToResponse(request.RequestId, connected.Succeeded, connected.Status, connected.Error?.Code);
            case IpcOperation.Disconnect when request.DisconnectRequest is not null:
                var disconnected = await _connectionManager
                    .DisconnectAsync(request.DisconnectRequest, client, cancellationToken)
                    .ConfigureAwait(false);
                return ToResponse(request.RequestId, disconnected.Succeeded, disconnected.Status, disconnected.Error?.Code);
            case IpcOperation.GetStatus:
                var status = _connectionManager.GetStatus();
                return ToResponse(request.RequestId, true, status, status.Error?.Code);
            case IpcOperation.Connect or IpcOperation.Disconnect:
                return Refuse(request.RequestId, ProtocolErrorCode.MalformedRequest);
            default:
                return Refuse(request.RequestId, ProtocolErrorCode.UnsupportedOperation);
        }
    }

    /// <summary>
    /// An explicit error code takes precedence over the one stored in the status.
    /// </summary>
    private static IpcResponseEnvelope ToResponse(
        Guid requestId,
        bool succeeded,
        RuntimeStatus status,
        ServiceErrorCode? errorCode) =>
        new()
        {
            ProtocolVersion = AppTunnelIpcProtocol.Version,
            RequestId = requestId,
            Succeeded = succeeded,
            State = status.State,
            SessionId = status.SessionId,
            SelectedApplicationCount = status.SelectedApplicationCount,
            ActiveServerId = status.ActiveServerId,
            ConnectedAtUtc = status.ConnectedAtUtc,
            SessionElapsedMilliseconds = status.SessionElapsedMilliseconds,
            BytesUploaded = status.BytesUploaded,
            BytesDownloaded = status.BytesDownloaded,
            ServiceErrorCode = errorCode ?? status.Error?.Code
        };

    /// <summary>
    /// Refusals carry only version, request id and error code; all status fields keep their
    /// defaults.
    /// </summary>
    private static IpcResponseEnvelope Refuse(Guid requestId, ProtocolErrorCode errorCode) =>
        new()
        {
            ProtocolVersion = AppTunnelIpcProtocol.Version,
            RequestId = requestId,
            ProtocolErrorCode = errorCode
        };
}
