/*
 * Init-only host settings with defaults: pipe name, 64 KiB message cap, 60-second client timeout,
 * no simulated delay.
 */
namespace AppTunnel.Service;

public sealed class ServiceHostOptions
{
    public string PipeName { get; init; } = "AppTunnel.Control.v1";

    public int MaximumMessageBytes { get; init; } = 64 * 1024;

    public TimeSpan ClientRequestTimeout { get; init; } = TimeSpan.FromSeconds(60);

    public TimeSpan SimulatedTransitionDelay { get; init; } =
        TimeSpan.Zero;
}
