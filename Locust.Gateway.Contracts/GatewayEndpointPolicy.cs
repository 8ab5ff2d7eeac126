using System;
using System.Net;

namespace Locust.Gateway.Contracts;

/// <summary>
/// Validates <see cref="GatewayEndpointInfo"/> at configuration load.
/// Rejects plaintext where policy forbids it.
/// </summary>
public static class GatewayEndpointPolicy
{
    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> with a stable message when the endpoint is unsafe or malformed.
    /// </summary>
    /// <param name="host">Backend host (hostname or IP string).</param>
    /// <param name="port">TCP port, 1–65535.</param>
    /// <param name="transportSecurity">Transport metadata.</param>
    /// <param name="tlsServerName">Optional TLS server name / SNI; <paramref name="host"/> is used when empty.</param>
    /// <param name="productionEnvironment">When true, plaintext is forbidden outright.</param>
    /// <param name="context">Error message prefix.</param>
    public static void ValidateOrThrow(
        string host,
        int port,
        GatewayTransportSecurity transportSecurity,
        string? tlsServerName,
        bool productionEnvironment,
        string context = "Gateway endpoint")
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new InvalidOperationException($"{context}: host is required.");
        }

        if (port is < 1 or > 65535)
        {
            throw new InvalidOperationException($"{context}: port must be a valid TCP port.");
        }

        // Rejects integers cast to the enum that have no named member.
        if (!Enum.IsDefined(transportSecurity))
        {
            throw new InvalidOperationException($"{context}: unsupported TransportSecurity value.");
        }

        string trimmedHost = host.Trim();
        bool loopback = IsLoopbackHost(trimmedHost);

        // This runs before the loopback check, so production rejects plaintext even for localhost.
        if (productionEnvironment && transportSecurity == GatewayTransportSecurity.Plaintext)
        {
            throw new InvalidOperationException($"{context}: Production cannot use plaintext Gateway transport.");
        }

        if (transportSecurity == GatewayTransportSecurity.Plaintext)
        {
            if (!loopback)
            {
                throw new InvalidOperationException(
                    $"{context}: plaintext is only allowed for loopback hosts (127.0.0.1 / localhost / ::1).");
            }

            // Plaintext returns here, so TlsServerName is never checked for plaintext endpoints.
            return;
        }

        // TLS: the effective server name must be a valid host name or address for certificate validation.
        string effectiveSni = ResolveTlsServerName(trimmedHost, tlsServerName);
        // Uri.CheckHostName returns Unknown for strings that are neither a DNS name nor an IP
        // literal. A space is rejected explicitly.
        if (string.IsNullOrWhiteSpace(effectiveSni) ||
            effectiveSni.Contains(' ', StringComparison.Ordinal) ||
            Uri.CheckHostName(effectiveSni) == UriHostNameType.Unknown)
        {
            throw new InvalidOperationException(
                $"{context}: TLS requires a valid Host or TlsServerName for certificate validation.");
        }
    }

    public static void ValidateOrThrow(GatewayEndpointInfo endpoint, bool productionEnvironment, string context = "Gateway endpoint")
    {
        // The null check must come first because the properties are read next.
        ArgumentNullException.ThrowIfNull(endpoint);
        ValidateOrThrow(
            endpoint.Host,
            endpoint.Port,
            endpoint.TransportSecurity,
            endpoint.TlsServerName,
            productionEnvironment,
            context);
    }

    /// <summary>Effective TLS peer name; <paramref name="host"/> when <paramref name="tlsServerName"/> is empty.</summary>
    public static string ResolveTlsServerName(string host, string? tlsServerName)
    {
        // A whitespace-only tlsServerName counts as empty and falls back to the trimmed host.
        return string.IsNullOrWhiteSpace(tlsServerName)
            ? host.Trim()
            : tlsServerName.Trim();
    }

    /// <summary>True for loopback literals and the localhost hostname.</summary>
    public static bool IsLoopbackHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        string trimmed = host.Trim();

        // The hostname is compared ignoring case; the IP literals below are compared exactly.
        if (string.Equals(trimmed, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(trimmed, "127.0.0.1", StringComparison.Ordinal))
        {
            return true;
        }

        // Accepts the bracketed form as well, so "[::1]" passes as loopback.
        if (string.Equals(trimmed, "::1", StringComparison.Ordinal) ||
            string.Equals(trimmed, "[::1]", StringComparison.Ordinal))
        {
            return true;
        }

        // This also catches other loopback literals, such as 127.0.0.2.
        return IPAddress.TryParse(trimmed, out IPAddress? ip) && IPAddress.IsLoopback(ip);
    }

    /// <summary>
    /// Builds an endpoint record with a trimmed host; the TLS server name is resolved only for TLS.
    /// </summary>
    public static GatewayEndpointInfo Create(string host, int port, GatewayTransportSecurity transportSecurity, string? tlsServerName)
    {
        // No validation happens here; a null host throws on Trim.
        string trimmedHost = host.Trim();
        string? sni = null;
        // For plaintext, TlsServerName is always null, even when one was passed in.
        if (transportSecurity == GatewayTransportSecurity.Tls)
        {
            sni = ResolveTlsServerName(trimmedHost, tlsServerName);
        }

        return new GatewayEndpointInfo
        {
            Host = trimmedHost,
            Port = port,
            TransportSecurity = transportSecurity,
            TlsServerName = sni,
        };
    }
}
