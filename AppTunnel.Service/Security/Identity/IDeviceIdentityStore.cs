namespace AppTunnel.Service.Security.Identity;

/// <summary>
/// Persists the device identity and the device's protected private key across restarts.
/// </summary>
public interface IDeviceIdentityStore
{
    string RootDirectory { get; }

    bool Exists();

    /// <summary>
    /// A null result means no identity was loaded; the key comes back still protected.
    /// </summary>
    Task<(DeviceIdentity identity, byte[] protectedPrivateKey)?> TryLoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Expects key bytes that are already protected, not plaintext.
    /// </summary>
    Task SaveAsync(DeviceIdentity identity, byte[] protectedPrivateKey, CancellationToken cancellationToken = default);
}
