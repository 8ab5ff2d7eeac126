/*
 * An application chosen for routing, keyed by its required executable path, which ToString returns
 * as is.
 */
namespace AppTunnel.Core.Models;

public sealed class SelectedApplication
{
    public string DisplayName { get; init; } = string.Empty;

    public required string ExecutablePath { get; init; }

    public override string ToString()
    {
        return ExecutablePath;
    }
}
