using System.Reflection;
using AppTunnel.Core.Models;
using AppTunnel.Core.Tunnel;
using AppTunnel.Infrastructure.Logging;
using AppTunnel.Infrastructure.Processes;
using AppTunnel.Infrastructure.Settings;
using AppTunnel.Infrastructure.Tunnel;

namespace AppTunnel.Infrastructure.Tests;

/// <summary>
/// Each test gets its own temporary directory, removed on Dispose.
/// </summary>
public sealed class StorageAndConfigTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("apptunnel-infra-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void LoggerRedactsSecretsAndCredentialValues()
    {
        var logger = new FileAppLogger(Path.Combine(_directory, "logs"));
        logger.SetSecrets("s3cr3t-token");
        logger.Info("upstream token s3cr3t-token, password=hunter2 username: alice");

        var line = File.ReadAllText(Assert.Single(Directory.GetFiles(logger.DirectoryPath)));
        // Both "key=value" and "key: value" come out as "key: ***".
        Assert.Contains("[INFO] upstream token ***, password: *** username: ***", line);
        Assert.DoesNotContain("hunter2", line);
        // Empty and null secrets are ignored rather than masking everything.
        Assert.Equal("nothing secret", SecretRedactor.Redact("nothing secret", "", null!));
    }

    [Fact]
    public void ConnectAttemptLogWritesSanitizedStageLines()
    {
        var path = Path.Combine(_directory, "connect.log");
        // ConnectAttemptLog is static, so the path and attempt id set here are process-wide.
        ConnectAttemptLog.UsePath(path);
        ConnectAttemptLog.AttemptId = Guid.Empty;
        ConnectAttemptLog.Write("MIHOMO_START_BEGIN", "Authorization: Bearer abc.def\nnext");

        var line = File.ReadAllText(path);
        // The bearer credential becomes [REDACTED], the newline becomes a space, and the attempt
        // id uses the "N" format.
        Assert.Contains($"AttemptId={Guid.Empty:N} STAGE=MIHOMO_START_BEGIN [REDACTED] next", line);
        Assert.DoesNotContain("abc.def", line);
    }

    [Fact]
    public void SettingsRoundTripAndDefaultWhenMissing()
    {
        var store = new JsonUserSettingsStore(Path.Combine(_directory, "AppTunnel", "settings.json"));
        // A missing settings file loads as defaults.
        Assert.Null(store.Load().SelectedServerId);

        store.Save(new UserSettings
        {
            SelectedServerId = "es-live",
            VpnRoutingMode = VpnRoutingMode.FullDevice,
            Applications = [new SavedApplication { ExecutablePath = "/apps/a.exe", IsSelected = true }],
        });
        var loaded = store.Load();

        Assert.Equal("es-live", loaded.SelectedServerId);
        Assert.Equal(VpnRoutingMode.FullDevice, loaded.VpnRoutingMode);
        Assert.True(Assert.Single(loaded.Applications).IsSelected);
    }

    [Fact]
    public void MihomoConfigListensOnLoopbackAndUsesTheServer()
    {
        var path = Path.Combine(_directory, "runtime", "config.yaml");
        new MihomoLocalProxyConfigWriter().Write(path, new VpnServer
        {
            Id = "us-live",
            Name = "US",
            Host = "socks.example.net",
            Port = 1080,
            Username = "user",
            Password = "p\"w\\d\n#x",
        });

        var lines = File.ReadAllLines(path);
        // Fixed local ports; allow-lan false keeps the listener off other hosts.
        Assert.Contains("socks-port: 57891", lines);
        Assert.Contains("allow-lan: false", lines);
        Assert.Contains("external-controller: \"127.0.0.1:33332\"", lines);
        Assert.Contains("  enable: false", lines);
        Assert.Contains("    type: socks5", lines);
        Assert.Contains("    server: \"socks.example.net\"", lines);
        Assert.Contains("    port: 1080", lines);
        Assert.Contains("    username: \"user\"", lines);
        // Quote, backslash and newline are escaped inside double quotes, so "#" cannot start a
        // YAML comment.
        Assert.Contains("    password: \"p\\\"w\\\\d\\u000A#x\"", lines);
        Assert.Contains("  - MATCH,apptunnel-upstream", lines);
    }

    [Fact]
    public void MihomoConfigIsNotWrittenForAPlaceholderServer()
    {
        var path = Path.Combine(_directory, "config.yaml");
        var error = Assert.Throws<InvalidOperationException>(() => new MihomoLocalProxyConfigWriter().Write(
            path,
            new VpnServer { Id = "us-live", Name = "US", Host = "SERVER_IP", Port = 1080 }));

        Assert.Equal(ServerValidator.LocalSocks5FillMessage, error.Message);
        // Validation happens before the file is created.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void DisplayNameFallsBackFromFileToTitleToProcessName()
    {
        var executable = Path.Combine(_directory, "tool.exe");
        // A real assembly carries version information whose description is the assembly title.
        File.Copy(typeof(MihomoLocalProxyConfigWriter).Assembly.Location, executable);
        var title = typeof(MihomoLocalProxyConfigWriter).Assembly.GetCustomAttribute<AssemblyTitleAttribute>()!.Title;

        Assert.Equal(title, ApplicationDisplayName.Resolve(executable, "Window", "tool"));
        // A missing file falls back to the trimmed window title, and a blank title falls back to
        // the process name without ".exe".
        Assert.Equal("Window", ApplicationDisplayName.Resolve(Path.Combine(_directory, "gone.exe"), " Window ", "gone"));
        Assert.Equal("gone", ApplicationDisplayName.Resolve(null, " ", "gone.exe"));
    }

    [Fact]
    public void TryDescribeExecutableAcceptsOnlyExistingExe()
    {
        var catalog = new WindowsApplicationCatalog();
        var executable = Path.Combine(_directory, "plain.exe");
        var text = Path.Combine(_directory, "notes.txt");
        // The content is not a PE image; only the extension and existence decide, and the icon is
        // null.
        File.WriteAllText(executable, "not a PE file");
        File.WriteAllText(text, "text");

        var application = catalog.TryDescribeExecutable(executable);

        Assert.Equal(new RunningApplication("plain", "plain.exe", executable, 0, null!), application);
        Assert.Null(catalog.TryDescribeExecutable(text));
        Assert.Null(catalog.TryDescribeExecutable(Path.Combine(_directory, "missing.exe")));
    }
}
