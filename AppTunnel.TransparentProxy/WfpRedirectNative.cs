/*
 * Reads WFP redirect records or redirect context from an accepted socket and writes redirect
 * records onto an outbound socket, all through WSAIoctl. Each public query passes its control code
 * to the private QueryBlob, which wraps WSAIoctl in a delegate that takes an output buffer (null
 * meaning a size probe) and returns an IoctlResult. The internal QueryBlob runs that delegate once
 * to learn a size, then allocates and retries with larger buffers until the call succeeds.
 * Failures surface as Win32Exception carrying the Winsock error, or as InvalidDataException for
 * sizes or lengths that make no sense. Trace lines go to the console.
 */
using System.ComponentModel;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace AppTunnel.TransparentProxy;

internal static class WfpRedirectNative
{
    private const uint SioQueryRedirectRecords = 0x980000DC;
    private const uint SioQueryRedirectContext = 0x980000DD;
    private const uint SioSetRedirectRecords = 0x980000DE;
    private const int SocketError = -1;
    private const int ErrorInsufficientBuffer = 122;
    private const int WsaeFault = 10014;
    private const int WsaeInvalidArgument = 10022;
    private const int InitialBufferSize = 1024;
    /// <summary>
    /// ValidateSize checks every buffer size against this cap before allocating, so a reported size
    /// above 1 MiB throws instead of allocating.
    /// </summary>
    private const uint MaximumBlobSize = 1024 * 1024;

    [DllImport("Ws2_32.dll", EntryPoint = "WSAIoctl", SetLastError = true)]
    private static extern int WSAIoctl(
        nint socket,
        uint ioControlCode,
        byte[]? inputBuffer,
        uint inputBufferLength,
        [Out] byte[]? outputBuffer,
        uint outputBufferLength,
        out uint bytesReturned,
        nint overlapped,
        nint completionRoutine);

    [DllImport("Ws2_32.dll", EntryPoint = "WSAGetLastError")]
    private static extern int WSAGetLastError();

    public static byte[] QueryRedirectRecords(Socket acceptedSocket) =>
        QueryBlob(acceptedSocket, SioQueryRedirectRecords, "redirect records");

    public static byte[] QueryRedirectContext(Socket acceptedSocket) =>
        QueryBlob(acceptedSocket, SioQueryRedirectContext, "redirect context");

    public static void SetRedirectRecords(Socket outboundSocket, byte[] records)
    {
        // The records travel as the input buffer and no output is requested; a -1 return is turned
        // into a Win32Exception with the Winsock error.
        int result = WSAIoctl(
            outboundSocket.Handle,
            SioSetRedirectRecords,
            records,
            (uint)records.Length,
            outputBuffer: null,
            outputBufferLength: 0,
            out _,
            nint.Zero,
            nint.Zero);
        if (result == SocketError)
        {
            int error = WSAGetLastError();
            throw new Win32Exception(
                error,
                "SIO_SET_WFP_CONNECTION_REDIRECT_RECORDS failed.");
        }
    }

    private static byte[] QueryBlob(Socket socket, uint controlCode, string label) =>
        QueryBlob(
            label,
            invoke: outputBuffer =>
            {
                // A null buffer becomes a zero length, which makes this call the size probe; the
                // last error is read only when the call returned -1, otherwise Error is 0.
                int result = WSAIoctl(
                    socket.Handle,
                    controlCode,
                    null,
                    0,
                    outputBuffer,
                    (uint)(outputBuffer?.Length ?? 0),
                    out uint bytesReturned,
                    nint.Zero,
                    nint.Zero);
                return new IoctlResult(
                    result,
                    result == SocketError ? WSAGetLastError() : 0,
                    bytesReturned);
            },
            Console.WriteLine);

    internal static byte[] QueryBlob(
        string label,
        Func<byte[]?, IoctlResult> invoke,
        Action<string>? trace = null)
    {
        IoctlResult probe = invoke(null);
        trace?.Invoke(
            $"WFP {label} size probe: return={probe.ReturnValue}, " +
            $"error={probe.Error}, bytesReturned={probe.BytesReturned}");

        uint bufferSize;
        // For example, a probe that returns -1 with error 122 and BytesReturned 300 gives a
        // 300-byte buffer, while one that returns WSAEFAULT with 0 bytes falls back to 1024.
        if (probe.BytesReturned > 0 &&
            (probe.ReturnValue == 0 ||
             probe.Error == ErrorInsufficientBuffer))
        {
            // A size probe may report ERROR_INSUFFICIENT_BUFFER together with
            // the required size. Follow BytesReturned in that case.
            bufferSize = probe.BytesReturned;
        }
        else if (probe.BytesReturned == 0 &&
                 (probe.ReturnValue == 0 ||
                  probe.Error == ErrorInsufficientBuffer ||
                  probe.Error == WsaeFault ||
                  probe.Error == WsaeInvalidArgument))
        {
            bufferSize = InitialBufferSize;
            trace?.Invoke(
                $"WFP {label} size probe returned no size; retrying with " +
                $"{InitialBufferSize} bytes.");
        }
        else
        {
            // Any other probe outcome, such as an unlisted error code, ends the query with the
            // probe's error.
            throw new Win32Exception(
                probe.Error,
                $"Could not query WFP {label} size.");
        }

        // Each pass allocates a fresh buffer. A retry happens only when the reported size is
        // larger than the current buffer, and ValidateSize caps that size, so the loop cannot grow
        // without end.
        while (true)
        {
            ValidateSize(bufferSize, label);
            byte[] outputBuffer = new byte[(int)bufferSize];
            IoctlResult result = invoke(outputBuffer);
            trace?.Invoke(
                $"WFP {label} query: return={result.ReturnValue}, " +
                $"error={result.Error}, bytesReturned={result.BytesReturned}, " +
                $"bufferSize={outputBuffer.Length}");
            if (result.ReturnValue == 0)
            {
                if (result.BytesReturned == 0)
                {
                    throw new InvalidDataException(
                        $"WFP returned an empty {label}.");
                }
                if (result.BytesReturned > outputBuffer.Length)
                {
                    throw new InvalidDataException(
                        $"WFP returned an invalid {label} length.");
                }
                // A shorter reply is copied out, so a 1024-byte buffer holding 600 bytes yields a
                // 600-byte array; an exact fit returns the buffer itself.
                return result.BytesReturned == outputBuffer.Length
                    ? outputBuffer
                    : outputBuffer[..(int)result.BytesReturned];
            }
            // An insufficient-buffer error that asks for no more room than was already given would
            // retry the same size forever, so it throws just like any other error.
            if (result.Error != ErrorInsufficientBuffer ||
                result.BytesReturned <= outputBuffer.Length)
            {
                throw new Win32Exception(result.Error, $"Could not query WFP {label}.");
            }
            // For example, a 1024-byte attempt that reports error 122 with 2048 bytes leads to a
            // second attempt with 2048 bytes.
            bufferSize = result.BytesReturned;
        }
    }

    private static void ValidateSize(uint size, string label)
    {
        // A size of zero is rejected as well, because a zero-length buffer could never receive a
        // blob.
        if (size == 0 || size > MaximumBlobSize)
        {
            throw new InvalidDataException(
                $"WFP returned an invalid {label} size " +
                $"({size} bytes).");
        }
    }

    internal readonly record struct IoctlResult(
        int ReturnValue,
        int Error,
        uint BytesReturned);
}
