/*
 * Immutable snapshot of connection state, session, selection count, server, timing and traffic
 * counters, plus an optional error. Only State is required, so every other field defaults to null
 * or zero.
 */
namespace AppTunnel.Core.Models;

public sealed class RuntimeStatus
{
    public required ConnectionState State { get; init; }

    public Guid? SessionId { get; init; }

    public int SelectedApplicationCount { get; init; }

    public string? ActiveServerId { get; init; }

    public DateTimeOffset? ConnectedAtUtc { get; init; }

    public long SessionElapsedMilliseconds { get; init; }

    public long BytesUploaded { get; init; }

    public long BytesDownloaded { get; init; }

    public ServiceError? Error { get; init; }

    /// <summary>
    /// Baseline status with every field but State left at its default, usable when no session
    /// exists.
    /// </summary>
    public static RuntimeStatus DisconnectedStatus()
    {
        return new RuntimeStatus
        {
            State = ConnectionState.Disconnected,
        };
    }

    /// <summary>
    /// Reports whether a session id exists rather than its value, and only the error code rather
    /// than its message.
    /// </summary>
    public override string ToString()
    {
        return $"RuntimeStatus {{ State = {State}, " +
               $"HasSessionId = {SessionId.HasValue}, " +
               $"SelectedApplicationCount = {SelectedApplicationCount}, " +
               $"ActiveServerId = {ActiveServerId ?? "<none>"}, " +
               $"SessionElapsedMilliseconds = {SessionElapsedMilliseconds}, " +
               $"BytesUploaded = {BytesUploaded}, " +
               $"BytesDownloaded = {BytesDownloaded}, " +
               $"ErrorCode = {Error?.Code.ToString() ?? "<none>"} }}";
    }
}
