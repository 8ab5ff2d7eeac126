/*
 * Holds a snapshot of runtime state (component running flags, committed filter count, selected
 * executables or applications, TUN use and route or DNS change flags), plus event arguments that
 * name a runtime component that exited.
 */
namespace AppTunnel.Service.Runtime;

public sealed record RuntimeHealthStatus(
    bool DriverRunning,
    bool MihomoRunning,
    bool TransparentProxyRunning,
    int CommittedFilterCount,
    string? SelectedExecutablePath,
    string? SelectedApplicationId,
    bool TunEnabled,
    bool RouteConfigurationChanged,
    bool DnsConfigurationChanged,
    IReadOnlyList<string>? SelectedExecutablePaths = null,
    IReadOnlyList<string>? SelectedApplicationIds = null)
{
    /// <summary>
    /// Shared all-off snapshot: every flag false, zero filters, null single selections, and empty
    /// rather than null selection lists.
    /// </summary>
    public static RuntimeHealthStatus Stopped { get; } = new(
        false,
        false,
        false,
        0,
        null,
        null,
        false,
        false,
        false,
        Array.Empty<string>(),
        Array.Empty<string>());
}

public sealed class RuntimeComponentExitedEventArgs : EventArgs
{
    public RuntimeComponentExitedEventArgs(string componentName)
    {
        ComponentName = componentName;
    }

    public string ComponentName { get; }
}
