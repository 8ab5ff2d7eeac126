/*
 * Opens a TCP connection to a gateway, optionally wraps it in TLS, sends one CONNECT line carrying
 * the session id, token and destination, and returns the stream once the gateway answers OK.
 * ConnectAsync turns a redirected endpoint into a host name and delegates to ConnectToHostAsync,
 * which attaches WFP redirect records to the socket before connecting. The constructor rejects
 * plaintext transport to a non-loopback host, and ProxyOptions calls IsLoopbackHost for the same
 * check during argument parsing. Each network phase has its own timeout linked to the caller's
 * token. Ownership of the socket moves to the stream and then to the returned connection.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using Locust.Gateway.Contracts;
using Locust.Gateway.Protocol;
using Locust.Net.Socks5;

namespace AppTunnel.TransparentProxy;

/// <summary>Redirected outbound connection through Locust Gateway over plaintext or TLS Gateway transport.</summary>
internal sealed class LocustGatewayOutboundRelayConnector : IOutboundRelayConnector
{
    private readonly string _gatewayHost;
    private readonly int _gatewayPort;
    private readonly GatewayTransportSecurity _transportSecurity;
    private readonly string _tlsServerName;
    private readonly GatewaySessionMaterial _session;
    private readonly TimeSpan _connectTimeout;
    private readonly TimeSpan _authorizeTimeout;
    /// <summary>
    /// When set, this callback replaces default certificate validation and revocation checking is
    /// turned off for the handshake.
    /// </summary>
    private readonly RemoteCertificateValidationCallback? _testOnlyCertificateValidator;

    public LocustGatewayOutboundRelayConnector(
        string gatewayHost,
        int gatewayPort,
        GatewaySessionMaterial session,
        GatewayTransportSecurity transportSecurity = GatewayTransportSecurity.Plaintext,
        string? tlsServerName = null,
        TimeSpan? connectTimeout = null,
        TimeSpan? authorizeTimeout = null,
        RemoteCertificateValidationCallback? testOnlyCertificateValidator = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayHost);
        ArgumentNullException.ThrowIfNull(session);
        if (gatewayPort is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(gatewayPort));
        _gatewayHost = gatewayHost.Trim();
        _gatewayPort = gatewayPort;
        _transportSecurity = transportSecurity;
        // With no server name, the trimmed gateway host is used; for example, a host of ' gw '
        // with no server name gives TargetHost 'gw'.
        _tlsServerName = string.IsNullOrWhiteSpace(tlsServerName) ? _gatewayHost : tlsServerName.Trim();
        _session = session;
        // Defaults are 10 seconds for the TCP connect and 15 seconds for each of the TLS
        // handshake, the request write and the reply read.
        _connectTimeout = connectTimeout ?? TimeSpan.FromSeconds(10);
        _authorizeTimeout = authorizeTimeout ?? TimeSpan.FromSeconds(15);
        _testOnlyCertificateValidator = testOnlyCertificateValidator;
        // Plaintext sends the session token unencrypted, so it is only permitted to a loopback
        // host.
        if (_transportSecurity == GatewayTransportSecurity.Plaintext && !IsLoopbackHost(_gatewayHost))
        {
            throw new InvalidOperationException(
                "Plaintext Gateway transport requires a loopback GatewayHost.");
        }
        if (_transportSecurity == GatewayTransportSecurity.Tls && string.IsNullOrWhiteSpace(_tlsServerName))
        {
            throw new InvalidOperationException(
                "TLS Gateway transport requires a TLS server name (GatewayHost or GatewayTlsServerName).");
        }
    }

    public Task<IOutboundRelayConnection> ConnectAsync(
        IPEndPoint originalDestination,
        byte[] redirectRecords,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(originalDestination);
        ArgumentNullException.ThrowIfNull(redirectRecords);
        // The host passed on is resolved by ResolveDestinationHost, so an address that encodes a
        // domain is sent as that domain name instead of the numeric address.
        return ConnectToHostAsync(
            ResolveDestinationHost(originalDestination),
            originalDestination.Port,
            redirectRecords,
            cancellationToken);
    }

    public async Task<IOutboundRelayConnection> ConnectToHostAsync(
        string destinationHost,
        int destinationPort,
        byte[] redirectRecords,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationHost);
        ArgumentNullException.ThrowIfNull(redirectRecords);
        if (destinationPort is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(destinationPort));
        // The expiry check runs before any socket is created, so an expired session fails without
        // network traffic.
        if (_session.IsExpired())
            throw new InvalidOperationException("gateway_session_expired");

        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        Stream? ownedStream = null;
        try
        {
            // The records are applied to the socket before it connects; an empty array skips the
            // native call.
            if (redirectRecords.Length > 0)
                WfpRedirectNative.SetRedirectRecords(socket, redirectRecords);

            // The linked source cancels on either the caller's token or the connect timeout, and
            // in both cases ConnectAsync ends with an OperationCanceledException.
            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                connectCts.CancelAfter(_connectTimeout);
                await socket.ConnectAsync(_gatewayHost, _gatewayPort, connectCts.Token).ConfigureAwait(false);
            }

            // From here the stream owns the socket. Setting socket to null keeps the catch block
            // from disposing the socket separately, and ownedStream is then the single object to
            // dispose.
            var networkStream = new NetworkStream(socket, ownsSocket: true);
            socket = null;
            ownedStream = networkStream;

            if (_transportSecurity == GatewayTransportSecurity.Tls)
            {
                Console.Error.WriteLine(
                    $"GATEWAY_TLS_START; Host={_gatewayHost}; Port={_gatewayPort}; TlsServerName={_tlsServerName}");
                // Because leaveInnerStreamOpen is false, disposing the SslStream also closes the
                // NetworkStream and the socket, so ownedStream switches to the SslStream.
                var sslStream = new SslStream(networkStream, leaveInnerStreamOpen: false);
                ownedStream = sslStream;
                using (var tlsCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    tlsCts.CancelAfter(_authorizeTimeout);
                    // Without a test validator, default chain validation applies with online
                    // revocation checking. The protocol versions are limited to TLS 1.2 and 1.3.
                    await sslStream.AuthenticateAsClientAsync(
                        new SslClientAuthenticationOptions
                        {
                            TargetHost = _tlsServerName,
                            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                            CertificateRevocationCheckMode = _testOnlyCertificateValidator is null
                                ? System.Security.Cryptography.X509Certificates.X509RevocationMode.Online
                                : System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck,
                            RemoteCertificateValidationCallback = _testOnlyCertificateValidator,
                        },
                        tlsCts.Token).ConfigureAwait(false);
                }

                Console.Error.WriteLine(
                    $"GATEWAY_TLS_OK; Host={_gatewayHost}; Port={_gatewayPort}; TlsServerName={_tlsServerName}");
            }

            // The request is written to ownedStream, which is the TLS stream when TLS is enabled
            // and the raw network stream otherwise.
            var connectLine = GatewayConnectRequestParser.EncodeConnectRequest(
                _session.GatewaySessionId,
                _session.GatewayToken,
                destinationHost.Trim(),
                destinationPort);
            using (var writeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                writeCts.CancelAfter(_authorizeTimeout);
                await ownedStream.WriteAsync(connectLine, writeCts.Token).ConfigureAwait(false);
                await ownedStream.FlushAsync(writeCts.Token).ConfigureAwait(false);
            }

            byte[]? responseLine;
            using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                readCts.CancelAfter(_authorizeTimeout);
                // Reads a single reply line of at most 256 bytes under its own timeout.
                responseLine = await GatewayConnectRequestParser
                    .ReadLineLimitedAsync(ownedStream, 256, readCts.Token)
                    .ConfigureAwait(false);
            }

            // A null or empty reply line is reported as a connect failure.
            if (responseLine is null || responseLine.Length == 0)
                throw new IOException("gateway_connect_failed");

            var status = System.Text.Encoding.UTF8.GetString(responseLine).Trim();
            // Only an exact 'OK' after trimming succeeds, so 'ok' or 'OK extra' fall through to
            // the failure paths below.
            if (string.Equals(status, "OK", StringComparison.Ordinal))
            {
                // The connection takes over the stream, and clearing ownedStream hands ownership
                // to the caller.
                var connection = new StreamOutboundRelayConnection(ownedStream);
                ownedStream = null;
                return connection;
            }

            // Any reply beginning with ERR becomes gateway_rejected, and any other text becomes
            // gateway_connect_failed.
            if (status.StartsWith("ERR", StringComparison.Ordinal))
                throw new IOException("gateway_rejected");

            throw new IOException("gateway_connect_failed");
        }
        catch
        {
            // On any failure, the code disposes whichever object currently owns the socket: the
            // outermost stream once it exists, otherwise the raw socket. The original exception is
            // then rethrown unchanged.
            if (ownedStream is not null)
            {
                await ownedStream.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                socket?.Dispose();
            }

            throw;
        }
    }

    /// <summary>
    /// If TelegramSocksDomainEncoding recognizes the address as an encoded domain, that hostname is
    /// returned; otherwise the address text is returned.
    /// </summary>
    internal static string ResolveDestinationHost(IPEndPoint originalDestination)
    {
        return TelegramSocksDomainEncoding.TryGetDomainHostname(originalDestination.Address, out var hostname)
            ? hostname
            : originalDestination.Address.ToString();
    }

    internal static bool IsLoopbackHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return false;
        var trimmed = host.Trim();
        if (string.Equals(trimmed, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed, "127.0.0.1", StringComparison.Ordinal)
            || string.Equals(trimmed, "::1", StringComparison.Ordinal))
        {
            return true;
        }

        return IPAddress.TryParse(trimmed, out var ip) && IPAddress.IsLoopback(ip);
    }
}
