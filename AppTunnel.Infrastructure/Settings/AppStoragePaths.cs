using System;
using System.IO;

namespace AppTunnel.Infrastructure.Settings;

/// <summary>
/// This only builds the path; JsonUserSettingsStore.Save creates the directory.
/// </summary>
public static class AppStoragePaths
{
    /// <summary>Per-user settings: %LocalAppData%\AppTunnel\settings.json</summary>
    public static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AppTunnel",
        "settings.json");
}
