/*
 * Supplies the server list; InvalidateCache is a default no-op that implementers may override.
 */
using AppTunnel.Core.Models;

namespace AppTunnel.Core.Abstractions;

public interface IServerCatalog
{
    IReadOnlyList<VpnServer> GetServers();

    void InvalidateCache()
    {
    }
}
