/*
 * Returns the first reason a connect attempt must be blocked, or null. Checks run in order: the
 * server via TryValidateSocks5, at least one application, then a non-blank core path.
 * expectedCorePath only feeds the message text.
 */
using AppTunnel.Core.Models;

namespace AppTunnel.Core.Tunnel;

public static class ConnectPreconditions
{
    public static string? GetBlockingReason(
        VpnServer server,
        IReadOnlyCollection<RoutedApplication> selectedApplications,
        string? coreExecutablePath,
        string expectedCorePath)
    {
        if (!ServerValidator.TryValidateSocks5(server, out var validationError))
        {
            return validationError;
        }

        if (selectedApplications.Count == 0)
        {
            return "Отметьте хотя бы одно приложение.";
        }

        if (string.IsNullOrWhiteSpace(coreExecutablePath))
        {
            return $"Mihomo core не найден.{Environment.NewLine}{Environment.NewLine}Ожидаемый путь:{Environment.NewLine}{expectedCorePath}";
        }

        return null;
    }
}
