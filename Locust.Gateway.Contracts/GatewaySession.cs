using System;

namespace Locust.Gateway.Contracts;

/// <summary>
/// Token-bound session stored on Gateway.
/// </summary>
public sealed record GatewaySession
{
    /// <summary>Gateway-issued session identifier.</summary>
    public required string GatewaySessionId { get; init; }

    /// <summary>Bound Gateway device identifier.</summary>
    public required string DeviceId { get; init; }

    /// <summary>Selected country id (e.g. <c>us-live</c>).</summary>
    public required string CountryId { get; init; }

    /// <summary>Backend session id.</summary>
    public required string BackendSessionId { get; init; }

    /// <summary>UTC creation time.</summary>
    public required DateTimeOffset CreatedAtUtc { get; init; }

    /// <summary>UTC expiry time.</summary>
    public required DateTimeOffset ExpiresAtUtc { get; init; }

    /// <summary>True once the session is revoked.</summary>
    public required bool Revoked { get; init; }

    /// <summary>
    /// BackendSessionId and CreatedAtUtc are left out, and both ids are cut to 8 characters.
    /// </summary>
    public override string ToString()
    {
        return $"GatewaySession {{ GatewaySessionId = {Truncate(GatewaySessionId)}, " +
               $"DeviceId = {Truncate(DeviceId)}, CountryId = {CountryId}, " +
               $"ExpiresAtUtc = {ExpiresAtUtc:O}, Revoked = {Revoked} }}";
    }

    private static string Truncate(string? value)
    {
        return string.IsNullOrEmpty(value)
            ? "<none>"
            : value.Length <= 8 ? value : value[..8] + "...";
    }
}
