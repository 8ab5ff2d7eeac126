using System.Text.Json.Serialization;

namespace Locust.Gateway.Contracts;

/// <summary>
/// Gateway backend endpoint: host, port and transport security.
/// </summary>
public sealed class GatewayEndpointInfo
{
    /// <summary>Backend host or address (hostname or IP). Required.</summary>
    public required string Host { get; init; }

    /// <summary>Backend TCP port.</summary>
    public required int Port { get; init; }

    /// <summary>Transport security for the Gateway→backend call.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required GatewayTransportSecurity TransportSecurity { get; init; }

    /// <summary>
    /// Optional TLS/SNI server name. When empty and <see cref="TransportSecurity"/> is <see cref="GatewayTransportSecurity.Tls"/>,
    /// callers use <see cref="Host"/>.
    /// </summary>
    public string? TlsServerName { get; init; }

    /// <summary>
    /// Every property is printed. A null TlsServerName shows as "&lt;null&gt;", so it can be told
    /// apart from an empty string.
    /// </summary>
    public override string ToString()
    {
        return $"GatewayEndpointInfo {{ Host = {Host}, Port = {Port}, " +
               $"TransportSecurity = {TransportSecurity}, TlsServerName = {TlsServerName ?? "<null>"} }}";
    }
}
