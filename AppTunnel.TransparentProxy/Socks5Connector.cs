/*
 * Opens a TCP connection to a local SOCKS5 listener and runs a complete no-auth SOCKS5 handshake
 * for the original destination. It then returns the connected socket, positioned right after the
 * proxy's reply, so the next bytes on it are tunneled data. Redirect records, if any, are attached
 * to the socket before it connects. On any failure or cancellation the socket is disposed and the
 * exception is rethrown. On success the caller owns the socket.
 */
using System.Net;
using System.Net.Sockets;

namespace AppTunnel.TransparentProxy;

internal static class Socks5Connector
{
    public static async Task<Socket> ConnectAsync(
        IPEndPoint socksEndpoint,
        IPEndPoint originalDestination,
        byte[] redirectRecords,
        CancellationToken cancellationToken)
    {
        var socket = new Socket(socksEndpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            if (redirectRecords.Length > 0)
                WfpRedirectNative.SetRedirectRecords(socket, redirectRecords);

            await socket.ConnectAsync(socksEndpoint, cancellationToken);
            // ownsSocket is false, so disposing the stream when the method ends leaves the
            // returned socket open.
            using var stream = new NetworkStream(socket, ownsSocket: false);

            // The greeting sends version 5 and offers one method, no-auth (0x00). The reply must
            // echo version 5 and select 0x00.
            await stream.WriteAsync(new byte[] { 0x05, 0x01, 0x00 }, cancellationToken);
            var greeting = new byte[2];
            await ReadExactlyAsync(stream, greeting, cancellationToken);
            if (greeting[0] != 0x05 || greeting[1] != 0x00)
                throw new IOException("Local mihomo SOCKS5 listener rejected no-auth.");

            var connectRequest = Socks5ConnectRequest.Create(originalDestination);
            // The request is only inspected here to log when DOMAIN encoding was chosen.
            if (Socks5ConnectRequest.GetAddressType(connectRequest) ==
                Socks5ConnectRequest.AddressTypeDomain)
            {
                Console.WriteLine("Telegram destination encoded as SOCKS DOMAIN");
            }

            await stream.WriteAsync(connectRequest, cancellationToken);
            var responseHeader = new byte[4];
            await ReadExactlyAsync(stream, responseHeader, cancellationToken);
            // Byte 1 is the reply code. Any non-zero value is a failure, and that value is
            // included in the exception message.
            if (responseHeader[0] != 0x05 || responseHeader[1] != 0x00)
                throw new IOException($"Local mihomo SOCKS5 CONNECT failed (reply {responseHeader[1]}).");

            // The length of the bound address depends on the reply's address type. For the DOMAIN
            // type, a one-byte length prefix is read first.
            var boundAddressLength = responseHeader[3] switch
            {
                Socks5ConnectRequest.AddressTypeIpv4 => 4,
                Socks5ConnectRequest.AddressTypeIpv6 => 16,
                Socks5ConnectRequest.AddressTypeDomain => await ReadDomainLengthAsync(stream, cancellationToken),
                _ => throw new IOException("Invalid SOCKS5 address type.")
            };
            // The bound address and port are read and discarded so that no reply bytes remain
            // ahead of relayed data. For example, an IPv4 reply has 6 bytes after the 4-byte
            // header.
            var boundAddressAndPort = new byte[boundAddressLength + 2];
            await ReadExactlyAsync(stream, boundAddressAndPort, cancellationToken);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static async Task<int> ReadDomainLengthAsync(Stream stream, CancellationToken cancellationToken)
    {
        var length = new byte[1];
        await ReadExactlyAsync(stream, length, cancellationToken);
        return length[0];
    }

    private static async Task ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer[read..], cancellationToken);
            // A zero-length read means the peer closed the connection. The loop otherwise keeps
            // reading through partial reads until the buffer is full.
            if (count == 0)
                throw new EndOfStreamException("SOCKS5 listener closed the connection.");
            read += count;
        }
    }
}
