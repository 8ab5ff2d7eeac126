using System.Collections.Concurrent;
using System.Diagnostics;
using AppTunnel.Service.Runtime;
using AppTunnel.Service.Runtime.Interception;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace AppTunnel.Service.Tests;

/// <summary>Child process supervision, the ProxyBridge CLI start and orphan cleanup with small real children (/bin/sh, a copy of sleep).</summary>
public sealed class RuntimeProcessTests : IDisposable
{
    /// <summary>
    /// The first test's ready predicate matches only the listen part, so the text before it can
    /// change without breaking that test.
    /// </summary>
    private const string ReadyLine = "TransparentProxy ready; listen=127.0.0.1/[::1]:57892";
    private readonly string _directory = Directory.CreateTempSubdirectory("apptunnel-process-").FullName;
    private readonly WindowsJobObject _job = new();
    private readonly LineLogger _logger = new();

    public void Dispose()
    {
        _job.Dispose();
        Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public async Task ChildIsReadyAfterItsReadyLineAndItsSecretsNeverReachTheLog()
    {
        // "s3cret-pass" is registered as a secret, and every captured line must show it only as
        // ***.
        using var child = new SupervisedChildProcess(_job, _logger, "TransparentProxy", ["s3cret-pass"], line => line.Contains("listen=127.0.0.1/[::1]:57892"));
        var unexpectedExits = 0;
        child.ExitedUnexpectedly += (_, _) => unexpectedExits++;

        // The script writes output to stdout, then stderr, then the ready line. "exec sleep 30"
        // keeps the same process alive, so IsRunning stays true until StopAsync.
        child.Start("/bin/sh", _directory, ["-c", $"echo 'upstream user:s3cret-pass@host'; echo >&2 'auth s3cret-pass'; echo '{ReadyLine}'; exec sleep 30"]);
        await child.WaitForReadyOutputAsync(TimeSpan.FromSeconds(10), CancellationToken.None);

        Assert.True(child.IsRunning);
        Assert.Contains(_logger.Lines, line => line.Contains("upstream user:***@host"));
        // The stderr line may be logged after the ready wait has returned, so this waits for it
        // instead of asserting at once.
        await WaitUntilAsync(() => _logger.Lines.Any(line => line.Contains("auth ***")));
        Assert.DoesNotContain(_logger.Lines, line => line.Contains("s3cret-pass"));

        await child.StopAsync(CancellationToken.None);
        Assert.False(child.IsRunning);
        // A stop requested through StopAsync must not raise ExitedUnexpectedly.
        Assert.Equal(0, unexpectedExits);
    }

    [Fact]
    public async Task ChildThatExitsBeforeItsReadyLineFailsTheWaitAndIsReportedAsUnexpected()
    {
        using var child = new SupervisedChildProcess(_job, _logger, "TransparentProxy", [], line => line.Contains(ReadyLine));
        var exited = new TaskCompletionSource();
        child.ExitedUnexpectedly += (_, _) => exited.TrySetResult();

        // Exits with code 3 without ever printing the ready line.
        child.Start("/bin/sh", _directory, ["-c", "echo 'bind failed'; exit 3"]);

        await Assert.ThrowsAsync<InvalidOperationException>(() => child.WaitForReadyOutputAsync(TimeSpan.FromSeconds(10), CancellationToken.None));
        await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(child.IsRunning);
    }

    [Fact]
    public void OrphanCleanupEndsOnlyTheProcessOfTheExactExecutablePath()
    {
        // Both copies have the leaf name "mihomo", so only the full path tells them apart.
        var bundled = CopySleep("bundled");
        var elsewhere = CopySleep("elsewhere");
        using var orphan = Process.Start(bundled, "30");
        using var stranger = Process.Start(elsewhere, "30");
        try
        {
            OrphanProcessCleaner.CleanupMihomo(bundled);

            Assert.True(orphan.WaitForExit(5000));
            Assert.False(stranger.HasExited);
        }
        finally
        {
            stranger.Kill();
            orphan.Kill();
        }
    }

    [Fact]
    public async Task ProxyBridgeStartCancelledWhileTheCliSettlesStopsTheCliAndRemovesItsProfile()
    {
        var paths = new RuntimeExecutablePaths();
        var workDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LOCUST VPN", "proxybridge", "locust-owned");
        var started = paths.ProxyBridgeCliExecutable + ".started";
        // The fake CLI creates a marker file next to itself and then stays alive. That lets the
        // test cancel while StartAsync is still waiting on a running CLI.
        await File.WriteAllTextAsync(paths.ProxyBridgeCliExecutable, "#!/bin/sh\ntouch \"$0.started\"\nexec sleep 30\n");
        File.SetUnixFileMode(paths.ProxyBridgeCliExecutable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var engine = new ProxyBridgeInterceptionEngine(paths, NullLogger<ProxyBridgeInterceptionEngine>.Instance);
        using var cancel = new CancellationTokenSource();
        try
        {
            var start = engine.StartAsync(new TrafficInterceptionStartRequest(["/opt/app/app.exe"], 57892, Environment.ProcessId), cancel.Token);
            // Cancelling only after the marker exists means cancellation lands after the CLI has
            // launched.
            await WaitUntilAsync(() => File.Exists(started));
            cancel.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => start);

            Assert.False(engine.IsRunning);
            // A cancelled start must leave no profile file in the work directory.
            Assert.Empty(Directory.EnumerateFiles(workDirectory, $"{ProxyBridgeInterceptionEngine.ProfileFilePrefix}*"));
        }
        finally
        {
            // Runs again on failure paths so the fake CLI is not left running.
            await engine.StopAsync(CancellationToken.None);
            File.Delete(paths.ProxyBridgeCliExecutable);
            File.Delete(started);
        }
    }

    private string CopySleep(string folder)
    {
        // Each copy sits in its own folder under _directory. The files get read and execute
        // permissions but no write permission.
        var path = Path.Combine(_directory, folder, "mihomo");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Copy("/bin/sleep", path);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        return path;
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls for at most 100 × 50 ms, about 5 s. On timeout it returns quietly and the caller's
        // next assertion reports the failure.
        for (var attempt = 0; attempt < 100 && !condition(); attempt++)
        {
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Records every formatted message. Lines is a ConcurrentQueue because tests read it while the
    /// child's output is still being logged.
    /// </summary>
    private sealed class LineLogger : ILogger
    {
        public ConcurrentQueue<string> Lines { get; } = new();

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => Lines.Enqueue(formatter(state, exception));
    }
}
