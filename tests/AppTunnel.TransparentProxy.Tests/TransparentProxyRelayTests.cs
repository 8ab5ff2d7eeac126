using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AppTunnel.Core.Models;
using Locust.Gateway.Protocol;
using Locust.Net.Socks5;

namespace AppTunnel.TransparentProxy.Tests;

public sealed class TransparentProxyRelayTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    private readonly string _directory = Directory.CreateTempSubdirectory("transparent-proxy-").FullName;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Task> _servers = new();

    [Fact]
    public async Task DirectSocksRelayCarriesBothWaysThroughTheLocalSocksListenerAndCountsBytes()
    {
        using var mihomo = Listen();
        var seen = RunSocksPeerAsync(mihomo, reply: 0x00);
        var telemetry = Path.Combine(_directory, "session-traffic.bin");
        var port = StartProxy("--mihomo-port", PortOf(mihomo), "--telemetry-file", telemetry);

        // "ping" is 4 ASCII bytes each way, so once the echo is relayed both counters should reach
        // 4.
        await ExchangeAsync("127.0.0.1", port, "127.0.0.1", 8443, "ping");

        Assert.Equal("127.0.0.1:8443", await seen);
        var deadline = DateTime.UtcNow + Timeout;
        // The telemetry file can lag behind the relay, so this polls for up to Timeout (5 s).
        while (SessionTrafficSnapshot.Read(telemetry) != new SessionTrafficSnapshot(4, 4) && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        Assert.Equal(new SessionTrafficSnapshot(4, 4), SessionTrafficSnapshot.Read(telemetry));
    }

    [Theory]
    [InlineData("127.0.0.1")]
    [InlineData("::1")]
    public async Task GatewayRelaySendsTheSessionConnectLineAndCarriesTheStream(string gatewayHost)
    {
        // The gateway peer binds the parsed address, so both an IPv4 and an IPv6 gateway host are
        // exercised.
        using var gateway = Listen(IPAddress.Parse(gatewayHost));
        var seen = RunGatewayPeerAsync(gateway);
        var port = StartProxy(GatewayArgs(PortOf(gateway), "tok-good", gatewayHost));

        await ExchangeAsync("::1", port, "app.test", 443, "hello gateway");

        // "sess-1" comes from the session file that GatewayArgs writes.
        Assert.Equal(new GatewayConnectRequest("sess-1", "tok-good", "app.test", 443), await seen);
    }

    [Fact]
    public async Task Socks5InboundRefusesCommandsOtherThanConnect()
    {
        var port = StartProxy("--mihomo-port", "9");
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();

        // SOCKS5 greeting: version 5, one method, no authentication.
        await stream.WriteAsync(new byte[] { 5, 1, 0 });
        var method = new byte[2];
        await stream.ReadExactlyAsync(method);
        await stream.WriteAsync(new byte[] { 5, 2, 0, 1, 127, 0, 0, 1, 0, 80 });
        var reply = new byte[10];
        await stream.ReadExactlyAsync(reply);

        Assert.Equal(new byte[] { 5, 0 }, method);
        // 0x07 is the SOCKS5 reply for an unsupported command.
        Assert.Equal(0x07, reply[1]);
        // A read of 0 bytes means the proxy closed the connection after refusing.
        Assert.Equal(0, await stream.ReadAsync(new byte[1]));
    }

    [Fact]
    public async Task ProbeMapsTheProxyReplyToTheChannelFailureKind()
    {
        using var refusingUpstream = Listen();
        // 0x05 is the SOCKS5 "connection refused" reply, and the probe must classify it as an
        // upstream failure.
        var seen = RunSocksPeerAsync(refusingUpstream, reply: 0x05);
        var directPort = StartProxy("--mihomo-port", PortOf(refusingUpstream));
        Assert.Equal(ChannelProbeFailureKind.UpstreamFailed, await ProbeKindAsync(directPort));
        Assert.Equal("probe.test:443", await seen);

        using var rejectingGateway = Listen();
        var rejected = RunGatewayPeerAsync(rejectingGateway);
        var rejectedPort = StartProxy(GatewayArgs(PortOf(rejectingGateway), "tok-revoked"));
        Assert.Equal(ChannelProbeFailureKind.GatewayRejected, await ProbeKindAsync(rejectedPort));
        // The gateway peer did receive the request, so this failure is a rejection, not a failed
        // connect.
        Assert.Equal("tok-revoked", (await rejected)?.GatewayToken);

        // Starting and then stopping yields a port with nothing listening, which makes the gateway
        // unreachable.
        var stoppedGateway = Listen();
        var stoppedPort = PortOf(stoppedGateway);
        stoppedGateway.Stop();
        var unreachablePort = StartProxy(GatewayArgs(stoppedPort, "tok-good"));
        Assert.Equal(ChannelProbeFailureKind.GatewayUnreachable, await ProbeKindAsync(unreachablePort));
    }

    [Fact]
    public async Task StartWithoutSelectedApplicationExitsWithAnError()
    {
        // No --selected argument is given, so the run must fail.
        Assert.NotEqual(0, await Program.Main(["--listen-port", "57892", "--mihomo-port", "57891"]));
    }

    public void Dispose()
    {
        // Cancels first so the RunAsync tasks can finish. It waits at most Timeout before deleting
        // the directory.
        _stop.Cancel();
        Task.WaitAll(_servers.ToArray(), Timeout);
        Directory.Delete(_directory, recursive: true);
    }

    private int StartProxy(params string[] args)
    {
        // The arguments every test needs come first, and the test's own arguments follow.
        Assert.True(
            ProxyOptions.TryParse(
                ["--listen-port", "57892", "--selected", "app.exe", "--inbound-mode", "socks5", .. args],
                out var options,
                out var error),
            error);
        // ListenPort 0 lets the OS pick a free port; the real port is read back after Start. The
        // 57892 above only satisfies parsing.
        var server = new TransparentProxyServer(options! with { ListenPort = 0 }, Program.CreateConnector(options!));
        server.Start();
        _servers.Add(server.RunAsync(_stop.Token));
        return server.ListenPort;
    }

    private string[] GatewayArgs(string gatewayPort, string token, string gatewayHost = "127.0.0.1")
    {
        // Naming the file after the token gives each gateway started in one test its own session
        // file.
        var session = Path.Combine(_directory, token + ".json");
        File.WriteAllText(session, JsonSerializer.Serialize(new
        {
            gatewaySessionId = "sess-1",
            gatewayToken = token,
            expiresAtUtc = DateTimeOffset.UtcNow.AddHours(1)
        }));
        return ["--relay-mode", "gateway", "--gateway-host", gatewayHost, "--gateway-port", gatewayPort,
            "--gateway-session-file", session];
    }

    private static async Task ExchangeAsync(string proxyHost, int proxyPort, string targetHost, int targetPort, string text)
    {
        using var socket = await Socks5Client.ConnectAsync(
            new Socks5UpstreamEndpoint { Host = proxyHost, Port = proxyPort },
            targetHost, targetPort, Timeout, Timeout, CancellationToken.None);
        using var stream = new NetworkStream(socket);
        await stream.WriteAsync(Encoding.ASCII.GetBytes(text));
        // The peers echo the data back, and ASCII text has one byte per character, so the reply
        // length equals text.Length.
        var echoed = new byte[text.Length];
        await stream.ReadExactlyAsync(echoed);
        Assert.Equal(text, Encoding.ASCII.GetString(echoed));
    }

    private static async Task<ChannelProbeFailureKind> ProbeKindAsync(int proxyPort)
    {
        var failure = await Assert.ThrowsAsync<ChannelProbeException>(() =>
            LocustChannelEndToEndProbe.ProbeThroughTransparentProxyAsync(
                "127.0.0.1", proxyPort, CancellationToken.None, "probe.test", 443));
        return failure.Kind;
    }

    // Stands in for mihomo's local SOCKS5 listener: answers no-auth and the CONNECT, then echoes.
    private static async Task<string> RunSocksPeerAsync(TcpListener listener, byte reply)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        // Expects exactly one offered method (3 bytes) and answers with no-auth.
        await stream.ReadExactlyAsync(new byte[3]);
        await stream.WriteAsync(new byte[] { 5, 0 });
        var header = new byte[4];
        await stream.ReadExactlyAsync(header);
        // Address type 3 is a domain name preceded by a length byte, type 4 is a 16-byte IPv6
        // address, and anything else is read as 4-byte IPv4.
        var address = new byte[header[3] switch { 3 => stream.ReadByte(), 4 => 16, _ => 4 }];
        await stream.ReadExactlyAsync(address);
        var port = new byte[2];
        await stream.ReadExactlyAsync(port);
        await stream.WriteAsync(new byte[] { 5, reply, 0, 1, 0, 0, 0, 0, 0, 0 });
        // Echoes only on success. On failure the peer returns and the client is disposed, which
        // closes the connection.
        if (reply == 0)
            await stream.CopyToAsync(stream);
        var host = header[3] == 3 ? Encoding.ASCII.GetString(address) : new IPAddress(address).ToString();
        // The port is big-endian: bytes 0x20 0xFB give 8443.
        return $"{host}:{(port[0] << 8) | port[1]}";
    }

    // Stands in for the Locust Gateway: reads the CONNECT line, accepts only tok-good, then echoes.
    private static async Task<GatewayConnectRequest?> RunGatewayPeerAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var line = await GatewayConnectRequestParser.ReadLineLimitedAsync(stream, 4096, CancellationToken.None);
        // A missing line (too long or unterminated) is parsed as empty, so it is rejected the same
        // way as a wrong token.
        GatewayConnectRequestParser.TryParseConnectRequest(line ?? [], out var request);
        var accepted = request?.GatewayToken == "tok-good";
        await stream.WriteAsync(accepted
            ? GatewayConnectRequestParser.EncodeOk()
            : GatewayConnectRequestParser.EncodeError("session_revoked"));
        if (accepted)
            await stream.CopyToAsync(stream);
        return request;
    }

    private static TcpListener Listen(IPAddress? address = null)
    {
        var listener = new TcpListener(address ?? IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    private static string PortOf(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
}
