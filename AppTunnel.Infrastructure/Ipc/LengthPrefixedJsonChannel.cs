/*
 * Frames typed messages on a stream as a 4-byte little-endian length followed by UTF-8 JSON, and
 * reads them back. WriteAsync serializes the message, checks the size, writes the prefix and then
 * the payload, and flushes. ReadAsync reads the prefix and checks it against the bound before
 * allocating. It then reads exactly that many bytes and deserializes them. Both methods share one
 * read-only options instance, which rejects unknown JSON members. Truncated frames and invalid
 * JSON are rethrown as IpcProtocolException with a protocol error code.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace AppTunnel.Infrastructure.Ipc;

/// <summary>
/// little-endian 32-bit length prefix + UTF-8 JSON payload.
///
/// prefix length is bounded by the caller-supplied maximum before allocating the
/// payload buffer; deserialization uses the same closed-world options. These helpers are
/// transport-agnostic stream helpers; they do not bind a transport.
/// </summary>
public static class LengthPrefixedJsonChannel
{
    private const int LengthPrefixSize = sizeof(int);

    private static readonly JsonSerializerOptions SerializerOptions = CreateOptions();

    public static async Task WriteAsync<T>(
        Stream stream,
        T message,
        int maximumMessageBytes = AppTunnelIpcProtocol.DefaultMaximumMessageBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(message);
        ValidateMaximumSize(maximumMessageBytes);

        var payload = JsonSerializer.SerializeToUtf8Bytes(message, SerializerOptions);
        // An empty serialization is also reported as MessageTooLarge. With the default bound of
        // 65536 bytes, a 70000-byte payload throws here before anything is written, so the stream
        // gets no partial frame.
        if (payload.Length == 0 || payload.Length > maximumMessageBytes)
        {
            throw new IpcProtocolException(ProtocolErrorCode.MessageTooLarge);
        }

        var prefix = new byte[LengthPrefixSize];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, payload.Length);
        // The prefix goes first so the reader knows exactly how many payload bytes to wait for.
        await stream.WriteAsync(prefix, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<T> ReadAsync<T>(
        Stream stream,
        int maximumMessageBytes = AppTunnelIpcProtocol.DefaultMaximumMessageBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ValidateMaximumSize(maximumMessageBytes);

        var prefix = new byte[LengthPrefixSize];
        try
        {
            await stream.ReadExactlyAsync(prefix, cancellationToken).ConfigureAwait(false);
        }
        catch (EndOfStreamException)
        {
            throw new IpcProtocolException(ProtocolErrorCode.MalformedRequest);
        }

        // A prefix with its top bit set reads as a negative int, so the next check rejects it
        // along with zero.
        var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        if (payloadLength <= 0)
        {
            throw new IpcProtocolException(ProtocolErrorCode.MalformedRequest);
        }
        // This check comes before the allocation below, so a bogus prefix cannot force a large
        // buffer.
        if (payloadLength > maximumMessageBytes)
        {
            throw new IpcProtocolException(ProtocolErrorCode.MessageTooLarge);
        }

        var payload = new byte[payloadLength];
        try
        {
            await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
            // A payload that is the JSON literal null deserializes to null and is treated as
            // malformed.
            return JsonSerializer.Deserialize<T>(payload, SerializerOptions)
                ?? throw new IpcProtocolException(ProtocolErrorCode.MalformedRequest);
        }
        catch (JsonException)
        {
            throw new IpcProtocolException(ProtocolErrorCode.MalformedRequest);
        }
        catch (EndOfStreamException)
        {
            throw new IpcProtocolException(ProtocolErrorCode.MalformedRequest);
        }
    }

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            MaxDepth = 32,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        };
        // The options are frozen so the shared static instance cannot be changed after it is
        // created.
        options.MakeReadOnly();
        return options;
    }

    private static void ValidateMaximumSize(int maximumMessageBytes)
    {
        // The bound must be larger than the 4-byte prefix size; any value of 4 or less throws.
        if (maximumMessageBytes <= LengthPrefixSize)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumMessageBytes));
        }
    }
}
