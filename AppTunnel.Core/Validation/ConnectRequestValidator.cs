/*
 * Checks a ConnectRequest and, when there are no errors, returns a rebuilt copy with cleaned
 * application paths and session token. Errors are collected instead of stopping at the first, and
 * a failing result carries no normalized request. An application is kept only when its path is
 * absolute and ends in .exe, and duplicates are removed case-insensitively on the normalized full
 * path. The routing mode decides whether bad paths and an empty list count as errors.
 */
using System.IO;
using AppTunnel.Core.Models;

namespace AppTunnel.Core.Validation;

public static class ConnectRequestValidator
{
    public static ConnectRequestValidationResult ValidateAndNormalize(ConnectRequest? request)
    {
        var errors = new List<ConnectRequestValidationError>();

        // A null request or null server gives MissingServer. Otherwise the server counts as valid
        // only when its Id is not blank.
        if (request?.Server is null)
        {
            errors.Add(ConnectRequestValidationError.MissingServer);
        }
        else if (!IsValidServer(request.Server))
        {
            errors.Add(ConnectRequestValidationError.InvalidServer);
        }

        // A null request is treated as an empty list in SelectedApplications mode.
        var selectedApplications = request?.SelectedApplications ?? Array.Empty<SelectedApplication>();
        var routingMode = request?.RoutingMode ?? VpnRoutingMode.SelectedApplications;
        // In SelectedApplications mode, an empty input list is an error before any filtering. Each
        // unusable path then adds its own InvalidExecutablePath error.
        if (routingMode == VpnRoutingMode.SelectedApplications && selectedApplications.Count == 0)
        {
            errors.Add(ConnectRequestValidationError.NoSelectedApplications);
        }

        var normalizedApplications = new List<SelectedApplication>();
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var application in selectedApplications)
        {
            var normalizedPath = NormalizeExecutablePath(application?.ExecutablePath);
            if (normalizedPath is null)
            {
                // In other modes, unusable entries are dropped without an error.
                if (routingMode == VpnRoutingMode.SelectedApplications)
                {
                    errors.Add(ConnectRequestValidationError.InvalidExecutablePath);
                }

                continue;
            }

            // For duplicates the first entry's DisplayName is kept; "C:\App\a.exe" and
            // "c:\app\A.EXE" collapse into one.
            if (!seenPaths.Add(normalizedPath))
            {
                continue;
            }

            normalizedApplications.Add(new SelectedApplication
            {
                ExecutablePath = normalizedPath,
                DisplayName = application!.DisplayName,
            });
        }

        // FullDevice mode also needs at least one usable application after filtering.
        if (routingMode == VpnRoutingMode.FullDevice && normalizedApplications.Count == 0)
        {
            errors.Add(ConnectRequestValidationError.NoSelectedApplications);
        }

        if (errors.Count > 0)
        {
            return new ConnectRequestValidationResult(null, errors.ToArray());
        }

        // Server and ConnectAttemptId pass through unchanged. A blank token becomes null and any
        // other token is trimmed.
        var normalizedRequest = new ConnectRequest
        {
            Server = request!.Server,
            SelectedApplications = normalizedApplications.ToArray(),
            RoutingMode = routingMode,
            AccountSessionToken = string.IsNullOrWhiteSpace(request.AccountSessionToken) ? null : request.AccountSessionToken.Trim(),
            ConnectAttemptId = request.ConnectAttemptId,
        };

        return new ConnectRequestValidationResult(normalizedRequest, Array.Empty<ConnectRequestValidationError>());
    }

    private static bool IsValidServer(ServerConnection server)
    {
        return !string.IsNullOrWhiteSpace(server.Id);
    }

    private static string? NormalizeExecutablePath(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return null;
        }

        try
        {
            var candidatePath = executablePath.Trim();
            // A relative path such as "app.exe" is rejected here rather than being resolved
            // against the current directory by GetFullPath.
            if (!Path.IsPathFullyQualified(candidatePath))
            {
                return null;
            }

            // GetFullPath collapses segments, so on Windows "C:\Tools\..\App\x.exe" becomes
            // "C:\App\x.exe" before the case-insensitive .exe check.
            var normalizedPath = Path.GetFullPath(candidatePath);
            return string.Equals(Path.GetExtension(normalizedPath), ".exe", StringComparison.OrdinalIgnoreCase)
                ? normalizedPath
                : null;
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Malformed, unsupported or overlong paths make this helper return null instead of
            // throwing.
            return null;
        }
    }
}
