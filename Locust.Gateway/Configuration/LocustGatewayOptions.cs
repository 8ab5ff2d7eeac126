using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using Locust.Gateway.Contracts;

namespace Locust.Gateway.Configuration;

public sealed class LocustGatewayOptions
{
    public const string SectionName = "LocustGateway";

    public string ListenHost { get; set; } = "127.0.0.1";
    public int ListenPort { get; set; } = 7444;
    public string HealthHost { get; set; } = "127.0.0.1";
    public int HealthPort { get; set; } = 7445;
    public GatewayTransportSecurity TransportSecurity { get; set; } = GatewayTransportSecurity.Plaintext;
    /// <summary>
    /// ResolveTransportSecurity uses this flag only to upgrade a Plaintext TransportSecurity to
    /// Tls; it never downgrades.
    /// </summary>
    public bool RequireTls { get; set; }
    public bool AllowPlaintextLoopback { get; set; } = true;
    /// <summary>
    /// Honoured only under TLS. Validation throws if this is set with plaintext, and
    /// IsRemoteEndpointAllowed ignores it there.
    /// </summary>
    public bool AllowRemoteClients { get; set; }

    public GatewayCertificateOptions Certificate { get; set; } = new();

    /// <summary>
    /// The default lies under the per-user local application data folder, so it differs between
    /// accounts, including a service account.
    /// </summary>
    public string GatewaySessionStorePath { get; set; } =
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LOCUST",
            "dev",
            "gateway-sessions.db");

    /// <summary>
    /// A relative path, unlike the two absolute defaults around it.
    /// </summary>
    public string UpstreamSecretsPath { get; set; } =
        System.IO.Path.Combine("secrets", "upstream.local.json");

    public string VpnUpstreamRuntimePath { get; set; } =
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Locust",
            "Backend",
            "vpn-upstreams.runtime.json");

    public TimeSpan ClientConnectTimeout { get; set; } = TimeSpan.FromSeconds(15);
    public TimeSpan UpstreamConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan UpstreamHandshakeTimeout { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan TlsHandshakeTimeout { get; set; } = TimeSpan.FromSeconds(15);

    public int MaxConnectRequestBytes { get; set; } = 4096;

    /// <summary>Test-only TLS server certificate (never serialized to config).</summary>
    [JsonIgnore]
    public X509Certificate2? TestOnlyServerCertificate { get; set; }
}

public sealed class GatewayCertificateOptions
{
    /// <summary>
    /// Any value other than "Store" (compared case-insensitively) is rejected by both
    /// GatewayTransportPolicy.ValidateOrThrow and StoreTlsCertificateLoader.Load.
    /// </summary>
    public string Source { get; set; } = "Store";
    public string StoreLocation { get; set; } = "LocalMachine";
    public string StoreName { get; set; } = "My";
    /// <summary>
    /// Empty by default, so TLS validation fails unless a thumbprint or TestOnlyServerCertificate
    /// is supplied.
    /// </summary>
    public string Thumbprint { get; set; } = string.Empty;
}
