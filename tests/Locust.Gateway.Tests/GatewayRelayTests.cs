using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Locust.Gateway.Configuration;
using Locust.Gateway.Contracts;
using Locust.Gateway.Protocol;
using Locust.Gateway.Relay;
using Locust.Gateway.Sessions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Locust.Gateway.Tests;

public sealed class GatewayRelayTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("locust-gateway-").FullName;
    private readonly string _token = GatewayTokenCrypto.CreateToken();
    private readonly int _port = FreePort();
    private readonly int _healthPort = FreePort();
    /// <summary>
    /// These credentials must match the ones StartGatewayAsync writes into the runtime file.
    /// </summary>
    private readonly Socks5Upstream _upstream = new("user", "secret");
    private readonly SqliteGatewaySessionStore _store;

    /// <summary>
    /// The store uses the same database file the gateway reads. It is constructed before
    /// InsertSession writes to gateway_sessions.
    /// </summary>
    public GatewayRelayTests() => _store = new SqliteGatewaySessionStore(DbPath);

    private string DbPath => Path.Combine(_dir, "sessions.db");

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AuthorizedConnectIsRelayedThroughTheCountryUpstream(bool tls)
    {
        using var target = new TcpListener(IPAddress.Loopback, 0);
        target.Start();
        var served = ServePongAsync(target);
        // "us-live" resolves to US, the only country in the runtime file.
        InsertSession("s-ok", "us-live", DateTimeOffset.UtcNow.AddHours(1), revoked: false);
        using var certificate = tls ? CreateCertificate() : null;
        using var host = await StartGatewayAsync(certificate);

        await using var stream = await OpenAsync(tls);
        var targetPort = ((IPEndPoint)target.LocalEndpoint).Port;
        await stream.WriteAsync(GatewayConnectRequestParser.EncodeConnectRequest("s-ok", _token, "127.0.0.1", targetPort));
        // "OK" must arrive before any relayed byte.
        Assert.Equal("OK", await ReadLineAsync(stream));
        await stream.WriteAsync("ping"u8.ToArray());
        var reply = new byte[4];
        await stream.ReadExactlyAsync(reply);

        Assert.Equal("pong", Encoding.ASCII.GetString(reply));
        // The upstream sees the password decoded from "PLAIN:secret" as "secret".
        Assert.Equal($"user:secret@127.0.0.1:{targetPort}", Assert.Single(_upstream.Seen));
        // Awaiting the target surfaces its own assertion failures.
        await served;
        await host.StopAsync();
    }

    [Fact]
    public async Task RefusedSessionsAndMissingUpstreamsEndInErrWithoutRelay()
    {
        var future = DateTimeOffset.UtcNow.AddHours(1);
        InsertSession("s-ok", "us-live", future, revoked: false);
        InsertSession("s-expired", "us-live", DateTimeOffset.UtcNow.AddMinutes(-1), revoked: false);
        InsertSession("s-revoked", "us-live", future, revoked: true);
        // fr-live has no upstream, because the runtime file lists only US.
        InsertSession("s-fr", "fr-live", future, revoked: false);
        using var host = await StartGatewayAsync(null);

        var cases = new (string Id, string Token, GatewaySessionValidationFailure Failure, string Reply)[]
        {
            ("s-none", _token, GatewaySessionValidationFailure.UnknownSession, "ERR unauthorized"),
            ("s-ok", GatewayTokenCrypto.CreateToken(), GatewaySessionValidationFailure.TokenMismatch, "ERR unauthorized"),
            ("s-expired", _token, GatewaySessionValidationFailure.Expired, "ERR session_expired"),
            ("s-revoked", _token, GatewaySessionValidationFailure.Revoked, "ERR session_revoked"),
            ("s-fr", _token, GatewaySessionValidationFailure.None, "ERR no_upstream"),
        };
        foreach (var (id, token, failure, expectedReply) in cases)
        {
            // Unknown session and wrong token both reply "ERR unauthorized", so only the store
            // result tells them apart.
            Assert.Equal(failure, (await _store.ValidateAsync(id, token, CancellationToken.None)).Failure);
            await using var stream = await OpenAsync(tls: false);
            await stream.WriteAsync(GatewayConnectRequestParser.EncodeConnectRequest(id, token, "example.test", 443));
            Assert.Equal(expectedReply, await ReadLineAsync(stream));
            // The gateway closes the connection after the ERR line.
            Assert.Equal(0, await stream.ReadAsync(new byte[1]));
        }

        Assert.Empty(_upstream.Seen);
        await host.StopAsync();
    }

    [Fact]
    public async Task PlaintextGatewayRefusesRemoteClientsWithoutAnswering()
    {
        InsertSession("s-ok", "us-live", DateTimeOffset.UtcNow.AddHours(1), revoked: false);
        // The host is built but not started; the test calls HandleClientAsync directly.
        using var host = Program.CreateHost(Args("Development"));
        var gateway = host.Services.GetServices<IHostedService>().OfType<GatewayConnectListener>().Single();
        // A loopback pair supplies a real connected socket, while the remote endpoint passed in is
        // the non-loopback 203.0.113.7.
        using var pair = new TcpListener(IPAddress.Loopback, 0);
        pair.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)pair.LocalEndpoint).Port);
        var accepted = await pair.AcceptSocketAsync();
        await client.GetStream().WriteAsync(GatewayConnectRequestParser.EncodeConnectRequest("s-ok", _token, "example.test", 443));

        await gateway.HandleClientAsync(accepted, new IPEndPoint(IPAddress.Parse("203.0.113.7"), 50000), CancellationToken.None);

        // Null means the gateway closed the connection without writing any line.
        Assert.Null(await ReadLineAsync(client.GetStream()));
        Assert.Empty(_upstream.Seen);
    }

    [Fact]
    public void ProductionRefusesToStartWithPlaintext()
    {
        var error = Assert.Throws<InvalidOperationException>(() => Program.CreateHost(Args("Production")));
        Assert.Contains("Production Gateway cannot use plaintext transport", error.Message);
    }

    [Fact]
    public async Task HealthStillAnswersAfterProbesThatResetBeforeTheirAnswer()
    {
        using var host = await StartGatewayAsync(null);
        using var http = new HttpClient();
        Assert.Contains("\"status\":\"ok\"", await http.GetStringAsync($"http://127.0.0.1:{_healthPort}/"));
        for (var probe = 0; probe < 20; probe++)
        {
            // Linger enabled with a zero timeout makes Close send a reset instead of an orderly
            // close, so each probe resets right after its request.
            using var client = new TcpClient { LingerState = new LingerOption(true, 0) };
            await client.ConnectAsync(IPAddress.Loopback, _healthPort);
            await client.GetStream().WriteAsync("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"u8.ToArray());
            client.Close();
            await Task.Delay(20);
        }

        // Health must still answer after 20 such resets.
        Assert.Contains("\"status\":\"ok\"", await http.GetStringAsync($"http://127.0.0.1:{_healthPort}/"));
        await host.StopAsync();
    }

    [Fact]
    public void MalformedLegacySecretsLeaveTheChangedRuntimeProfilesResolvable()
    {
        var runtime = Path.Combine(_dir, "vpn-upstreams.runtime.json");
        var legacy = Path.Combine(_dir, "upstream.local.json");
        File.WriteAllText(legacy, """{"ES":{"Host":"127.0.0.1","Port":1081,"Username":"u","Password":"p"}}""");
        // Loaded while both files are still valid.
        var resolver = UpstreamSocksResolver.Load(_dir, new LocustGatewayOptions { VpnUpstreamRuntimePath = runtime, UpstreamSecretsPath = legacy });

        // The legacy file is then corrupted and the runtime file changed; the new US profile must
        // still resolve.
        File.WriteAllText(legacy, """{"ES": {broken""");
        File.WriteAllText(runtime, """{"countries":{"US":[{"host":"127.0.0.1","port":1082,"username":"u","passwordProtectedBase64":"UExBSU46cA=="}]}}""");

        Assert.Equal(1082, Assert.Single(resolver.ResolveAll("US")).Port);
    }

    [Fact]
    public void EnvironmentUpstreamOfEsIsListedOnce()
    {
        string[] names = ["LOCUST_GATEWAY_ES_HOST", "LOCUST_GATEWAY_ES_PORT", "LOCUST_GATEWAY_ES_USERNAME", "LOCUST_GATEWAY_ES_PASSWORD"];
        string[] values = ["127.0.0.1", "1083", "u", "p"];
        for (var i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], values[i]);
        try
        {
            // Neither named file is created, so only the environment variables supply upstreams.
            var resolver = UpstreamSocksResolver.Load(_dir, new LocustGatewayOptions { VpnUpstreamRuntimePath = "none.json", UpstreamSecretsPath = "none.json" });

            Assert.Equal(1083, Assert.Single(resolver.ResolveAll("ES")).Port);
        }
        finally
        {
            // Clears the variables so other tests do not pick them up.
            foreach (var name in names) Environment.SetEnvironmentVariable(name, null);
        }
    }

    [Fact]
    public void UnreadableRuntimeEntriesAreSkippedAndAHalfWrittenRuntimeFileKeepsTheLoadedProfiles()
    {
        var runtime = Path.Combine(_dir, "vpn-upstreams.runtime.json");
        // The first entry has its port as a string and no credentials, so it is skipped and only
        // the second is kept.
        File.WriteAllText(runtime, """{"countries":{"US":[{"host":"127.0.0.1","port":"1081"},{"host":"127.0.0.1","port":1082,"username":"u","passwordProtectedBase64":"UExBSU46cA=="}]}}""");
        var resolver = UpstreamSocksResolver.Load(_dir, new LocustGatewayOptions { VpnUpstreamRuntimePath = runtime, UpstreamSecretsPath = "none.json" });
        Assert.Equal(1082, Assert.Single(resolver.ResolveAll("US")).Port);

        // A truncated write. The timestamp is moved 5 s ahead so the resolver sees a change; the
        // profile loaded earlier must remain.
        File.WriteAllText(runtime, """{"countries":{"US":[{"host":"127.0.0.1","po""");
        File.SetLastWriteTimeUtc(runtime, DateTime.UtcNow.AddSeconds(5));

        Assert.Equal(1082, Assert.Single(resolver.ResolveAll("US")).Port);
    }

    public void Dispose()
    {
        _upstream.Dispose();
        // Releases pooled connections that still hold the database file, so the directory can be
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    private string[] Args(string environment) =>
    [
        "--environment", environment,
        $"--LocustGateway:ListenPort={_port}",
        $"--LocustGateway:HealthPort={_healthPort}",
        $"--LocustGateway:GatewaySessionStorePath={DbPath}",
        $"--LocustGateway:VpnUpstreamRuntimePath={Path.Combine(_dir, "vpn-upstreams.runtime.json")}",
        $"--LocustGateway:UpstreamSecretsPath={Path.Combine(_dir, "upstream.local.json")}",
    ];

    private async Task<IHost> StartGatewayAsync(X509Certificate2? certificate)
    {
        var password = Convert.ToBase64String(Encoding.UTF8.GetBytes("PLAIN:secret"));
        // In a $$$ raw string, single and double braces are literal JSON; only triple braces
        // interpolate.
        await File.WriteAllTextAsync(
            Path.Combine(_dir, "vpn-upstreams.runtime.json"),
            $$$"""{"countries":{"US":[{"host":"127.0.0.1","port":{{{_upstream.Port}}},"username":"user","passwordProtectedBase64":"{{{password}}}"}]}}""");
        // Development defaults to plaintext; TLS is switched on only when a certificate is passed.
        var host = Program.CreateHost(Args("Development"), options =>
        {
            if (certificate is not null)
            {
                options.TransportSecurity = GatewayTransportSecurity.Tls;
                options.TestOnlyServerCertificate = certificate;
            }
        });
        await host.StartAsync();
        return host;
    }

    private void InsertSession(string id, string countryId, DateTimeOffset expiresAtUtc, bool revoked)
    {
        using var connection = new SqliteConnection($"Data Source={DbPath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "INSERT INTO gateway_sessions (gateway_session_id, token_sha256, device_id, country_id, backend_session_id, " +
            "created_at_utc, expires_at_utc, revoked) VALUES ($id, $hash, 'device-1', $country, 'backend-1', $created, $expires, $revoked)";
        command.Parameters.AddWithValue("$id", id);
        // Every session stores the hash of the same _token; a mismatch needs a freshly created
        // token.
        command.Parameters.AddWithValue("$hash", GatewayTokenCrypto.HashToken(_token));
        command.Parameters.AddWithValue("$country", countryId);
        // Timestamps are stored as round-trip "O" strings.
        command.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.AddHours(-1).ToString("O"));
        command.Parameters.AddWithValue("$expires", expiresAtUtc.ToString("O"));
        command.Parameters.AddWithValue("$revoked", revoked ? 1 : 0);
        command.ExecuteNonQuery();
    }

    private async Task<Stream> OpenAsync(bool tls)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, _port);
        if (!tls)
        {
            return client.GetStream();
        }

        // Accepts any server certificate, because the test certificate is self-signed.
        var ssl = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
        // "localhost" matches the certificate's CN.
        await ssl.AuthenticateAsClientAsync("localhost");
        return ssl;
    }

    /// <summary>The gateway's answer line; null when it closed (or reset) without one.</summary>
    private static async Task<string?> ReadLineAsync(Stream stream)
    {
        try
        {
            var line = await GatewayConnectRequestParser.ReadLineLimitedAsync(stream, 256, CancellationToken.None);
            return line is null ? null : Encoding.ASCII.GetString(line);
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static async Task ServePongAsync(TcpListener target)
    {
        using var client = await target.AcceptTcpClientAsync();
        var ping = new byte[4];
        await client.GetStream().ReadExactlyAsync(ping);
        Assert.Equal("ping", Encoding.ASCII.GetString(ping));
        await client.GetStream().WriteAsync("pong"u8.ToArray());
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        // Valid from five minutes earlier, so small clock differences cannot make it not yet
        // valid.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>An in-test SOCKS5 upstream: username/password, then CONNECT to the requested target and relay.</summary>
    private sealed class Socks5Upstream : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

        public Socks5Upstream(string username, string password)
        {
            _listener.Start();
            // Accepts in the background until Dispose stops the listener; the failed accept then
            // ends the loop.
            _ = AcceptAsync(username, password);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public ConcurrentQueue<string> Seen { get; } = new();

        public void Dispose() => _listener.Stop();

        private async Task AcceptAsync(string username, string password)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = ServeAsync(client, username, password);
            }
        }

        private async Task ServeAsync(TcpClient client, string username, string password)
        {
            using var _ = client;
            var stream = client.GetStream();
            var greeting = await ReadAsync(stream, 2);
            // Reads and ignores the offered methods, then always chooses username/password (0x02).
            await ReadAsync(stream, greeting[1]);
            await stream.WriteAsync(new byte[] { 0x05, 0x02 });
            // Username/password sub-negotiation: version, username length, username, password
            // length, password.
            var auth = await ReadAsync(stream, 2);
            var user = Encoding.UTF8.GetString(await ReadAsync(stream, auth[1]));
            var pass = Encoding.UTF8.GetString(await ReadAsync(stream, (await ReadAsync(stream, 1))[0]));
            var authorized = user == username && pass == password;
            await stream.WriteAsync(new byte[] { 0x01, authorized ? (byte)0x00 : (byte)0x01 });
            var request = await ReadAsync(stream, 4);
            // Address type 1 is IPv4; anything else is read as a length-prefixed domain name.
            var host = request[3] == 0x01
                ? new IPAddress(await ReadAsync(stream, 4)).ToString()
                : Encoding.ASCII.GetString(await ReadAsync(stream, (await ReadAsync(stream, 1))[0]));
            var portBytes = await ReadAsync(stream, 2);
            var port = (portBytes[0] << 8) | portBytes[1];
            // Kept as user:pass@host:port for the assertions.
            Seen.Enqueue($"{user}:{pass}@{host}:{port}");

            using var target = new TcpClient();
            await target.ConnectAsync(host, port);
            await stream.WriteAsync(new byte[] { 0x05, 0x00, 0x00, 0x01, 127, 0, 0, 1, 0, 0 });
            // Ends as soon as either direction finishes; the disposals then close both sockets.
            await Task.WhenAny(stream.CopyToAsync(target.GetStream()), target.GetStream().CopyToAsync(stream));
        }

        private static async Task<byte[]> ReadAsync(Stream stream, int count)
        {
            var buffer = new byte[count];
            await stream.ReadExactlyAsync(buffer);
            return buffer;
        }
    }
}
