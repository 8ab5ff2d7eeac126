/*
 * Validates a VpnServer in two tiers. Each returns false with a message for the user in error, or
 * true with an empty message. TryValidateSelectedChannel checks only id, type and availability.
 * TryValidateSocks5 runs that check first, then rejects blank or placeholder hosts and credentials
 * and out-of-range ports. Placeholder sets are compared case-insensitively after trimming.
 */
using System;
using System.Collections.Generic;
using AppTunnel.Core.Models;

namespace AppTunnel.Core.Tunnel;

public static class ServerValidator
{
    public const string LocalSocks5FillMessage = "Заполните данные SOCKS5 в data/servers.local.json";
    public const string ChannelUnavailableMessage = "Сервер временно недоступен.";

    private static readonly HashSet<string> PlaceholderHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "SERVER_IP",
        "HOST",
        "CHANGE_ME",
        "PUT_HOST_HERE",
    };

    private static readonly HashSet<string> PlaceholderCredentials = new(StringComparer.OrdinalIgnoreCase)
    {
        "PUT_USERNAME_HERE",
        "PUT_PASSWORD_HERE",
    };

    /// <summary>Check only admin status + supported type for clickable channel rows.</summary>
    public static bool TryValidateSelectedChannel(VpnServer? server, out string error)
    {
        if (server is null || string.IsNullOrWhiteSpace(server.Id))
        {
            error = "Выберите VPN-сервер.";
            return false;
        }

        // A blank type is accepted. Any value other than "socks5", ignoring case, fails.
        if (!string.IsNullOrWhiteSpace(server.Type) &&
            !string.Equals(server.Type, "socks5", StringComparison.OrdinalIgnoreCase))
        {
            error = $"Тип «{server.Type}» пока не поддерживается. Нужен socks5.";
            return false;
        }

        if (server.Availability != ServerAvailability.Enabled)
        {
            error = ChannelUnavailableMessage;
            return false;
        }

        error = string.Empty;
        return true;
    }

    public static bool TryValidateSocks5(VpnServer? server, out string error)
    {
        if (!TryValidateSelectedChannel(server, out error))
        {
            return false;
        }

        // The null-forgiving operator relies on the first tier having already rejected a null
        // server.
        if (string.IsNullOrWhiteSpace(server!.Host) || PlaceholderHosts.Contains(server.Host.Trim()))
        {
            error = LocalSocks5FillMessage;
            return false;
        }

        // A null username or password is treated as empty, which is not a placeholder, so only the
        // placeholder text itself fails here.
        if (PlaceholderCredentials.Contains((server.Username ?? string.Empty).Trim()) ||
            PlaceholderCredentials.Contains((server.Password ?? string.Empty).Trim()))
        {
            error = LocalSocks5FillMessage;
            return false;
        }

        // The port must be within 1–65535, so 0 fails. Host and credential checks run first, so
        // their message takes precedence.
        if (server.Port is < 1 or > 65535)
        {
            error = "Некорректный порт сервера.";
            return false;
        }

        error = string.Empty;
        return true;
    }
}
