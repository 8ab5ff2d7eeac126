/*
 * Sends one control request at a time to a local service over a named pipe and turns each reply
 * into status objects or typed exceptions. Each public call (connect, disconnect, status) wraps
 * its request in an envelope with a fresh request id and hands it to SendAsync. SendAsync opens a
 * new pipe connection for that call, writes one length-prefixed JSON message and reads one back.
 * It then checks the version, authorization and request id, raises StatusChanged with the reply's
 * status, and maps timeouts and I/O, protocol or access failures to
 * AppTunnelServiceClientException. The callers then rethrow any protocol error the reply carries.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using AppTunnel.Core.Abstractions;
using AppTunnel.Core.Models;

namespace AppTunnel.Infrastructure.Ipc;

/// <summary>
/// Settings for the client. The constructor rejects a blank pipe name, a name containing a slash or
/// backslash, non-positive timeouts, and a message limit of 4 bytes or less.
/// </summary>
public sealed class AppTunnelServiceClientOptions
{
    public string PipeName { get; init; } = "AppTunnel.Control.v1";

    /// <summary>
    /// Bounds only the pipe connect step. It runs inside the overall request timeout, so whichever
    /// is shorter applies to connecting.
    /// </summary>
    public TimeSpan ConnectionTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Covers the whole exchange: connecting, writing the request and reading the reply.
    /// </summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(60);

    public int MaximumMessageBytes { get; init; } = AppTunnelIpcProtocol.DefaultMaximumMessageBytes;
}

/// <summary>
/// Exception used for every failure this client reports. Its message is the user-facing text for
/// the service error code, and the protocol code, when present, names the check or transport step
/// that failed.
/// </summary>
public sealed class AppTunnelServiceClientException : Exception
{
    public AppTunnelServiceClientException(
        ServiceErrorCode errorCode,
        ProtocolErrorCode? protocolErrorCode = null)
        : base(ServiceError.FromCode(errorCode).UserMessage)
    {
        ErrorCode = errorCode;
        ProtocolErrorCode = protocolErrorCode;
    }

    public ServiceErrorCode ErrorCode { get; }

    public ProtocolErrorCode? ProtocolErrorCode { get; }

    /// <summary>
    /// Prints only the two codes, not the message.
    /// </summary>
    public override string ToString() =>
        $"AppTunnelServiceClientException {{ ErrorCode = {ErrorCode}, " +
        $"ProtocolErrorCode = {ProtocolErrorCode?.ToString() ?? "<none>"} }}";
}

public sealed class AppTunnelServiceClient : IAppTunnelServiceClient
{
    private readonly AppTunnelServiceClientOptions _options;

    /// <summary>
    /// Passing null uses the default options. Options are validated once here, so a bad setting
    /// fails at construction rather than on the first request.
    /// </summary>
    public AppTunnelServiceClient(AppTunnelServiceClientOptions? options = null)
    {
        _options = options ?? new AppTunnelServiceClientOptions();
        ValidateOptions(_options);
    }

    /// <summary>
    /// Raised from SendAsync after every reply that passes the version, authorization and
    /// request-id checks, including replies for failed operations. It fires before the caller
    /// examines the reply's protocol error.
    /// </summary>
    public event EventHandler<RuntimeStatus>? StatusChanged;

    public async Task<ServiceOperationResult> ConnectAsync(
        ConnectRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A fresh id per request lets SendAsync reject a reply that belongs to some other
        // exchange.
        var envelope = new IpcRequestEnvelope
        {
            ProtocolVersion = AppTunnelIpcProtocol.Version,
            RequestId = Guid.NewGuid(),
            Operation = IpcOperation.Connect,
            ConnectRequest = request
        };

        var response = await SendAsync(envelope, cancellationToken).ConfigureAwait(false);
        return ToOperationResult(response);
    }

    public async Task<ServiceOperationResult> DisconnectAsync(
        DisconnectRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var envelope = new IpcRequestEnvelope
        {
            ProtocolVersion = AppTunnelIpcProtocol.Version,
            RequestId = Guid.NewGuid(),
            Operation = IpcOperation.Disconnect,
            DisconnectRequest = request
        };

        var response = await SendAsync(envelope, cancellationToken).ConfigureAwait(false);
        return ToOperationResult(response);
    }

    public async Task<RuntimeStatus> GetStatusAsync(
        RuntimeStatusRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var envelope = new IpcRequestEnvelope
        {
            ProtocolVersion = AppTunnelIpcProtocol.Version,
            RequestId = Guid.NewGuid(),
            Operation = IpcOperation.GetStatus,
            RuntimeStatusRequest = request
        };

        var response = await SendAsync(envelope, cancellationToken).ConfigureAwait(false);
        // A protocol error in the reply takes precedence over Succeeded. A failed reply without a
        // service code is reported as ServiceUnavailable.
        ThrowForProtocolError(response);
        if (!response.Succeeded)
        {
            throw new AppTunnelServiceClientException(
                response.ServiceErrorCode ?? ServiceErrorCode.ServiceUnavailable);
        }

        return ToStatus(response);
    }

    /// <summary>
    /// Runs one request/response exchange on its own pipe, which is disposed on return. The request
    /// timeout and the caller's token are linked to cover the whole exchange, and the connection
    /// timeout is nested inside them for the connect step only. Example: with the defaults, a
    /// server that never accepts fails after 5 seconds, while one that accepts but never replies
    /// fails after 60.
    /// </summary>
    private async Task<IpcResponseEnvelope> SendAsync(
        IpcRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        using var requestTimeout = new CancellationTokenSource(_options.RequestTimeout);
        using var requestLifetime = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            requestTimeout.Token);

        try
        {
            // "." names the local machine. The Impersonation level lets the server act under this
            // caller's identity.
            await using var pipe = new NamedPipeClientStream(
                ".",
                _options.PipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous,
                System.Security.Principal.TokenImpersonationLevel.Impersonation);

            using (var connectionTimeout = new CancellationTokenSource(_options.ConnectionTimeout))
            using (var connectionLifetime = CancellationTokenSource.CreateLinkedTokenSource(
                requestLifetime.Token,
                connectionTimeout.Token))
            {
                // The connection sources are disposed right after connecting, so the connection
                // timeout no longer applies while writing and reading.
                await pipe.ConnectAsync(connectionLifetime.Token).ConfigureAwait(false);
            }

            // Both directions are capped at MaximumMessageBytes. Oversized or malformed frames
            // surface as IpcProtocolException, which is mapped below.
            await LengthPrefixedJsonChannel.WriteAsync(
                pipe,
                request,
                _options.MaximumMessageBytes,
                requestLifetime.Token).ConfigureAwait(false);
            var response = await LengthPrefixedJsonChannel.ReadAsync<IpcResponseEnvelope>(
                pipe,
                _options.MaximumMessageBytes,
                requestLifetime.Token).ConfigureAwait(false);

            // The version is checked first, so no other field of an incompatible reply is
            // interpreted.
            if (response.ProtocolVersion != AppTunnelIpcProtocol.Version)
            {
                throw new AppTunnelServiceClientException(
                    ServiceErrorCode.ServiceUnavailable,
                    ProtocolErrorCode.VersionMismatch);
            }

            // An unauthorized reply is raised here, ahead of the request-id check, so it is
            // reported as Unauthorized whatever id it carries.
            if (response.ProtocolErrorCode is ProtocolErrorCode.Unauthorized)
            {
                throw new AppTunnelServiceClientException(
                    ServiceErrorCode.Unauthorized,
                    ProtocolErrorCode.Unauthorized);
            }

            // A reply whose id differs from the request is treated as a malformed exchange and is
            // not returned.
            if (response.RequestId != request.RequestId)
            {
                throw new AppTunnelServiceClientException(
                    ServiceErrorCode.ServiceUnavailable,
                    ProtocolErrorCode.MalformedRequest);
            }

            var status = ToStatus(response);
            StatusChanged?.Invoke(this, status);
            return response;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request can only come from one of the two
            // timeouts, so it is reported as RequestTimeout. If the caller cancelled, the
            // OperationCanceledException propagates unchanged.
            throw new AppTunnelServiceClientException(
                ServiceErrorCode.ServiceUnavailable,
                ProtocolErrorCode.RequestTimeout);
        }
        catch (IpcProtocolException exception)
        {
            throw new AppTunnelServiceClientException(
                ServiceErrorCode.ServiceUnavailable,
                exception.ErrorCode);
        }
        catch (IOException)
        {
            // I/O failures on the pipe map to ServiceUnavailable without a protocol code.
            throw new AppTunnelServiceClientException(ServiceErrorCode.ServiceUnavailable);
        }
        catch (UnauthorizedAccessException)
        {
            // An access denial is reported the same way as an unauthorized reply.
            throw new AppTunnelServiceClientException(
                ServiceErrorCode.Unauthorized,
                ProtocolErrorCode.Unauthorized);
        }
    }

    /// <summary>
    /// Protocol errors throw. Otherwise the status is always attached to the result, and a failure
    /// without a service code falls back to ServiceUnavailable.
    /// </summary>
    private static ServiceOperationResult ToOperationResult(IpcResponseEnvelope response)
    {
        ThrowForProtocolError(response);
        var status = ToStatus(response);
        return response.Succeeded
            ? ServiceOperationResult.Success(status)
            : ServiceOperationResult.Failure(
                status,
                response.ServiceErrorCode ?? ServiceErrorCode.ServiceUnavailable);
    }

    /// <summary>
    /// Copies the reply's status fields. Error is set only when the reply carries a service error
    /// code.
    /// </summary>
    private static RuntimeStatus ToStatus(IpcResponseEnvelope response) =>
        new()
        {
            State = response.State,
            SessionId = response.SessionId,
            SelectedApplicationCount = response.SelectedApplicationCount,
            ActiveServerId = response.ActiveServerId,
            ConnectedAtUtc = response.ConnectedAtUtc,
            SessionElapsedMilliseconds = response.SessionElapsedMilliseconds,
            BytesUploaded = response.BytesUploaded,
            BytesDownloaded = response.BytesDownloaded,
            Error = response.ServiceErrorCode.HasValue
                ? ServiceError.FromCode(response.ServiceErrorCode.Value)
                : null
        };

    /// <summary>
    /// Unauthorized maps to the Unauthorized service code, and every other protocol code maps to
    /// InternalError.
    /// </summary>
    private static void ThrowForProtocolError(IpcResponseEnvelope response)
    {
        if (response.ProtocolErrorCode is null)
        {
            return;
        }

        throw new AppTunnelServiceClientException(
            response.ProtocolErrorCode == ProtocolErrorCode.Unauthorized
                ? ServiceErrorCode.Unauthorized
                : ServiceErrorCode.InternalError,
            response.ProtocolErrorCode);
    }

    private static void ValidateOptions(AppTunnelServiceClientOptions options)
    {
        // Rejecting separators keeps the value a bare pipe name on the local machine rather than a
        // path.
        if (string.IsNullOrWhiteSpace(options.PipeName) ||
            options.PipeName.IndexOfAny(['\\', '/']) >= 0)
        {
            throw new ArgumentException("A local pipe name is required.", nameof(options));
        }

        // Example: a MaximumMessageBytes of 4 is rejected, so the smallest accepted limit is 5.
        if (options.ConnectionTimeout <= TimeSpan.Zero ||
            options.RequestTimeout <= TimeSpan.Zero ||
            options.MaximumMessageBytes <= 4)
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
    }
}
