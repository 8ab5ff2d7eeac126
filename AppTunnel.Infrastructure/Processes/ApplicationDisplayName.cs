using System;
using System.Diagnostics;
using System.IO;

namespace AppTunnel.Infrastructure.Processes;

public static class ApplicationDisplayName
{
    /// <summary>
    /// File description or product name of the executable, else the window title,
    /// else the process name without ".exe".
    /// </summary>
    public static string Resolve(string? executablePath, string? windowTitle, string processName)
    {
        var fromFile = TryReadVersionName(executablePath);
        if (fromFile is not null)
        {
            return fromFile;
        }

        if (!string.IsNullOrWhiteSpace(windowTitle))
        {
            // A whitespace-only title falls through to the process name.
            return windowTitle.Trim();
        }

        // For example, " Notepad.EXE " becomes "Notepad"; the extension match ignores case.
        var name = (processName ?? string.Empty).Trim();
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? name[..^4]
            : name;
    }

    /// <summary>
    /// Returns null for a missing file or any failure reading version info. FileDescription is
    /// preferred over ProductName.
    /// </summary>
    private static string? TryReadVersionName(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            return null;
        }

        try
        {
            var info = FileVersionInfo.GetVersionInfo(executablePath);
            if (!string.IsNullOrWhiteSpace(info.FileDescription))
            {
                return info.FileDescription.Trim();
            }

            return string.IsNullOrWhiteSpace(info.ProductName) ? null : info.ProductName.Trim();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
