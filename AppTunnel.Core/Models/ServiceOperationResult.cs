/*
 * Outcome of a service operation: a success flag, the resulting RuntimeStatus, and an error that
 * is set only on failure. The private constructor means instances come only from Success or
 * Failure, which keeps Succeeded and Error consistent.
 */
namespace AppTunnel.Core.Models;

public sealed class ServiceOperationResult
{
    private ServiceOperationResult(
        bool succeeded,
        RuntimeStatus status,
        ServiceError? error)
    {
        Succeeded = succeeded;
        Status = status;
        Error = error;
    }

    public bool Succeeded { get; }

    public RuntimeStatus Status { get; }

    public ServiceError? Error { get; }

    public static ServiceOperationResult Success(RuntimeStatus status)
    {
        return new ServiceOperationResult(
            succeeded: true,
            status: status,
            error: null);
    }

    /// <summary>
    /// Builds the error from the code, so its message comes from ServiceError's fixed table.
    /// </summary>
    public static ServiceOperationResult Failure(RuntimeStatus status, ServiceErrorCode errorCode)
    {
        return new ServiceOperationResult(
            succeeded: false,
            status: status,
            error: ServiceError.FromCode(errorCode));
    }

    public override string ToString()
    {
        return $"ServiceOperationResult {{ Succeeded = {Succeeded}, " +
               $"State = {Status.State}, " +
               $"ErrorCode = {Error?.Code.ToString() ?? "<none>"} }}";
    }
}
