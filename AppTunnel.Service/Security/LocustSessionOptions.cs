/*
 * Carries the settings for getting proxy sessions from the Locust backend and reaching its
 * gateway. The defaults suit local development: Development mode, DirectSocks relay, and a
 * plaintext loopback gateway on port 7444. ValidateOrThrow enforces the rules that span several
 * fields, so a value built by hand should be validated before use. ResolveInterceptionEngineKind
 * converts the free-text engine name through the shared parser.
 */
using System.Net;
using AppTunnel.Service.Runtime.Interception;
using Locust.Gateway.Contracts;

namespace AppTunnel.Service.Security;

/// <summary>
/// Configuration for the Locust API proxy-session provider.
/// </summary>
public sealed class LocustSessionOptions
{
    /// <summary>
    /// Configuration section name read by
    /// ProxySessionProviderRegistration.ResolveLocustSessionOptions.
    /// </summary>
    public const string SectionName = "Locust";

    /// <summary>Base URL of Locust.Api (e.g. https://api.locust.example.com).</summary>
    public string ApiBaseUrl { get; init; } = string.Empty;

    public ProxySessionProviderMode ProviderMode { get; init; }
        = ProxySessionProviderMode.Development;

    public OutboundRelayMode OutboundRelayMode { get; init; }
        = OutboundRelayMode.DirectSocks;

    public string ClientVersion { get; init; } = "1.0.6";

    /// <summary>Optional stable device id; empty when not configured.</summary>
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// The config resolver also falls back to 15 seconds when the value is missing or not positive.
    /// </summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Fail closed if session expiry is missing or unreasonably long.</summary>
    public TimeSpan MaxAcceptedSessionLifetime { get; init; } = TimeSpan.FromHours(1);

    public string GatewayHost { get; init; } = "127.0.0.1";

    public int GatewayPort { get; init; } = 7444;

    /// <summary>
    /// Never plaintext for a remote backend in production; plaintext is allowed only for
    /// loopback dev/harness endpoints (fail closed for non-loopback).
    /// </summary>
    public GatewayTransportSecurity GatewayTransportSecurity { get; init; } = GatewayTransportSecurity.Plaintext;

    /// <summary>Optional override when the backend endpoint host is an IP literal.</summary>
    public string? GatewayTlsServerName { get; init; }

    /// <summary>Traffic interception engine selection.</summary>
    public string InterceptionEngine { get; init; } = "ProxyBridge";

    /// <summary>
    /// ValidateOrThrow does not inspect InterceptionEngine, so the text is only interpreted when
    /// this is called.
    /// </summary>
    public TrafficInterceptionEngineKind ResolveInterceptionEngineKind()
        => TrafficInterceptionEngineKindParser.Parse(InterceptionEngine);

    /// <summary>Production must not rely on DirectSocks or loopback gateway defaults.</summary>
    public void ValidateOrThrow()
    {
        // Rules run in order and the first violation throws; for example, Production with
        // DirectSocks fails here before any URL or gateway check.
        if (ProviderMode == ProxySessionProviderMode.Production
            && OutboundRelayMode != OutboundRelayMode.LocustGateway)
        {
            throw new InvalidOperationException(
                "Production ProviderMode requires OutboundRelayMode=LocustGateway (no DirectSocks fallback).");
        }

        if (OutboundRelayMode == OutboundRelayMode.LocustGateway
            && string.IsNullOrWhiteSpace(ApiBaseUrl))
        {
            throw new InvalidOperationException(
                "LocustGateway relay mode requires Locust:ApiBaseUrl (HTTPS Backend).");
        }

        // The URL is checked whenever it is present, even in DirectSocks mode; the normalized
        // value is discarded here, and only the throwing check matters.
        if (!string.IsNullOrWhiteSpace(ApiBaseUrl))
        {
            AppTunnel.Core.Configuration.LocustBackendUrl.NormalizeAndValidate(ApiBaseUrl);
        }

        if (OutboundRelayMode == OutboundRelayMode.LocustGateway
            && (GatewayPort is < 1 or > 65535 || string.IsNullOrWhiteSpace(GatewayHost)))
        {
            throw new InvalidOperationException(
                "LocustGateway relay mode requires a valid GatewayHost/GatewayPort.");
        }

        // The transport rules below apply only to the gateway relay, so DirectSocks settings stop
        // here.
        if (OutboundRelayMode != OutboundRelayMode.LocustGateway)
        {
            return;
        }

        if (GatewayTransportSecurity == GatewayTransportSecurity.Plaintext)
        {
            if (ProviderMode == ProxySessionProviderMode.Production)
            {
                throw new InvalidOperationException(
                    "Production LocustGateway requires GatewayTransportSecurity=Tls.");
            }

            if (!IsLoopbackHost(GatewayHost))
            {
                throw new InvalidOperationException(
                    "Plaintext GatewayTransportSecurity requires a loopback GatewayHost.");
            }
        }
        else if (GatewayTransportSecurity == GatewayTransportSecurity.Tls)
        {
            // TLS needs a name to match against the certificate: the explicit override wins, and
            // otherwise GatewayHost is used, which may be an IP literal.
            var serverName = string.IsNullOrWhiteSpace(GatewayTlsServerName)
                ? GatewayHost
                : GatewayTlsServerName;

            // Rejects names that contain spaces and anything Uri.CheckHostName cannot classify as
            // a DNS name or IP address.
            if (string.IsNullOrWhiteSpace(serverName)
                || serverName.Contains(' ', StringComparison.Ordinal)
                || Uri.CheckHostName(serverName.Trim()) == UriHostNameType.Unknown)
            {
                throw new InvalidOperationException(
                    "TLS GatewayTransportSecurity requires a valid GatewayHost or GatewayTlsServerName for certificate hostname validation.");
            }
        }
        else
        {
            // Reached for any enum value other than Plaintext or Tls, such as an undefined numeric
            // cast.
            throw new InvalidOperationException(
                "Locust:GatewayTransportSecurity must be Plaintext or Tls.");
        }
    }

    /// <summary>
    /// Accepts localhost in any case, the literal IPv4 and IPv6 loopback forms, and any other
    /// address IPAddress.IsLoopback recognises, such as 127.0.0.2. Other host names are not
    /// resolved.
    /// </summary>
    private static bool IsLoopbackHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        var normalized = host.Trim();
        if (string.Equals(normalized, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "127.0.0.1", StringComparison.Ordinal)
            || string.Equals(normalized, "::1", StringComparison.Ordinal))
        {
            return true;
        }

        return IPAddress.TryParse(normalized, out var ip)
               && IPAddress.IsLoopback(ip);
    }
}
