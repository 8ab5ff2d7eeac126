/*
 * Holds a gateway connection's identifiers, endpoint, transport settings, expiry and bearer token.
 * The constructor validates and trims its inputs. Dispose blanks the token, after which
 * GatewayToken returns an empty string. ToString and the debugger view redact the token and
 * shorten ids, so printing the object shows no token.
 */
using System.Diagnostics;
using Locust.Gateway.Contracts;

namespace AppTunnel.Service.Security;

[DebuggerDisplay("{DebuggerDisplay,nq}")]
public sealed class GatewayRuntimeSession : IDisposable
{
    private string _gatewayToken;
    private bool _disposed;

    public GatewayRuntimeSession(
        string backendSessionId,
        string gatewaySessionId,
        string countryId,
        string gatewayHost,
        int gatewayPort,
        DateTimeOffset expiresAtUtc,
        string gatewayToken,
        GatewayTransportSecurity transportSecurity = GatewayTransportSecurity.Plaintext,
        string? tlsServerName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(backendSessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewaySessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(countryId);
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayHost);
        // The token is checked like the other strings but, unlike them, is stored untrimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayToken);
        // The port must be within 1..65535, so 0 is rejected.
        if (gatewayPort is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(gatewayPort));
        }

        BackendSessionId = backendSessionId.Trim();
        GatewaySessionId = gatewaySessionId.Trim();
        CountryId = countryId.Trim();
        GatewayHost = gatewayHost.Trim();
        GatewayPort = gatewayPort;
        ExpiresAtUtc = expiresAtUtc;
        TransportSecurity = transportSecurity;
        // A blank TLS server name becomes null rather than an empty string.
        TlsServerName = string.IsNullOrWhiteSpace(tlsServerName)
            ? null
            : tlsServerName.Trim();
        _gatewayToken = gatewayToken;
    }

    public string BackendSessionId { get; }

    public string GatewaySessionId { get; }

    public string CountryId { get; }

    public string GatewayHost { get; }

    public int GatewayPort { get; }

    public GatewayTransportSecurity TransportSecurity { get; }

    public string? TlsServerName { get; }

    public DateTimeOffset ExpiresAtUtc { get; }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string GatewayToken => _disposed ? string.Empty : _gatewayToken;

    /// <summary>
    /// The session also counts as expired at the exact expiry instant, because the comparison is
    /// &gt;=. A caller-supplied time allows checks against a fixed clock.
    /// </summary>
    public bool IsExpired(DateTimeOffset? utcNow = null) =>
        (utcNow ?? DateTimeOffset.UtcNow) >= ExpiresAtUtc;

    /// <summary>
    /// Calling this twice is harmless, since the second call returns at once. Only the token is
    /// cleared; every other property stays readable.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _gatewayToken = string.Empty;
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    private string DebuggerDisplay => ToString();

    public override string ToString() =>
        $"GatewayRuntimeSession {{ BackendSessionId = {Truncate(BackendSessionId)}, " +
        $"GatewaySessionId = {Truncate(GatewaySessionId)}, CountryId = {CountryId}, " +
        $"GatewayHost = {GatewayHost}, GatewayPort = {GatewayPort}, " +
        $"TransportSecurity = {TransportSecurity}, " +
        $"ExpiresAtUtc = {ExpiresAtUtc:O}, GatewayToken = <redacted>, Disposed = {_disposed} }}";

    private static string Truncate(string? value) =>
        string.IsNullOrEmpty(value)
            ? "<none>"
            : value.Length > 8 ? value[..8] + "…" : value!;
}
