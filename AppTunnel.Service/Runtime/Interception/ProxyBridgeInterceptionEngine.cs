/*
 * Runs an external CLI process that redirects traffic from chosen executables to a SOCKS5 listener
 * on loopback. StartAsync builds a JSON profile from the selected executable names and checks it
 * with AssertProfileHasNoUpstreamSecrets. It writes the profile and a sibling ".owned" marker into
 * a fixed folder under common application data. It then launches the CLI and treats the start as
 * successful if the process is still alive after a 1.5 second wait. StopAsync and
 * CleanupStaleAsync kill the process, delete profile files and reset the shared fields _process,
 * _profilePath and _ruleCount. StartAsync refuses to run while IsRunning is true.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using AppTunnel.Core;
using AppTunnel.Infrastructure;
using AppTunnel.Infrastructure.Logging;
using Microsoft.Extensions.Logging;

namespace AppTunnel.Service.Runtime.Interception;

/// <summary>
/// Production app-list backend. ProxyBridge redirects the selected processes to a local
/// SOCKS5 front-end on loopback. Upstream SOCKS credentials and IPs are never part of this profile.
/// </summary>
public sealed class ProxyBridgeInterceptionEngine : ITrafficInterceptionEngine
{
    /// <summary>
    /// Written as the content of each profile's ".owned" sidecar file, and also used as the last
    /// segment of the work directory path.
    /// </summary>
    public const string OwnershipMarker = "locust-owned";
    /// <summary>
    /// Every profile file name starts with this prefix; CleanupStaleAsync deletes only files
    /// matching this prefix followed by anything and ending in .pbprofile inside the work
    /// directory.
    /// </summary>
    public const string ProfileFilePrefix = "locust-pb-";
    /// <summary>
    /// Id given to the single SOCKS5 entry in the profile's ProxyConfigs array.
    /// </summary>
    public const int DefaultProxyConfigId = 1;

    private readonly RuntimeExecutablePaths _paths;
    private readonly ILogger<ProxyBridgeInterceptionEngine> _logger;
    /// <summary>
    /// Set by StartAsync and cleared by StopAsync and CleanupStaleAsync; IsRunning reads its
    /// HasExited state.
    /// </summary>
    private Process? _process;
    private string? _profilePath;
    /// <summary>
    /// Number of distinct normalized process names routed by the current run; it stays zero until
    /// StartAsync passes its startup check.
    /// </summary>
    private int _ruleCount;
    private string? _workDirectory;

    public ProxyBridgeInterceptionEngine(RuntimeExecutablePaths paths, ILogger<ProxyBridgeInterceptionEngine> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public string EngineName => "ProxyBridge";

    public TrafficInterceptionEngineKind Kind => TrafficInterceptionEngineKind.ProxyBridge;

    public bool RequiresWfpCalloutDriver => false;

    /// <summary>
    /// False when no process is held or the held process has exited, so a CLI that crashed after
    /// starting also reads as not running.
    /// </summary>
    public bool IsRunning => _process is { HasExited: false };

    public int ActiveRuleCount => _ruleCount;

    /// <summary>
    /// Each name becomes a DIRECT rule for all hosts, ports and both protocols, added to the
    /// generated profile before the PROXY rule.
    /// </summary>
    public static IReadOnlyList<string> DefaultDirectExclusions { get; } = new[]
    {
        "AppTunnel.Service.exe",
        "AppTunnel.TransparentProxy.exe",
        "AppTunnel.App.exe",
        "Locust.Updater.exe",
        "ProxyBridge_CLI.exe",
        "ProxyBridge.exe",
    };

    /// <summary>
    /// AssertProfileHasNoUpstreamSecrets rejects a profile whose text contains any of these
    /// strings, compared without regard to case.
    /// </summary>
    public static IReadOnlyList<string> ForbiddenUpstreamMarkers { get; } = new[]
    {
        "203.0.113.29",
        ":56417",
        "upstream.local.json",
        "proxybridge.prototype.local.json",
    };

    /// <summary>
    /// The profile must be validated and written before the CLI starts, because the CLI receives
    /// only the profile path. This throws if the engine is already running, if the bundled CLI is
    /// missing, or if no process name remains. If cancellation arrives during the startup wait, or
    /// the CLI exits early, StopAsync runs before the exception propagates, so the process and
    /// profile pair are cleaned up.
    /// </summary>
    public async Task StartAsync(TrafficInterceptionStartRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (IsRunning)
        {
            throw new InvalidOperationException("ProxyBridge interception already running.");
        }

        ConnectAttemptLog.Write("INTERCEPTION_ENGINE_SELECT", "Engine=ProxyBridge");

        var cliPath = _paths.ProxyBridgeCliExecutable;
        if (!File.Exists(cliPath))
        {
            throw new InvalidOperationException("Bundled ProxyBridge_CLI.exe is missing from the LOCUST install.");
        }

        // The directory is created if absent and recorded before the request is checked, so a
        // later throw still leaves it on disk.
        var workDirectory = ResolveOwnedWorkDirectory();
        Directory.CreateDirectory(workDirectory);
        _workDirectory = workDirectory;

        // Reduces each full path to its file name, adds .exe where missing, drops blanks and
        // removes case-insensitive duplicates; for example C:\A\Foo.EXE and D:\b\foo.exe collapse
        // to the single entry Foo.EXE, the first one seen.
        var processNames = request.SelectedExecutablePaths
            .Select(path => Path.GetFileName(path))
            .Select(NormalizeProcessName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (processNames.Length == 0)
        {
            throw new InvalidOperationException("No selected process names for ProxyBridge rules.");
        }

        ConnectAttemptLog.Write(
            "LOCAL_GATEWAY_FRONTEND_READY",
            $"ListenPort={request.LocalSocksPort}; FrontendPid={request.TransparentProxyProcessId}");

        var profileJson = BuildProductionProfileJson(processNames, "127.0.0.1", request.LocalSocksPort);
        AssertProfileHasNoUpstreamSecrets(profileJson);

        // A fresh GUID in N format (32 hex digits, no dashes) gives each run's profile a unique
        // name.
        _profilePath = Path.Combine(workDirectory, $"{ProfileFilePrefix}{Guid.NewGuid():N}.pbprofile");
        await File.WriteAllTextAsync(_profilePath, profileJson, cancellationToken).ConfigureAwait(false);
        // The sidecar sits next to the profile, so DeleteOwnedProfile can remove both using only
        // the profile path.
        await File.WriteAllTextAsync(_profilePath + ".owned", OwnershipMarker, cancellationToken).ConfigureAwait(false);

        ConnectAttemptLog.Write(
            "PROXYBRIDGE_PROFILE_READY",
            $"Profile={Path.GetFileName(_profilePath)}; SelectedCount={processNames.Length}");
        ConnectAttemptLog.Write("PROXYBRIDGE_START", $"Cli={Path.GetFileName(cliPath)}");

        // Output is redirected so the CLI's lines reach the logger; no console window is shown.
        var startInfo = new ProcessStartInfo
        {
            FileName = cliPath,
            WorkingDirectory = Path.GetDirectoryName(cliPath) ?? workDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each token separately, so a profile path containing spaces needs no
        // manual quoting.
        startInfo.ArgumentList.Add("--profile");
        startInfo.ArgumentList.Add(_profilePath);
        startInfo.ArgumentList.Add("--verbose");
        startInfo.ArgumentList.Add("1");

        // Process.Start returns null when no new process was started; that case is turned into an
        // exception.
        _process = Process.Start(startInfo) ?? throw new InvalidOperationException("Failed to start ProxyBridge_CLI.exe.");

        // The handlers are attached before BeginOutputReadLine and BeginErrorReadLine, so no
        // asynchronously read line is missed. Each non-blank line is cut to 240 characters; stdout
        // is logged at debug level and stderr as a warning.
        _process.OutputDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                _logger.LogDebug("ProxyBridge stdout: {Line}", Trim(e.Data));
            }
        };
        _process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                _logger.LogWarning("ProxyBridge stderr: {Line}", Trim(e.Data));
            }
        };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        try
        {
            // This fixed 1.5 second grace period is the only readiness check. If the CLI is still
            // alive afterwards, the start counts as successful.
            await Task.Delay(1500, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // CancellationToken.None keeps the cleanup from being cancelled by the token that just
            // fired; the original cancellation is then rethrown.
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }

        if (_process.HasExited)
        {
            // The exit code is read before StopAsync disposes the process object, because it
            // cannot be read after disposal.
            var code = _process.ExitCode;
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
            throw new InvalidOperationException($"ProxyBridge_CLI exited immediately (exit={code}).");
        }

        // Set only after the process survives the wait, so ActiveRuleCount stays 0 for failed
        // starts. It counts selected names, not the DIRECT exclusion rules.
        _ruleCount = processNames.Length;
        ConnectAttemptLog.Write("PROXYBRIDGE_READY", $"Pid={_process.Id}; RuleCount={_ruleCount}");
        ConnectAttemptLog.Write("INTERCEPTION_RULES_READY", $"RuleCount={_ruleCount}");
        _logger.LogInformation(
            "ROUTING_ACTIVE; Engine=ProxyBridge; Pid={Pid}; SelectedCount={Count}.",
            _process.Id,
            processNames.Length);
    }

    /// <summary>
    /// Kills the whole process tree, falls back to killing the single process, and waits up to 8
    /// seconds for it to exit. The finally block always disposes the process and deletes the
    /// profile pair. Kill, wait and dispose failures are swallowed; a cancelled token throws before
    /// any of this work starts.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ConnectAttemptLog.Write("INTERCEPTION_STOP_BEGIN", "Engine=ProxyBridge");

        try
        {
            var process = _process;
            if (process is { HasExited: false })
            {
                try
                {
                    _process.Kill(entireProcessTree: true);
                }
                catch
                {
                    try
                    {
                        _process.Kill();
                    }
                    catch
                    {
                        // Process may already be gone.
                    }
                }

                try
                {
                    _process.WaitForExit(8000);
                }
                catch
                {
                    // Best-effort.
                }
            }
        }
        finally
        {
            try
            {
                _process?.Dispose();
            }
            catch
            {
                // ignore
            }

            // Clearing these fields lets StartAsync run again and makes IsRunning false, whatever
            // the outcome of the kill.
            _process = null;
            DeleteOwnedProfile(_profilePath);
            _profilePath = null;
            _ruleCount = 0;
            ConnectAttemptLog.Write("INTERCEPTION_STOP_PASS", "Engine=ProxyBridge");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Matches CLI processes first by name and then by full image path against the bundled
    /// executable, so a same-named program elsewhere is left running. Each process object is
    /// disposed whether or not it matched.
    /// </summary>
    public Task CleanupStaleAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ConnectAttemptLog.Write("INTERCEPTION_STALE_CLEANUP", "Engine=ProxyBridge");

        var workDirectory = ResolveOwnedWorkDirectory();
        try
        {
            foreach (var process in Process.GetProcessesByName("ProxyBridge_CLI"))
            {
                try
                {
                    // Reading MainModule can throw for processes the service cannot inspect; the
                    // catch below skips such processes.
                    var path = process.MainModule?.FileName;
                    if (path is not null &&
                        string.Equals(Path.GetFullPath(path), Path.GetFullPath(_paths.ProxyBridgeCliExecutable), StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(5000);
                    }
                }
                catch
                {
                    // Best-effort stale cleanup.
                }
                finally
                {
                    try
                    {
                        process.Dispose();
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }
        catch
        {
            // ignore process enumeration errors
        }

        if (Directory.Exists(workDirectory))
        {
            // Deletes every matching profile and its sidecar, including one that belongs to a run
            // of this same instance.
            foreach (var profile in Directory.EnumerateFiles(workDirectory, $"{ProfileFilePrefix}*.pbprofile"))
            {
                DeleteOwnedProfile(profile);
            }
        }

        // Resets this instance's state as well, since a process it was tracking may have been
        // killed above.
        _process?.Dispose();
        _process = null;
        _profilePath = null;
        _ruleCount = 0;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Produces one DIRECT rule per default exclusion, then one TCP PROXY rule that names all
    /// selected processes joined with "; ", all pointing at a single socks5 entry with empty
    /// credentials. It throws if the host is blank or not loopback, or if the port is outside 1 to
    /// 65535. Example: names ["chrome", "Chrome.exe", "code"] give ProcessNames "chrome.exe;
    /// code.exe".
    /// </summary>
    public static string BuildProductionProfileJson(
        IReadOnlyList<string> processNames,
        string localSocksHost,
        int localSocksPort)
    {
        ArgumentNullException.ThrowIfNull(processNames);
        if (string.IsNullOrWhiteSpace(localSocksHost))
        {
            throw new ArgumentException("Local SOCKS host is required.", nameof(localSocksHost));
        }

        if (localSocksPort is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(localSocksPort));
        }

        if (!IsLoopbackHost(localSocksHost))
        {
            throw new InvalidOperationException("Production ProxyBridge profiles must target a loopback LOCUST front-end.");
        }

        // An empty list yields an empty ProcessNames string rather than an error; StartAsync
        // rejects an empty selection before calling here.
        var normalized = string.Join(
            "; ",
            processNames
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(NormalizeProcessName)
                .Distinct(StringComparer.OrdinalIgnoreCase));

        var rules = new List<object>();
        foreach (var exclusion in DefaultDirectExclusions)
        {
            rules.Add(new
            {
                ProcessNames = exclusion,
                TargetHosts = "*",
                TargetPorts = "*",
                Protocol = "BOTH",
                Action = "DIRECT",
                Enabled = true,
                Priority = 1,
            });
        }

        rules.Add(new
        {
            ProcessNames = normalized,
            TargetHosts = "*",
            TargetPorts = "*",
            Protocol = "TCP",
            Action = "PROXY",
            Enabled = true,
            Priority = 1,
        });

        // Both DnsViaProxy and LocalhostViaProxy are written as false. The port is written as a
        // string formatted with the invariant culture.
        var profile = new
        {
            Version = "1.0",
            DnsViaProxy = false,
            LocalhostViaProxy = false,
            ProxyConfigs = new[]
            {
                new
                {
                    Id = DefaultProxyConfigId,
                    Type = "socks5",
                    Host = localSocksHost.Trim(),
                    Port = localSocksPort.ToString(CultureInfo.InvariantCulture),
                    Username = string.Empty,
                    Password = string.Empty,
                },
            },
            Rules = rules,
        };

        return JsonSerializer.Serialize(profile, JsonOptions);
    }

    /// <summary>
    /// Runs two layers of checks. First a case-insensitive text scan for each forbidden marker,
    /// then a parse that requires the first ProxyConfigs entry to have a loopback Host and an empty
    /// or absent Username and Password. A missing ProxyConfigs property, an empty array or a
    /// missing Host throws from the JSON or LINQ calls rather than with these messages.
    /// </summary>
    public static void AssertProfileHasNoUpstreamSecrets(string profileJson)
    {
        if (string.IsNullOrWhiteSpace(profileJson))
        {
            throw new InvalidOperationException("ProxyBridge profile is empty.");
        }

        foreach (var marker in ForbiddenUpstreamMarkers)
        {
            if (profileJson.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("ProxyBridge profile contains a forbidden upstream marker.");
            }
        }

        using var document = JsonDocument.Parse(profileJson);
        var proxies = document.RootElement.GetProperty("ProxyConfigs").EnumerateArray().First();
        var host = proxies.GetProperty("Host").GetString() ?? string.Empty;
        // A JSON null credential is treated as empty, so it passes the credential check.
        var username = proxies.TryGetProperty("Username", out var u) ? u.GetString() ?? string.Empty : string.Empty;
        var password = proxies.TryGetProperty("Password", out var p) ? p.GetString() ?? string.Empty : string.Empty;

        if (!IsLoopbackHost(host))
        {
            throw new InvalidOperationException("ProxyBridge profile Host must be loopback for production.");
        }

        if (!string.IsNullOrEmpty(username) || !string.IsNullOrEmpty(password))
        {
            throw new InvalidOperationException("ProxyBridge profile must not contain SOCKS username/password.");
        }
    }

    /// <summary>
    /// Throws on null input. Example: " notepad " becomes "notepad.exe", while "App.EXE" is
    /// returned unchanged apart from trimming.
    /// </summary>
    public static string NormalizeProcessName(string name)
    {
        var trimmed = name.Trim();
        return trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : trimmed + ".exe";
    }

    /// <summary>
    /// Returns the same fixed path on every call, so StartAsync and CleanupStaleAsync share one
    /// work directory across runs and service restarts.
    /// </summary>
    private string ResolveOwnedWorkDirectory()
    {
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(programData, "LOCUST VPN", "proxybridge", OwnershipMarker);
    }

    /// <summary>
    /// Deletes the profile and then its ".owned" sidecar in separate try blocks, so a failure on
    /// one does not prevent removing the other. A null or empty path is ignored.
    /// </summary>
    private static void DeleteOwnedProfile(string? profilePath)
    {
        if (string.IsNullOrEmpty(profilePath))
        {
            return;
        }

        try
        {
            if (File.Exists(profilePath))
            {
                File.Delete(profilePath);
            }
        }
        catch
        {
            // Best-effort stale cleanup.
        }

        try
        {
            var ownedMarker = profilePath + ".owned";
            if (File.Exists(ownedMarker))
            {
                File.Delete(ownedMarker);
            }
        }
        catch
        {
            // ignore
        }
    }

    private static bool IsLoopbackHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        var trimmed = host.Trim();
        if (string.Equals(trimmed, "localhost", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, "127.0.0.1", StringComparison.Ordinal) ||
            string.Equals(trimmed, "::1", StringComparison.Ordinal))
        {
            return true;
        }

        return IPAddress.TryParse(trimmed, out var address) && IPAddress.IsLoopback(address);
    }

    /// <summary>
    /// Caps logged CLI lines at 240 characters; a 300-character line keeps only its first 240.
    /// </summary>
    private static string Trim(string value)
    {
        return value.Length <= 240 ? value : value[..240];
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
