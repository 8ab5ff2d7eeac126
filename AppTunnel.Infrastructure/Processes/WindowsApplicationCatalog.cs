/*
 * Builds the list of applications a user can pick. It takes windowed processes in interactive
 * sessions, leaving out this process and system ones, and merges them with Start Menu entries.
 * Entries are deduplicated by full executable path, or by process file name when the path is
 * unknown, with running processes taking priority, and the result is sorted by display name.
 * TryDescribeExecutable builds an entry for an .exe chosen directly, with no running process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AppTunnel.Core.Abstractions;
using AppTunnel.Core.Models;

namespace AppTunnel.Infrastructure.Processes;

public sealed class WindowsApplicationCatalog : IApplicationCatalog
{
    public IReadOnlyList<RunningApplication> GetRunningUserApplications()
    {
        // Used to leave this application out of its own list.
        var currentPid = Environment.ProcessId;
        // Keys compare case-insensitively, so the same executable reached with different casing
        // appears once.
        var unique = new Dictionary<string, RunningApplication>(StringComparer.OrdinalIgnoreCase);

        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (!TryReadApplication(process, currentPid, out var application, out var groupingKey))
                {
                    continue;
                }

                // TryAdd keeps the first entry for a key, so further windowed instances of the
                // same executable are dropped.
                unique.TryAdd(groupingKey, application);
            }
            finally
            {
                // Every Process object from the snapshot is disposed, whether it was used or
                // skipped.
                process.Dispose();
            }
        }

        // Start Menu entries are added after running processes, so an app that is already running
        // keeps its entry with process id and window title.
        foreach (var application in StartMenuApplicationEnumerator.Enumerate())
        {
            var groupingKey = string.IsNullOrWhiteSpace(application.ExecutablePath)
                ? application.ProcessName
                : application.ExecutablePath;
            unique.TryAdd(groupingKey, application);
        }

        return unique.Values
            .OrderBy(application => application.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns null for a blank path, a missing file or a name not ending in .exe. Otherwise it
    /// describes the file with process id 0 and no window title.
    /// </summary>
    public RunningApplication? TryDescribeExecutable(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            return null;
        }

        if (!executablePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var fullPath = Path.GetFullPath(executablePath);
        var processFileName = Path.GetFileName(fullPath);
        return new RunningApplication(
            ApplicationDisplayName.Resolve(fullPath, null, Path.GetFileNameWithoutExtension(fullPath)),
            processFileName,
            fullPath,
            0,
            null);
    }

    private static bool TryReadApplication(
        Process process,
        int currentProcessId,
        out RunningApplication? application,
        out string groupingKey)
    {
        application = null;
        groupingKey = string.Empty;

        try
        {
            // Process id 0 and processes in session 0 are skipped, along with this process itself.
            if (process.Id == 0 || process.Id == currentProcessId || process.SessionId == 0)
            {
                return false;
            }

            // Only processes with a main window count; windowless processes are skipped.
            if (process.MainWindowHandle == IntPtr.Zero)
            {
                return false;
            }

            if (SystemProcessFilter.IsSystemProcessName(process.ProcessName))
            {
                return false;
            }

            // The path may be unavailable. In that case the system-path check is skipped and
            // grouping falls back to the file name.
            var executablePath = NativeProcessPath.TryGetExecutablePath(process.Id);
            if (!string.IsNullOrWhiteSpace(executablePath) &&
                SystemProcessFilter.IsWindowsSystemPath(executablePath))
            {
                return false;
            }

            var processFileName = ToProcessFileName(process.ProcessName, executablePath);
            groupingKey = string.IsNullOrWhiteSpace(executablePath)
                ? processFileName
                : executablePath!;

            string? windowTitle = null;
            // Reading the title can throw InvalidOperationException; the entry is then kept
            // without a title.
            try
            {
                windowTitle = string.IsNullOrWhiteSpace(process.MainWindowTitle)
                    ? null
                    : process.MainWindowTitle.Trim();
            }
            catch (InvalidOperationException)
            {
                windowTitle = null;
            }

            application = new RunningApplication(
                ApplicationDisplayName.Resolve(executablePath, windowTitle, process.ProcessName),
                processFileName,
                executablePath ?? string.Empty,
                process.Id,
                windowTitle);
            return true;
        }
        catch (Exception)
        {
            // Any other failure while reading the process skips it instead of aborting the whole
            // list.
            return false;
        }
    }

    /// <summary>
    /// Uses the executable's file name when the path is known; otherwise it appends .exe to the
    /// process name unless it is already there. Example: "notepad" becomes "notepad.exe".
    /// </summary>
    private static string ToProcessFileName(string processName, string? executablePath)
    {
        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            return Path.GetFileName(executablePath);
        }

        return processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? processName
            : processName + ".exe";
    }
}
