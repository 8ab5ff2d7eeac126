using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Locust.Net.Socks5;

namespace Locust.Gateway.Configuration;

/// <summary>
/// Resolves VPN egress profiles from environment variables, the runtime JSON file and the legacy secrets file.
/// Profiles are keyed by two-letter country or channel code (e.g. AV); multiple capacity units per key support rotation.
/// </summary>
public sealed class UpstreamSocksResolver : IUpstreamSocksResolver
{
    private readonly string? _runtimePath;
    private readonly string? _legacyPath;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced whole under _gate on refresh. Readers copy lists inside the lock, so a returned
    /// list never changes afterwards.
    /// </summary>
    private Dictionary<string, List<Socks5UpstreamEndpoint>> _map = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first call after construction rebuild the map if the runtime file exists.
    /// </summary>
    private DateTime _runtimeWriteUtc = DateTime.MinValue;

    /// <summary>
    /// Initializes a resolver from an already merged country → capacity-unit profiles map.
    /// </summary>
    /// <param name="map">Preloaded country map (each key maps to one or more capacity units).</param>
    /// <param name="runtimePath">Absolute runtime JSON path used for hot reload; null disables runtime refresh.</param>
    /// <param name="legacyPath">Optional absolute legacy secrets path used during refresh merge; null disables legacy merge refresh.</param>
    public UpstreamSocksResolver(
        IReadOnlyDictionary<string, List<Socks5UpstreamEndpoint>> map,
        string? runtimePath = null,
        string? legacyPath = null)
    {
        // Keys are trimmed and upper-cased. Two keys that collide afterwards, e.g. " us" and "US",
        // make ToDictionary throw. Lists are copied, so the caller's lists are not shared.
        _map = map.ToDictionary(
            p => p.Key.Trim().ToUpperInvariant(),
            p => p.Value.ToList(),
            StringComparer.OrdinalIgnoreCase);
        _runtimePath = runtimePath;
        _legacyPath = legacyPath;
    }

    /// <summary>
    /// Initializes a resolver from single-profile-per-country data by wrapping each profile in a one-item list.
    /// </summary>
    /// <param name="singleMap">Single-profile map keyed by sales country or channel code.</param>
    public UpstreamSocksResolver(IReadOnlyDictionary<string, Socks5UpstreamEndpoint> singleMap)
        : this(singleMap.ToDictionary(p => p.Key, p => new List<Socks5UpstreamEndpoint> { p.Value }, StringComparer.OrdinalIgnoreCase))
    {
    }

    /// <summary>
    /// Gets all sales country keys currently available.
    /// </summary>
    public IReadOnlyList<string> ConfiguredCountries
    {
        get
        {
            RefreshIfNeeded();
            lock (_gate)
            {
                // Ordinal sort keeps the order stable between calls.
                return _map.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
            }
        }
    }

    /// <summary>
    /// Tries to resolve one representative profile for a sales country.
    /// </summary>
    /// <param name="countryId">ISO country or channel code.</param>
    /// <param name="endpoint">Resolved profile when found.</param>
    /// <returns>True when at least one profile exists for the key.</returns>
    public bool TryResolve(string countryId, out Socks5UpstreamEndpoint? endpoint)
    {
        var list = ResolveAll(countryId);
        if (list.Count == 0)
        {
            endpoint = null;
            return false;
        }

        // Environment profiles are inserted at the front, so index 0 is the environment profile
        // when one exists.
        endpoint = list[0];
        return true;
    }

    /// <summary>
    /// Resolves every enabled capacity unit for a sales country key (order: env overrides, then runtime file; legacy file only when neither has the key).
    /// </summary>
    /// <param name="countryId">ISO country or channel code; comparison is case-insensitive.</param>
    /// <returns>All profiles for the key; empty when none configured.</returns>
    public IReadOnlyList<Socks5UpstreamEndpoint> ResolveAll(string countryId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(countryId);

        RefreshIfNeeded();
        var key = countryId.Trim().ToUpperInvariant();
        lock (_gate)
        {
            return _map.TryGetValue(key, out var list) ? list.ToArray() : Array.Empty<Socks5UpstreamEndpoint>();
        }
    }

    /// <summary>
    /// Loads gateway egress profiles from environment variables and optional runtime/legacy JSON sources.
    /// </summary>
    /// <param name="contentRoot">Host content root used to resolve relative paths from gateway configuration.</param>
    /// <param name="options">Gateway options containing runtime and legacy path settings.</param>
    public static UpstreamSocksResolver Load(string contentRoot, LocustGatewayOptions options)
    {
        // Sources merge in this order: environment, runtime file, legacy file. The legacy file
        // only fills US or ES when neither earlier source has that key.
        var map = new Dictionary<string, List<Socks5UpstreamEndpoint>>(StringComparer.OrdinalIgnoreCase);

        MergeEnvAll(map);

        var runtimeFull = Path.IsPathRooted(options.VpnUpstreamRuntimePath)
            ? options.VpnUpstreamRuntimePath
            : Path.Combine(contentRoot, options.VpnUpstreamRuntimePath);

        TryMergeRuntimeFile(map, runtimeFull);

        var secretsPath = Path.IsPathRooted(options.UpstreamSecretsPath)
            ? options.UpstreamSecretsPath
            : Path.Combine(contentRoot, options.UpstreamSecretsPath);

        TryMergeLegacyFile(map, secretsPath);

        // The runtime path is kept even if the file does not exist yet, so creating it later
        // triggers a reload.
        return new UpstreamSocksResolver(map, runtimeFull, secretsPath);
    }

    private void RefreshIfNeeded()
    {
        // Without a runtime file nothing reloads. If the file is deleted after loading, the
        // current map stays.
        if (string.IsNullOrWhiteSpace(_runtimePath) || !File.Exists(_runtimePath))
        {
            return;
        }

        var writeUtc = File.GetLastWriteTimeUtc(_runtimePath);
        // Unlocked fast path; the timestamp is read again under the lock before rebuilding.
        if (writeUtc == _runtimeWriteUtc)
        {
            return;
        }

        lock (_gate)
        {
            writeUtc = File.GetLastWriteTimeUtc(_runtimePath);
            if (writeUtc == _runtimeWriteUtc)
            {
                return;
            }

            // Rebuilt from scratch, so environment changes are picked up too, but only when the
            // runtime file's timestamp changes.
            var map = new Dictionary<string, List<Socks5UpstreamEndpoint>>(StringComparer.OrdinalIgnoreCase);
            MergeEnvAll(map);
            // _runtimeWriteUtc is left unchanged, so the next call tries again.
            if (!TryMergeRuntimeFile(map, _runtimePath))
            {
                // Unreadable or half-written runtime file: keep the current map and read it again on the next call.
                return;
            }

            if (!string.IsNullOrWhiteSpace(_legacyPath))
            {
                TryMergeLegacyFile(map, _legacyPath);
            }

            _map = map;
            // The timestamp was taken before the read. A write during the read leaves a newer
            // timestamp, which causes another reload.
            _runtimeWriteUtc = writeUtc;
        }
    }

    private static void MergeEnvAll(Dictionary<string, List<Socks5UpstreamEndpoint>> map)
    {
        foreach (System.Collections.DictionaryEntry de in Environment.GetEnvironmentVariables())
        {
            var key = de.Key?.ToString();
            // Expects LOCUST_GATEWAY_<CC>_HOST. The length check stops Substring getting a
            // negative length when prefix and suffix overlap, as in "LOCUST_GATEWAY_HOST" (19 <
            // 20).
            if (key is null
                || !key.StartsWith("LOCUST_GATEWAY_", StringComparison.OrdinalIgnoreCase)
                || !key.EndsWith("_HOST", StringComparison.OrdinalIgnoreCase)
                || key.Length < "LOCUST_GATEWAY_".Length + "_HOST".Length)
            {
                continue;
            }

            // LOCUST_GATEWAY_DE_HOST gives "DE". Only two-character codes are used.
            var inner = key.Substring("LOCUST_GATEWAY_".Length, key.Length - "_HOST".Length - "LOCUST_GATEWAY_".Length);
            if (inner.Length != 2)
            {
                continue;
            }

            TryAddFromEnvironment(map, inner.ToUpperInvariant());
        }

        if (!map.ContainsKey("US"))
        {
            TryAddFromEnvironment(map, "US");
        }

        if (!map.ContainsKey("ES"))
        {
            TryAddFromEnvironment(map, "ES");
        }
    }

    private static void TryAddFromEnvironment(Dictionary<string, List<Socks5UpstreamEndpoint>> map, string country)
    {
        var host = Environment.GetEnvironmentVariable($"LOCUST_GATEWAY_{country}_HOST");
        var portStr = Environment.GetEnvironmentVariable($"LOCUST_GATEWAY_{country}_PORT");
        var user = Environment.GetEnvironmentVariable($"LOCUST_GATEWAY_{country}_USERNAME");
        var pass = Environment.GetEnvironmentVariable($"LOCUST_GATEWAY_{country}_PASSWORD");

        // All four variables must be non-blank and the port must parse as an int. Otherwise this
        // key gets no environment profile.
        if (string.IsNullOrWhiteSpace(host)
            || string.IsNullOrWhiteSpace(portStr)
            || string.IsNullOrWhiteSpace(user)
            || string.IsNullOrWhiteSpace(pass)
            || !int.TryParse(portStr, out var port))
        {
            return;
        }

        AddEndpoint(
            map,
            country,
            new Socks5UpstreamEndpoint { Host = host.Trim(), Port = port, Username = user, Password = pass },
            prepend: true);
    }

    private static void TryMergeLegacyFile(Dictionary<string, List<Socks5UpstreamEndpoint>> map, string secretsPath)
    {
        if (!File.Exists(secretsPath))
        {
            return;
        }

        // Read errors are not caught here and propagate out of Load or RefreshIfNeeded.
        var json = File.ReadAllText(secretsPath);
        UpstreamSecretsDocument? doc;
        try
        {
            doc = JsonSerializer.Deserialize<UpstreamSecretsDocument>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
        }
        catch (JsonException)
        {
            // Malformed legacy secrets file: ignore it.
            return;
        }

        // Only the US and ES sections of the legacy file are used.
        if (doc?.US is not null)
        {
            TryAddFromConfig(map, "US", doc.US);
        }

        if (doc?.ES is not null)
        {
            TryAddFromConfig(map, "ES", doc.ES);
        }
    }

    private static bool TryMergeRuntimeFile(Dictionary<string, List<Socks5UpstreamEndpoint>> map, string runtimePath)
    {
        // A missing file counts as an empty source rather than a failure.
        if (!File.Exists(runtimePath))
        {
            return true;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(runtimePath));
            // No "countries" property means no runtime profiles, still reported as read.
            if (!document.RootElement.TryGetProperty("countries", out var countries))
            {
                return true;
            }

            foreach (var property in countries.EnumerateObject())
            {
                var country = property.Name.Trim().ToUpperInvariant();
                // Names must be two characters after trimming; other names are skipped with all
                // their entries.
                if (country.Length != 2)
                {
                    continue;
                }

                foreach (var entry in property.Value.EnumerateArray())
                {
                    string? host, username, b64;
                    int port;
                    try
                    {
                        // "enabled" is optional and absent means enabled. A non-boolean value
                        // throws InvalidOperationException and skips the entry.
                        if (entry.TryGetProperty("enabled", out var en) && !en.GetBoolean())
                        {
                            continue;
                        }

                        host = entry.GetProperty("host").GetString();
                        port = entry.GetProperty("port").GetInt32();
                        username = entry.GetProperty("username").GetString();
                        b64 = entry.GetProperty("passwordProtectedBase64").GetString();
                    }
                    catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
                    {
                        // Entry lacks a field or has a wrong type: skip it.
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(host) || port is < 1 or > 65535)
                    {
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(b64))
                    {
                        continue;
                    }

                    string password;
                    try
                    {
                        // A password that cannot be unprotected skips only this entry.
                        password = GatewayVpnSecretProtector.UnprotectFromBase64(b64);
                    }
                    catch
                    {
                        continue;
                    }

                    AddEndpoint(
                        map,
                        country,
                        new Socks5UpstreamEndpoint { Host = host.Trim(), Port = port, Username = username, Password = password },
                        prepend: false);
                }
            }

            return true;
        }
        catch
        {
            // Malformed or half-written runtime file: report it unread.
            return false;
        }
    }

    private static void TryAddFromConfig(Dictionary<string, List<Socks5UpstreamEndpoint>> map, string country, UpstreamCountryConfig config)
    {
        // The legacy file only fills a key that neither the environment nor the runtime file
        // provided.
        if (map.ContainsKey(country))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(config.Host) || config.Port is < 1 or > 65535)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(config.Username) || string.IsNullOrWhiteSpace(config.Password))
        {
            return;
        }

        AddEndpoint(
            map,
            country,
            new Socks5UpstreamEndpoint
            {
                Host = config.Host.Trim(),
                Port = config.Port,
                Username = config.Username,
                Password = config.Password,
            },
            prepend: false);
    }

    private static void AddEndpoint(
        Dictionary<string, List<Socks5UpstreamEndpoint>> map,
        string country,
        Socks5UpstreamEndpoint endpoint,
        bool prepend)
    {
        // Keys are stored upper-case so lookups and ContainsKey checks agree with the normalized
        // keys.
        var key = country.ToUpperInvariant();
        if (!map.TryGetValue(key, out var list))
        {
            list = new List<Socks5UpstreamEndpoint>();
            map[key] = list;
        }

        if (prepend)
        {
            list.Insert(0, endpoint);
        }
        else
        {
            list.Add(endpoint);
        }
    }
}
