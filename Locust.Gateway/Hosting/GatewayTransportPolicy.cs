/*
 * Enforces the gateway's transport rules. ResolveTransportSecurity derives the effective mode, and
 * every other method uses it, so RequireTls is applied the same way everywhere. ValidateOrThrow
 * checks the options and throws InvalidOperationException on the first broken rule.
 * ResolveListenAddress turns ListenHost into a bind address, and IsRemoteEndpointAllowed decides
 * per accepted connection. Plaintext is confined to loopback on both the listen side and the
 * client side. TLS permits remote clients only when AllowRemoteClients is set.
 */
using System.Net;
using Locust.Gateway.Configuration;
using Locust.Gateway.Contracts;
using Microsoft.Extensions.Hosting;

namespace Locust.Gateway.Hosting;

public static class GatewayTransportPolicy
{
    public static void ValidateOrThrow(LocustGatewayOptions options, IHostEnvironment? environment = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The pattern rejects 0, negative values and anything above 65535.
        if (options.ListenPort is < 1 or > 65535)
            throw new InvalidOperationException("LocustGateway:ListenPort must be a valid TCP port.");

        if (string.IsNullOrWhiteSpace(options.ListenHost))
            throw new InvalidOperationException("LocustGateway:ListenHost is required.");

        var transport = ResolveTransportSecurity(options);
        var loopbackListen = IsLoopbackHost(options.ListenHost);

        // The environment is optional; passing null skips this Production check entirely.
        if (environment is not null && environment.IsProduction() && transport == GatewayTransportSecurity.Plaintext)
            throw new InvalidOperationException("Production Gateway cannot use plaintext transport. Set TransportSecurity=Tls.");

        if (transport == GatewayTransportSecurity.Plaintext)
        {
            // Uses IsLoopbackHost, so "localhost", "::1", "[::1]" and any 127.x.x.x literal pass.
            if (!loopbackListen)
                throw new InvalidOperationException("Plaintext Gateway transport requires a loopback ListenHost (127.0.0.1 / localhost / ::1).");

            if (options.AllowRemoteClients)
                throw new InvalidOperationException("AllowRemoteClients is incompatible with plaintext Gateway transport.");

            return;
        }

        // TLS transport.
        if (options.TestOnlyServerCertificate is null)
        {
            // A test certificate bypasses the store checks. Otherwise a blank Source alone is not
            // caught here but fails the "Store" comparison next.
            if (string.IsNullOrWhiteSpace(options.Certificate.Thumbprint) && string.IsNullOrWhiteSpace(options.Certificate.Source))
                throw new InvalidOperationException("TLS Gateway requires LocustGateway:Certificate configuration.");

            if (!string.Equals(options.Certificate.Source, "Store", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("LocustGateway:Certificate:Source must be 'Store'.");

            // Normalization strips separators and uppercases, so "ab:cd ..." becomes "ABCD..."; 40
            // characters is the length of a SHA-1 thumbprint in hex. Only the length is checked
            // here; the loader also checks for hex digits.
            var thumb = StoreTlsCertificateLoader.NormalizeThumbprint(options.Certificate.Thumbprint);
            if (thumb.Length != 40)
                throw new InvalidOperationException("TLS Gateway requires a valid LocustGateway:Certificate:Thumbprint.");
        }

        if (options.AllowRemoteClients && transport != GatewayTransportSecurity.Tls)
            throw new InvalidOperationException("AllowRemoteClients requires TransportSecurity=Tls.");

        if (!loopbackListen && transport != GatewayTransportSecurity.Tls)
            throw new InvalidOperationException("Non-loopback ListenHost requires TransportSecurity=Tls.");
    }

    public static GatewayTransportSecurity ResolveTransportSecurity(LocustGatewayOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.RequireTls && options.TransportSecurity == GatewayTransportSecurity.Plaintext)
            return GatewayTransportSecurity.Tls;

        return options.TransportSecurity;
    }

    public static IPAddress ResolveListenAddress(LocustGatewayOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var transport = ResolveTransportSecurity(options);

        // Plaintext always binds to IPv4 loopback, whatever ListenHost says, for example "::1" or
        // "localhost".
        if (transport == GatewayTransportSecurity.Plaintext)
            return IPAddress.Loopback;

        // Both wildcard spellings bind to all IPv4 interfaces.
        if (string.Equals(options.ListenHost, "0.0.0.0", StringComparison.Ordinal) ||
            string.Equals(options.ListenHost, "*", StringComparison.Ordinal))
        {
            return IPAddress.Any;
        }

        if (string.Equals(options.ListenHost, "::", StringComparison.Ordinal) ||
            string.Equals(options.ListenHost, "[::]", StringComparison.Ordinal))
        {
            return IPAddress.IPv6Any;
        }

        if (IPAddress.TryParse(options.ListenHost, out var parsed))
            return parsed;

        // Reached for names such as "localhost", which are not IP literals; they bind to IPv4
        // loopback.
        if (IsLoopbackHost(options.ListenHost))
            return IPAddress.Loopback;

        // Any other host name, for example a DNS name, is refused rather than resolved.
        throw new InvalidOperationException("LocustGateway:ListenHost must be an IP address, loopback name, 0.0.0.0, or ::.");
    }

    public static bool IsLoopbackHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return false;

        // Trimming lets " localhost " match, although ResolveListenAddress compares the untrimmed
        // value.
        var trimmed = host.Trim();
        if (string.Equals(trimmed, "localhost", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, "127.0.0.1", StringComparison.Ordinal) ||
            string.Equals(trimmed, "::1", StringComparison.Ordinal) ||
            string.Equals(trimmed, "[::1]", StringComparison.Ordinal))
        {
            return true;
        }

        return IPAddress.TryParse(trimmed, out var ip) && IPAddress.IsLoopback(ip);
    }

    public static bool IsRemoteEndpointAllowed(LocustGatewayOptions options, EndPoint remoteEndPoint)
    {
        ArgumentNullException.ThrowIfNull(options);
        var transport = ResolveTransportSecurity(options);

        if (transport == GatewayTransportSecurity.Plaintext)
            return IsLoopbackEndPoint(remoteEndPoint);

        // TLS
        if (options.AllowRemoteClients)
            return true;

        return IsLoopbackEndPoint(remoteEndPoint);
    }

    public static bool IsLoopbackEndPoint(EndPoint endPoint)
    {
        // Endpoints that are not IP endpoints count as non-loopback, so IsRemoteEndpointAllowed
        // refuses them unless TLS with AllowRemoteClients is in effect.
        if (endPoint is not IPEndPoint ip)
            return false;

        return IPAddress.IsLoopback(ip.Address);
    }

    public static string DescribeTransport(LocustGatewayOptions options)
    {
        var transport = ResolveTransportSecurity(options);
        // Any mode other than Tls is labelled as loopback development plaintext.
        return transport switch
        {
            GatewayTransportSecurity.Tls => options.AllowRemoteClients ? "tls" : "tls_loopback",
            _ => "plaintext_loopback_dev"
        };
    }
}
