namespace AppTunnel.TransparentProxy;

/// <summary>
/// Determines how application traffic enters an isolation listener.
/// </summary>
public enum TransparentProxyInboundMode
{
    /// <summary>Use the WFP connection-redirect path.</summary>
    WfpRedirect,

    /// <summary>Accept traffic that arrives over SOCKS5.</summary>
    Socks5
}
