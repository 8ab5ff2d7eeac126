/*
 * Builds the byte form of a SOCKS5 CONNECT request for an original destination. When the
 * domain-encoding helper returns a hostname for the address, the request uses DOMAIN encoding;
 * otherwise it carries the raw IPv4 or IPv6 bytes. The layout is version, command, reserved byte,
 * address type, address, then a big-endian port in the last two bytes. The two readers rely on
 * that fixed layout, which is why the port is read and written from the end of the array.
 */
using System.Net;
using System.Net.Sockets;

namespace AppTunnel.TransparentProxy;

/// <summary>
/// Builds SOCKS5 CONNECT requests sent to the local mihomo listener.
/// Telegram DC IPs use DOMAIN encoding (sslip.io).
/// </summary>
internal static class Socks5ConnectRequest
{
    internal const byte CommandConnect = 0x01;
    internal const byte AddressTypeIpv4 = 0x01;
    internal const byte AddressTypeDomain = 0x03;
    internal const byte AddressTypeIpv6 = 0x04;

    public static byte[] Create(IPEndPoint originalDestination)
    {
        ArgumentNullException.ThrowIfNull(originalDestination);
        if (TelegramSocksDomainEncoding.TryGetDomainHostname(originalDestination.Address, out var hostname))
            return CreateDomain(hostname, originalDestination.Port);

        return CreateIp(originalDestination);
    }

    public static byte GetAddressType(ReadOnlySpan<byte> request)
    {
        if (request.Length < 4)
            throw new ArgumentException("SOCKS5 CONNECT request is truncated.", nameof(request));
        // Byte 3 is the address-type field in every request this class builds.
        return request[3];
    }

    public static int GetPort(ReadOnlySpan<byte> request)
    {
        if (request.Length < 6)
            throw new ArgumentException("SOCKS5 CONNECT request is truncated.", nameof(request));
        // The port occupies the final two bytes, high byte first. For example, trailing bytes 0x01
        // 0xBB give 443.
        return (request[^2] << 8) | request[^1];
    }

    private static byte[] CreateDomain(string hostname, int port)
    {
        var hostBytes = System.Text.Encoding.ASCII.GetBytes(hostname);
        // The DOMAIN form stores the length in a single byte, so a hostname that is empty or
        // longer than 255 bytes cannot be encoded.
        if (hostBytes.Length is > 255 or 0)
            throw new InvalidOperationException("SOCKS5 DOMAIN hostname length is invalid.");

        // Four header bytes, a length byte, the hostname and the port. For example, a 10-byte
        // hostname gives 17 bytes.
        var request = new byte[4 + 1 + hostBytes.Length + 2];
        request[0] = 0x05;
        request[1] = CommandConnect;
        request[2] = 0x00;
        request[3] = AddressTypeDomain;
        request[4] = (byte)hostBytes.Length;
        hostBytes.CopyTo(request, 5);
        WritePort(request, port);
        return request;
    }

    private static byte[] CreateIp(IPEndPoint originalDestination)
    {
        var addressBytes = originalDestination.Address.GetAddressBytes();
        // An IPv4 request is 10 bytes long and an IPv6 request is 22 bytes long.
        var request = new byte[4 + addressBytes.Length + 2];
        request[0] = 0x05;
        request[1] = CommandConnect;
        request[2] = 0x00;
        // Any family other than InterNetwork is tagged as IPv6.
        request[3] = originalDestination.AddressFamily == AddressFamily.InterNetwork
            ? AddressTypeIpv4
            : AddressTypeIpv6;
        addressBytes.CopyTo(request, 4);
        WritePort(request, originalDestination.Port);
        return request;
    }

    private static void WritePort(byte[] request, int port)
    {
        // Only the low 16 bits of the port are written. For example, 443 becomes 0x01 then 0xBB.
        request[^2] = (byte)(port >> 8);
        request[^1] = (byte)port;
    }
}
