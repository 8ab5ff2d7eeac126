using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Locust.Gateway.Configuration;
using Locust.Gateway.Contracts;
using Locust.Gateway.Hosting;
using Locust.Gateway.Protocol;
using Locust.Gateway.Sessions;
using Locust.Net.Socks5;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Locust.Gateway.Relay;

/// <summary>
/// Accepts TransparentProxy's CONNECT line, checks the gateway session and relays through the country's SOCKS5 upstream.
/// </summary>
public sealed class GatewayConnectListener : BackgroundService
{
    private readonly LocustGatewayOptions _options;
    private readonly X509Certificate2? _certificate;
    private readonly bool _tls;
    private TcpListener? _listener;
    private readonly IUpstreamSocksResolver _upstreams;
    private readonly SqliteGatewaySessionStore _sessions;
    private readonly ILogger<GatewayConnectListener> _logger;

    public GatewayConnectListener(
        LocustGatewayOptions options,
        X509Certificate2? certificate,
        IUpstreamSocksResolver upstreams,
        SqliteGatewaySessionStore sessions,
        ILogger<GatewayConnectListener> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _upstreams = upstreams ?? throw new ArgumentNullException(nameof(upstreams));
        _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _certificate = certificate;
        _tls = GatewayTransportPolicy.ResolveTransportSecurity(options) == GatewayTransportSecurity.Tls;
    }

    /// <summary>Binds the listen socket before the accept loop runs, so the gateway accepts once the host has started.</summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        // Binding here, rather than in ExecuteAsync, makes a busy port fail host start instead of
        // failing inside the background loop.
        _listener = new TcpListener(GatewayTransportPolicy.ResolveListenAddress(_options), _options.ListenPort);
        _listener.Start();
        _logger.LogInformation(
            "GATEWAY_LISTEN; Endpoint={Endpoint}; Transport={Transport}.",
            _listener.LocalEndpoint,
            GatewayTransportPolicy.DescribeTransport(_options));
        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // StartAsync always runs before ExecuteAsync, so _listener is set. Disposing it when the
        // loop ends stops accepting.
        using var listener = _listener!;
        while (!stoppingToken.IsCancellationRequested)
        {
            Socket client;
            try
            {
                client = await listener.AcceptSocketAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Not awaited, so one slow client never blocks accepting. HandleClientAsync catches
            // and logs its own failures.
            _ = HandleClientAsync(client, client.RemoteEndPoint, stoppingToken);
        }
    }

    internal async Task HandleClientAsync(Socket client, EndPoint? remoteEndPoint, CancellationToken cancellationToken)
    {
        using var clientSocket = client;
        // Refused clients get no reply; the socket is simply closed by the using above.
        if (remoteEndPoint is null || !GatewayTransportPolicy.IsRemoteEndpointAllowed(_options, remoteEndPoint))
        {
            _logger.LogWarning("GATEWAY_CLIENT_REFUSED; Reason=remote_endpoint_not_allowed.");
            return;
        }

        // ownsSocket false: the socket is closed by the clientSocket using, which runs after the
        // finally has disposed this stream.
        Stream stream = new NetworkStream(clientSocket, ownsSocket: false);
        try
        {
            if (_tls)
            {
                // Assigned before the handshake so the finally disposes the SslStream even if
                // authentication fails. Its disposal also disposes the NetworkStream.
                var sslStream = new SslStream(stream, leaveInnerStreamOpen: false);
                stream = sslStream;
                using var tlsCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The handshake timeout is separate from the CONNECT read timeout. Expiry throws
                // OperationCanceledException, which ends in the general catch without a reply.
                tlsCts.CancelAfter(_options.TlsHandshakeTimeout);
                await sslStream.AuthenticateAsServerAsync(
                    new SslServerAuthenticationOptions
                    {
                        ServerCertificate = _certificate,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        ClientCertificateRequired = false,
                    },
                    tlsCts.Token).ConfigureAwait(false);
            }

            byte[]? line;
            using (var readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The read is bounded by both time and MaxConnectRequestBytes, so a client that
                // sends slowly or too much cannot hold the connection.
                readCts.CancelAfter(_options.ClientConnectTimeout);
                line = await GatewayConnectRequestParser
                    .ReadLineLimitedAsync(stream, _options.MaxConnectRequestBytes, readCts.Token)
                    .ConfigureAwait(false);
            }

            if (line is null || !GatewayConnectRequestParser.TryParseConnectRequest(line, out var request) || request is null)
            {
                await RejectAsync(stream, "bad_request", "CONNECT line missing or malformed", cancellationToken).ConfigureAwait(false);
                return;
            }

            var validation = await _sessions
                .ValidateAsync(request.GatewaySessionId, request.GatewayToken, cancellationToken)
                .ConfigureAwait(false);
            if (!validation.Success || validation.Session is null)
            {
                // Every failure other than Expired or Revoked collapses to "unauthorized", so a
                // client cannot tell an unknown session from a wrong token.
                var reason = validation.Failure switch
                {
                    GatewaySessionValidationFailure.Expired => "session_expired",
                    GatewaySessionValidationFailure.Revoked => "session_revoked",
                    _ => "unauthorized",
                };
                await RejectAsync(stream, reason, $"session {validation.Failure}; {request}", cancellationToken).ConfigureAwait(false);
                return;
            }

            var country = GatewayCountryIdMapper.ResolveGatewayCountryId(validation.Session.CountryId);
            Socks5UpstreamEndpoint? upstream = null;
            // TryResolve is attempted only after the country mapping succeeds; an unmapped country
            // or a missing upstream both answer no_upstream.
            if (country is null || !_upstreams.TryResolve(country, out upstream) || upstream is null)
            {
                await RejectAsync(stream, "no_upstream", $"no upstream for country {country ?? "<unknown>"}", cancellationToken).ConfigureAwait(false);
                return;
            }

            Socket upstreamSocket;
            try
            {
                upstreamSocket = await Socks5Client.ConnectAsync(
                    upstream,
                    request.Host,
                    request.Port,
                    _options.UpstreamConnectTimeout,
                    _options.UpstreamHandshakeTimeout,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException or TimeoutException)
            {
                await RejectAsync(
                    stream,
                    "upstream_unavailable",
                    $"upstream for country {country} failed ({ex.GetType().Name}); {request}",
                    cancellationToken).ConfigureAwait(false);
                return;
            }

            using (upstreamSocket)
            {
                // ownsSocket false: the enclosing using closes the upstream socket after both
                // pumps finish.
                await using var upstreamStream = new NetworkStream(upstreamSocket, ownsSocket: false);
                // OK is sent only once the upstream is connected, so the client never starts
                // sending before the relay exists.
                await stream.WriteAsync(GatewayConnectRequestParser.EncodeOk(), cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                _logger.LogInformation("GATEWAY_RELAY_START; Country={Country}; Request={Request}.", country, request);
                // Each pump half-closes the opposite socket when its source ends, so the relay
                // finishes only after both directions reach end of stream or fail.
                await Task.WhenAll(
                    PumpAsync(stream, upstreamStream, upstreamSocket, cancellationToken),
                    PumpAsync(upstreamStream, stream, clientSocket, cancellationToken)).ConfigureAwait(false);
                _logger.LogInformation("GATEWAY_RELAY_END; Country={Country}.", country);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("GATEWAY_CLIENT_FAILED; ExceptionType={ExceptionType}.", ex.GetType().Name);
        }
        finally
        {
            await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Write failures here are not caught and propagate to HandleClientAsync's general catch.
    /// </summary>
    private async Task RejectAsync(Stream stream, string reason, string detail, CancellationToken cancellationToken)
    {
        _logger.LogWarning("GATEWAY_CONNECT_REJECTED; Reason={Reason}; Detail={Detail}.", reason, detail);
        await stream.WriteAsync(GatewayConnectRequestParser.EncodeError(reason), cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Copies one direction, then half-closes the receiving socket so the other direction can finish.</summary>
    private static async Task PumpAsync(Stream from, Stream to, Socket toSocket, CancellationToken cancellationToken)
    {
        try
        {
            // A broken or cancelled direction is a normal end of relaying, so these errors are
            // swallowed and the half-close below still runs.
            await from.CopyToAsync(to, cancellationToken).ConfigureAwait(false);
            await to.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
        }

        try
        {
            // Shutdown(Send) signals end of stream to the peer while the opposite direction stays
            // readable.
            toSocket.Shutdown(SocketShutdown.Send);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
        }
    }
}
