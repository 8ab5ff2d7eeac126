/*
 * Persisted application entry with mutable selection and pinning flags.
 */
namespace AppTunnel.Core.Models;

public sealed class SavedApplication
{
    public string DisplayName { get; set; } = string.Empty;

    public string ProcessName { get; set; } = string.Empty;

    public string ExecutablePath { get; set; } = string.Empty;

    public bool IsSelected { get; set; }

    public bool IsPinned { get; set; }

    /// <summary>
    /// Identifies the entry by executable path, falling back to process name when the path is
    /// blank.
    /// </summary>
    public string SelectionKey =>
        string.IsNullOrWhiteSpace(ExecutablePath) ? ProcessName : ExecutablePath;
}
