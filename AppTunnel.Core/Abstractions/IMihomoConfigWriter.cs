/*
 * Contract that writes a core configuration to a path from one server and the applications to
 * route.
 */
using AppTunnel.Core.Models;

namespace AppTunnel.Core.Abstractions;

public interface IMihomoConfigWriter
{
    string Write(
        string configPath,
        VpnServer server,
        IReadOnlyList<RoutedApplication> applications);
}
