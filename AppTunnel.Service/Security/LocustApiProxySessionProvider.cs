/*
 * Obtains gateway-backed proxy sessions from the LOCUST API. Acquire checks configuration and
 * mode, then loads the device identity. It signs a payload built from the device id, country,
 * nonce, client version and issue time, and sends the signed request with the account token. The
 * response is validated, and its gateway endpoint and token are wrapped in a runtime session kept
 * in a lock-guarded map. Release drops the local entry, notifies the API and disposes the session;
 * renewal forwards a heartbeat. Acquire failures are logged by exception type only.
 */
using AppTunnel.Service.Security.Api;
using AppTunnel.Service.Security.Identity;
using Locust.Security.Contracts;
using Microsoft.Extensions.Logging;

namespace AppTunnel.Service.Security;

public sealed class LocustApiProxySessionProvider : IProxySessionProvider
{
    public const string NotConfiguredMessage =
        "LOCUST API proxy session provider is not configured. Production temporary credentials are unavailable until the backend is wired.";

    public const string GatewayAuthorizationRequiredMessage =
        "LOCUST Gateway authorization is required. Upstream SOCKS credentials are not accepted.";

    private readonly ILocustApiClient _apiClient;
    private readonly IDeviceIdentityProvider _deviceIdentity;
    private readonly LocustSessionOptions _options;
    private readonly ILogger<LocustApiProxySessionProvider> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// Maps session ids to live sessions; every read and write goes through _sync.
    /// </summary>
    private readonly Dictionary<string, ProxyRuntimeSession> _active =
        new(StringComparer.Ordinal);

    public LocustApiProxySessionProvider(
        ILocustApiClient apiClient,
        IDeviceIdentityProvider deviceIdentity,
        LocustSessionOptions options,
        ILogger<LocustApiProxySessionProvider> logger)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _deviceIdentity = deviceIdentity ?? throw new ArgumentNullException(nameof(deviceIdentity));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ProxyRuntimeSession> AcquireSessionAsync(
        string countryId,
        string? accountSessionToken = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(countryId))
        {
            throw new InvalidOperationException("Proxy session country id is required.");
        }

        // A missing base URL means the provider is unconfigured; this is checked before any
        // identity or network work.
        if (string.IsNullOrWhiteSpace(_options.ApiBaseUrl))
        {
            throw new InvalidOperationException(NotConfiguredMessage);
        }

        // Mode rules: gateway relay needs an account token, and production mode is allowed only
        // with gateway relay. So production with a missing token fails at the first of these
        // checks.
        if (_options.OutboundRelayMode == OutboundRelayMode.LocustGateway &&
            string.IsNullOrWhiteSpace(accountSessionToken))
        {
            throw new InvalidOperationException(
                "LOCUST account session is required to acquire a Gateway VPN session.");
        }

        if (_options.OutboundRelayMode != OutboundRelayMode.LocustGateway &&
            _options.ProviderMode == ProxySessionProviderMode.Production)
        {
            throw new InvalidOperationException(
                "Production mode requires OutboundRelayMode=LocustGateway.");
        }

        DeviceIdentity identity;
        try
        {
            identity = await _deviceIdentity.GetOrCreateAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(
                "Production device identity failed; ExceptionType={ExceptionType}.",
                ex.GetType().FullName);
            throw new InvalidOperationException(
                "Failed to resolve LOCUST device identity for production session acquire.",
                ex);
        }

        var issuedAtUtc = DateTimeOffset.UtcNow;
        // issuedAtUtc and requestNonce go into both the signed payload and the request, so the
        // signature covers the same values the request carries.
        var requestNonce = SecureNonce.Create(16);
        var clientVersion = string.IsNullOrWhiteSpace(_options.ClientVersion)
            ? "1.0.6"
            : _options.ClientVersion.Trim();
        // The trimmed country is what gets signed and sent; the raw countryId appears only in the
        // failure log below.
        var country = countryId.Trim();

        byte[] signature;
        try
        {
            var payload = DeviceSigningPayload.Build(
                identity.DeviceId,
                country,
                requestNonce,
                clientVersion,
                issuedAtUtc);
            signature = await _deviceIdentity.SignChallengeAsync(payload, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(
                "Production device proof signing failed; ExceptionType={ExceptionType}.",
                ex.GetType().FullName);
            throw new InvalidOperationException(
                "Failed to sign the LOCUST production session request.",
                ex);
        }

        var request = new AcquireVpnSessionRequest
        {
            CountryId = country,
            DeviceId = identity.DeviceId,
            DevicePublicKey = identity.PublicKey,
            ClientVersion = clientVersion,
            RequestNonce = requestNonce,
            DeviceSignature = Convert.ToBase64String(signature),
            IssuedAtUtc = issuedAtUtc
        };

        AcquireVpnSessionResponse proxySession;
        try
        {
            // Logs only whether an account token is present, never the token itself.
            _logger.LogInformation(
                "VPN_SESSION_REQUEST; CountryId={CountryId}; ACCOUNT_SESSION_PRESENT={AccountSessionPresent}; ClientVersion={ClientVersion}.",
                Sanitize(country),
                !string.IsNullOrWhiteSpace(accountSessionToken),
                Sanitize(clientVersion));
            proxySession = await _apiClient.AcquireVpnSessionAsync(
                    request,
                    accountSessionToken,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (LocustVpnAcquireException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(
                "Production proxy session acquire failed; CountryId={CountryId}; ExceptionType={ExceptionType}.",
                Sanitize(countryId),
                ex.GetType().FullName);
            throw new InvalidOperationException(
                "Failed to acquire a production proxy session from LOCUST API.",
                ex);
        }

        // The response is disposed when this block exits, whether validation throws or the session
        // is returned. The values it supplies are passed to GatewayRuntimeSession before that
        // happens.
        using (proxySession)
        {
            // Production without gateway relay already threw above, so at this point this is true
            // exactly when gateway relay is configured.
            var expectGateway =
                _options.OutboundRelayMode == OutboundRelayMode.LocustGateway ||
                _options.ProviderMode == ProxySessionProviderMode.Production;
            VpnSessionResponseValidator.ValidateOrThrow(
                request,
                proxySession,
                _options.MaxAcceptedSessionLifetime,
                requireGatewayAuthorization: expectGateway,
                productionEnvironment: _options.ProviderMode == ProxySessionProviderMode.Production);

            // This check runs in every mode, so a response without gateway authorization is
            // rejected even when the validator did not require one. As a result, this provider
            // never returns a session built from upstream SOCKS credentials.
            if (!proxySession.HasGatewayAuthorization)
            {
                throw new InvalidOperationException(GatewayAuthorizationRequiredMessage);
            }

            // The resolver combines the options and the response into host, port, transport
            // security and TLS name. These are logged in sanitized form before use.
            var endpoint = GatewayEndpointResolver.Resolve(_options, proxySession);
            _logger.LogInformation(
                "GATEWAY_ENDPOINT_RECEIVED; Host={Host}; Port={Port}; TransportSecurity={TransportSecurity}; TlsServerName={TlsServerName}.",
                Sanitize(endpoint.Host),
                endpoint.Port,
                endpoint.TransportSecurity,
                Sanitize(endpoint.TlsServerName ?? string.Empty));
            var gateway = new GatewayRuntimeSession(
                proxySession.SessionId,
                proxySession.GatewaySessionId,
                proxySession.CountryId,
                endpoint.Host,
                endpoint.Port,
                proxySession.ExpiresAtUtc,
                proxySession.GatewayToken,
                endpoint.TransportSecurity,
                endpoint.TlsServerName);
            // Stored under the runtime session's id, which is the key ReleaseSessionAsync later
            // removes.
            var runtimeSession = ProxyRuntimeSession.CreateGateway(gateway);
            lock (_sync)
            {
                _active[runtimeSession.SessionId] = runtimeSession;
            }

            // Ids are cut to 8 characters in these logs.
            _logger.LogInformation(
                "Production Gateway session acquired; SessionId={SessionId}; CountryId={CountryId}; GatewaySessionId={GatewaySessionId}.",
                Truncate(runtimeSession.SessionId),
                Sanitize(runtimeSession.CountryId),
                Truncate(gateway.GatewaySessionId));
            return runtimeSession;
        }
    }

    public async Task ReleaseSessionAsync(
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        // The entry is removed before the API call, so a concurrent release with the same id finds
        // nothing locally. The API is still notified even when no local entry existed.
        ProxyRuntimeSession? local;
        lock (_sync)
        {
            _active.Remove(sessionId, out local);
        }

        try
        {
            await _apiClient.ReleaseVpnSessionAsync(sessionId, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(
                "Production proxy session release notify failed; ExceptionType={ExceptionType}.",
                ex.GetType().FullName);
        }
        finally
        {
            local?.Dispose();
        }
    }

    public async Task RenewVpnLeaseAsync(
        string accountSessionToken,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A blank token skips the heartbeat silently, and heartbeat errors propagate to the
        // caller.
        if (string.IsNullOrWhiteSpace(accountSessionToken))
        {
            return;
        }

        await _apiClient.HeartbeatVpnLeaseAsync(accountSessionToken, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Follows the same rules as the dev provider's Sanitize: no control characters, at most 64
    /// characters, and a blank result becomes "&lt;invalid&gt;".
    /// </summary>
    private static string Sanitize(string value)
    {
        var safe = new string(value.Where(character => !char.IsControl(character))
            .Take(64)
            .ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "<invalid>" : safe;
    }

    private static string Truncate(string? value) =>
        string.IsNullOrEmpty(value)
            ? "<none>"
            : value.Length > 8 ? value[..8] + "…" : value!;
}
