using Locust.Gateway.Contracts;

namespace AppTunnel.Service.Security.Api;

/// <summary>
/// Минимальная структурная и семантическая проверка ответа VPN session API.
/// </summary>
public static class VpnSessionResponseValidator
{
    public static void ValidateOrThrow(
        AcquireVpnSessionRequest request,
        AcquireVpnSessionResponse response,
        TimeSpan maxAcceptedLifetime,
        DateTimeOffset? utcNow = null,
        bool requireGatewayAuthorization = false,
        bool productionEnvironment = false)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(response);

        if (string.IsNullOrWhiteSpace(response.SessionId))
        {
            throw new InvalidOperationException("VPN session response is missing SessionId.");
        }

        if (string.IsNullOrWhiteSpace(response.CountryId) ||
            !GatewayCountryIdMapper.ResponseMatchesRequest(request.CountryId, response.CountryId))
        {
            throw new InvalidOperationException("VPN session response CountryId does not match the requested country.");
        }

        var now = utcNow ?? DateTimeOffset.UtcNow;
        if (response.ExpiresAtUtc <= now)
        {
            throw new InvalidOperationException("VPN session response is already expired.");
        }

        var actualLifetime = response.ExpiresAtUtc - now;
        var maxAccepted = maxAcceptedLifetime <= TimeSpan.Zero
            ? TimeSpan.FromHours(1)
            : maxAcceptedLifetime;
        if (actualLifetime > maxAccepted)
        {
            throw new InvalidOperationException("VPN session response lifetime exceeds the accepted temporary maximum.");
        }

        if (requireGatewayAuthorization || response.HasGatewayAuthorization)
        {
            if (string.IsNullOrWhiteSpace(response.GatewaySessionId))
            {
                throw new InvalidOperationException("VPN session response is missing GatewaySessionId.");
            }

            if (string.IsNullOrWhiteSpace(response.GatewayToken))
            {
                throw new InvalidOperationException("VPN session response is missing GatewayToken.");
            }

            if (!string.IsNullOrWhiteSpace(response.ProxyHost) ||
                !string.IsNullOrWhiteSpace(response.TemporaryUsername) ||
                !string.IsNullOrWhiteSpace(response.TemporaryPassword) ||
                response.ProxyPort > 0)
            {
                throw new InvalidOperationException("VPN Gateway session response must not include upstream SOCKS credentials.");
            }

            if (response.GatewayEndpoint is not null)
            {
                GatewayEndpointPolicy.ValidateOrThrow(
                    response.GatewayEndpoint,
                    productionEnvironment,
                    "Backend-issued Gateway endpoint");
            }

            return;
        }

        if (string.IsNullOrWhiteSpace(response.ProxyHost))
        {
            throw new InvalidOperationException("VPN session response is missing ProxyHost.");
        }

        if (response.ProxyPort is < 1 or > 65535)
        {
            throw new InvalidOperationException("VPN session response has an invalid ProxyPort.");
        }

        if (string.IsNullOrWhiteSpace(response.TemporaryUsername))
        {
            throw new InvalidOperationException("VPN session response is missing TemporaryUsername.");
        }

        if (string.IsNullOrWhiteSpace(response.TemporaryPassword))
        {
            throw new InvalidOperationException("VPN session response is missing TemporaryPassword.");
        }
    }
}
