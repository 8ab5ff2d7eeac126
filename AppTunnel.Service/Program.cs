/*
 * The entry point either runs a one-shot command-line mode and exits with its code, or builds and
 * runs the long-lived host. The host path wires configuration, Windows service support, identity
 * and authorization, the runtime components and the pipe server as singletons, then runs
 * AppTunnelServiceWorker as the hosted service.
 */
using System.Runtime.Versioning;
using AppTunnel.Service;
using AppTunnel.Service.Ipc;
using AppTunnel.Service.Runtime;
using AppTunnel.Service.Runtime.Interception;
using AppTunnel.Service.Security;
using AppTunnel.Service.Security.Identity;
using Microsoft.Extensions.Hosting.WindowsServices;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Command modes are checked in this order before any host is built. The first match
        // returns, and the later checks are skipped.
        if (MihomoConfigCommand.IsRequested(args))
        {
            return MihomoConfigCommand.Run(args);
        }

        if (NetworkBaselineCheckCommand.IsRequested(args))
        {
            return await NetworkBaselineCheckCommand.RunAsync();
        }

        if (ServiceClientCommand.IsRequested(args))
        {
            return await ServiceClientCommand.RunAsync(args);
        }

        var isWindowsService = WindowsServiceHelpers.IsWindowsService();
        var builder = Host.CreateApplicationBuilder(args);
        // This file is added after the builder's default sources, so any keys it sets override
        // earlier ones. A missing file is ignored.
        builder.Configuration.AddJsonFile("appsettings.Local.json", optional: true, reloadOnChange: false);
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "AppTunnel Service";
        });
        var hostOptions = new ServiceHostOptions();
        builder.Services.AddSingleton(hostOptions);
        // The resolver is chosen once here: ActiveConsoleIdentityResolver when running as a
        // Windows service, otherwise CurrentProcessIdentityResolver.
        builder.Services.AddSingleton<IAuthorizedIdentityResolver>(
            isWindowsService
                ? new ActiveConsoleIdentityResolver()
                : new CurrentProcessIdentityResolver());
        builder.Services.AddSingleton<IClientAuthorizationPolicy, WindowsClientAuthorizationPolicy>();
        builder.Services.AddSingleton<SecuredNamedPipeFactory>();
        builder.Services.AddSingleton<RuntimeExecutablePaths>();
        builder.Services.AddSingleton<WindowsJobObject>();
        builder.Services.AddSingleton<IRuntimeConfigStore, SecureRuntimeConfigStore>();
        builder.Services.AddSingleton<IMihomoRuntime, WindowsMihomoRuntime>();
        builder.Services.AddSingleton<ITransparentProxyRuntime, WindowsTransparentProxyRuntime>();
        builder.Services.AddSingleton<IDriverRuntime, WindowsDriverRuntime>();
        builder.Services.AddSingleton<IWfpRuntime, WindowsWfpRuntime>();
        builder.Services.AddSingleton<INetworkConfigurationMonitor, WindowsNetworkConfigurationMonitor>();
        builder.Services.AddSingleton<ITrafficInterceptionEngineFactory, TrafficInterceptionEngineFactory>();
        // These options are read from configuration before the host is built. They are used twice:
        // to register the session provider and to pick the interception engine kind passed below.
        var locustSessionOptions = ProxySessionProviderRegistration.ResolveLocustSessionOptions(builder.Configuration);
        ProxySessionProviderRegistration.AddProxySessionProvider(
            builder.Services,
            locustSessionOptions);
        var interceptionKind = locustSessionOptions.ResolveInterceptionEngineKind();
        // A factory is needed because interceptionKind is a plain captured value, not a registered
        // service.
        builder.Services.AddSingleton(provider =>
            new AppTunnelRuntimeOrchestrator(
                provider.GetRequiredService<IRuntimeConfigStore>(),
                provider.GetRequiredService<IMihomoRuntime>(),
                provider.GetRequiredService<ITransparentProxyRuntime>(),
                provider.GetRequiredService<IDriverRuntime>(),
                provider.GetRequiredService<IWfpRuntime>(),
                provider.GetRequiredService<ITrafficInterceptionEngineFactory>(),
                interceptionKind,
                provider.GetRequiredService<INetworkConfigurationMonitor>(),
                provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<AppTunnelRuntimeOrchestrator>>()));
        // This forwards the interface to the same singleton, so both types resolve to one
        // orchestrator instance.
        builder.Services.AddSingleton<IAppTunnelRuntimeOrchestrator>(provider =>
            provider.GetRequiredService<AppTunnelRuntimeOrchestrator>());
        builder.Services.AddSingleton<ServiceConnectionCoordinator>();
        builder.Services.AddSingleton<IServiceConnectionManager>(provider =>
            provider.GetRequiredService<ServiceConnectionCoordinator>());
        builder.Services.AddSingleton<DeviceIdentityStartupInitializer>();
        builder.Services.AddSingleton<NamedPipeServiceServer>();
        builder.Services.AddHostedService<AppTunnelServiceWorker>();

        var host = builder.Build();
        await host.RunAsync();
        // This is reached once the host's RunAsync completes, and the host path then returns 0.
        return 0;
    }
}
