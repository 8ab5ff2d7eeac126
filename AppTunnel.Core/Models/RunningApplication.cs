/*
 * Immutable snapshot of a running application: its names, executable path, one process id and
 * window title.
 */
namespace AppTunnel.Core.Models;

public sealed record RunningApplication(
    string DisplayName,
    string ProcessName,
    string ExecutablePath,
    int RepresentativeProcessId,
    string MainWindowTitle);
