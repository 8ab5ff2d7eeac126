/*
 * Adapts the WfpControl library to IWfpRuntime: it resolves application IDs, opens a dynamic WFP
 * session limited to selected executables, removes leftover objects and inspects committed
 * filters. The single-item overloads wrap their argument in a one-element list and delegate to the
 * list versions.
 */
using AppTunnel.WfpControl;
using System.Linq;

namespace AppTunnel.Service.Runtime;

public sealed class WindowsWfpRuntime : IWfpRuntime
{
    public string ResolveApplicationId(string executablePath)
    {
        return WfpApplicationIdResolver.Resolve(executablePath);
    }

    public IReadOnlyList<string> CleanupStaleObjects()
    {
        return DynamicWfpSession.CleanupKnownObjects();
    }

    public IWfpRuntimeSession OpenSession(string executablePath)
    {
        return OpenSession([executablePath]);
    }

    public IWfpRuntimeSession OpenSession(IReadOnlyList<string> executablePaths)
    {
        // If configuring the selected applications throws, the just-opened session is disposed
        // before rethrowing. The caller therefore never receives, or has to dispose, a
        // half-configured session.
        var session = DynamicWfpSession.Open();
        try
        {
            session.ConfigureSelectedApplications(executablePaths);
            return new WindowsWfpRuntimeSession(session);
        }
        catch
        {
            session.Dispose();
            throw;
        }
    }

    public IReadOnlyList<CommittedWfpFilter> EnumerateAndVerify(string expectedApplicationId)
    {
        return EnumerateAndVerify([expectedApplicationId]);
    }

    public IReadOnlyList<CommittedWfpFilter> EnumerateAndVerify(IReadOnlyList<string> expectedApplicationIds)
    {
        // Copies each inspected filter field by field into a CommittedWfpFilter and materializes
        // the result as an array.
        return WfpCommittedFilterInspector.EnumerateAndVerifyApplications(expectedApplicationIds)
            .Select(filter => new CommittedWfpFilter(
                filter.FilterKey,
                filter.ProviderKey,
                filter.SublayerKey,
                filter.LayerKey,
                filter.ActionType,
                filter.CalloutKey,
                filter.Flags,
                filter.ApplicationId,
                filter.IpProtocol))
            .ToArray();
    }

    public void VerifyNoFilters()
    {
        // Throws when any AppTunnel filter is still committed and reports how many were found;
        // only a count of zero passes.
        var filters = WfpCommittedFilterInspector.EnumerateAppTunnelFilters();
        if (filters.Count != 0)
        {
            throw new InvalidOperationException($"Expected zero AppTunnel filters, found {filters.Count}.");
        }
    }

    /// <summary>
    /// Exposes only Dispose, so holders of the session can close it but cannot reconfigure it.
    /// </summary>
    private sealed class WindowsWfpRuntimeSession : IWfpRuntimeSession
    {
        private readonly DynamicWfpSession _session;

        public WindowsWfpRuntimeSession(DynamicWfpSession session)
        {
            _session = session;
        }

        public void Dispose()
        {
            _session.Dispose();
        }
    }
}
