using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Locust.Net.Socks5;

/// <summary>
/// A SOCKS5 failure; <see cref="ReplyCode"/> holds the server's CONNECT reply code when it sent one.
/// </summary>
public sealed class Socks5Exception : IOException
{
    public Socks5Exception(string message, byte? replyCode = null)
        : base(message)
    {
        ReplyCode = replyCode;
    }

    public byte? ReplyCode { get; }
}

/// <summary>
/// SOCKS5 client CONNECT (RFC 1928) with optional username/password authentication (RFC 1929).
/// </summary>
public static class Socks5Client
{
    private const byte Version = 0x05;
    private const byte MethodNoAuthentication = 0x00;
    private const byte MethodUsernamePassword = 0x02;
    private const byte MethodNoneAcceptable = 0xFF;
    private const byte UsernamePasswordVersion = 0x01;
    private const byte CommandConnect = 0x01;
    private const byte AddressTypeIpv4 = 0x01;
    private const byte AddressTypeDomain = 0x03;
    private const byte AddressTypeIpv6 = 0x04;

    /// <summary>
    /// Opens a TCP connection to <paramref name="upstream"/> and asks it to CONNECT to the destination.
    /// The returned socket carries the destination stream.
    /// </summary>
    public static async Task<Socket> ConnectAsync(
        Socks5UpstreamEndpoint upstream,
        string destinationHost,
        int destinationPort,
        TimeSpan connectTimeout,
        TimeSpan handshakeTimeout,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(upstream);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationHost);

        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                connectCts.CancelAfter(connectTimeout);
                try
                {
                    await socket.ConnectAsync(upstream.Host, upstream.Port, connectCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException("socks5_upstream_connect_timeout");
                }
            }

            using var stream = new NetworkStream(socket, ownsSocket: false);
            using (var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                handshakeCts.CancelAfter(handshakeTimeout);
                try
                {
                    await HandshakeAsync(
                        stream,
                        destinationHost,
                        destinationPort,
                        upstream.Username,
                        upstream.Password,
                        handshakeCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException("socks5_upstream_handshake_timeout");
                }
            }

            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Greets, authenticates when <paramref name="username"/> is set, and sends CONNECT over an open stream.
    /// </summary>
    public static async Task HandshakeAsync(
        Stream stream,
        string destinationHost,
        int destinationPort,
        string? username,
        string? password,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationHost);
        if (destinationPort is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(destinationPort));
        }

        var useCredentials = !string.IsNullOrEmpty(username);
        byte[] greeting = useCredentials
            ? [Version, 0x02, MethodNoAuthentication, MethodUsernamePassword]
            : [Version, 0x01, MethodNoAuthentication];
        await stream.WriteAsync(greeting, cancellationToken).ConfigureAwait(false);

        var method = new byte[2];
        await stream.ReadExactlyAsync(method, cancellationToken).ConfigureAwait(false);
        if (method[0] != Version)
        {
            throw new Socks5Exception("SOCKS5 server answered with another protocol version.");
        }

        if (method[1] == MethodUsernamePassword && useCredentials)
        {
            await AuthenticateAsync(stream, username!, password ?? string.Empty, cancellationToken).ConfigureAwait(false);
        }
        else if (method[1] == MethodNoneAcceptable)
        {
            throw new Socks5Exception("SOCKS5 server accepted no offered authentication method.");
        }
        else if (method[1] != MethodNoAuthentication)
        {
            throw new Socks5Exception("SOCKS5 server chose an authentication method that was not offered.");
        }

        await stream.WriteAsync(BuildConnectRequest(destinationHost.Trim(), destinationPort), cancellationToken).ConfigureAwait(false);

        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        if (header[0] != Version)
        {
            throw new Socks5Exception("SOCKS5 server answered CONNECT with another protocol version.");
        }

        if (header[1] != 0x00)
        {
            throw new Socks5Exception($"SOCKS5 CONNECT refused (reply {header[1]}).", header[1]);
        }

        var addressLength = header[3] switch
        {
            AddressTypeIpv4 => 4,
            AddressTypeIpv6 => 16,
            AddressTypeDomain => await ReadByteAsync(stream, cancellationToken).ConfigureAwait(false),
            _ => throw new Socks5Exception("SOCKS5 server answered with an invalid address type."),
        };
        var boundAddressAndPort = new byte[addressLength + 2];
        await stream.ReadExactlyAsync(boundAddressAndPort, cancellationToken).ConfigureAwait(false);
    }

    private static async Task AuthenticateAsync(
        Stream stream,
        string username,
        string password,
        CancellationToken cancellationToken)
    {
        var user = Encoding.UTF8.GetBytes(username);
        var pass = Encoding.UTF8.GetBytes(password);
        if (user.Length > 255 || pass.Length > 255)
        {
            throw new Socks5Exception("SOCKS5 username or password is longer than 255 bytes.");
        }

        var request = new byte[3 + user.Length + pass.Length];
        request[0] = UsernamePasswordVersion;
        request[1] = (byte)user.Length;
        user.CopyTo(request, 2);
        request[2 + user.Length] = (byte)pass.Length;
        pass.CopyTo(request, 3 + user.Length);
        await stream.WriteAsync(request, cancellationToken).ConfigureAwait(false);

        var reply = new byte[2];
        await stream.ReadExactlyAsync(reply, cancellationToken).ConfigureAwait(false);
        if (reply[1] != 0x00)
        {
            throw new Socks5Exception("SOCKS5 username/password authentication failed.");
        }
    }

    private static byte[] BuildConnectRequest(string host, int port)
    {
        byte[] address;
        byte addressType;
        if (IPAddress.TryParse(host.Trim('[', ']'), out var ip))
        {
            address = ip.GetAddressBytes();
            addressType = ip.AddressFamily == AddressFamily.InterNetwork ? AddressTypeIpv4 : AddressTypeIpv6;
        }
        else
        {
            var hostBytes = Encoding.ASCII.GetBytes(host);
            if (hostBytes.Length is 0 or > 255)
            {
                throw new Socks5Exception("SOCKS5 DOMAIN hostname length is invalid.");
            }

            address = new byte[hostBytes.Length + 1];
            address[0] = (byte)hostBytes.Length;
            hostBytes.CopyTo(address, 1);
            addressType = AddressTypeDomain;
        }

        var request = new byte[4 + address.Length + 2];
        request[0] = Version;
        request[1] = CommandConnect;
        request[2] = 0x00;
        request[3] = addressType;
        address.CopyTo(request, 4);
        request[^2] = (byte)(port >> 8);
        request[^1] = (byte)port;
        return request;
    }

    private static async Task<int> ReadByteAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[1];
        await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        return buffer[0];
    }
}
