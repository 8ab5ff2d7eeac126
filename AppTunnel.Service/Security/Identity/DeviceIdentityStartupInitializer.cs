namespace AppTunnel.Service.Security.Identity;

/// <summary>
/// Creates or loads the device identity when the service starts, so the first Connect does not
/// pay for it. A failure is logged; the session acquire reports it again when it needs the identity.
/// </summary>
public sealed class DeviceIdentityStartupInitializer
{
    private readonly IDeviceIdentityProvider _provider;
    private readonly ILogger<DeviceIdentityStartupInitializer> _logger;

    public DeviceIdentityStartupInitializer(
        IDeviceIdentityProvider provider,
        ILogger<DeviceIdentityStartupInitializer> logger)
    {
        _provider = provider ?? throw new ArgumentNullException(nameof(provider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        try
        {
            var identity = await _provider.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Device identity ready; {DeviceIdentity}.", identity);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught, so shutdown is not logged as a failure. Other errors are
            // swallowed because acquire loads the identity again. Only the exception type is
            // logged.
            _logger.LogWarning(
                "Device identity initialization failed; ExceptionType={ExceptionType}; details suppressed.",
                ex.GetType().FullName);
        }
    }
}
