using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AppTunnel.Core.Configuration;
using AppTunnel.Service.Security;
using AppTunnel.Service.Security.Api;
using AppTunnel.Service.Security.Identity;
using Locust.Security.Contracts;
using Microsoft.Extensions.Logging.Abstractions;

namespace AppTunnel.Service.Tests;

public sealed class ApiSessionTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "apptunnel-api-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task GatewaySessionIsAcquiredWithAVerifiableDeviceSignature()
    {
        JsonElement body = default;
        string? authorization = null;
        var provider = CreateProvider(async request =>
        {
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
        Assert.Equal("Bearer account-token", authorization);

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

    [Theory]
    [InlineData(HttpStatusCode.PaymentRequired, "SUBSCRIPTION_REQUIRED")]
    [InlineData(HttpStatusCode.Conflict, "DEVICE_LIMIT_REACHED")]
    [InlineData(HttpStatusCode.Unauthorized, "AUTH_SESSION_INVALID")]
    public async Task BackendRefusalsKeepTheirCode(HttpStatusCode status, string error)
    {
        var provider = CreateProvider(_ => Task.FromResult(new HttpResponseMessage(status)
        {
            Content = JsonContent.Create(new { error }),
        }));

        var refusal = await Assert.ThrowsAsync<LocustVpnAcquireException>(
            () => provider.AcquireSessionAsync("us-live", "account-token"));

        Assert.Equal(error, refusal.BackendErrorCode);
    }

    [Fact]
    public async Task UnreachableBackendKeepsTheTransportFault()
    {
        var provider = CreateProvider(_ => throw new HttpRequestException("connection refused"));

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(
            () => provider.AcquireSessionAsync("us-live", "account-token"));

        Assert.IsType<HttpRequestException>(failure.InnerException?.InnerException);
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

    private sealed class InTestBackend(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            answer(request);
    }
}
