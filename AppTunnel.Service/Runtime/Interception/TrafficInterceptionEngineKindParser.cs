/*
 * Turns a configured engine name into a TrafficInterceptionEngineKind, ignoring case and
 * surrounding whitespace, and falls back to ProxyBridge when nothing is set.
 */
namespace AppTunnel.Service.Runtime.Interception;

public static class TrafficInterceptionEngineKindParser
{
    public static TrafficInterceptionEngineKind Parse(string? value)
    {
        // Null, empty or whitespace-only input selects ProxyBridge, so leaving the setting out is
        // not an error.
        if (string.IsNullOrWhiteSpace(value))
        {
            return TrafficInterceptionEngineKind.ProxyBridge;
        }

        if (string.Equals(value.Trim(), nameof(TrafficInterceptionEngineKind.WfpCallout), StringComparison.OrdinalIgnoreCase)
            || string.Equals(value.Trim(), "Wfp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value.Trim(), "AppTunnelWfp", StringComparison.OrdinalIgnoreCase))
        {
            return TrafficInterceptionEngineKind.WfpCallout;
        }

        if (string.Equals(value.Trim(), "ProxyBridge", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value.Trim(), "WinDivert", StringComparison.OrdinalIgnoreCase))
        {
            return TrafficInterceptionEngineKind.ProxyBridge;
        }

        // Any other text, for example "Wfp2", fails at once and does not fall back to a default.
        throw new InvalidOperationException("Locust:InterceptionEngine must be ProxyBridge or WfpCallout.");
    }
}
