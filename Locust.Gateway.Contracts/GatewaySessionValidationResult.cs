/*
 * Holds a session-validation outcome. Ok sets Session with Failure None, and Fail leaves Session
 * null with Success false.
 */
namespace Locust.Gateway.Contracts;

public readonly record struct GatewaySessionValidationResult(
    bool Success,
    GatewaySession? Session,
    GatewaySessionValidationFailure Failure)
{
    public static GatewaySessionValidationResult Ok(GatewaySession session) =>
        new(true, session, GatewaySessionValidationFailure.None);

    public static GatewaySessionValidationResult Fail(GatewaySessionValidationFailure failure) =>
        new(false, null, failure);
}
