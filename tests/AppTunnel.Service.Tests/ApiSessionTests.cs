using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AppTunnel.Core.Configuration;
using AppTunnel.Core.Models;
using AppTunnel.Service.Runtime;
using AppTunnel.Service.Security;
using AppTunnel.Service.Security.Api;
using AppTunnel.Service.Security.Identity;
using Locust.Security.Contracts;
using Microsoft.Extensions.Logging.Abstractions;

namespace AppTunnel.Service.Tests;

/// <summary>
/// Session acquisition against an in-memory backend, and how backend refusals reach a connect
/// result.
/// </summary>
public sealed class ApiSessionTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("apptunnel-api-").FullName;

    [Fact]
    public async Task GatewaySessionIsAcquiredWithAVerifiableDeviceSignature()
    {
        JsonElement body = default;
        string? authorization = null;
        var provider = CreateProvider(async request =>
        {
            // Clone lets the element outlive the parsed document.
            body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync()).RootElement.Clone();
            authorization = request.Headers.Authorization?.ToString();
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new
                {
                    sessionId = "backend-session-1",
                    countryId = "US",
                    expiresAtUtc = DateTimeOffset.UtcNow.AddMinutes(30),
                    gatewaySessionId = "gateway-session-1",
                    gatewayToken = "gateway-token-1",
                }),
            };
        });

        using var session = await provider.AcquireSessionAsync("us-live", "account-token");

        var gateway = Assert.IsType<GatewayRuntimeSession>(session.GatewaySession);
        Assert.Equal(OutboundRelayMode.LocustGateway, session.RelayMode);
        Assert.Equal("gateway-session-1", gateway.GatewaySessionId);
        Assert.Equal("gateway-token-1", gateway.GatewayToken);
        Assert.Equal(("127.0.0.1", 7444), (gateway.GatewayHost, gateway.GatewayPort));
        // The account token travels as a bearer header, not in the body.
        Assert.Equal("Bearer account-token", authorization);

        // Rebuilding the payload from the body's own fields proves the signature covers exactly
        // those fields and that the device id derives from the sent key.
        var publicKey = Convert.FromBase64String(body.GetProperty("devicePublicKey").GetString()!);
        var signedPayload = DeviceSigningPayload.Build(
            body.GetProperty("deviceId").GetString()!,
            "us-live",
            body.GetProperty("requestNonce").GetString()!,
            body.GetProperty("clientVersion").GetString()!,
            body.GetProperty("issuedAtUtc").GetDateTimeOffset());
        Assert.Equal(DeviceIdDerivation.DeriveDeviceId(publicKey), body.GetProperty("deviceId").GetString());
        Assert.True(EcdsaP256.Verify(
            publicKey,
            signedPayload,
            Convert.FromBase64String(body.GetProperty("deviceSignature").GetString()!)));
    }

    /// <summary>
    /// Backend error strings map to service errors; a null row simulates a transport failure, which
    /// maps to BackendUnavailable.
    /// </summary>
    [Theory]
    [InlineData("SUBSCRIPTION_REQUIRED", ServiceErrorCode.SubscriptionRequired)]
    [InlineData("DEVICE_LIMIT_REACHED", ServiceErrorCode.DeviceLimitReached)]
    [InlineData("AUTH_SESSION_INVALID", ServiceErrorCode.Unauthorized)]
    [InlineData(null, ServiceErrorCode.BackendUnavailable)]
    public async Task BackendRefusalsFaultTheConnectWithTheirServiceError(string? backendError, ServiceErrorCode expected)
    {
        var provider = CreateProvider(_ => backendError is null
            ? throw new HttpRequestException("connection refused")
            : Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)
            {
                Content = JsonContent.Create(new { error = backendError }),
            }));
        // The runtime throws if reached, so a pass shows a refused session never starts it.
        var coordinator = new ServiceConnectionCoordinator(
            new UnreachedRuntime(),
            provider,
            NullLogger<ServiceConnectionCoordinator>.Instance,
            Path.Combine(_root, "session-traffic.bin"));

        var result = await coordinator.ConnectAsync(
            new ConnectRequest
            {
                Server = new ServerConnection { Id = "us-live", Host = string.Empty },
                SelectedApplications = [new SelectedApplication { ExecutablePath = "/apps/game.exe" }],
                AccountSessionToken = "account-token",
            },
            new AuthorizedClientContext("owner-hash", 1),
            CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Equal(expected, result.Error?.Code);
        // A refused session leaves the status Faulted, not disconnected.
        Assert.Equal(ConnectionState.Faulted, result.Status.State);
    }

    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    private LocustApiProxySessionProvider CreateProvider(Func<HttpRequestMessage, Task<HttpResponseMessage>> backend)
    {
        var options = new LocustSessionOptions
        {
            OutboundRelayMode = OutboundRelayMode.LocustGateway,
            ApiBaseUrl = LocustBackendUrl.DevelopmentDefault,
        };
        // The base address goes through the same validation as production code.
        var http = new HttpClient(new InTestBackend(backend))
        {
            BaseAddress = HttpLocustApiClient.CreateValidatedBaseAddress(options.ApiBaseUrl),
        };
        return new LocustApiProxySessionProvider(
            new HttpLocustApiClient(options, NullLogger<HttpLocustApiClient>.Instance, http),
            new EcdsaDeviceIdentityProvider(new FileDeviceIdentityStore(_root), new TaggingKeyProtector()),
            options,
            NullLogger<LocustApiProxySessionProvider>.Instance);
    }

    /// <summary>The Windows-bound runtime is not reached when the backend refuses the session.</summary>
    private sealed class UnreachedRuntime : IAppTunnelRuntimeOrchestrator
    {
        /// <summary>
        /// Add and remove do nothing, so the event is never raised.
        /// </summary>
        public event EventHandler<RuntimeComponentExitedEventArgs>? Faulted { add { } remove { } }

        public Task ConnectAsync(RuntimeConnectParameters parameters, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("The runtime must not start without a session.");

        public Task DisconnectAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task RecoverStartupAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed class InTestBackend(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            answer(request);
    }
}
