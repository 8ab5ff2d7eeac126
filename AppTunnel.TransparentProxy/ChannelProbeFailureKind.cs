namespace AppTunnel.TransparentProxy;

/// <summary>
/// Reason a pre-flight probe of one upstream channel failed.
/// </summary>
public enum ChannelProbeFailureKind
{
    /// <summary>The SOCKS handshake replied but rejected the request.</summary>
    UpstreamFailed,

    /// <summary>Timed out before any answer.</summary>
    UpstreamTimeout,

    /// <summary>Gateway link unreachable.</summary>
    GatewayUnreachable,

    /// <summary>Gateway link accepted but the connection was rejected.</summary>
    GatewayRejected,

    /// <summary>The internet path is unreachable.</summary>
    InternetUnreachable,
}
