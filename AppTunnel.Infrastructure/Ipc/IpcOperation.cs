/*
 * Names the three control operations and the error codes for failures in the local control
 * protocol.
 */
namespace AppTunnel.Infrastructure.Ipc;

public enum IpcOperation
{
    Connect,
    Disconnect,
    GetStatus,
}

public enum ProtocolErrorCode
{
    VersionMismatch,
    MalformedRequest,
    MessageTooLarge,
    UnsupportedOperation,
    Unauthorized,
    RequestTimeout,
    InternalError,
}
