/*
 * Performs an in-place upgrade of an installed client. It checks for an elevated administrator
 * token, parses the arguments and optionally waits for a given process to exit. It then stops the
 * Windows service, backs up the App and Service folders and the updater executable, and copies the
 * package over them. Finally it repoints the service image path, restarts the service and
 * relaunches the app. Every stage is recorded through UpdaterDiagnosticLog, whose Write and
 * WriteException swallow their own failures. Failures during replace, restart or relaunch trigger
 * a rollback from the backup and exit 2, and earlier exceptions exit 1.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Globalization;
using System.Text;
using Locust.ClientUpdates;

namespace Locust.Updater;

internal static class Program
{
    /// <summary>
    /// Used by UpdateArgs.Parse when --service-name is absent or whitespace.
    /// </summary>
    public const string DefaultServiceName = "AppTunnel Service";

    /// <summary>
    /// Exit codes are 0 on success and UpdaterElevation.ExitNotElevated for a filtered or non-admin
    /// token. Any exception before the replace stage gives 1, including bad arguments, a wait
    /// timeout, a stop failure, a backup failure or an incomplete package. Any failure after
    /// replacing begins gives 2, whether or not the rollback itself succeeds.
    /// </summary>
    private static int Main(string[] args)
    {
        UpdaterDiagnosticLog.Write(
            "UPDATER_START",
            $"ver={ClientVersionInfo.GetInformationalVersion()} log={UpdaterDiagnosticLog.LogPath}");

        try
        {
            // Elevation is checked before arguments are parsed, so a non-elevated run reports the
            // elevation exit code even when its arguments are also invalid.
            if (!UpdaterElevation.TryEnsureElevated(out var elevation))
            {
                var detail = $"IDENTITY={elevation.Identity} IS_ADMINISTRATOR=False INTEGRITY={elevation.IntegrityLabel} reason={elevation.Detail}";
                UpdaterDiagnosticLog.Write("UPDATER_ELEVATION_CHECK", $"FAIL {detail}");
                Console.Error.WriteLine($"Updater error: process is not elevated. SERVICE_STOP requires an elevated Administrator token (UAC). {detail}");
                Console.Error.WriteLine("Hint: Administrators group membership alone is not enough under a filtered UAC token.");
                return UpdaterElevation.ExitNotElevated;
            }

            UpdaterDiagnosticLog.Write(
                "UPDATER_ELEVATION_CHECK",
                $"PASS IDENTITY={elevation.Identity} IS_ADMINISTRATOR=True INTEGRITY={elevation.IntegrityLabel}");
            Console.WriteLine($"Elevation: PASS ({elevation.IntegrityLabel})");

            // Throws ArgumentException for a missing or nonexistent package directory or an
            // invalid service name; the outer catch turns that into exit code 1 before anything is
            // touched.
            var updateArgs = UpdateArgs.Parse(args);
            UpdaterDiagnosticLog.Write(
                "ARGS_VALIDATED",
                $"package={updateArgs.PackageDir} installRoot={updateArgs.InstallRoot} serviceName={updateArgs.ServiceName} waitPid={updateArgs.WaitPid?.ToString() ?? "null"}");
            Console.WriteLine($"LOCUST Updater {ClientVersionInfo.GetInformationalVersion()}");
            Console.WriteLine($"Install root: {updateArgs.InstallRoot}");
            Console.WriteLine($"Package dir:  {updateArgs.PackageDir}");
            Console.WriteLine($"Service name: {updateArgs.ServiceName}");
            Console.WriteLine($"Diagnostic log: {UpdaterDiagnosticLog.LogPath}");

            // The pattern `is > 0` is false for null, so a missing, zero or negative pid skips the
            // wait.
            if (updateArgs.WaitPid is > 0)
            {
                UpdaterDiagnosticLog.Write("WAIT_PID_BEGIN", $"pid={updateArgs.WaitPid.Value}");
                // A two-minute timeout throws out to the outer handler, so the update stops with
                // exit 1 before the service is stopped or any file is backed up.
                WaitForProcessExit(updateArgs.WaitPid.Value, TimeSpan.FromMinutes(2));
                UpdaterDiagnosticLog.Write("WAIT_PID_PASS", $"pid={updateArgs.WaitPid.Value}");
            }
            else
                UpdaterDiagnosticLog.Write("WAIT_PID_SKIPPED", $"waitPid={updateArgs.WaitPid?.ToString() ?? "null"}");

            // The service is stopped before backup and replace so its files are not in use; a
            // failed query, stop request or wait propagates and exits 1 with the install
            // unchanged.
            StopService(updateArgs.ServiceName, TimeSpan.FromSeconds(45));
            Console.WriteLine($"SERVICE_STOPPED; Name={updateArgs.ServiceName}");

            var appDest = Path.Combine(updateArgs.InstallRoot, "App");
            var serviceDest = Path.Combine(updateArgs.InstallRoot, "Service");
            // The backup lives under the elevated user's local application data, in a folder named
            // by UTC time to the second; a run at 13:05:09 UTC gets a name ending in -130509.
            var backupDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AppTunnel",
                "update-backup",
                DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
            UpdaterDiagnosticLog.Write("BACKUP_CREATE", $"path={backupDir}");
            Directory.CreateDirectory(backupDir);
            UpdateInstallLayout.BackupIfExists(appDest, Path.Combine(backupDir, "App"));
            UpdateInstallLayout.BackupIfExists(serviceDest, Path.Combine(backupDir, "Service"));
            // The rollback path below restores only the App and Service folders, so this file copy
            // is not put back automatically.
            BackupFileIfExists(Path.Combine(updateArgs.InstallRoot, "Locust.Updater.exe"), Path.Combine(backupDir, "Locust.Updater.exe"));
            UpdaterDiagnosticLog.Write("BACKUP_CREATE_PASS", $"path={backupDir}");
            UpdaterDiagnosticLog.Write("BACKUP_FILES", $"path={backupDir}");
            Console.WriteLine($"BACKUP_CREATED; Path={backupDir}");

            var packageApp = Path.Combine(updateArgs.PackageDir, "App");
            var packageService = Path.Combine(updateArgs.PackageDir, "Service");
            var packageUpdater = Path.Combine(updateArgs.PackageDir, "Locust.Updater.exe");
            UpdaterDiagnosticLog.Write(
                "PACKAGE_LAYOUT",
                $"appExists={Directory.Exists(packageApp)} serviceExists={Directory.Exists(packageService)} updaterExists={File.Exists(packageUpdater)}");

            // Checked after the backup but before any replacement, so an incomplete package leaves
            // installed files unchanged and exits 1 through the outer handler.
            if (!Directory.Exists(packageApp) || !Directory.Exists(packageService))
                throw new InvalidOperationException("Пакет обновления неполный (нет App/ или Service/).");

            // Everything inside this try is covered by the rollback in the matching catch, which
            // always returns 2.
            try
            {
                UpdaterDiagnosticLog.Write("FILES_REPLACE", "begin");
                UpdateInstallLayout.ReplaceDirectory(packageApp, appDest);
                UpdateInstallLayout.ReplaceDirectory(packageService, serviceDest);

                if (File.Exists(packageUpdater))
                {
                    var selfDest = Path.Combine(updateArgs.InstallRoot, "Locust.Updater.exe");
                    // The package copy is first written to a .new sibling. If overwriting the real
                    // executable throws IOException, the .new file is left in place and the update
                    // continues instead of failing.
                    var selfTemp = selfDest + ".new";
                    File.Copy(packageUpdater, selfTemp, overwrite: true);
                    try
                    {
                        File.Copy(selfTemp, selfDest, overwrite: true);
                        File.Delete(selfTemp);
                    }
                    catch (IOException)
                    {
                        Console.WriteLine("Updater binary locked; wrote Locust.Updater.exe.new");
                        UpdaterDiagnosticLog.Write("FILES_REPLACE", "updaterLocked=true wrote=.new");
                    }
                }

                UpdaterDiagnosticLog.Write("FILES_REPLACE", "pass");
                Console.WriteLine("FILES_REPLACED");

                // EnsureServiceImagePath skips, without throwing, when this file is absent from
                // the replaced Service folder.
                var serviceExe = Path.Combine(serviceDest, "AppTunnel.Service.exe");
                EnsureServiceImagePath(updateArgs.ServiceName, serviceExe);

                UpdaterDiagnosticLog.Write("SERVICE_START", $"name={updateArgs.ServiceName}");
                StartService(updateArgs.ServiceName, TimeSpan.FromSeconds(45));
                UpdaterDiagnosticLog.Write("SERVICE_START", $"pass name={updateArgs.ServiceName}");
                Console.WriteLine($"SERVICE_STARTED; Name={updateArgs.ServiceName}");

                UpdaterDiagnosticLog.Write("APP_RELAUNCH", $"exe={Path.Combine(appDest, "AppTunnel.App.exe")}");
                // LaunchApp throws FileNotFoundException if the app executable is missing, which
                // sends the run into rollback even though the service has already started.
                LaunchApp(Path.Combine(appDest, "AppTunnel.App.exe"));
                UpdaterDiagnosticLog.Write("APP_RELAUNCH", "pass");
                // A failure to delete the extracted package only produces a warning; the update is
                // still reported as a success with exit 0.
                try
                {
                    UpdateInstallLayout.DeleteDirectoryIfExists(updateArgs.PackageDir);
                }
                catch (Exception cleanupEx)
                {
                    Console.WriteLine($"PACKAGE_CLEANUP_WARN: {cleanupEx.Message}");
                    UpdaterDiagnosticLog.WriteException("PACKAGE_CLEANUP", cleanupEx);
                }

                UpdaterDiagnosticLog.Write("SUCCESS");
                Console.WriteLine("UPDATE SUCCESS");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"UPDATE FAILED: {ex.Message}");
                Console.Error.WriteLine("Attempting rollback...");
                UpdaterDiagnosticLog.WriteException("FILES_REPLACE_OR_START", ex);
                try
                {
                    // The service may already be running again from the StartService call above,
                    // so it is stopped before restoring; StopService returns at once if it is
                    // already stopped.
                    StopService(updateArgs.ServiceName, TimeSpan.FromSeconds(45));
                    UpdateInstallLayout.RestoreDirectory(Path.Combine(backupDir, "App"), appDest);
                    UpdateInstallLayout.RestoreDirectory(Path.Combine(backupDir, "Service"), serviceDest);
                    // If stopping, restoring or starting throws, the remaining rollback steps are
                    // skipped and ROLLBACK FAILED is logged.
                    StartService(updateArgs.ServiceName, TimeSpan.FromSeconds(45));
                    Console.Error.WriteLine("ROLLBACK_FILES_RESTORED");
                    UpdaterDiagnosticLog.Write("ROLLBACK", "filesRestored=true");
                    try
                    {
                        // An app launch failure here is only a warning and does not mark the
                        // rollback as failed.
                        LaunchApp(Path.Combine(appDest, "AppTunnel.App.exe"));
                    }
                    catch (Exception appEx)
                    {
                        Console.Error.WriteLine($"ROLLBACK_APP_LAUNCH_WARN: {appEx.Message}");
                        UpdaterDiagnosticLog.WriteException("ROLLBACK_APP_LAUNCH", appEx);
                    }
                    Console.Error.WriteLine("ROLLBACK COMPLETE");
                    UpdaterDiagnosticLog.Write("ROLLBACK", "complete");
                }
                catch (Exception rollbackEx)
                {
                    Console.Error.WriteLine($"ROLLBACK FAILED: {rollbackEx.Message}");
                    UpdaterDiagnosticLog.WriteException("ROLLBACK", rollbackEx);
                }

                // The same code is returned whether or not the rollback succeeded; the ROLLBACK
                // entries in the diagnostic log tell the two apart.
                return 2;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Updater error: {ex.Message}");
            UpdaterDiagnosticLog.WriteException("UPDATER_OUTER", ex);
            return 1;
        }
    }

    /// <summary>
    /// Process.GetProcessById throws ArgumentException when no process has that id, which is
    /// treated as the process having already exited. The timeout becomes whole milliseconds, so two
    /// minutes gives 120000.
    /// </summary>
    private static void WaitForProcessExit(int pid, TimeSpan timeout)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            if (!process.WaitForExit((int)timeout.TotalMilliseconds))
                throw new System.TimeoutException("Приложение LOCUST не завершилось вовремя.");
        }
        catch (ArgumentException)
        {
            // Process already exited.
        }
    }

    /// <summary>
    /// Rewrites the service's registered binary path with sc config so the service runs the newly
    /// copied executable. It skips with a log entry when the name is blank or the executable is
    /// missing.
    /// </summary>
    private static void EnsureServiceImagePath(string serviceName, string serviceExe)
    {
        if (string.IsNullOrWhiteSpace(serviceName) || !File.Exists(serviceExe))
        {
            UpdaterDiagnosticLog.Write("SERVICE_IMAGEPATH", $"skip exists={File.Exists(serviceExe)}");
            return;
        }

        var expected = Path.GetFullPath(serviceExe);
        // The path is quoted so a location with spaces, such as the default Program Files\LOCUST
        // VPN root, reaches sc.exe as one binPath value; sc.exe expects the space after
        // "binPath=".
        var quoted = $"\"{expected}\"";
        UpdaterDiagnosticLog.Write("SERVICE_IMAGEPATH", $"target={expected}");
        Console.WriteLine($"SERVICE_IMAGEPATH; Target={expected}");
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = "sc.exe",
            Arguments = $"config \"{serviceName}\" binPath= {quoted}",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("Failed to start sc.exe for service ImagePath.");
        // Both streams are read to the end before waiting, and then the process is waited on for
        // up to 30 seconds.
        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit(30_000);
        UpdaterDiagnosticLog.Write(
            "SERVICE_IMAGEPATH",
            $"exit={process.ExitCode} out={TruncateLog(stdout)} err={TruncateLog(stderr)}");
        // A non-zero exit from sc.exe throws, and inside Main that leads to the rollback path.
        if (process.ExitCode != 0)
            throw new InvalidOperationException("Не удалось обновить путь службы AppTunnel Service (sc config).");
        Console.WriteLine("SERVICE_IMAGEPATH_UPDATED");
    }

    /// <summary>
    /// Flattens CR and LF to spaces, trims, and keeps at most 160 characters; a 200-character
    /// output keeps its first 160, and blank output becomes an empty string.
    /// </summary>
    private static string TruncateLog(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        var compact = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return compact.Length <= 160 ? compact : compact[..160];
    }

    /// <summary>
    /// A failed status query is logged and rethrown, while a failed CanStop read is logged and
    /// tolerated as false. canStop is only logged and never decides anything. Stopped returns at
    /// once, and StopPending skips the Stop request and only waits. A wait timeout is logged and
    /// rethrown.
    /// </summary>
    private static void StopService(string name, TimeSpan timeout)
    {
        UpdaterDiagnosticLog.Write("SERVICE_QUERY", $"name={name}");
        using var controller = new ServiceController(name);
        ServiceControllerStatus status;
        bool canStop;
        try
        {
            status = controller.Status;
        }
        catch (Exception ex)
        {
            UpdaterDiagnosticLog.WriteException("SERVICE_QUERY", ex);
            throw;
        }

        canStop = false;
        try
        {
            canStop = controller.CanStop;
        }
        catch (Exception ex)
        {
            UpdaterDiagnosticLog.WriteException("SERVICE_CAN_STOP", ex);
        }

        UpdaterDiagnosticLog.Write("SERVICE_STATUS", $"status={status} canStop={canStop}");
        if (status == ServiceControllerStatus.Stopped)
        {
            UpdaterDiagnosticLog.Write("SERVICE_STOPPED", "alreadyStopped=true");
            return;
        }

        if (status is not ServiceControllerStatus.StopPending)
        {
            UpdaterDiagnosticLog.Write("SERVICE_STOP_REQUEST", $"name={name}");
            try
            {
                controller.Stop();
                UpdaterDiagnosticLog.Write("SERVICE_STOP_REQUEST_PASS", $"name={name}");
            }
            catch (Exception ex)
            {
                UpdaterDiagnosticLog.WriteException("SERVICE_STOP_REQUEST", ex);
                throw;
            }
        }
        else
            UpdaterDiagnosticLog.Write("SERVICE_STOP_REQUEST", "alreadyStopPending=true");

        UpdaterDiagnosticLog.Write("SERVICE_WAIT_STOPPED", $"timeoutSec={(int)timeout.TotalSeconds}");
        try
        {
            controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            UpdaterDiagnosticLog.Write("SERVICE_STOPPED", $"name={name}");
        }
        catch (Exception ex)
        {
            UpdaterDiagnosticLog.WriteException("SERVICE_WAIT_STOPPED", ex);
            throw;
        }
    }

    /// <summary>
    /// Running returns at once, StartPending only waits, and any other state sends Start before
    /// waiting. A timeout from WaitForStatus propagates to the caller.
    /// </summary>
    private static void StartService(string name, TimeSpan timeout)
    {
        using var controller = new ServiceController(name);
        if (controller.Status == ServiceControllerStatus.Running)
            return;
        if (controller.Status != ServiceControllerStatus.StartPending)
            controller.Start();
        controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
    }

    /// <summary>
    /// Uses shell execution with the app's own folder as the working directory; the started process
    /// is neither awaited nor tracked.
    /// </summary>
    private static void LaunchApp(string appExe)
    {
        if (!File.Exists(appExe))
            throw new FileNotFoundException("AppTunnel.App.exe не найден после обновления.", appExe);

        Process.Start(new ProcessStartInfo
        {
            FileName = appExe,
            WorkingDirectory = Path.GetDirectoryName(appExe),
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Copies a single file into the backup, creating its parent folder first and overwriting any
    /// copy already there; a missing source is silently skipped.
    /// </summary>
    private static void BackupFileIfExists(string sourceFile, string backupFile)
    {
        if (!File.Exists(sourceFile))
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(backupFile)!);
        File.Copy(sourceFile, backupFile, overwrite: true);
    }
}

/// <summary>
/// Holds the validated arguments; paths are stored as full paths, and the service name is stored
/// trimmed and checked by ValidateServiceName.
/// </summary>
internal sealed class UpdateArgs
{
    public required string PackageDir { get; init; }
    public required string InstallRoot { get; init; }
    public required string ServiceName { get; init; }
    public int? WaitPid { get; init; }

    /// <summary>
    /// Each flag takes the next token as its value. Unknown tokens and a flag with no following
    /// token are ignored, and a repeated flag keeps its last value. For --wait-pid the value token
    /// is consumed before TryParse runs, so "--wait-pid abc" skips "abc" and leaves the pid unset.
    /// </summary>
    public static UpdateArgs Parse(string[] args)
    {
        string? packageDir = null;
        string? installRoot = null;
        string? serviceName = null;
        int? waitPid = null;

        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--package" && i + 1 < args.Length)
                packageDir = args[++i];
            else if (args[i] == "--install-root" && i + 1 < args.Length)
                installRoot = args[++i];
            else if (args[i] == "--service-name" && i + 1 < args.Length)
                serviceName = args[++i];
            else if (args[i] == "--wait-pid" && i + 1 < args.Length && int.TryParse(args[++i], out var pid))
                waitPid = pid;
        }

        // The package directory must already exist when the arguments are parsed, and no default
        // is supplied for it.
        if (string.IsNullOrWhiteSpace(packageDir) || !Directory.Exists(packageDir))
            throw new ArgumentException("Требуется --package <extracted update directory>.");

        // With no --install-root, the root falls back to a LOCUST VPN folder under Program Files.
        if (string.IsNullOrWhiteSpace(installRoot))
            installRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "LOCUST VPN");

        serviceName = string.IsNullOrWhiteSpace(serviceName) ? Program.DefaultServiceName : serviceName.Trim();
        ValidateServiceName(serviceName);

        return new UpdateArgs
        {
            PackageDir = Path.GetFullPath(packageDir),
            InstallRoot = Path.GetFullPath(installRoot),
            ServiceName = serviceName,
            WaitPid = waitPid
        };
    }

    /// <summary>
    /// Rejects names shorter than 1 or longer than 256 characters, and names containing a double
    /// quote, slash, backslash, angle bracket or pipe. Excluding the quote keeps the name from
    /// breaking out of the quoted argument given to sc config.
    /// </summary>
    internal static void ValidateServiceName(string serviceName)
    {
        if (serviceName.Length is < 1 or > 256)
            throw new ArgumentException("Некорректное имя службы Windows.");
        foreach (var c in serviceName)
        {
            if (c is '"' or '/' or '<' or '>' or '\\' or '|')
                throw new ArgumentException("Некорректное имя службы Windows.");
        }
    }
}

/// <summary>
/// Machine-wide updater diagnostics for elevated runs (ProgramData\LOCUST VPN\logs\updater.log).
/// </summary>
internal static class UpdaterDiagnosticLog
{
    /// <summary>
    /// One lock serializes both the lazy path setup and every append to the log file.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Stays null until EnsurePath first succeeds; after that it is never changed.
    /// </summary>
    private static string? _path;

    /// <summary>
    /// Unlike Write and WriteException, reading LogPath lets a failure from EnsurePath, such as an
    /// unwritable directory, propagate to the caller.
    /// </summary>
    public static string LogPath
    {
        get
        {
            EnsurePath();
            return _path!;
        }
    }

    /// <summary>
    /// Writes one line: the UTC stamp, then STAGE=stage, then the sanitized detail when one is
    /// given. Any exception, including one from path setup, is swallowed.
    /// </summary>
    public static void Write(string stage, string? detail = null)
    {
        try
        {
            EnsurePath();
            var line = string.IsNullOrEmpty(detail)
                ? $"{UtcStamp()} STAGE={stage}"
                : $"{UtcStamp()} STAGE={stage} {Sanitize(detail)}";
            AppendLine(line);
        }
        catch
        {
            // ignore logging failures
        }
    }

    /// <summary>
    /// Records the exception type, HResult as eight uppercase hex digits (-2147024891 becomes
    /// 80070005), any Win32 native code from the inner chain, and the sanitized outer message.
    /// Inner exception messages and stack traces are not written.
    /// </summary>
    public static void WriteException(string stage, Exception ex)
    {
        try
        {
            EnsurePath();
            var sb = new StringBuilder();
            sb.Append(UtcStamp());
            sb.Append(" STAGE=").Append(stage);
            sb.Append(" RESULT=FAIL");
            sb.Append(" ExceptionType=").Append(ex.GetType().FullName);
            sb.Append(" HResult=0x").Append(ex.HResult.ToString("X8", CultureInfo.InvariantCulture));

            if (TryGetWin32Native(ex, out var native))
                sb.Append(" NativeErrorCode=").Append(native.ToString(CultureInfo.InvariantCulture));

            sb.Append(" Message=").Append(Sanitize(ex.Message));
            AppendLine(sb.ToString());
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Walks the InnerException chain and returns the first Win32Exception's NativeErrorCode. An
    /// InvalidOperationException wrapping a Win32Exception therefore reports the inner code, and
    /// with no match native stays 0.
    /// </summary>
    private static bool TryGetWin32Native(Exception ex, out int native)
    {
        native = 0;
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is System.ComponentModel.Win32Exception w32)
            {
                native = w32.NativeErrorCode;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Double-checked locking: the unlocked check skips the lock once the path is set, and the
    /// second check inside the lock stops two racing callers from both initializing it.
    /// </summary>
    private static void EnsurePath()
    {
        if (_path is not null)
            return;

        lock (Gate)
        {
            if (_path is not null)
                return;

            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "LOCUST VPN",
                "logs");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "updater.log");
        }
    }

    /// <summary>
    /// Opens, appends to and closes the file for each line under the lock, so lines from concurrent
    /// writers do not interleave.
    /// </summary>
    private static void AppendLine(string line)
    {
        lock (Gate)
            File.AppendAllText(_path!, line + Environment.NewLine, Encoding.UTF8);
    }

    /// <summary>
    /// Invariant culture keeps the stamp identical on every locale, with milliseconds and a
    /// trailing Z for UTC.
    /// </summary>
    private static string UtcStamp() =>
        DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// Replaces every control character except tab with a space so each entry stays on one line;
    /// "a\r\nb" becomes "a  b" with two spaces, and null or empty input gives an empty string.
    /// </summary>
    private static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (char.IsControl(chars[i]) && chars[i] != '\t')
                chars[i] = ' ';
        }

        return new string(chars);
    }
}
