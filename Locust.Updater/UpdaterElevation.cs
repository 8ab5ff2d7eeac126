using System.Security.Principal;

namespace Locust.Updater;

internal static class UpdaterElevation
{
    /// <summary>
    /// Fail-fast exit code when updater runs without an elevated Administrator token.
    /// Distinct from unhandled exceptions (1) and rollback path (2).
    /// </summary>
    public const int ExitNotElevated = 3;

    public sealed record Result(
        string Identity,
        bool IsAdministrator,
        string IntegrityLabel,
        string Detail);

    public static Result Inspect()
    {
        using var id = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(id);
        // Under UAC a filtered token keeps Administrators as deny-only, so this is false until the
        // process runs elevated.
        var isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
        var integrity = ResolveIntegrityLabel(id);
        var detail = isAdmin
            ? "elevated_admin_token"
            : "filtered_or_non_admin_token (Administrators group may appear deny-only / Medium IL)";

        return new Result(id.Name, isAdmin, integrity, detail);
    }

    /// <summary>
    /// Verifies elevation before any service stop / file replace. Returns true when safe to proceed.
    /// </summary>
    public static bool TryEnsureElevated(out Result result)
    {
        result = Inspect();
        return result.IsAdministrator;
    }

    private static string ResolveIntegrityLabel(WindowsIdentity identity)
    {
        try
        {
            // Groups can be null, so an empty collection stands in.
            foreach (var group in identity.Groups ?? new IdentityReferenceCollection())
            {
                var sid = group.Value;
                // Only mandatory-label SIDs (S-1-16-*) matter here; the first one found wins, and
                // an unlisted level is reported as the raw SID.
                if (!sid.StartsWith("S-1-16-", StringComparison.Ordinal))
                    continue;

                return sid switch
                {
                    "S-1-16-0" => "Untrusted (S-1-16-0)",
                    "S-1-16-4096" => "Low (S-1-16-4096)",
                    "S-1-16-8192" => "Medium (S-1-16-8192)",
                    "S-1-16-12288" => "High (S-1-16-12288)",
                    "S-1-16-16384" => "System (S-1-16-16384)",
                    _ => sid
                };
            }
        }
        catch
        {
            // Best-effort diagnostics only.
        }

        // Returned when no label SID is found or enumeration throws.
        return "unknown";
    }
}
