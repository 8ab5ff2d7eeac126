/*
 * Declares a traffic interception engine that callers start with a request, stop, and clean up
 * after, plus a factory that builds an engine for a given kind.
 */
namespace AppTunnel.Service.Runtime.Interception;

public interface ITrafficInterceptionEngine
{
    string EngineName { get; }

    TrafficInterceptionEngineKind Kind { get; }

    bool RequiresWfpCalloutDriver { get; }

    bool IsRunning { get; }

    int ActiveRuleCount { get; }

    Task StartAsync(TrafficInterceptionStartRequest request, CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);

    Task CleanupStaleAsync(CancellationToken cancellationToken);
}

public interface ITrafficInterceptionEngineFactory
{
    ITrafficInterceptionEngine Create(TrafficInterceptionEngineKind kind);
}

public enum TrafficInterceptionEngineKind
{
    /// <summary>
    /// Explicit values keep each kind's number fixed even if members are reordered.
    /// </summary>
    WfpCallout = 0,
    ProxyBridge = 1
}
