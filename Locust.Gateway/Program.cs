using Locust.Gateway.Configuration;
using Locust.Gateway.Contracts;
using Locust.Gateway.Hosting;
using Locust.Gateway.Relay;
using Locust.Gateway.Sessions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Locust.Gateway;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        IHost host;
        try
        {
            // Only InvalidOperationException, which validation and certificate loading throw,
            // becomes exit code 1 with a message. Other exceptions propagate.
            host = CreateHost(args);
        }
        catch (InvalidOperationException ex)
        {
            Console.Error.WriteLine($"GATEWAY_START_FAILED; {ex.Message}");
            return 1;
        }

        using (host)
        {
            await host.RunAsync().ConfigureAwait(false);
        }

        return 0;
    }

    /// <summary>Builds the gateway host; <paramref name="configure"/> lets a test set options that configuration cannot (TestOnlyServerCertificate).</summary>
    internal static IHost CreateHost(string[] args, Action<LocustGatewayOptions>? configure = null)
    {
        var builder = Host.CreateApplicationBuilder(WindowsServiceHostSetup.CreateHostApplicationBuilderSettings(args));
        WindowsServiceHostSetup.AddWindowsServiceHosting(builder.Services);

        var options = builder.Configuration.GetSection(LocustGatewayOptions.SectionName).Get<LocustGatewayOptions>()
                      ?? new LocustGatewayOptions();
        configure?.Invoke(options);
        // Runs after configure, so test overrides are validated too, and before certificate
        // loading, so bad settings fail before the store is opened.
        GatewayTransportPolicy.ValidateOrThrow(options, builder.Environment);

        // A test certificate takes precedence; the store is read only when TLS is resolved and no
        // test certificate was given.
        var certificate = GatewayTransportPolicy.ResolveTransportSecurity(options) == GatewayTransportSecurity.Tls
            ? options.TestOnlyServerCertificate ?? StoreTlsCertificateLoader.Load(options.Certificate)
            : null;
        var contentRoot = builder.Environment.ContentRootPath;
        var upstreams = UpstreamSocksResolver.Load(contentRoot, options);
        // Path.Combine returns the configured path unchanged when it is rooted; otherwise it is
        // relative to the content root.
        var sessions = new SqliteGatewaySessionStore(Path.Combine(contentRoot, options.GatewaySessionStorePath));

        builder.Services.AddSingleton(options);
        // A factory is needed because the certificate, upstreams and session store are not
        // registered in the container.
        builder.Services.AddHostedService(provider => new GatewayConnectListener(
            options,
            certificate,
            upstreams,
            sessions,
            provider.GetRequiredService<ILogger<GatewayConnectListener>>()));
        builder.Services.AddHostedService<GatewayHealthListener>();
        return builder.Build();
    }
}
