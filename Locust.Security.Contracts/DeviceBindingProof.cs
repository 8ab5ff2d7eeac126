using System.Linq;

namespace Locust.Security.Contracts;

/// <summary>
/// Proof purposes distinguish approve-time device binding from steady-state device re-auth with ECDSA.
/// </summary>
public static class DeviceBindingProof
{
    public const string Purpose = "DEVICE-BIND";

    public const string ReauthPurpose = "DEVICE-REAUTH";
    public const int MaxDisplayNameLength = 64;

    public const string DefaultDisplayName = DeviceDisplayNames.BaseLabel;

    public static string SanitizeDisplayName(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return DefaultDisplayName;
        }

        var trimmed = new string(displayName.Trim()
            .Where(ch => !char.IsControl(ch))
            .Take(MaxDisplayNameLength)
            .ToArray());

        return string.IsNullOrWhiteSpace(trimmed) ? DefaultDisplayName : trimmed;
    }
}
