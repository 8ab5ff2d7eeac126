/*
 * Routing scope; the values are set explicitly, so a zero default means SelectedApplications.
 */
namespace AppTunnel.Core.Models;

public enum VpnRoutingMode
{
    SelectedApplications = 0,
    FullDevice = 1,
}
