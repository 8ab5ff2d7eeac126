/*
 * Reports the outcome of bringing a service to the running state: a status, an optional
 * user-facing message, and IsRunning, which is true only for AlreadyRunning or Started.
 */
namespace AppTunnel.Core.Abstractions;

public enum AppTunnelServiceEnsureStatus
{
    AlreadyRunning,
    Started,
    NotInstalled,
    StartDenied,
    StartFailed,
    TimedOut,
}

public sealed class AppTunnelServiceEnsureResult
{
    public required AppTunnelServiceEnsureStatus Status { get; init; }

    public bool IsRunning =>
        Status is AppTunnelServiceEnsureStatus.AlreadyRunning
            or AppTunnelServiceEnsureStatus.Started;

    public string? UserErrorMessage { get; init; }
}
