namespace AppTunnel.Service.Security.Api;

/// <summary>Signed device request for a VPN session from the Locust API.</summary>
public sealed class AcquireVpnSessionRequest
{
    public string CountryId { get; init; } = string.Empty;

    public string DeviceId { get; init; } = string.Empty;

    /// <summary>Device public key, SubjectPublicKeyInfo, base64.</summary>
    public string DevicePublicKey { get; init; } = string.Empty;

    public string ClientVersion { get; init; } = string.Empty;

    public string RequestNonce { get; init; } = string.Empty;

    /// <summary>Base64 signature over the DeviceSigningPayload of this request.</summary>
    public string DeviceSignature { get; init; } = string.Empty;

    public DateTimeOffset IssuedAtUtc { get; init; }

    public override string ToString() =>
        $"AcquireVpnSessionRequest {{ CountryId = {CountryId}, ClientVersion = {ClientVersion}, " +
        $"IssuedAtUtc = {IssuedAtUtc:O} }}";
}
