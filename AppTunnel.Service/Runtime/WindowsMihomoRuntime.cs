using System.Net.Http;
using System.Net.Sockets;

namespace AppTunnel.Service.Runtime;

public sealed class WindowsMihomoRuntime : IMihomoRuntime, IDisposable
{
    private readonly RuntimeExecutablePaths _paths;
    private readonly WindowsJobObject _job;
    private readonly Microsoft.Extensions.Logging.ILogger<WindowsMihomoRuntime> _logger;
    private SupervisedChildProcess? _process;

    public WindowsMihomoRuntime(
        RuntimeExecutablePaths paths,
        WindowsJobObject job,
        Microsoft.Extensions.Logging.ILogger<WindowsMihomoRuntime> logger)
    {
        _paths = paths;
        _job = job;
        _logger = logger;
    }

    public event EventHandler? ExitedUnexpectedly;
    public bool IsRunning => _process?.IsRunning == true;

    public async Task StartAsync(RuntimeConfigLease config, Core.Models.ServerConnection server, CancellationToken cancellationToken)
    {
        if (_process is not null)
        {
            throw new InvalidOperationException("mihomo is already owned by this service.");
        }

        // The server's username and password go to the supervisor together with the job and
        // logger. The last argument, an output-line predicate, is null, because readiness is
        // polled instead.
        var process = new SupervisedChildProcess(
            _job,
            _logger,
            "mihomo",
            [server.Username, server.Password],
            null);
        process.ExitedUnexpectedly += OnExitedUnexpectedly;
        // Stored before Start so that StopAsync in the catch block can find and tear down a partly
        // started process.
        _process = process;

        try
        {
            RuntimeStageDiagnostics.Run(
                _logger,
                RuntimeDiagnosticStage.CONNECT_START_MIHOMO,
                "SupervisedChildProcess.Start",
                () => process.Start(
                    _paths.MihomoExecutable,
                    config.RuntimeDirectory,
                    ["-d", config.RuntimeDirectory, "-f", config.ConfigPath]),
                _paths.MihomoExecutable);
            await RuntimeStageDiagnostics.RunAsync(
                _logger,
                RuntimeDiagnosticStage.CONNECT_WAIT_MIHOMO,
                "WindowsMihomoRuntime.WaitForReadinessAsync",
                () => WaitForReadinessAsync(process, cancellationToken),
                "SOCKS=127.0.0.1:57891; Controller=127.0.0.1:33332").ConfigureAwait(false);
        }
        catch
        {
            // Uses CancellationToken.None so that cleanup still runs when the failure was the
            // caller's own cancellation. The original exception is then rethrown.
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Interlocked.Exchange takes ownership atomically, so repeated or concurrent StopAsync
        // calls stop and dispose the process at most once.
        var process = Interlocked.Exchange(ref _process, null);
        if (process is null)
        {
            return;
        }

        // Unsubscribing first means an exit event raised during this deliberate stop no longer
        // reaches this runtime's listeners.
        process.ExitedUnexpectedly -= OnExitedUnexpectedly;
        await process.StopAsync(cancellationToken).ConfigureAwait(false);
        process.Dispose();
    }

    public async Task CleanupOrphansAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await StopAsync(cancellationToken).ConfigureAwait(false);
        // Runs only after this instance's own child is stopped, and hands the executable path to
        // OrphanProcessCleaner.
        OrphanProcessCleaner.CleanupMihomo(_paths.MihomoExecutable);
    }

    public void Dispose()
    {
        _process?.Dispose();
        _process = null;
    }

    private static async Task WaitForReadinessAsync(SupervisedChildProcess process, CancellationToken cancellationToken)
    {
        // Polls for at most about 15 seconds. Each round checks that the child is alive, then the
        // controller, then SOCKS, with a 200 ms pause between rounds. The SOCKS probe runs only
        // once the controller answers.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!process.IsRunning)
            {
                throw new InvalidOperationException("mihomo exited during startup.");
            }

            if (await IsControllerReadyAsync(cancellationToken).ConfigureAwait(false)
                && await IsSocksReadyAsync(cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
        }

        throw new TimeoutException("mihomo local listeners did not become ready.");
    }

    private static async Task<bool> IsControllerReadyAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Each probe uses a new client with a 400 ms timeout. A cancelled caller token also
            // ends in false here, and the loop's next cancellation check or Task.Delay then
            // throws.
            using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(400) };
            using var response = await client.GetAsync(
                "http://127.0.0.1:33332/version",
                cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    private static async Task<bool> IsSocksReadyAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var client = new TcpClient();
            // WaitAsync caps the connect at 400 ms. A refused connection (SocketException) or
            // hitting the cap (TimeoutException) gives false.
            await client.ConnectAsync("127.0.0.1", 57891, cancellationToken)
                .AsTask()
                .WaitAsync(TimeSpan.FromMilliseconds(400), cancellationToken)
                .ConfigureAwait(false);
            return client.Connected;
        }
        catch (Exception ex) when (ex is SocketException or TimeoutException)
        {
            return false;
        }
    }

    private void OnExitedUnexpectedly(object? sender, EventArgs eventArgs)
    {
        ExitedUnexpectedly?.Invoke(this, EventArgs.Empty);
    }
}
