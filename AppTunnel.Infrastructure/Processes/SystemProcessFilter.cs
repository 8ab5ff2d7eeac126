/*
 * Recognizes Windows and shell processes that should not be offered for selection. A process
 * matches either by a fixed list of names, compared case-insensitively, or by an executable path
 * under the Windows folder.
 */
using System;

namespace AppTunnel.Infrastructure.Processes;

public static class SystemProcessFilter
{
    /// <summary>
    /// Entries are bare names without an extension, because the lookup strips any extension before
    /// comparing.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> SystemNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Idle",
            "System",
            "Registry",
            "Memory Compression",
            "smss",
            "csrss",
            "wininit",
            "winlogon",
            "services",
            "lsass",
            "svchost",
            "lsm",
            "dwm",
            "fontdrvhost",
            "conhost",
            "sihost",
            "taskhostw",
            "RuntimeBroker",
            "SearchHost",
            "SearchIndexer",
            "StartMenuExperienceHost",
            "ShellExperienceHost",
            "ApplicationFrameHost",
            "TextInputHost",
            "LockApp",
            "SystemSettings",
            "SecurityHealthService",
            "SecurityHealthSystray",
            "MsMpEng",
            "NisSrv",
            "smartscreen",
            "dllhost",
            "ctfmon",
            "WmiPrvSE",
            "spoolsv",
            "wlanext",
            "dasHost",
            "AggregatorHost",
            "backgroundTaskHost",
            "UserOOBEBroker",
            "ShellHost",
            "WidgetService",
            "Widgets",
            "PhoneExperienceHost",
            "CrossDeviceResume",
            "WWAHost",
            "explorer"
        };

    /// <summary>
    /// Only the file name without its extension is compared. Example: "svchost.exe", "SVCHOST" and
    /// C:\Tools\dwm.exe all match.
    /// </summary>
    public static bool IsSystemProcessName(string processName)
    {
        var name = System.IO.Path.GetFileNameWithoutExtension(processName);
        return SystemNames.Contains(name);
    }

    public static bool IsWindowsSystemPath(string executablePath)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (string.IsNullOrWhiteSpace(windows) || string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        // Example: with the Windows folder at C:\Windows, C:\Windows\notepad.exe matches.
        return executablePath.StartsWith(windows, StringComparison.OrdinalIgnoreCase);
    }
}
