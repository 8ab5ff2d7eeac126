/*
 * Routes selected applications through a callout driver and Windows Filtering Platform filters,
 * rather than an external process. StartAsync calls CleanupStaleObjects and VerifyNoFilters, then
 * resolves one application ID per distinct path. It starts and configures the driver, opens a WFP
 * session, and accepts the result only if exactly four TCP filters exist per application.
 * StopAsync disposes the session, verifies that no filters remain and calls StopIfOwnedAsync.
 * IsRunning requires both a held session and a running driver.
 */
using AppTunnel.Core;
using AppTunnel.Infrastructure;
using AppTunnel.Infrastructure.Logging;
using Microsoft.Extensions.Logging;

namespace AppTunnel.Service.Runtime.Interception;

/// <summary>
/// WFP path: callout driver plus per-application APP_ID/TCP filters.
/// </summary>
public sealed class WfpCalloutInterceptionEngine : ITrafficInterceptionEngine
{
    public const int TransparentProxyPort = 57892;

    private readonly IDriverRuntime _driver;
    private readonly IWfpRuntime _wfp;
    private readonly ILogger<WfpCalloutInterceptionEngine> _logger;
    private IWfpRuntimeSession? _session;
    private int _filterCount;
    private IReadOnlyList<string> _applicationIds = Array.Empty<string>();

    public WfpCalloutInterceptionEngine(
        IDriverRuntime driver,
        IWfpRuntime wfp,
        ILogger<WfpCalloutInterceptionEngine> logger)
    {
        _driver = driver;
        _wfp = wfp;
        _logger = logger;
    }

    public string EngineName => "WfpCallout";

    public TrafficInterceptionEngineKind Kind => TrafficInterceptionEngineKind.WfpCallout;

    public bool RequiresWfpCalloutDriver => true;

    /// <summary>
    /// False once the driver stops, even while a session is still held.
    /// </summary>
    public bool IsRunning => _session is not null && _driver.IsRunning;

    public int ActiveRuleCount => _filterCount;

    public async Task StartAsync(TrafficInterceptionStartRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The guard checks the session field rather than IsRunning, so a held session blocks a
        // second start even if the driver has stopped, until StopAsync or CleanupStaleAsync clears
        // it.
        if (_session is not null)
        {
            throw new InvalidOperationException("WFP interception session already active.");
        }

        ConnectAttemptLog.Write("INTERCEPTION_ENGINE_SELECT", "Engine=WfpCallout");

        _wfp.CleanupStaleObjects();
        _wfp.VerifyNoFilters();

        // Deduplicates by resolved ID case-insensitively, keeping first-seen order, so two paths
        // that resolve to the same ID produce one entry.
        var applicationIds = new List<string>(request.SelectedExecutablePaths.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in request.SelectedExecutablePaths)
        {
            var applicationId = _wfp.ResolveApplicationId(path);
            if (seen.Add(applicationId))
            {
                applicationIds.Add(applicationId);
            }
        }

        if (applicationIds.Count == 0)
        {
            throw new InvalidOperationException("No WFP application IDs resolved.");
        }

        await _driver.StartAsync(cancellationToken).ConfigureAwait(false);
        // Driver state is checked again after the start call; a start that returns normally but
        // leaves the driver not running fails here.
        if (!_driver.IsRunning)
        {
            throw new InvalidOperationException("WFP callout driver failed to start.");
        }

        await _driver.ConfigureProxyAsync(request.TransparentProxyProcessId, request.LocalSocksPort, cancellationToken).ConfigureAwait(false);

        // The session receives the original paths, not the deduplicated IDs.
        _session = _wfp.OpenSession(request.SelectedExecutablePaths);
        // Example: 3 distinct applications expect 12 filters. Each ID must own exactly 4 of them,
        // and every filter must use IP protocol 6, which is TCP.
        var expectedFilterCount = applicationIds.Count * 4;
        ConnectAttemptLog.Write(
            "WFP_APPLY_BEGIN",
            $"SelectedCount={request.SelectedExecutablePaths.Count}; ExpectedFilterCount={expectedFilterCount}");

        var committed = _wfp.EnumerateAndVerify(applicationIds);
        if (committed.Count != expectedFilterCount ||
            committed.Any(f => f.IpProtocol != 6) ||
            applicationIds.Any(id => committed.Count(f => string.Equals(f.ApplicationId, id, StringComparison.OrdinalIgnoreCase)) != 4))
        {
            // _session is already set at this point, so StartAsync cannot be retried until
            // StopAsync releases the session and driver.
            throw new InvalidOperationException("Committed filters did not match the expected multi-app APP_ID/TCP set.");
        }

        _applicationIds = applicationIds;
        _filterCount = committed.Count;
        ConnectAttemptLog.Write("WFP_APPLY_PASS", $"CommittedFilterCount={_filterCount}; AppCount={applicationIds.Count}");
        ConnectAttemptLog.Write("INTERCEPTION_RULES_READY", $"RuleCount={_filterCount}");
        _logger.LogInformation(
            "ROUTING_ACTIVE; Engine=WfpCallout; CommittedFilterCount={Count}; AppCount={AppCount}.",
            _filterCount,
            applicationIds.Count);
    }

    /// <summary>
    /// Every teardown step runs even if an earlier one failed. The first exception is kept and
    /// rethrown at the end, so the pass entry is logged only when no step threw.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ConnectAttemptLog.Write("INTERCEPTION_STOP_BEGIN", "Engine=WfpCallout");

        Exception? firstError = null;
        try
        {
            _session?.Dispose();
        }
        catch (Exception ex)
        {
            firstError = ex;
        }
        finally
        {
            _session = null;
            _filterCount = 0;
            _applicationIds = Array.Empty<string>();
        }

        try
        {
            _wfp.VerifyNoFilters();
        }
        catch (Exception)
        {
            try
            {
                _wfp.CleanupStaleObjects();
                _wfp.VerifyNoFilters();
            }
            catch (Exception cleanupEx)
            {
                firstError ??= cleanupEx;
            }
        }

        try
        {
            await _driver.StopIfOwnedAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception driverEx)
        {
            firstError ??= driverEx;
        }

        if (firstError is not null)
        {
            throw firstError;
        }

        ConnectAttemptLog.Write("INTERCEPTION_STOP_PASS", "Engine=WfpCallout");
    }

    /// <summary>
    /// Any failure here propagates immediately, leaving the later steps undone and the fields
    /// unchanged.
    /// </summary>
    public async Task CleanupStaleAsync(CancellationToken cancellationToken)
    {
        _wfp.CleanupStaleObjects();
        _wfp.VerifyNoFilters();
        await _driver.CleanupStaleAsync(cancellationToken).ConfigureAwait(false);
        _session = null;
        _filterCount = 0;
    }
}
