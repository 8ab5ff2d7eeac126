namespace Locust.Gateway.Contracts;

/// <summary>
/// Why the Gateway refused a session; <see cref="None"/> on success.
/// </summary>
public enum GatewaySessionValidationFailure
{
    /// <summary>
    /// Zero is None, so a default value reads as success.
    /// </summary>
    None = 0,
    UnknownSession,
    TokenMismatch,
    Expired,
    Revoked,
}
