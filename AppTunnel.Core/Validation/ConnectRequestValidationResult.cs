/*
 * Pairs an optional normalized ConnectRequest with its list of errors; IsValid is true exactly
 * when that list is empty. The internal constructor limits creation to this assembly.
 */
using AppTunnel.Core.Models;

namespace AppTunnel.Core.Validation;

public sealed class ConnectRequestValidationResult
{
    internal ConnectRequestValidationResult(
        ConnectRequest? normalizedRequest,
        IReadOnlyList<ConnectRequestValidationError> errors)
    {
        NormalizedRequest = normalizedRequest;
        Errors = errors;
    }

    public bool IsValid => Errors.Count == 0;

    public ConnectRequest? NormalizedRequest { get; }

    public IReadOnlyList<ConnectRequestValidationError> Errors { get; }
}
