using System.Net;

namespace AppTunnel.TransparentProxy;

/// <summary>
/// Telegram DC IPs encoded as sslip.io hostnames for SOCKS5 DOMAIN CONNECT.
/// </summary>
internal static class TelegramSocksDomainEncoding
{
    /// <summary>
    /// Every member forwards unchanged to the same-named Locust.Net.Socks5 class, so behaviour
    /// changes belong there.
    /// </summary>
    public static bool IsTelegramIpv4(IPAddress address) =>
        Locust.Net.Socks5.TelegramSocksDomainEncoding.IsTelegramIpv4(address);

    public static string ToSslipIoHostname(IPAddress address) =>
        Locust.Net.Socks5.TelegramSocksDomainEncoding.ToSslipIoHostname(address);

    /// <summary>
    /// False makes Create fall back to IP encoding.
    /// </summary>
    public static bool TryGetDomainHostname(IPAddress address, out string hostname) =>
        Locust.Net.Socks5.TelegramSocksDomainEncoding.TryGetDomainHostname(address, out hostname);
}
