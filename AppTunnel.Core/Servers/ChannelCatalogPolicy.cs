/*
 * Builds the channel list and the country rows a user sees from a catalog of VpnServer entries,
 * and picks the selected channel. NormalizeCatalogChannels drops null, blank-id, legacy-alias and
 * duplicate-id entries, stamps each survivor with a resolved country id and sorts by SortOrder
 * then Id. BuildVisibleCountryRows groups those channels by country and keeps one preferred
 * channel per group. ResolveSelectedChannel maps a persisted id to a channel, falling back to an
 * enabled same-country channel and then to a chain of defaults. Country ids come from an explicit
 * CountryId, else keyword matches on Name and then Country, else the shape of the id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppTunnel.Core.Models;

namespace AppTunnel.Core.Servers;

/// <summary>Pure catalog rules for channel↔country UI (no WPF, no I/O).</summary>
public static class ChannelCatalogPolicy
{
    public const string CountryUs = "US";
    public const string CountryEs = "ES";
    public const string CanonicalUsChannelId = "us-live";
    public const string CanonicalEsChannelId = "es-live";

    /// <summary>Stored alias only — never shown in country list and never selected as tunnel config.</summary>
    public const string LegacyDeLiveChannelId = "de-live";

    public const string UnavailableStatusText = "Временно недоступен";

    /// <summary>
    /// Trims and ignores case, so " DE-LIVE " counts as the alias; null gives false.
    /// </summary>
    public static bool IsLegacyAliasChannelId(string? channelId) =>
        string.Equals(channelId?.Trim(), LegacyDeLiveChannelId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank or null gives null. The legacy alias is rewritten to the US canonical id, and any
    /// other id comes back trimmed with its casing kept.
    /// </summary>
    public static string? NormalizeChannelId(string? channelId)
    {
        if (string.IsNullOrWhiteSpace(channelId))
        {
            return null;
        }

        var trimmed = channelId.Trim();
        if (IsLegacyAliasChannelId(trimmed))
        {
            return CanonicalUsChannelId;
        }

        return trimmed;
    }

    /// <summary>
    /// An explicit CountryId wins and is uppercased, so " us " becomes "US". If nothing else
    /// matches, the trimmed, uppercased id itself is used: "jp-tokyo" matches no rule and yields
    /// "JP-TOKYO".
    /// </summary>
    public static string ResolveCountryId(VpnServer server)
    {
        ArgumentNullException.ThrowIfNull(server);

        if (!string.IsNullOrWhiteSpace(server.CountryId))
        {
            return server.CountryId.Trim().ToUpperInvariant();
        }

        // Name is tried before the Country field, so a recognised name decides the country even
        // when Country says otherwise. MatchCountry returns empty, not null, on no match, hence
        // the length checks.
        var fromName = MatchCountry(server.Name);
        if (fromName.Length > 0)
        {
            return fromName;
        }

        var fromCountry = MatchCountry(server.Country);
        if (fromCountry.Length > 0)
        {
            return fromCountry;
        }

        return MatchCountryFromChannelId(server.Id) ?? server.Id.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Only the Enabled state counts; null gives false.
    /// </summary>
    public static bool IsAdministrativelyAvailable(VpnServer? server) =>
        server is not null && server.Availability == ServerAvailability.Enabled;

    public static IReadOnlyList<VpnServer> NormalizeCatalogChannels(IEnumerable<VpnServer> source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var normalized = new List<VpnServer>();
        // Ids are deduplicated trimmed and case-insensitively, so "US-Live" and "us-live "
        // collapse. The first one in source order wins, before any sorting.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var channel in source)
        {
            // The legacy alias is dropped here, so it can never become a row or a selection.
            if (channel is null || string.IsNullOrWhiteSpace(channel.Id) || IsLegacyAliasChannelId(channel.Id))
            {
                continue;
            }

            if (!seenIds.Add(channel.Id.Trim()))
            {
                continue;
            }

            // May return a copy with a rewritten CountryId; the source object is not changed.
            normalized.Add(WithCanonicalCountryId(channel));
        }

        return normalized
            .OrderBy(s => s.SortOrder)
            .ThenBy(s => s.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static IReadOnlyList<VpnServer> BuildVisibleCountryRows(IEnumerable<VpnServer> channels)
    {
        // Grouping reads the canonical CountryId stamped during normalization. The preferred
        // channel need not be the first in its group, so rows are sorted again by the chosen
        // channel's SortOrder and Id.
        return NormalizeCatalogChannels(channels)
            .GroupBy(ResolveCountryId, StringComparer.OrdinalIgnoreCase)
            .Select(ChoosePreferredChannel)
            .OrderBy(s => s.SortOrder)
            .ThenBy(s => s.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static VpnServer ChoosePreferredChannel(IEnumerable<VpnServer> countryChannels)
    {
        ArgumentNullException.ThrowIfNull(countryChannels);

        // Null entries are ignored. A group that is empty after that throws, so
        // BuildVisibleCountryRows never passes one here.
        var candidates = countryChannels.Where(c => c is not null).ToList();
        if (candidates.Count == 0)
        {
            throw new ArgumentException("Country channel group must not be empty.", nameof(countryChannels));
        }

        // Descending on a bool puts enabled channels first: an enabled channel with SortOrder 5
        // beats a maintenance one with SortOrder 1.
        return candidates
            .OrderByDescending(IsAdministrativelyAvailable)
            .ThenBy(s => s.SortOrder)
            .ThenBy(s => s.Id, StringComparer.OrdinalIgnoreCase)
            .First();
    }

    /// <param name="visibleCountryRows">Country rows already filtered for hidden (e.g. non-debug ES).</param>
    public static VpnServer? ResolveSelectedChannel(
        string? persistedChannelId,
        IReadOnlyList<VpnServer> allChannels,
        IReadOnlyList<VpnServer>? visibleCountryRows = null)
    {
        ArgumentNullException.ThrowIfNull(allChannels);

        var normalized = NormalizeCatalogChannels(allChannels);
        if (normalized.Count == 0)
        {
            return null;
        }

        // Caller-supplied rows are normalized again but not regrouped. Without them, rows are
        // built from the full catalog.
        var visible = visibleCountryRows is null
            ? BuildVisibleCountryRows(normalized)
            : NormalizeCatalogChannels(visibleCountryRows);
        var normalizedId = NormalizeChannelId(persistedChannelId);
        if (!string.IsNullOrWhiteSpace(normalizedId))
        {
            // The exact match is searched over every normalized channel, not only visible rows, so
            // an enabled but hidden channel can still be returned.
            var exact = normalized.FirstOrDefault(s =>
                string.Equals(s.Id, normalizedId, StringComparison.OrdinalIgnoreCase));

            if (exact is not null)
            {
                if (IsAdministrativelyAvailable(exact))
                {
                    return exact;
                }

                // Takes the first enabled channel of the same country in sorted order, with no
                // visibility check.
                var sameCountryOk = normalized.FirstOrDefault(s =>
                    IsAdministrativelyAvailable(s) &&
                    string.Equals(ResolveCountryId(s), ResolveCountryId(exact), StringComparison.OrdinalIgnoreCase));

                if (sameCountryOk is not null)
                {
                    return sameCountryOk;
                }
            }
        }

        // Fallback order is the first enabled visible row, then any enabled channel, then the
        // first visible row even in maintenance, then the first channel. Because normalized is
        // non-empty here, null comes back only for a catalog that normalizes to nothing.
        return visible.FirstOrDefault(IsAdministrativelyAvailable)
               ?? normalized.FirstOrDefault(IsAdministrativelyAvailable)
               ?? visible.FirstOrDefault()
               ?? normalized.FirstOrDefault();
    }

    public static VpnServer WithCanonicalCountryId(VpnServer server)
    {
        ArgumentNullException.ThrowIfNull(server);

        var resolved = ResolveCountryId(server);
        // The comparison ignores case, so a stored "us" is kept as is instead of being copied as
        // "US".
        if (string.Equals(server.CountryId, resolved, StringComparison.OrdinalIgnoreCase))
        {
            return server;
        }

        // Builds a new instance with the listed properties and the resolved country id.
        return new VpnServer
        {
            Id = server.Id,
            Name = server.Name,
            Country = server.Country,
            CountryId = resolved,
            Type = server.Type,
            Host = server.Host,
            Port = server.Port,
            Username = server.Username,
            Password = server.Password,
            Availability = server.Availability,
            SortOrder = server.SortOrder,
        };
    }

    /// <summary>
    /// Blank or unrecognised text maps to Enabled. Only four words, trimmed and case-insensitive,
    /// map to Maintenance: " Down " does, but "offline" does not.
    /// </summary>
    public static ServerAvailability ParseAvailability(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return ServerAvailability.Enabled;
        }

        return value.Trim().ToLowerInvariant() switch
        {
            "maintenance" or "disabled" or "unavailable" or "down" => ServerAvailability.Maintenance,
            _ => ServerAvailability.Enabled,
        };
    }

    private static string? MatchCountryFromChannelId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        var trimmed = id.Trim();
        // The legacy alias also resolves to US here, before the generic "xx-live" rule below could
        // read it as DE.
        if (trimmed.StartsWith("us-", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, "us", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, CanonicalUsChannelId, StringComparison.OrdinalIgnoreCase) ||
            IsLegacyAliasChannelId(trimmed))
        {
            return CountryUs;
        }

        if (trimmed.StartsWith("es-", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, "es", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, CanonicalEsChannelId, StringComparison.OrdinalIgnoreCase))
        {
            return CountryEs;
        }

        // Any other two-letter id is taken as a country code, e.g. "fr" becomes "FR".
        if (trimmed.Length == 2 && trimmed.All(char.IsLetter))
        {
            return trimmed.ToUpperInvariant();
        }

        // Seven characters ending in "-live" with a letter prefix give that prefix, e.g. "fr-live"
        // becomes "FR".
        if (trimmed.Length == 7 && trimmed.EndsWith("-live", StringComparison.OrdinalIgnoreCase) &&
            trimmed[..2].All(char.IsLetter))
        {
            return trimmed[..2].ToUpperInvariant();
        }

        return null;
    }

    /// <summary>
    /// Matching works on substrings of the lowercased text. US is tested before Spain and Spain
    /// before Germany, so text matching several returns the first. The bare codes "us", "es" and
    /// "de" match only as the whole string.
    /// </summary>
    private static string MatchCountry(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var normalized = text.Trim().ToLowerInvariant();

        if (ContainsAny(normalized, "united states", "usa", "сша", "america") ||
            string.Equals(normalized, "us", StringComparison.Ordinal))
        {
            return CountryUs;
        }

        if (ContainsAny(normalized, "spain", "испан", "españa", "espana") ||
            string.Equals(normalized, "es", StringComparison.Ordinal))
        {
            return CountryEs;
        }

        if (ContainsAny(normalized, "germany", "герман", "deutschland") ||
            string.Equals(normalized, "de", StringComparison.Ordinal))
        {
            return "DE";
        }

        return string.Empty;
    }

    /// <summary>
    /// Ordinal comparison is enough because callers pass text that is already lowercased.
    /// </summary>
    private static bool ContainsAny(string text, params string[] parts) =>
        parts.Any(part => text.Contains(part, StringComparison.Ordinal));
}
