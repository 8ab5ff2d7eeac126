/*
 * Runs a one-shot console check that the network configuration holds still. It captures the
 * default routes and DNS servers twice, two seconds apart, and counts the entries found in only
 * one of the two captures. Results go to stdout as key=value lines, and failures go to stderr with
 * a fixed message. The exit code is 0 only when both difference counts are zero; any change or any
 * exception gives 1.
 */
using AppTunnel.Service.Runtime;
using Microsoft.Extensions.Logging;

namespace AppTunnel.Service;

internal static class NetworkBaselineCheckCommand
{
    internal const string Argument = "--stage3-baseline-check";

    /// <summary>
    /// Matches only when the flag is the sole argument, compared case-insensitively; with any extra
    /// argument this returns false.
    /// </summary>
    public static bool IsRequested(string[] args) =>
        args.Length == 1 &&
        string.Equals(args[0], Argument, StringComparison.OrdinalIgnoreCase);

    public static async Task<int> RunAsync()
    {
        using var loggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(
            static builder =>
            {
                builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Information);
                builder.AddSimpleConsole(options =>
                {
                    options.SingleLine = true;
                    options.TimestampFormat = "HH:mm:ss ";
                });
            });
        var monitor = new WindowsNetworkConfigurationMonitor(
            loggerFactory.CreateLogger<WindowsNetworkConfigurationMonitor>());
        try
        {
            var first = await monitor.CaptureAsync().ConfigureAwait(false);
            await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            var second = await monitor.CaptureAsync().ConfigureAwait(false);
            // Counts the symmetric difference case-insensitively, and Except works as a set, so
            // duplicates collapse. Example: first {A, B} and second {b, C} give 1 + 1 = 2.
            var routeDiffCount = first.DefaultRoutes
                .Except(second.DefaultRoutes, StringComparer.OrdinalIgnoreCase)
                .Concat(second.DefaultRoutes.Except(
                    first.DefaultRoutes,
                    StringComparer.OrdinalIgnoreCase))
                .Count();
            var dnsDiffCount = first.DnsServers
                .Except(second.DnsServers, StringComparer.OrdinalIgnoreCase)
                .Concat(second.DnsServers.Except(
                    first.DnsServers,
                    StringComparer.OrdinalIgnoreCase))
                .Count();
            Console.WriteLine("BASELINE_CAPTURE_OK");
            // The printed totals come from the first capture only, with duplicates included.
            Console.WriteLine($"RouteCount={first.DefaultRoutes.Count}");
            Console.WriteLine($"DnsEntryCount={first.DnsServers.Count}");
            Console.WriteLine($"DefaultRouteDiffCount={routeDiffCount}");
            Console.WriteLine($"DnsConfigDiffCount={dnsDiffCount}");
            return routeDiffCount == 0 && dnsDiffCount == 0 ? 0 : 1;
        }
        catch (NetworkManagementCaptureException exception)
        {
            Console.Error.WriteLine(
                "BASELINE_CAPTURE_FAILED; " +
                $"Category={exception.Category}; " +
                $"ManagementStatus={exception.ManagementStatus}; " +
                $"HRESULT=0x{exception.NativeHResult:X8}; " +
                $"SanitizedError={exception.Message}");
            return 1;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(
                "BASELINE_CAPTURE_FAILED; " +
                $"ExceptionType={exception.GetType().FullName}; " +
                $"HRESULT=0x{exception.HResult:X8}; " +
                "SanitizedError=The baseline capture operation failed.");
            return 1;
        }
    }
}
