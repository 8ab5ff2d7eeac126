/*
 * Command-line path that writes a local mihomo proxy config, without TUN, for the server chosen in
 * saved user settings. IsRequested recognises the arguments, and Run loads settings, finds the
 * selected server in the default catalog by case-insensitive id, and writes the config to the path
 * given as the second argument. Run returns 0 on success and 1 on every failure, with a message on
 * standard error.
 */
using System.Linq;
using AppTunnel.Core.Models;
using AppTunnel.Infrastructure.Servers;
using AppTunnel.Infrastructure.Settings;
using AppTunnel.Infrastructure.Tunnel;

namespace AppTunnel.Service;

internal static class MihomoConfigCommand
{
    public static bool IsRequested(string[] args)
    {
        // Exactly two arguments are required: the flag, matched case-insensitively, and the output
        // path; any extra argument means the command is not recognised.
        return args.Length == 2 &&
            string.Equals(args[0], "--write-poc-mihomo-config", StringComparison.OrdinalIgnoreCase);
    }

    public static int Run(string[] args)
    {
        try
        {
            var storeSettings = new JsonUserSettingsStore(
                AppStoragePaths.SettingsFile).Load();
            if (string.IsNullOrWhiteSpace(storeSettings.SelectedServerId))
            {
                Console.Error.WriteLine("No live server is selected in AppTunnel settings.");
                return 1;
            }

            var servers = JsonServerCatalog.CreateDefault();
            var selectedServer = servers.GetServers().FirstOrDefault(
                server => string.Equals(
                    server.Id,
                    storeSettings.SelectedServerId,
                    StringComparison.OrdinalIgnoreCase));
            if (selectedServer is null)
            {
                Console.Error.WriteLine("The selected live server was not found.");
                return 1;
            }

            // A relative path is resolved against the current directory.
            var outputPath = Path.GetFullPath(args[1]);
            var writer = new MihomoLocalProxyConfigWriter();
            writer.Write(outputPath, selectedServer);
            Console.WriteLine("PHASE 3.6 local mihomo config written without TUN.");
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(
                $"Could not write PHASE 3.6 mihomo config: {error.Message}");
            return 1;
        }
    }
}
