using System.Linq;

namespace Locust.Security.Contracts;

/// <summary>
/// List-only device labels. Backend-owned so every client shows the same text.
/// </summary>
public static class DeviceDisplayNames
{
    public const string BaseLabel = "Windows PC";
    public const int SuffixHexLength = 4;

    public static string FromDeviceId(string? deviceIdOrFingerprint)
    {
        var suffix = DeriveSuffix(deviceIdOrFingerprint);
        return string.IsNullOrEmpty(suffix)
            ? BaseLabel
            : $"{BaseLabel} • {suffix}";
    }

    public static string DeriveSuffix(string? deviceIdOrFingerprint)
    {
        if (string.IsNullOrWhiteSpace(deviceIdOrFingerprint))
        {
            return string.Empty;
        }

        // Non-hex characters are skipped, so dashes or other separators do not count toward the
        // four.
        var hex = new string(deviceIdOrFingerprint.Trim()
            .Where(System.Uri.IsHexDigit)
            .Take(SuffixHexLength)
            .ToArray());

        // Fewer than four hex digits gives no suffix; "ab-12c9ff" gives "AB12".
        return hex.Length == SuffixHexLength ? hex.ToUpperInvariant() : string.Empty;
    }
}
