/*
 * Describes a routed application: a required process name and an executable path that defaults to
 * empty.
 */
namespace AppTunnel.Core.Models;

public sealed class RoutedApplication
{
    public required string ProcessName { get; init; }

    public string ExecutablePath { get; init; } = string.Empty;
}
