using Locust.Net.Socks5;

namespace AppTunnel.TransparentProxy;

/// <summary>
/// End-to-end check of the active channel: one SOCKS5 CONNECT through the TransparentProxy SOCKS5
/// listener to a probe target, carried by the proxy's relay (Locust Gateway and the country's
/// upstream, or local mihomo). The proxy's reply code tells where the path broke.
/// </summary>
public static class LocustChannelEndToEndProbe
{
    /// <summary>Default probe target host (a host name, resolved at the far end of the channel).</summary>
    public const string DefaultProbeTargetHost = "www.google.com";

    /// <summary>Default probe target port.</summary>
    public const int DefaultProbeTargetPort = 443;

    /// <summary>
    /// Covers only the TCP connect to the proxy. The SOCKS5 handshake, which includes the proxy's
    /// own upstream work, has the separate, longer limit below.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    // Longer than the proxy's own Gateway connect and authorize timeouts, so its reply arrives first.
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Opens and closes one CONNECT to the probe target through the proxy at
    /// <paramref name="host"/>:<paramref name="port"/>. Throws <see cref="ChannelProbeException"/> on failure.
    /// </summary>
    public static async Task ProbeThroughTransparentProxyAsync(
        string host,
        int port,
        CancellationToken cancellationToken,
        string probeTargetHost = DefaultProbeTargetHost,
        int probeTargetPort = DefaultProbeTargetPort)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(host);
        ArgumentException.ThrowIfNullOrWhiteSpace(probeTargetHost);
        // Both ports must be 1..65535; port 0 is rejected before any socket is opened.
        if (port is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));
        if (probeTargetPort is < 1 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(probeTargetPort));

        try
        {
            // Disposed right away: success only means the proxy accepted the CONNECT. No data is
            // sent to the target.
            using var socket = await Socks5Client.ConnectAsync(
                new Socks5UpstreamEndpoint { Host = host, Port = port },
                probeTargetHost,
                probeTargetPort,
                ConnectTimeout,
                HandshakeTimeout,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not wrapped, so callers can tell a stop apart from a channel
            // failure. Classify tests specific reply codes before any reply code, then the
            // handshake timeout; any other error counts as GatewayUnreachable.
            var kind = Classify(ex);
            // The original exception is kept as InnerException for logs, while Kind carries the
            // classified reason.
            throw new ChannelProbeException(kind, $"Channel probe failed ({kind}).", ex);
        }
    }

    /// <summary>Maps the proxy's SOCKS5 reply (see TransparentProxyServer.ReplyCodeFor) to a failure kind.</summary>
    internal static ChannelProbeFailureKind Classify(Exception exception) => exception switch
    {
        Socks5Exception { ReplyCode: Socks5InboundHandshake.ReplyNotAllowed } => ChannelProbeFailureKind.GatewayRejected,
        Socks5Exception { ReplyCode: Socks5InboundHandshake.ReplyNetworkUnreachable } => ChannelProbeFailureKind.InternetUnreachable,
        Socks5Exception { ReplyCode: Socks5InboundHandshake.ReplyHostUnreachable } => ChannelProbeFailureKind.GatewayUnreachable,
        Socks5Exception { ReplyCode: Socks5InboundHandshake.ReplyTtlExpired } => ChannelProbeFailureKind.UpstreamTimeout,
        Socks5Exception { ReplyCode: not null } => ChannelProbeFailureKind.UpstreamFailed,
        TimeoutException { Message: "socks5_upstream_handshake_timeout" } => ChannelProbeFailureKind.UpstreamTimeout,
        // The local relay (the gateway link's front end) did not answer, closed, or spoke no SOCKS5.
        _ => ChannelProbeFailureKind.GatewayUnreachable
    };
}
