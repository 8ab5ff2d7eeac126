using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace AppTunnel.Service.Runtime;

/// <summary>
/// Captures the default routes and DNS servers through WMI (root\StandardCimv2), so that a connect
/// proves it left the system's routing and DNS configuration unchanged (no TUN, no route edits).
/// </summary>
public sealed class WindowsNetworkConfigurationMonitor : INetworkConfigurationMonitor
{
    private const string Scope = @"root\StandardCimv2";
    private const string DefaultRouteQuery =
        "SELECT DestinationPrefix, NextHop, InterfaceIndex FROM MSFT_NetRoute " +
        "WHERE DestinationPrefix = '0.0.0.0/0' OR DestinationPrefix = '::/0'";
    private const string DnsServerQuery = "SELECT InterfaceIndex, ServerAddresses FROM MSFT_DNSClientServerAddress";

    private readonly ILogger<WindowsNetworkConfigurationMonitor> _logger;

    public WindowsNetworkConfigurationMonitor(ILogger<WindowsNetworkConfigurationMonitor> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    public Task<NetworkConfigurationSnapshot> CaptureAsync(CancellationToken cancellationToken = default)
        => Task.Run(Capture, cancellationToken);

    public void VerifyUnchanged(NetworkConfigurationSnapshot baseline, NetworkConfigurationSnapshot current)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(current);
        var routeDiffCount = CountDifferences(baseline.DefaultRoutes, current.DefaultRoutes);
        var dnsDiffCount = CountDifferences(baseline.DnsServers, current.DnsServers);
        if (routeDiffCount == 0 && dnsDiffCount == 0)
        {
            return;
        }

        _logger.LogError(
            "NETWORK_STATE_CHANGED; DefaultRouteDiffCount={RouteDiffCount}; DnsConfigDiffCount={DnsDiffCount}.",
            routeDiffCount,
            dnsDiffCount);
        throw new InvalidOperationException("Default route or DNS configuration changed during connect.");
    }

    private NetworkConfigurationSnapshot Capture()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Network configuration capture uses WMI and is Windows only.");
        }

        var routes = Query("DefaultRoutes", DefaultRouteQuery, DescribeRoute);
        var dnsServers = Query("DnsServers", DnsServerQuery, DescribeDnsServers);
        _logger.LogInformation(
            "NETWORK_CAPTURE; RouteCount={RouteCount}; DnsEntryCount={DnsEntryCount}.",
            routes.Count,
            dnsServers.Count);
        return new NetworkConfigurationSnapshot(routes, dnsServers);
    }

    private static IReadOnlyList<string> Query(string category, string query, Func<ManagementBaseObject, IEnumerable<string>> project)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(Scope, query);
            using var results = searcher.Get();
            var values = new List<string>();
            foreach (var item in results)
            {
                using (item)
                {
                    values.AddRange(project(item));
                }
            }

            values.Sort(StringComparer.OrdinalIgnoreCase);
            return values;
        }
        catch (ManagementException exception)
        {
            throw new NetworkManagementCaptureException(category, exception.ErrorCode, exception.HResult, exception);
        }
        catch (COMException exception)
        {
            throw new NetworkManagementCaptureException(category, ManagementStatus.Failed, exception.HResult, exception);
        }
    }

    private static IEnumerable<string> DescribeRoute(ManagementBaseObject route)
        => [$"{route["DestinationPrefix"]} via {route["NextHop"]} if={route["InterfaceIndex"]}"];

    private static IEnumerable<string> DescribeDnsServers(ManagementBaseObject entry)
    {
        var interfaceIndex = entry["InterfaceIndex"];
        return ((string[]?)entry["ServerAddresses"] ?? []).Select(address => $"if={interfaceIndex} {address}");
    }

    private static int CountDifferences(IReadOnlyList<string> first, IReadOnlyList<string> second)
        => first.Except(second, StringComparer.OrdinalIgnoreCase)
            .Concat(second.Except(first, StringComparer.OrdinalIgnoreCase))
            .Count();
}

/// <summary>
/// A WMI query of the network baseline failed; carries the WMI status and HRESULT, no query output.
/// </summary>
public sealed class NetworkManagementCaptureException : Exception
{
    public NetworkManagementCaptureException(
        string category,
        ManagementStatus managementStatus,
        int nativeHResult,
        Exception? innerException = null)
        : base($"The {category} network configuration query failed.", innerException)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(category);
        Category = category;
        ManagementStatus = managementStatus;
        NativeHResult = nativeHResult;
    }

    public string Category { get; }

    public ManagementStatus ManagementStatus { get; }

    public int NativeHResult { get; }
}
