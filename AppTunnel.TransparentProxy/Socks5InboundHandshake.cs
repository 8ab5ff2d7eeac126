using System.Net;

namespace AppTunnel.TransparentProxy;

/// <summary>
/// Server side of the SOCKS5 front end (inbound-mode socks5, used by ProxyBridge):
/// no authentication, CONNECT only, IPv4, IPv6 and DOMAIN targets (RFC 1928).
/// </summary>
internal static class Socks5InboundHandshake
{
    /// <summary>
    /// Values for the second byte of a SOCKS5 reply.
    /// </summary>
    internal const byte ReplySucceeded = 0x00;
    internal const byte ReplyGeneralFailure = 0x01;
    internal const byte ReplyNotAllowed = 0x02;
    internal const byte ReplyNetworkUnreachable = 0x03;
    internal const byte ReplyHostUnreachable = 0x04;
    internal const byte ReplyTtlExpired = 0x06;
    internal const byte ReplyCommandNotSupported = 0x07;
    internal const byte ReplyAddressTypeNotSupported = 0x08;

    private const byte Version = 0x05;
    private const byte MethodNoAuthentication = 0x00;
    private const byte MethodNoneAcceptable = 0xFF;

    /// <summary>
    /// Reads the greeting and the request. Returns the CONNECT target (<see cref="IPEndPoint"/> or
    /// <see cref="DnsEndPoint"/>), or null after answering a refusal; the caller then closes.
    /// </summary>
    public static async Task<EndPoint?> ReadConnectRequestAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var greeting = new byte[2];
        await stream.ReadExactlyAsync(greeting, cancellationToken);
        // A wrong version gets no reply at all; the caller just closes.
        if (greeting[0] != Version)
            return null;

        // greeting[1] is the method count (0 to 255); zero methods gives an empty list and the
        // 0xFF answer.
        var methods = new byte[greeting[1]];
        await stream.ReadExactlyAsync(methods, cancellationToken);
        var noAuthentication = Array.IndexOf(methods, MethodNoAuthentication) >= 0;
        // The method choice is always sent, including 0xFF on refusal, so the client learns why it
        // is closed.
        await stream.WriteAsync(
            new[] { Version, noAuthentication ? MethodNoAuthentication : MethodNoneAcceptable },
            cancellationToken);
        if (!noAuthentication)
            return null;

        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken);
        // Header bytes are version, command, reserved and address type.
        if (header[0] != Version)
            return null;
        if (header[1] != Socks5ConnectRequest.CommandConnect)
        {
            await WriteReplyAsync(stream, ReplyCommandNotSupported, cancellationToken);
            return null;
        }

        // -1 marks an unknown address type. For DOMAIN, the length byte is read here and the name
        // follows.
        var addressLength = header[3] switch
        {
            Socks5ConnectRequest.AddressTypeIpv4 => 4,
            Socks5ConnectRequest.AddressTypeIpv6 => 16,
            Socks5ConnectRequest.AddressTypeDomain => await ReadByteAsync(stream, cancellationToken),
            _ => -1
        };
        if (addressLength < 0)
        {
            await WriteReplyAsync(stream, ReplyAddressTypeNotSupported, cancellationToken);
            return null;
        }

        var addressAndPort = new byte[addressLength + 2];
        await stream.ReadExactlyAsync(addressAndPort, cancellationToken);
        // Port is big-endian in the last two bytes: 0x01 0xBB gives 443.
        var port = (addressAndPort[^2] << 8) | addressAndPort[^1];
        var address = addressAndPort.AsSpan(0, addressLength);
        // Domain names are passed on unresolved, leaving resolution to the outbound connector.
        return header[3] == Socks5ConnectRequest.AddressTypeDomain
            ? new DnsEndPoint(System.Text.Encoding.ASCII.GetString(address), port)
            : new IPEndPoint(new IPAddress(address), port);
    }

    /// <summary>Writes a reply with an all-zero IPv4 bound address.</summary>
    public static async Task WriteReplyAsync(Stream stream, byte reply, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // 10 bytes: version, code, reserved, address type, four address bytes and two port bytes,
        // all zero.
        await stream.WriteAsync(
            new byte[] { Version, reply, 0x00, Socks5ConnectRequest.AddressTypeIpv4, 0, 0, 0, 0, 0, 0 },
            cancellationToken);
    }

    private static async Task<int> ReadByteAsync(Stream stream, CancellationToken cancellationToken)
    {
        var value = new byte[1];
        await stream.ReadExactlyAsync(value, cancellationToken);
        return value[0];
    }
}
