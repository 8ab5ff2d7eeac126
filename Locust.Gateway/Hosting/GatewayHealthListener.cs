using System.Net;
using System.Text;
using Locust.Gateway.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Locust.Gateway.Hosting;

/// <summary>
/// Plain HTTP health answer on <see cref="LocustGatewayOptions.HealthHost"/>:<see cref="LocustGatewayOptions.HealthPort"/>.
/// </summary>
public sealed class GatewayHealthListener : BackgroundService
{
    private readonly LocustGatewayOptions _options;
    private readonly ILogger<GatewayHealthListener> _logger;

    public GatewayHealthListener(LocustGatewayOptions options, ILogger<GatewayHealthListener> logger)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://{_options.HealthHost}:{_options.HealthPort}/");
        listener.Start();
        // GetContextAsync takes no token, so stopping the listener on cancellation is what wakes
        // the pending accept; without it shutdown would hang until the next probe arrives.
        using var stop = stoppingToken.Register(listener.Stop);
        _logger.LogInformation("GATEWAY_HEALTH_LISTEN; Host={Host}; Port={Port}.", _options.HealthHost, _options.HealthPort);

        // Built once from the options captured at construction, so every probe gets the same bytes
        // and the same transport description.
        var body = Encoding.UTF8.GetBytes(
            $"{{\"status\":\"ok\",\"transport\":\"{GatewayTransportPolicy.DescribeTransport(_options)}\"}}\n");
        while (!stoppingToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                // Accept failures are swallowed only during shutdown; any other failure ends
                // ExecuteAsync with the exception.
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (stoppingToken.IsCancellationRequested)
            {
                break;
            }

            try
            {
                context.Response.ContentType = "application/json";
                // Set before the body is written, because the response headers go out with the
                // first write.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body, stoppingToken).ConfigureAwait(false);
                context.Response.Close();
            }
            catch (HttpListenerException)
            {
                // The probe client went away before or while its answer was written.
                context.Response.Abort();
            }
        }
    }
}
