/*
 * Persisted user preferences: the chosen server, the routing mode and the saved applications,
 * which start as an empty list.
 */
namespace AppTunnel.Core.Models;

public sealed class UserSettings
{
    public string? SelectedServerId { get; set; }

    public VpnRoutingMode VpnRoutingMode { get; set; }

    public List<SavedApplication> Applications { get; set; } = [];
}
