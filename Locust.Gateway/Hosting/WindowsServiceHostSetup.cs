/*
 * Prepares the generic host to run either as a Windows service or as a plain process. Under a
 * service, CreateHostApplicationBuilderSettings first defaults the environment to Development if
 * none is set. It then sets the content root to the project directory when the executable sits
 * below a bin folder whose parent holds appsettings.json, and otherwise to the executable's own
 * directory. AddWindowsServiceHosting registers service lifetime under the fixed ServiceName.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace Locust.Gateway.Hosting;

public static class WindowsServiceHostSetup
{
    public const string ServiceName = "Locust Gateway";

    public static HostApplicationBuilderSettings CreateHostApplicationBuilderSettings(string[] args)
    {
        // This must run before the builder is created, because the host reads the environment
        // variables when it is built.
        ApplyLocalDevelopmentEnvironmentIfUnset();

        if (WindowsServiceHelpers.IsWindowsService())
        {
            return new HostApplicationBuilderSettings
            {
                Args = args,
                ContentRootPath = ResolveServiceContentRoot(AppContext.BaseDirectory)
            };
        }

        return new HostApplicationBuilderSettings
        {
            Args = args
        };
    }

    public static void AddWindowsServiceHosting(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddWindowsService(options =>
        {
            options.ServiceName = ServiceName;
        });
    }

    public static string ResolveServiceContentRoot(string baseDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);

        // For example, "C:\src\Gateway\bin\Release\net8.0" yields "C:\src\Gateway", which is used
        // only if that folder contains appsettings.json.
        var projectDirectory = TryGetProjectDirectoryFromOutput(baseDirectory);
        if (projectDirectory is not null && File.Exists(Path.Combine(projectDirectory, "appsettings.json")))
            return projectDirectory;

        return Path.GetFullPath(baseDirectory);
    }

    public static string? TryGetProjectDirectoryFromOutput(string baseDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(baseDirectory);

        // Trimming trailing separators means a path that ends in "\bin\" itself no longer contains
        // the marker, so it returns null; only folders below bin match.
        var fullPath = Path.GetFullPath(baseDirectory.TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar));

        var markerSegment = $"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}";
        // LastIndexOf picks the innermost bin segment when the path contains more than one.
        var markerIndex = fullPath.LastIndexOf(markerSegment, StringComparison.OrdinalIgnoreCase);
        if (markerIndex <= 0)
            return null;

        return fullPath[..markerIndex];
    }

    public static void ApplyLocalDevelopmentEnvironmentIfUnset()
    {
        if (!WindowsServiceHelpers.IsWindowsService())
            return;

        // If either variable is already set, both are left untouched, even if only one of them has
        // a value.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")) ||
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")))
        {
            return;
        }

        // This sets the variables for the current process only; nothing is written to machine or
        // user settings.
        Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Development");
        Environment.SetEnvironmentVariable("DOTNET_ENVIRONMENT", "Development");
    }
}
