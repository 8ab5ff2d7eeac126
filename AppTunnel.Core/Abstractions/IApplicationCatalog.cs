/*
 * Lists running user applications and describes a single executable, or returns null for it.
 */
using AppTunnel.Core.Models;

namespace AppTunnel.Core.Abstractions;

public interface IApplicationCatalog
{
    IReadOnlyList<RunningApplication> GetRunningUserApplications();

    RunningApplication? TryDescribeExecutable(string executablePath);
}
