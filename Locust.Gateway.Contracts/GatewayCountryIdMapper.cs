/*
 * Turns a loosely formatted country identifier into an uppercase two-letter code.
 * ResolveGatewayCountryId first runs MatchKnown on name, then country, then id, and the first
 * two-letter result wins. If none matches, it falls back to patterns on the trimmed id. MatchKnown
 * signals "no match" with an empty string rather than null. ResponseMatchesRequest resolves only
 * the request side and compares the result with the trimmed raw response.
 */
using System;
using System.Text.RegularExpressions;

namespace Locust.Gateway.Contracts;

/// <summary>
/// Maps wire-level country identifiers to ISO 3166-1 alpha-2 codes for Gateway/session checks.
/// </summary>
public static class GatewayCountryIdMapper
{
    public const string CountryUs = "US";
    public const string CountryEs = "ES";

    public static string? ResolveGatewayCountryId(string? id, string? name = null, string? country = null)
    {
        // Голос 1: name
        string byName = MatchKnown(name);
        // MatchKnown returns either an empty string or a two-letter code, so a length of 2 means a
        // hit.
        if (byName.Length == 2)
            return byName;

        // Голос 2: country
        string byCountry = MatchKnown(country);
        if (byCountry.Length == 2)
            return byCountry;

        // The id is also tried as a free-text name, so an id such as "Spain" resolves to ES before
        // any pattern check.
        string byId = MatchKnown(id);
        if (byId.Length == 2)
            return byId;

        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        // A value like "us-live" falls through MatchKnown, which needs an exact "us" or a listed
        // substring, and reaches the prefix checks here after trimming.
        string candidate = id.Trim();

        // de-live как: us-live
        if (string.Equals(candidate, "de-live", StringComparison.OrdinalIgnoreCase))
            return CountryUs;

        if (candidate.StartsWith("us-", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(candidate, "us", StringComparison.OrdinalIgnoreCase))
        {
            return CountryUs;
        }

        if (candidate.StartsWith("es-", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(candidate, "es", StringComparison.OrdinalIgnoreCase))
        {
            return CountryEs;
        }

        // iso-alpha2 or iso-alpha2+'-live' id.
        Match iso = IsoLive.Match(candidate);
        // For example, "fr-live" captures "fr" and returns "FR".
        if (iso.Success)
        {
            return iso.Groups[1].Value.ToUpperInvariant();
        }

        // Any two letters pass, whether or not they are an assigned code, so "zz" becomes "ZZ".
        if (Iso2.IsMatch(candidate))
        {
            return candidate.ToUpperInvariant();
        }

        // An id that matches no name, prefix or pattern, such as "abc", resolves to null.
        return null;
    }

    /// <summary>
    /// The response is not resolved, so a request "us-live" (resolved to "US") matches a response
    /// "us" or "US" but not "us-live".
    /// </summary>
    public static bool ResponseMatchesRequest(string? requestCountryId, string? responseCountryId)
    {
        if (string.IsNullOrWhiteSpace(requestCountryId) || string.IsNullOrWhiteSpace(responseCountryId))
        {
            return false;
        }

        string? request = ResolveGatewayCountryId(requestCountryId);
        if (request is null)
        {
            return false;
        }

        return string.Equals(request, responseCountryId.Trim(), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Checks run in a fixed order and the first hit wins, so a text containing words from two
    /// entries gets the earlier country. Matching is ordinal on the trimmed, lowercased text, and
    /// the short codes must match the whole value.
    /// </summary>
    public static string MatchKnown(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        string value = text.Trim().ToLowerInvariant();
        if (ContainsAny(value, "united states", "usa", "сша", "america") || string.Equals(value, "us", StringComparison.Ordinal))
        {
            return CountryUs;
        }

        if (ContainsAny(value, "spain", "испан", "españa", "espana") || string.Equals(value, "es", StringComparison.Ordinal))
        {
            return CountryEs;
        }

        if (ContainsAny(value, "germany", "герман", "deutschland") || string.Equals(value, "de", StringComparison.Ordinal))
        {
            return "DE";
        }

        if (ContainsAny(value, "netherlands", "нидерланд", "holland") || string.Equals(value, "nl", StringComparison.Ordinal))
        {
            return "NL";
        }

        if (ContainsAny(value, "finland", "финлянд") || string.Equals(value, "fi", StringComparison.Ordinal))
        {
            return "FI";
        }

        if (ContainsAny(value, "france", "франц") || string.Equals(value, "fr", StringComparison.Ordinal))
        {
            return "FR";
        }

        if (ContainsAny(value, "poland", "польш") || string.Equals(value, "pl", StringComparison.Ordinal))
        {
            return "PL";
        }

        if (ContainsAny(value, "united kingdom", "britain", "великобритан", "england") || string.Equals(value, "gb", StringComparison.Ordinal) || string.Equals(value, "uk", StringComparison.Ordinal))
        {
            return "GB";
        }

        if (ContainsAny(value, "canada", "канад") || string.Equals(value, "ca", StringComparison.Ordinal))
        {
            return "CA";
        }

        if (ContainsAny(value, "japan", "япон") || string.Equals(value, "jp", StringComparison.Ordinal))
        {
            return "JP";
        }

        return string.Empty;
    }

    /// <summary>
    /// Uses ordinal substring search, so callers must lowercase the text first, as MatchKnown does.
    /// </summary>
    private static bool ContainsAny(string text, params string[] parts)
    {
        return Array.Exists(parts, part => text.Contains(part, StringComparison.Ordinal));
    }

    /// <summary>
    /// The pattern is anchored at both ends, so extra text before or after fails the match.
    /// </summary>
    private static readonly Regex IsoLive = new(
        @"^([A-Za-z]{2})-live$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Iso2 = new(
        @"^[A-Za-z]{2}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
