/*
 * Holds one active proxy session in one of two shapes. DirectSocks has a proxy host, port and
 * credentials; LocustGateway wraps a GatewayRuntimeSession and leaves the proxy fields empty. The
 * public constructor and CreateDirectSocks build the same DirectSocks shape, while CreateGateway
 * copies ids and expiry from the gateway session. Dispose blanks the credentials and disposes the
 * wrapped gateway session, after which Username and Password read as empty; ToString never
 * includes credentials.
 */
namespace AppTunnel.Service.Security;

/// <summary>Sanitized proxy session safe for privileged runtime memory.</summary>
[System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
public sealed class ProxyRuntimeSession : IDisposable
{
    /// <summary>
    /// Mutable only so Dispose can replace them with empty strings.
    /// </summary>
    private string _username;
    private string _password;
    private bool _disposed;

    private ProxyRuntimeSession(
        OutboundRelayMode relayMode,
        string sessionId,
        string countryId,
        string serverId,
        string proxyHost,
        int proxyPort,
        string username,
        string password,
        DateTimeOffset expiresAtUtc,
        GatewayRuntimeSession? gatewaySession)
    {
        RelayMode = relayMode;
        SessionId = sessionId;
        CountryId = countryId;
        ServerId = serverId;
        ProxyHost = proxyHost;
        ProxyPort = proxyPort;
        // Null credentials become empty strings, so the getters never return null.
        _username = username ?? string.Empty;
        _password = password ?? string.Empty;
        ExpiresAtUtc = expiresAtUtc;
        GatewaySession = gatewaySession;
    }

    public ProxyRuntimeSession(
        string sessionId,
        string countryId,
        string serverId,
        string proxyHost,
        int proxyPort,
        string username,
        string password,
        DateTimeOffset expiresAtUtc)
        : this(
            OutboundRelayMode.DirectSocks,
            sessionId,
            countryId,
            serverId,
            proxyHost,
            proxyPort,
            username,
            password,
            expiresAtUtc,
            gatewaySession: null)
    {
    }

    public static ProxyRuntimeSession CreateDirectSocks(
        string sessionId,
        string countryId,
        string serverId,
        string proxyHost,
        int proxyPort,
        string username,
        string password,
        DateTimeOffset expiresAtUtc)
        => new(
            OutboundRelayMode.DirectSocks,
            sessionId,
            countryId,
            serverId,
            proxyHost,
            proxyPort,
            username,
            password,
            expiresAtUtc,
            gatewaySession: null);

    public static ProxyRuntimeSession CreateGateway(GatewayRuntimeSession gatewaySession)
    {
        ArgumentNullException.ThrowIfNull(gatewaySession);

        // Gateway sessions carry no separate server id, so CountryId fills both the country and
        // server slots, and host, port and credentials are empty or zero.
        return new ProxyRuntimeSession(
            OutboundRelayMode.LocustGateway,
            gatewaySession.BackendSessionId,
            gatewaySession.CountryId,
            gatewaySession.CountryId,
            string.Empty,
            0,
            string.Empty,
            string.Empty,
            gatewaySession.ExpiresAtUtc,
            gatewaySession);
    }

    public OutboundRelayMode RelayMode { get; }

    public GatewayRuntimeSession? GatewaySession { get; }

    public string SessionId { get; }

    public string CountryId { get; }

    public string ServerId { get; }

    public string ProxyHost { get; }

    public int ProxyPort { get; }

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public string Username => _disposed ? string.Empty : _username;

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    public string Password => _disposed ? string.Empty : _password;

    public DateTimeOffset ExpiresAtUtc { get; }

    /// <summary>
    /// Expiry is inclusive, so at exactly ExpiresAtUtc the session counts as expired. Passing
    /// utcNow lets callers test against a fixed clock.
    /// </summary>
    public bool IsExpired(DateTimeOffset? utcNow = null)
        => (utcNow ?? DateTimeOffset.UtcNow) >= ExpiresAtUtc;

    public void Dispose()
    {
        // A second call returns here without disposing the gateway session again.
        if (_disposed)
        {
            return;
        }

        _username = string.Empty;
        _password = string.Empty;
        // The wrapped gateway session is disposed along with this object, so callers should not
        // keep using it afterwards.
        GatewaySession?.Dispose();
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Each shape prints only its own fields; ids are cut to 8 characters and credentials are never
    /// printed.
    /// </summary>
    public override string ToString()
    {
        if (RelayMode == OutboundRelayMode.LocustGateway)
        {
            return $"ProxyRuntimeSession {{ RelayMode = LocustGateway, SessionId = {Truncate(SessionId)}, " +
                   $"CountryId = {CountryId}, GatewaySessionId = {Truncate(GatewaySession?.GatewaySessionId)}, " +
                   $"ExpiresAtUtc = {ExpiresAtUtc:O}, Disposed = {_disposed} }}";
        }

        return $"ProxyRuntimeSession {{ RelayMode = DirectSocks, SessionId = {Truncate(SessionId)}, " +
               $"CountryId = {CountryId}, ServerId = {ServerId}, " +
               $"ProxyHost = {ProxyHost}, ProxyPort = {ProxyPort}, " +
               $"ExpiresAtUtc = {ExpiresAtUtc:O}, Disposed = {_disposed} }}";
    }

    private string DebuggerDisplay => ToString();

    private static string Truncate(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "<none>";
        }

        // For example, a 36-character session id prints as its first 8 characters followed by an
        // ellipsis.
        return value.Length <= 8 ? value : value[..8] + "…";
    }
}
