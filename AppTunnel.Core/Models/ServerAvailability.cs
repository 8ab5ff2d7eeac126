/*
 * Server availability; VpnServer treats only Enabled as available.
 */
namespace AppTunnel.Core.Models;

public enum ServerAvailability
{
    Enabled,
    Maintenance,
}
