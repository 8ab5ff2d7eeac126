using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using AppTunnel.Core.Configuration;
using AppTunnel.Infrastructure.Logging;
using Locust.Gateway.Contracts;
using Microsoft.Extensions.Logging;

namespace AppTunnel.Service.Security.Api;

public sealed class HttpLocustApiClient : ILocustApiClient, IDisposable
{
    public const string AcquirePath = "/v1/vpn/sessions";
    public const string LeaseHeartbeatPath = "/api/v1/vpn/leases/heartbeat";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly LocustSessionOptions _options;
    private readonly HttpClient _httpClient;
    private readonly ILogger<HttpLocustApiClient> _logger;
    private readonly bool _ownsHttpClient;

    public HttpLocustApiClient(LocustSessionOptions options, ILogger<HttpLocustApiClient> logger)
        : this(options, logger, null)
    {
    }

    public HttpLocustApiClient(LocustSessionOptions options, ILogger<HttpLocustApiClient> logger, HttpClient? httpClient)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        if (httpClient is null)
        {
            _httpClient = CreateHttpClient(options);
            _ownsHttpClient = true;
            return;
        }

        _httpClient = httpClient;
        _ownsHttpClient = false;
    }

    public async Task<AcquireVpnSessionResponse> AcquireVpnSessionAsync(
        AcquireVpnSessionRequest request,
        string? accountSessionToken = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        EnsureHttpsBaseUrlConfigured();

        _logger.LogInformation(
            "VPN_SESSION_REQUEST; CountryId={CountryId}; ClientVersion={ClientVersion}; ACCOUNT_SESSION_PRESENT={HasAccountAuth}.",
            Sanitize(request.CountryId),
            Sanitize(request.ClientVersion),
            !string.IsNullOrWhiteSpace(accountSessionToken));

        using var message = new HttpRequestMessage(HttpMethod.Post, AcquirePath)
        {
            Content = JsonContent.Create(new AcquireVpnSessionRequestDto
            {
                CountryId = request.CountryId,
                DeviceId = request.DeviceId,
                ClientVersion = request.ClientVersion,
                RequestNonce = request.RequestNonce,
                DevicePublicKey = request.DevicePublicKey,
                DeviceSignature = request.DeviceSignature,
                IssuedAtUtc = request.IssuedAtUtc,
            }, options: JsonOptions),
        };
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (!string.IsNullOrWhiteSpace(accountSessionToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accountSessionToken.Trim());
        }

        HttpResponseMessage response;
        try
        {
            response = await _httpClient
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            string apiHost = "<none>";
            try
            {
                apiHost = _httpClient.BaseAddress?.Host ?? "<none>";
            }
            catch
            {
                // Логирование не должно маскировать исходную ошибку.
            }

            _logger.LogError(
                "LOCUST API acquire session failed; ExceptionType={ExceptionType}; ApiHost={ApiHost}; Message={Message}.",
                exception.GetType().FullName,
                apiHost,
                exception.Message);
            ConnectAttemptLog.Fail("BACKEND_VPN_SESSION", exception, detail: "ApiHost=" + apiHost);
            throw new InvalidOperationException("LOCUST API acquire session failed.", exception);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var errorCode = await TryReadErrorCodeAsync(response, cancellationToken).ConfigureAwait(false);
                _logger.LogError(
                    "VPN_SESSION_RESULT; Outcome=Rejected; StatusCode={StatusCode}; Error={Error}.",
                    (int)response.StatusCode,
                    errorCode ?? "<none>");
                if (errorCode == "SUBSCRIPTION_REQUIRED" ||
                    errorCode == "SUBSCRIPTION_EXPIRED" ||
                    errorCode == "SUBSCRIPTION_INACTIVE")
                {
                    throw new LocustVpnAcquireException(
                        errorCode,
                        "Нет активной подписки. Оформите подписку, чтобы подключаться к VPN.");
                }

                if (errorCode == "DEVICE_LIMIT_REACHED")
                {
                    throw new LocustVpnAcquireException(errorCode, "Достигнут лимит привязанных устройств.");
                }

                if (errorCode == "VPN_ACTIVE_DEVICE_LIMIT_REACHED")
                {
                    throw new LocustVpnAcquireException(errorCode, "Достигнут лимит активных VPN-подключений.");
                }

                if (errorCode == "AUTH_REQUIRED" ||
                    errorCode == "AUTH_SESSION_INVALID" ||
                    errorCode == "ACCOUNT_DISABLED" ||
                    errorCode == "DEVICE_NOT_BOUND" ||
                    errorCode == "DEVICE_NOT_OWNED" ||
                    errorCode == "authentication_failed" ||
                    response.StatusCode == HttpStatusCode.Unauthorized ||
                    response.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new LocustVpnAcquireException(
                        errorCode is "AUTH_REQUIRED" or "AUTH_SESSION_INVALID" or "ACCOUNT_DISABLED" or "DEVICE_NOT_BOUND"
                            or "DEVICE_NOT_OWNED" or "authentication_failed"
                            ? errorCode
                            : "AUTH_REQUIRED",
                        "Сессия аккаунта недействительна. Войдите снова.");
                }

                throw new InvalidOperationException(
                    $"LOCUST API acquire session rejected with status {(int)response.StatusCode}.");
            }

            AcquireVpnSessionResponseDto? responseDto;
            try
            {
                responseDto = await response.Content
                    .ReadFromJsonAsync<AcquireVpnSessionResponseDto>(JsonOptions, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogError(
                    "LOCUST API acquire session returned malformed JSON; ExceptionType={ExceptionType}.",
                    exception.GetType().FullName);
                throw new InvalidOperationException("LOCUST API acquire session returned a malformed response.");
            }

            if (responseDto is null)
            {
                throw new InvalidOperationException("LOCUST API acquire session returned an empty response.");
            }

            var result = new AcquireVpnSessionResponse(
                responseDto.SessionId ?? string.Empty,
                responseDto.CountryId ?? string.Empty,
                responseDto.ExpiresAtUtc,
                responseDto.ProxyHost ?? string.Empty,
                responseDto.ProxyPort,
                responseDto.TemporaryUsername ?? string.Empty,
                responseDto.TemporaryPassword ?? string.Empty,
                responseDto.GatewaySessionId,
                responseDto.GatewayToken,
                MapGatewayEndpoint(responseDto.Gateway));

            VpnSessionResponseValidator.ValidateOrThrow(
                request,
                result,
                _options.MaxAcceptedSessionLifetime,
                requireGatewayAuthorization: _options.OutboundRelayMode == OutboundRelayMode.LocustGateway,
                productionEnvironment: _options.ProviderMode == ProxySessionProviderMode.Production);

            _logger.LogInformation(
                result.HasGatewayAuthorization
                    ? "VPN_SESSION_RESULT; Outcome=Ok; SessionId={SessionId}; CountryId={CountryId}; GatewaySessionId={GatewaySessionId}."
                    : "VPN_SESSION_RESULT; Outcome=Ok; SessionId={SessionId}; CountryId={CountryId}; ProxyPort={ProxyPort}.",
                Truncate(result.SessionId),
                Sanitize(result.CountryId),
                result.HasGatewayAuthorization ? Truncate(result.GatewaySessionId ?? string.Empty) : result.ProxyPort.ToString());

            return result;
        }
    }

    public async Task ReleaseVpnSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        EnsureHttpsBaseUrlConfigured();
        var safeSessionId = Truncate(sessionId);
        _logger.LogInformation("LOCUST API release session starting; SessionId={SessionId}.", safeSessionId);

        using var message = new HttpRequestMessage(HttpMethod.Delete, AcquirePath + "/" + Uri.EscapeDataString(sessionId.Trim()));
        try
        {
            using var response = await _httpClient
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
            {
                _logger.LogWarning(
                    "LOCUST API release session returned StatusCode={StatusCode}.",
                    (int)response.StatusCode);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(
                "LOCUST API release session failed; ExceptionType={ExceptionType}; details suppressed.",
                exception.GetType().FullName);
        }
    }

    public async Task HeartbeatVpnLeaseAsync(string accountSessionToken, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountSessionToken);
        EnsureHttpsBaseUrlConfigured();

        using var message = new HttpRequestMessage(HttpMethod.Post, LeaseHeartbeatPath)
        {
            Content = JsonContent.Create(new VpnLeaseHeartbeatRequestDto(), options: JsonOptions),
        };
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accountSessionToken.Trim());

        HttpResponseMessage response;
        try
        {
            response = await _httpClient
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(
                "LOCUST API lease heartbeat transport failed; ExceptionType={ExceptionType}.",
                exception.GetType().FullName);
            throw new InvalidOperationException("LOCUST API lease heartbeat failed.", exception);
        }

        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                return;
            }

            var errorCode = await TryReadErrorCodeAsync(response, cancellationToken).ConfigureAwait(false);
            _logger.LogWarning(
                "LOCUST API lease heartbeat rejected; StatusCode={StatusCode}; Error={Error}.",
                (int)response.StatusCode,
                errorCode ?? "<none>");

            if (errorCode == "SUBSCRIPTION_REQUIRED" ||
                errorCode == "SUBSCRIPTION_EXPIRED" ||
                errorCode == "SUBSCRIPTION_INACTIVE")
            {
                throw new LocustVpnAcquireException(
                    errorCode,
                    "Нет активной подписки. Оформите подписку, чтобы подключаться к VPN.");
            }

            if (errorCode == "AUTH_REQUIRED" ||
                errorCode == "AUTH_SESSION_INVALID" ||
                errorCode == "ACCOUNT_DISABLED")
            {
                throw new LocustVpnAcquireException(
                    errorCode,
                    "Сессия аккаунта недействительна. Войдите снова.");
            }

            throw new InvalidOperationException(
                $"LOCUST API lease heartbeat rejected with status {(int)response.StatusCode}.");
        }
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }


    public static Uri CreateValidatedBaseAddress(string? apiBaseUrl)
    {
        return LocustBackendUrl.ToHttpClientBaseAddress(apiBaseUrl);
    }

    private void EnsureHttpsBaseUrlConfigured()
    {
        CreateValidatedBaseAddress(_options.ApiBaseUrl);
    }

    private static HttpClient CreateHttpClient(LocustSessionOptions options)
    {
        var httpClient = new HttpClient
        {
            Timeout = options.RequestTimeout <= TimeSpan.Zero ? TimeSpan.FromSeconds(15) : options.RequestTimeout,
        };

        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            httpClient.BaseAddress = CreateValidatedBaseAddress(options.ApiBaseUrl);
        }

        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return httpClient;
    }

    private static string Sanitize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "<none>";
        }

        var filtered = new string(value.Where(character => !char.IsControl(character)).Take(64).ToArray());
        return string.IsNullOrWhiteSpace(filtered) ? "<invalid>" : filtered;
    }

    private static string Truncate(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "<none>";
        }

        return value.Length <= 8 ? value : value[..8] + "…";
    }

    private static GatewayEndpointInfo? MapGatewayEndpoint(GatewayEndpointDto? dto)
    {
        if (dto is null || string.IsNullOrWhiteSpace(dto.Host))
        {
            return null;
        }

        if (!Enum.TryParse<GatewayTransportSecurity>(dto.TransportSecurity, ignoreCase: true, out var transportSecurity))
        {
            throw new InvalidOperationException("LOCUST API acquire session returned an unsupported Gateway.TransportSecurity.");
        }

        return GatewayEndpointPolicy.Create(dto.Host, dto.Port, transportSecurity, dto.TlsServerName);
    }

    private static async Task<string?> TryReadErrorCodeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<ErrorDto>(JsonOptions, cancellationToken).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(error?.Error) ? error?.Reason : error.Error;
        }
        catch
        {
            return null;
        }
    }

    private sealed class AcquireVpnSessionRequestDto
    {
        public string? CountryId { get; init; }

        public string? DeviceId { get; init; }

        public string? ClientVersion { get; init; }

        public string? RequestNonce { get; init; }

        public string? DevicePublicKey { get; init; }

        public string? DeviceSignature { get; init; }

        public DateTimeOffset? IssuedAtUtc { get; init; }
    }

    private sealed class AcquireVpnSessionResponseDto
    {
        public string? SessionId { get; init; }

        public string? CountryId { get; init; }

        public DateTimeOffset ExpiresAtUtc { get; init; }

        public string? ProxyHost { get; init; }

        public int ProxyPort { get; init; }

        public string? TemporaryUsername { get; init; }

        public string? TemporaryPassword { get; init; }

        public string? GatewaySessionId { get; init; }

        public string? GatewayToken { get; init; }

        public GatewayEndpointDto? Gateway { get; init; }
    }

    private sealed class GatewayEndpointDto
    {
        public string? Host { get; init; }

        public int Port { get; init; }

        public string? TransportSecurity { get; init; }

        public string? TlsServerName { get; init; }
    }

    private sealed class ErrorDto
    {
        public string? Error { get; init; }

        public string? Reason { get; init; }
    }

    private sealed class VpnLeaseHeartbeatRequestDto
    {
        public Guid? LeaseId { get; init; }
    }
}

/// <summary>
/// VPN-запрос отклонён backend'ом (например, подписка не активна). Исключение несёт код
/// и понятное сообщение для пользователя.
/// </summary>
public sealed class LocustVpnAcquireException : InvalidOperationException
{
    public LocustVpnAcquireException(string backendErrorCode, string safeMessage)
        : base(safeMessage)
    {
        BackendErrorCode = backendErrorCode;
        SafeUserMessage = safeMessage;
    }

    public string BackendErrorCode { get; }

    public string SafeUserMessage { get; }

    /// <summary>Отказ из-за отсутствующей или неактивной подписки.</summary>
    public bool IsSubscriptionDenial =>
        BackendErrorCode is "SUBSCRIPTION_REQUIRED" or "SUBSCRIPTION_EXPIRED" or "SUBSCRIPTION_INACTIVE";

    /// <summary>Достигнут лимит привязанных устройств.</summary>
    public bool IsDeviceLimitReached => BackendErrorCode == "DEVICE_LIMIT_REACHED";

    /// <summary>Достигнут лимит активных VPN-подключений.</summary>
    public bool IsVpnActiveDeviceLimitReached => BackendErrorCode == "VPN_ACTIVE_DEVICE_LIMIT_REACHED";

    /// <summary>Сессия аккаунта отсутствует или недействительна.</summary>
    public bool IsAuthSessionFailure =>
        BackendErrorCode is "AUTH_REQUIRED" or "AUTH_SESSION_INVALID" or "ACCOUNT_DISABLED" or "DEVICE_NOT_BOUND"
            or "DEVICE_NOT_OWNED" or "authentication_failed"
        || BackendErrorCode.StartsWith("AUTH_", StringComparison.OrdinalIgnoreCase);
}
