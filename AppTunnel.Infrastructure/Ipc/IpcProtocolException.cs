/*
 * Carries a protocol error code, with a fixed message chosen from the code alone so that no
 * content from the offending message ends up in the text.
 */
using System;
using System.Buffers.Binary;
using System.Text.Json;

namespace AppTunnel.Infrastructure.Ipc;

public sealed class IpcProtocolException : Exception
{
    public IpcProtocolException(ProtocolErrorCode errorCode)
        : base(GetSafeMessage(errorCode))
    {
        ErrorCode = errorCode;
    }

    public ProtocolErrorCode ErrorCode { get; }

    /// <summary>
    /// Any code not listed, such as a malformed message, gets the generic invalid-message text.
    /// </summary>
    private static string GetSafeMessage(ProtocolErrorCode errorCode) => errorCode switch
    {
        ProtocolErrorCode.MessageTooLarge => "The IPC message exceeds the allowed size.",
        ProtocolErrorCode.VersionMismatch => "The IPC protocol version is incompatible.",
        ProtocolErrorCode.Unauthorized => "The IPC client is not authorized.",
        ProtocolErrorCode.RequestTimeout => "The IPC request timed out.",
        _ => "The IPC message is invalid."
    };
}
