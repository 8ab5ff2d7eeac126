namespace AppTunnel.TransparentProxy;

/// <summary>
/// Selects how an accepted local connection is carried across the network.
/// </summary>
internal enum TransparentProxyRelayMode
{
    /// <summary>
    /// Connect directly to the configured SOCKS5 server.
    /// </summary>
    DirectSocks,

    /// <summary>
    /// Open a stream over a Locust gateway.
    /// </summary>
    LocustGateway
}
