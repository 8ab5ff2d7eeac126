/*
 * Maps a TrafficInterceptionEngineKind to a newly built interception engine. The shared driver,
 * WFP runtime and executable paths are passed in, along with a logger for that engine from the
 * logger factory.
 */
using AppTunnel.Service.Security;
using Microsoft.Extensions.Logging;

namespace AppTunnel.Service.Runtime.Interception;

public sealed class TrafficInterceptionEngineFactory : ITrafficInterceptionEngineFactory
{
    private readonly IDriverRuntime _driver;
    private readonly IWfpRuntime _wfp;
    private readonly RuntimeExecutablePaths _paths;
    private readonly ILoggerFactory _loggerFactory;

    public TrafficInterceptionEngineFactory(
        IDriverRuntime driver,
        IWfpRuntime wfp,
        RuntimeExecutablePaths paths,
        ILoggerFactory loggerFactory)
    {
        _driver = driver;
        _wfp = wfp;
        _paths = paths;
        _loggerFactory = loggerFactory;
    }

    public ITrafficInterceptionEngine Create(TrafficInterceptionEngineKind kind)
    {
        // Each call builds a new engine. The callout engine gets the driver and WFP runtime, and
        // the bridge engine gets only the executable paths. A kind outside these two members, such
        // as a cast integer, throws ArgumentOutOfRangeException.
        return kind switch
        {
            TrafficInterceptionEngineKind.WfpCallout =>
                new WfpCalloutInterceptionEngine(_driver, _wfp, _loggerFactory.CreateLogger<WfpCalloutInterceptionEngine>()),
            TrafficInterceptionEngineKind.ProxyBridge =>
                new ProxyBridgeInterceptionEngine(_paths, _loggerFactory.CreateLogger<ProxyBridgeInterceptionEngine>()),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
    }
}
