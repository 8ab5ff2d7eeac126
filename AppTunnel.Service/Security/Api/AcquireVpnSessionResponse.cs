using System.Diagnostics;
using Locust.Gateway.Contracts;

namespace AppTunnel.Service.Security.Api;

/// <summary>
/// VPN session issued by the Locust API: either a Gateway authorization (session id and token)
/// or temporary upstream SOCKS credentials. Secrets are cleared on dispose.
/// </summary>
[DebuggerDisplay("{DebuggerDisplay,nq}")]
public sealed class AcquireVpnSessionResponse : IDisposable
{
    private string _temporaryPassword;
    private string? _gatewayToken;
    private bool _disposed;

    public AcquireVpnSessionResponse(
        string sessionId,
        string countryId,
        DateTimeOffset expiresAtUtc,
        string proxyHost,
        int proxyPort,
        string temporaryUsername,
        string temporaryPassword,
        string? gatewaySessionId,
        string? gatewayToken,
        GatewayEndpointInfo? gatewayEndpoint)
    {
        SessionId = sessionId ?? string.Empty;
        CountryId = countryId ?? string.Empty;
        ExpiresAtUtc = expiresAtUtc;
        ProxyHost = proxyHost ?? string.Empty;
        ProxyPort = proxyPort;
        TemporaryUsername = temporaryUsername ?? string.Empty;
        _temporaryPassword = temporaryPassword ?? string.Empty;
        GatewaySessionId = gatewaySessionId;
        _gatewayToken = gatewayToken;
        GatewayEndpoint = gatewayEndpoint;
    }

    public string SessionId { get; }

    public string CountryId { get; }

    public DateTimeOffset ExpiresAtUtc { get; }

    public string ProxyHost { get; }

    public int ProxyPort { get; }

    public string TemporaryUsername { get; }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string TemporaryPassword => _disposed ? string.Empty : _temporaryPassword;

    public string? GatewaySessionId { get; }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string? GatewayToken => _disposed ? null : _gatewayToken;

    /// <summary>Backend-issued Gateway endpoint; null when the configured endpoint applies.</summary>
    public GatewayEndpointInfo? GatewayEndpoint { get; }

    /// <summary>True when the backend sent any Gateway authorization field.</summary>
    public bool HasGatewayAuthorization =>
        !string.IsNullOrWhiteSpace(GatewaySessionId) || !string.IsNullOrWhiteSpace(_gatewayToken);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _temporaryPassword = string.Empty;
        _gatewayToken = null;
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    private string DebuggerDisplay => ToString();

    public override string ToString() =>
        $"AcquireVpnSessionResponse {{ SessionId = {Truncate(SessionId)}, CountryId = {CountryId}, " +
        $"HasGatewayAuthorization = {HasGatewayAuthorization}, ExpiresAtUtc = {ExpiresAtUtc:O}, " +
        $"Secrets = <redacted>, Disposed = {_disposed} }}";

    private static string Truncate(string? value) =>
        string.IsNullOrEmpty(value)
            ? "<none>"
            : value.Length > 8 ? value[..8] + "…" : value;
}
