/*
 * Reasons a connect request can be rejected by validation.
 */
namespace AppTunnel.Core.Validation;

public enum ConnectRequestValidationError
{
    MissingServer,
    InvalidServer,
    NoSelectedApplications,
    InvalidExecutablePath,
}
