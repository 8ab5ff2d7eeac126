/*
 * Serves development proxy sessions from a server catalog. A country id or server key is matched
 * against the catalog, and the chosen server must pass SOCKS5 validation. Its host, port and
 * credentials are then wrapped in a new session with a fixed lifetime. Sessions stay in a
 * lock-guarded map keyed by session id until release removes and disposes them. The account token
 * is accepted but ignored, and lease renewal does nothing beyond a cancellation check.
 */
using AppTunnel.Core.Abstractions;
using AppTunnel.Core.Models;
using AppTunnel.Core.Tunnel;

namespace AppTunnel.Service.Security;

public sealed class DevLocalProxySessionProvider : IProxySessionProvider
{
    private readonly IServerCatalog _catalog;
    private readonly TimeSpan _sessionLifetime;
    private readonly object _sync = new();
    /// <summary>
    /// Keys are session ids compared case-sensitively, and every access goes through _sync.
    /// </summary>
    private readonly Dictionary<string, ProxyRuntimeSession> _active =
        new(StringComparer.Ordinal);

    public DevLocalProxySessionProvider()
        : this(AppTunnel.Infrastructure.Servers.JsonServerCatalog.CreateDefault(), TimeSpan.FromHours(12))
    {
    }

    public DevLocalProxySessionProvider(IServerCatalog catalog)
        : this(catalog, TimeSpan.FromHours(12))
    {
    }

    public DevLocalProxySessionProvider(IServerCatalog catalog, TimeSpan sessionLifetime)
    {
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        // Zero or negative lifetimes fall back to 12 hours instead of giving an expiry at or
        // before the creation time.
        _sessionLifetime = sessionLifetime <= TimeSpan.Zero
            ? TimeSpan.FromHours(12)
            : sessionLifetime;
    }

    public Task<ProxyRuntimeSession> AcquireSessionAsync(
        string countryId,
        string? accountSessionToken = null,
        CancellationToken cancellationToken = default)
    {
        _ = accountSessionToken;
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(countryId))
        {
            throw new InvalidOperationException("Proxy session country id is required.");
        }

        var normalized = countryId.Trim();
        var server = ResolveServer(_catalog.GetServers(), normalized);
        if (server is null)
        {
            throw new InvalidOperationException(
                $"No local SOCKS server matched country id '{Sanitize(normalized)}'.");
        }

        if (!ServerValidator.TryValidateSocks5(server, out var detail))
        {
            throw new InvalidOperationException(
                $"Local SOCKS server '{Sanitize(server.Id)}' is not ready: {detail}");
        }

        // The id is a fresh GUID in 32-digit form without hyphens, so the map insert below works
        // as an add. Null catalog credentials become empty strings.
        var session = new ProxyRuntimeSession(
            Guid.NewGuid().ToString("N"),
            normalized,
            server.Id,
            server.Host,
            server.Port,
            server.Username ?? string.Empty,
            server.Password ?? string.Empty,
            DateTimeOffset.UtcNow.Add(_sessionLifetime));
        lock (_sync)
        {
            _active[session.SessionId] = session;
        }

        return Task.FromResult(session);
    }

    public Task ReleaseSessionAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return Task.CompletedTask;
        }

        ProxyRuntimeSession? removed;
        lock (_sync)
        {
            // An unknown id is a no-op, and disposal happens after the lock is released.
            if (!_active.Remove(sessionId, out removed))
            {
                return Task.CompletedTask;
            }
        }

        removed.Dispose();
        return Task.CompletedTask;
    }

    public Task RenewVpnLeaseAsync(
        string accountSessionToken,
        CancellationToken cancellationToken = default)
    {
        _ = accountSessionToken;
        cancellationToken.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Makes three passes and the first hit wins: exact Id, then exact Country, then a substring of
    /// Country, Name or Id, all case-insensitive. Example: with key "germ", a server whose Country
    /// is "Germany" is found only in the third pass. Within a pass, list order decides ties.
    /// </summary>
    private static VpnServer? ResolveServer(IReadOnlyList<VpnServer> servers, string key) =>
        servers.FirstOrDefault(server =>
            string.Equals(server.Id, key, StringComparison.OrdinalIgnoreCase)) ??
        servers.FirstOrDefault(server =>
            string.Equals(server.Country, key, StringComparison.OrdinalIgnoreCase)) ??
        servers.FirstOrDefault(server =>
            (!string.IsNullOrWhiteSpace(server.Country) &&
                server.Country.Contains(key, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(server.Name) &&
                server.Name.Contains(key, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(server.Id) &&
                server.Id.Contains(key, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Drops control characters and keeps at most 64 characters for error text; an empty or
    /// all-whitespace result becomes "&lt;invalid&gt;".
    /// </summary>
    private static string Sanitize(string value)
    {
        var safe = new string(value.Where(character => !char.IsControl(character))
            .Take(64)
            .ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "<invalid>" : safe;
    }
}
