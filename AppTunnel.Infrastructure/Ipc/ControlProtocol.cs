/*
 * Defines the two JSON messages exchanged over the control pipe. A request names one operation and
 * carries the matching payload. A reply is flat and carries the outcome, the runtime status and
 * the error codes. The client copies the reply's status fields into a RuntimeStatus and compares
 * RequestId with the request it sent.
 */
using System;
using AppTunnel.Core.Models;

namespace AppTunnel.Infrastructure.Ipc;

/// <summary>
/// The client sets only the payload that matches Operation; the other payloads stay null.
/// </summary>
public sealed class IpcRequestEnvelope
{
    public int ProtocolVersion { get; init; }

    public Guid RequestId { get; init; }

    public IpcOperation Operation { get; init; }

    public ConnectRequest? ConnectRequest { get; init; }

    public DisconnectRequest? DisconnectRequest { get; init; }

    public RuntimeStatusRequest? RuntimeStatusRequest { get; init; }

    /// <summary>
    /// Lists only the header fields, so payload contents never appear in the text.
    /// </summary>
    public override string ToString() =>
        $"IpcRequestEnvelope {{ ProtocolVersion = {ProtocolVersion}, " +
        $"RequestId = {RequestId}, Operation = {Operation} }}";
}

public sealed class IpcResponseEnvelope
{
    /// <summary>
    /// Defaults to the current version, so a reply built without setting it passes the client's
    /// version check.
    /// </summary>
    public int ProtocolVersion { get; init; } = AppTunnelIpcProtocol.Version;

    public Guid RequestId { get; init; }

    public bool Succeeded { get; init; }

    public ConnectionState State { get; init; }

    public Guid? SessionId { get; init; }

    public int SelectedApplicationCount { get; init; }

    public string? ActiveServerId { get; init; }

    public DateTimeOffset? ConnectedAtUtc { get; init; }

    public long SessionElapsedMilliseconds { get; init; }

    public long BytesUploaded { get; init; }

    public long BytesDownloaded { get; init; }

    /// <summary>
    /// Shown to the user through the status Error field, and used as the failure code when
    /// Succeeded is false.
    /// </summary>
    public ServiceErrorCode? ServiceErrorCode { get; init; }

    /// <summary>
    /// When set, the client throws before using the reply.
    /// </summary>
    public ProtocolErrorCode? ProtocolErrorCode { get; init; }

    /// <summary>
    /// Leaves out SessionId and ConnectedAtUtc.
    /// </summary>
    public override string ToString() =>
        $"IpcResponseEnvelope {{ ProtocolVersion = {ProtocolVersion}, " +
        $"RequestId = {RequestId}, Succeeded = {Succeeded}, State = {State}, " +
        $"ActiveServerId = {ActiveServerId ?? "<none>"}, " +
        $"SessionElapsedMilliseconds = {SessionElapsedMilliseconds}, " +
        $"BytesUploaded = {BytesUploaded}, BytesDownloaded = {BytesDownloaded}, " +
        $"ServiceErrorCode = {ServiceErrorCode?.ToString() ?? "<none>"}, " +
        $"ProtocolErrorCode = {ProtocolErrorCode?.ToString() ?? "<none>"} }}";
}
