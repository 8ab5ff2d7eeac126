namespace AppTunnel.Service.Security.Identity;

/// <summary>
/// Provides this device's identity and produces signatures for identity challenges.
/// </summary>
public interface IDeviceIdentityProvider
{
    /// <summary>
    /// Returns the current identity, creating one if none exists yet.
    /// </summary>
    Task<DeviceIdentity> GetOrCreateAsync(CancellationToken cancellationToken = default);

    /// <summary>Signs an arbitrary challenge with the device's private key.</summary>
    Task<byte[]> SignChallengeAsync(byte[] challenge, CancellationToken cancellationToken = default);
}
