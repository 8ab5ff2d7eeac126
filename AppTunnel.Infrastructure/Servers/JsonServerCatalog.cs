using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using AppTunnel.Core.Abstractions;
using AppTunnel.Core.Models;

namespace AppTunnel.Infrastructure.Servers;

/// <summary>
/// Local server list: a JSON array of servers (id, name, country, countryId, host, port,
/// type, username, password, availability, sortOrder).
/// </summary>
public sealed class JsonServerCatalog : IServerCatalog
{
    /// <summary>
    /// Web defaults read camelCase property names and match them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    private readonly string _path;

    public JsonServerCatalog(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    /// <summary>data/servers.local.json beside the program.</summary>
    public static JsonServerCatalog CreateDefault() =>
        new(Path.Combine(AppContext.BaseDirectory, "data", "servers.local.json"));

    /// <summary>Reads the list on each call; an absent file is an empty list.</summary>
    public IReadOnlyList<VpnServer> GetServers()
    {
        if (!File.Exists(_path))
        {
            return Array.Empty<VpnServer>();
        }

        // A JSON null document gives an empty list. Malformed JSON throws JsonException to the
        // caller.
        return JsonSerializer.Deserialize<VpnServer[]>(File.ReadAllText(_path), SerializerOptions)
            ?? Array.Empty<VpnServer>();
    }
}
