namespace Locust.Gateway.Contracts;

/// <summary>
/// New session plus the opaque Gateway bearer token.
/// <see cref="GatewayToken"/> must never be logged.
/// </summary>
public sealed class GatewaySessionIssue
{
    public required GatewaySession Session { get; init; }

    /// <summary>Opaque bearer token.</summary>
    public required string GatewayToken { get; init; }

    /// <summary>
    /// The token is never printed; Session uses its own truncated ToString.
    /// </summary>
    public override string ToString() => $"GatewaySessionIssue {{ Session = {Session}, GatewayToken = <redacted> }}";
}
