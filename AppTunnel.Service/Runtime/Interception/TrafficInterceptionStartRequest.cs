/*
 * Carries the executables to intercept, the local SOCKS port and the transparent proxy's process
 * ID.
 */
namespace AppTunnel.Service.Runtime.Interception;

public sealed record TrafficInterceptionStartRequest(
    IReadOnlyList<string> SelectedExecutablePaths,
    int LocalSocksPort,
    int TransparentProxyProcessId);
