using System;

namespace AppTunnel.Core.Servers;

/// <summary>
/// Maps ISO 3166-1 alpha-2 country ids to flag asset keys.
/// Example: US → us. Unknown inputs → fallback key.
/// </summary>
public static class IsoCountryFlagResolver
{
    public const string FallbackAssetKey = "fallback";

    /// <summary>Uppercase two-letter ISO code, or empty when unknown.</summary>
    public static string NormalizeCountryCode(string? countryIdOrCode)
    {
        if (string.IsNullOrWhiteSpace(countryIdOrCode))
        {
            return string.Empty;
        }

        var trimmed = countryIdOrCode.Trim();
        // Only exact two-character input is accepted, so "USA" or "us-live" yield empty.
        if (trimmed.Length != 2)
        {
            return string.Empty;
        }

        // char.IsLetter also accepts non-Latin letters, so a Cyrillic pair passes.
        if (!char.IsLetter(trimmed[0]) || !char.IsLetter(trimmed[1]))
        {
            return string.Empty;
        }

        return trimmed.ToUpperInvariant();
    }

    /// <summary>Lowercase ISO code or <see cref="FallbackAssetKey"/> for unknown input.</summary>
    public static string ResolveAssetKey(string? countryIdOrCode)
    {
        var iso = NormalizeCountryCode(countryIdOrCode);
        // Normalization returns either empty or two letters, so the length check alone decides
        // fallback.
        if (iso.Length != 2)
        {
            return FallbackAssetKey;
        }

        return iso.ToLowerInvariant();
    }

    /// <summary>
    /// Case-insensitive, so "Fallback" also matches.
    /// </summary>
    public static bool IsFallbackKey(string? assetKey) =>
        string.Equals(assetKey, FallbackAssetKey, StringComparison.OrdinalIgnoreCase);
}
