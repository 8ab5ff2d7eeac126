/*
 * Acts as a command-line client for the running service, selected by arguments that start with
 * "--stage3-". It dispatches to connect, status or disconnect through AppTunnelServiceClient and
 * prints a one-line result. Exit codes are 0 on success, 1 on a failed operation or any exception,
 * and 2 when the arguments match no command.
 */
using System.IO;
using AppTunnel.Core.Models;
using AppTunnel.Infrastructure.Ipc;
using AppTunnel.Infrastructure.Settings;

namespace AppTunnel.Service;

internal static class ServiceClientCommand
{
    /// <summary>
    /// This is a case-insensitive prefix match only, so "--stage3-baseline-check" also starts with
    /// this prefix.
    /// </summary>
    public static bool IsRequested(string[] args) =>
        args.Length > 0 &&
        args[0].StartsWith("--stage3-", StringComparison.OrdinalIgnoreCase);

    public static async Task<int> RunAsync(string[] args)
    {
        try
        {
            var client = new AppTunnelServiceClient();
            // Connect takes exactly one extra argument, the executable path. The server is
            // identified only by the saved selected id, and host, port and credentials are sent
            // blank.
            if (args.Length == 2 &&
                string.Equals(args[0], "--stage3-connect", StringComparison.OrdinalIgnoreCase))
            {
                var serverId = ResolveSelectedServerId();
                var result = await client.ConnectAsync(
                    new ConnectRequest
                    {
                        Server = new ServerConnection
                        {
                            Id = serverId,
                            Type = "socks5",
                            Host = string.Empty,
                            Port = 0,
                            Username = string.Empty,
                            Password = string.Empty
                        },
                        SelectedApplications =
                        [
                            new SelectedApplication
                            {
                                // Relative paths resolve against the current directory; for
                                // example, "C:\Apps\tool.exe" yields the display name "tool".
                                ExecutablePath = Path.GetFullPath(args[1]),
                                DisplayName = Path.GetFileNameWithoutExtension(args[1])
                            }
                        ]
                    });
                WriteResult(result);
                return result.Succeeded ? 0 : 1;
            }

            if (args.Length == 1 &&
                string.Equals(args[0], "--stage3-status", StringComparison.OrdinalIgnoreCase))
            {
                var status = await client.GetStatusAsync(new RuntimeStatusRequest());
                Console.WriteLine(status);
                return 0;
            }

            // A session id that is not a valid GUID falls through to the usage message and exit
            // code 2.
            if (args.Length == 2 &&
                string.Equals(args[0], "--stage3-disconnect", StringComparison.OrdinalIgnoreCase) &&
                Guid.TryParse(args[1], out var sessionId))
            {
                var result = await client.DisconnectAsync(
                    new DisconnectRequest { SessionId = sessionId });
                WriteResult(result);
                return result.Succeeded ? 0 : 1;
            }

            Console.Error.WriteLine(
                "Usage: --stage3-connect <full.exe> | --stage3-status | --stage3-disconnect <session-id>");
            return 2;
        }
        catch (AppTunnelServiceClientException exception)
        {
            Console.Error.WriteLine(
                $"Stage 3 service command failed: {exception.ErrorCode}; " +
                $"Protocol={exception.ProtocolErrorCode?.ToString() ?? "<none>"}.");
            return 1;
        }
        catch (Exception)
        {
            Console.Error.WriteLine("Stage 3 service command failed with a sanitized local error.");
            return 1;
        }
    }

    private static string ResolveSelectedServerId()
    {
        // Reads user settings from disk on each connect. A blank selection throws, which RunAsync
        // reports as the generic failure.
        var settings = new JsonUserSettingsStore(AppStoragePaths.SettingsFile).Load();
        if (string.IsNullOrWhiteSpace(settings.SelectedServerId))
        {
            throw new InvalidOperationException("No selected server.");
        }

        return settings.SelectedServerId;
    }

    private static void WriteResult(ServiceOperationResult result)
    {
        Console.WriteLine(
            $"Succeeded={result.Succeeded}; " +
            $"State={result.Status.State}; " +
            $"SessionId={result.Status.SessionId}; " +
            $"SelectedApplicationCount={result.Status.SelectedApplicationCount}; " +
            $"ErrorCode={result.Error?.Code.ToString() ?? "<none>"}");
    }
}
