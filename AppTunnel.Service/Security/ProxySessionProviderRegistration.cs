/*
 * Turns the Locust configuration section into a validated LocustSessionOptions and registers the
 * session-provider services as singletons. ResolveLocustSessionOptions parses each setting with
 * lenient fallbacks, except that an unparseable transport-security value throws, and then
 * validates. AddProxySessionProvider validates again before registering, so options built
 * elsewhere are checked too. The provider is chosen by mode: the backend provider for Production
 * or gateway relay, and the local development provider otherwise.
 */
using AppTunnel.Service.Security.Api;
using AppTunnel.Service.Security.Identity;
using Locust.Gateway.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AppTunnel.Service.Security;

/// <summary>DI wiring for the Locust API session provider.</summary>
public static class ProxySessionProviderRegistration
{
    /// <summary>
    /// Registers identity stores, the Locust API client and the session provider.
    /// Development mode defaults to <see cref="DevLocalProxySessionProvider"/>.
    /// </summary>
    public static IServiceCollection AddProxySessionProvider(
        this IServiceCollection services,
        LocustSessionOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);

        options.ValidateOrThrow();

        services.AddSingleton(options);
        services.AddSingleton<IPrivateKeyProtector, DpapiLocalMachineKeyProtector>();
        services.AddSingleton<IDeviceIdentityStore, FileDeviceIdentityStore>();
        services.AddSingleton<IDeviceIdentityProvider, EcdsaDeviceIdentityProvider>();
        services.AddSingleton<ILocustApiClient, HttpLocustApiClient>();

        // For example, Development mode with LocustGateway relay still gets
        // LocustApiProxySessionProvider; only Development with DirectSocks gets the local
        // provider.
        if (options.ProviderMode == ProxySessionProviderMode.Production
            || options.OutboundRelayMode == OutboundRelayMode.LocustGateway)
        {
            services.AddSingleton<IProxySessionProvider, LocustApiProxySessionProvider>();
        }
        else
        {
            services.AddSingleton<IProxySessionProvider, DevLocalProxySessionProvider>();
        }

        return services;
    }

    public static LocustSessionOptions ResolveLocustSessionOptions(IConfiguration configuration)
    {
        var section = configuration.GetSection(LocustSessionOptions.SectionName);

        // Missing or unrecognised mode text silently falls back to Development instead of failing.
        var modeText = section["ProviderMode"];
        var providerMode = ProxySessionProviderMode.Development;
        if (!string.IsNullOrWhiteSpace(modeText)
            && Enum.TryParse<ProxySessionProviderMode>(modeText, ignoreCase: true, out var parsedMode))
        {
            providerMode = parsedMode;
        }

        var relayText = section["OutboundRelayMode"];
        var relayMode = OutboundRelayMode.DirectSocks;
        if (!string.IsNullOrWhiteSpace(relayText)
            && Enum.TryParse<OutboundRelayMode>(relayText, ignoreCase: true, out var parsedRelay))
        {
            relayMode = parsedRelay;
        }

        // Production forces gateway relay whatever relay mode is configured, so the DirectSocks
        // rejection in ValidateOrThrow cannot be reached through this path.
        if (providerMode == ProxySessionProviderMode.Production)
        {
            relayMode = OutboundRelayMode.LocustGateway;
        }

        // Zero, negative or non-numeric values fall back to 15 seconds here and to 60 minutes for
        // the lifetime.
        var requestTimeout = int.TryParse(section["RequestTimeoutSeconds"], out var rt) && rt > 0
            ? rt
            : 15;
        var maxLifetime = int.TryParse(section["MaxAcceptedSessionLifetimeMinutes"], out var lm) && lm > 0
            ? lm
            : 60;
        // An out-of-range port such as 0 or 70000 is replaced by 7444 instead of being reported.
        var gatewayPort = int.TryParse(section["GatewayPort"], out var gp) ? gp : 7444;
        if (gatewayPort is < 1 or > 65535)
        {
            gatewayPort = 7444;
        }

        var transportSecurity = GatewayTransportSecurity.Plaintext;
        var transportText = section["GatewayTransportSecurity"];
        // Unlike the other enums, a non-empty value that does not parse throws here, while an
        // empty value keeps Plaintext.
        if (!string.IsNullOrWhiteSpace(transportText)
            && !Enum.TryParse<GatewayTransportSecurity>(transportText, ignoreCase: true, out transportSecurity))
        {
            throw new InvalidOperationException(
                "Locust:GatewayTransportSecurity must be Plaintext or Tls.");
        }

        var rawApiBaseUrl = section["ApiBaseUrl"] ?? string.Empty;
        // The URL is stored in normalized form, and empty stays empty so ValidateOrThrow can
        // reject it when gateway relay needs one.
        var apiBaseUrl = string.IsNullOrWhiteSpace(rawApiBaseUrl)
            ? string.Empty
            : AppTunnel.Core.Configuration.LocustBackendUrl.NormalizeAndValidate(rawApiBaseUrl);

        var gatewayTlsServerName = section["GatewayTlsServerName"];

        // Host, TLS server name and engine text are trimmed, blank values take the defaults, and a
        // blank TLS server name becomes null.
        var options = new LocustSessionOptions
        {
            ProviderMode = providerMode,
            OutboundRelayMode = relayMode,
            ApiBaseUrl = apiBaseUrl,
            ClientVersion = section["ClientVersion"] ?? "1.0.6",
            DeviceId = section["DeviceId"] ?? string.Empty,
            RequestTimeout = TimeSpan.FromSeconds(requestTimeout),
            MaxAcceptedSessionLifetime = TimeSpan.FromMinutes(maxLifetime),
            GatewayHost = string.IsNullOrWhiteSpace(section["GatewayHost"])
                ? "127.0.0.1"
                : section["GatewayHost"]!.Trim(),
            GatewayPort = gatewayPort,
            GatewayTransportSecurity = transportSecurity,
            GatewayTlsServerName = string.IsNullOrWhiteSpace(gatewayTlsServerName)
                ? null
                : gatewayTlsServerName.Trim(),
            InterceptionEngine = string.IsNullOrWhiteSpace(section["InterceptionEngine"])
                ? "ProxyBridge"
                : section["InterceptionEngine"]!.Trim(),
        };

        // Rules that span several fields, such as plaintext only on loopback, run after all
        // fallbacks are applied.
        options.ValidateOrThrow();

        return options;
    }
}
