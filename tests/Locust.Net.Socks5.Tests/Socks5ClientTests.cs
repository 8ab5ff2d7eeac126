using System.Net;
using System.Net.Sockets;
using System.Text;
using Locust.Net.Socks5;

namespace Locust.Net.Socks5.Tests;

public sealed class Socks5ClientTests
{
    [Fact]
    public async Task RefusedConnectAndRefusedCredentialsAreReported()
    {
        // Port 0 lets the OS pick a free port; Upstream reads it back from LocalEndpoint.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();

        // The peer starts accepting before the client connects. Reply 0x05 is a CONNECT refusal
        // sent after authentication succeeds.
        var peer = RunPeerAsync(listener, connectReply: 0x05);
        var refused = await Assert.ThrowsAsync<Socks5Exception>(() => Socks5Client.ConnectAsync(
            Upstream(listener, "user", "secret"), "10.9.8.7", 80,
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), CancellationToken.None));
        // ReplyCode carries the server's CONNECT reply byte unchanged.
        Assert.Equal((byte)0x05, refused.ReplyCode);
        // The peer returns the target it decoded, so this checks the host and port the client
        // sent.
        Assert.Equal("10.9.8.7:80", await peer);

        // The same listener serves a second connection. A non-zero auth status makes the peer stop
        // before the CONNECT request.
        peer = RunPeerAsync(listener, connectReply: 0x00, authStatus: 0x01);
        var badCredentials = await Assert.ThrowsAsync<Socks5Exception>(() => Socks5Client.ConnectAsync(
            Upstream(listener, "user", "wrong"), "example.test", 80,
            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), CancellationToken.None));
        // ReplyCode is null because the failure came before any CONNECT reply.
        Assert.Null(badCredentials.ReplyCode);
        // The rejected password must not leak into the exception text.
        Assert.DoesNotContain("wrong", badCredentials.Message);
        await peer;
    }

    [Fact]
    public async Task SilentUpstreamTimesOutInTheHandshake()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The connection is accepted but never answered. The 200 ms handshake timeout must fire,
        // not the 5 s connect timeout.
        var accept = listener.AcceptTcpClientAsync();

        await Assert.ThrowsAsync<TimeoutException>(() => Socks5Client.ConnectAsync(
            Upstream(listener, "", ""), "example.test", 80,
            TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(200), CancellationToken.None));
        (await accept).Dispose();
    }

    [Theory]
    [InlineData("149.154.167.51", "149-154-167-51.sslip.io")]
    [InlineData("91.108.56.130", "91-108-56-130.sslip.io")]
    [InlineData("::ffff:91.108.4.1", "91-108-4-1.sslip.io")]
    [InlineData("149.154.176.1", null)]
    [InlineData("8.8.8.8", null)]
    [InlineData("2001:67c:4e8:f004::a", null)]
    public void TelegramDataCentreAddressesMapToSslipIoNames(string address, string? expected)
    {
        var mapped = TelegramSocksDomainEncoding.TryGetDomainHostname(IPAddress.Parse(address), out var hostname);

        // When no mapping exists, the out value is the empty string, not null.
        Assert.Equal(expected is not null, mapped);
        Assert.Equal(expected ?? string.Empty, hostname);
    }

    private static Socks5UpstreamEndpoint Upstream(TcpListener listener, string username, string password) =>
        new() { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, Username = username, Password = password };

    /// <summary>A one-connection SOCKS5 server that requires username/password and answers CONNECT with the given reply; returns the CONNECT target.</summary>
    private static async Task<string> RunPeerAsync(TcpListener listener, byte connectReply, byte authStatus = 0x00)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        // The greeting is [version, method count], followed by that many method bytes.
        var header = await ReadAsync(stream, 2);
        var methods = await ReadAsync(stream, header[1]);
        Assert.Contains((byte)0x02, methods);
        // Selects method 0x02, username/password.
        await stream.WriteAsync(new byte[] { 0x05, 0x02 });

        // Subnegotiation: [version, username length], username, then password length and password.
        var version = await ReadAsync(stream, 2);
        await ReadAsync(stream, version[1]);
        await ReadAsync(stream, (await ReadAsync(stream, 1))[0]);
        await stream.WriteAsync(new byte[] { 0x01, authStatus });
        if (authStatus != 0x00)
        {
            return string.Empty;
        }

        // The request is VER CMD RSV ATYP, so request[3] is the address type: 0x01 IPv4, 0x04
        // IPv6, anything else a length-prefixed name.
        var request = await ReadAsync(stream, 4);
        var host = request[3] switch
        {
            0x01 => new IPAddress(await ReadAsync(stream, 4)).ToString(),
            0x04 => new IPAddress(await ReadAsync(stream, 16)).ToString(),
            _ => Encoding.ASCII.GetString(await ReadAsync(stream, (await ReadAsync(stream, 1))[0])),
        };
        var port = await ReadAsync(stream, 2);
        await stream.WriteAsync(new byte[] { 0x05, connectReply, 0x00, 0x01, 127, 0, 0, 1, 0, 0 });

        // The port is big-endian, so bytes 0x00 0x50 give 80.
        return $"{host}:{(port[0] << 8) | port[1]}";
    }

    private static async Task<byte[]> ReadAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        // Throws if the client closes before count bytes arrive, which fails the peer task.
        await stream.ReadExactlyAsync(buffer);
        return buffer;
    }
}
