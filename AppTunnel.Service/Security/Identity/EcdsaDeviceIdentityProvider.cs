using System.Security.Cryptography;

namespace AppTunnel.Service.Security.Identity;

/// <summary>
/// ECDSA P-256 device identity: loads the stored key through the protector, or creates and
/// stores a new one on first use; signs challenges with it.
/// </summary>
public sealed class EcdsaDeviceIdentityProvider : IDeviceIdentityProvider, IDisposable
{
    private readonly IDeviceIdentityStore _store;
    private readonly IPrivateKeyProtector _protector;
    /// <summary>
    /// One gate serializes load, create and sign, so concurrent first calls create a single key.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DeviceIdentity? _identity;
    private ECDsa? _key;

    public EcdsaDeviceIdentityProvider(IDeviceIdentityStore store, IPrivateKeyProtector protector)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
    }

    public async Task<DeviceIdentity> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            // Non-null here because EnsureLoadedAsync either sets both _identity and _key or
            // throws.
            return _identity!;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<byte[]> SignChallengeAsync(byte[] challenge, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
            return DeviceIdentityCrypto.SignData(_key!, challenge);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        _key?.Dispose();
        _key = null;
        _gate.Dispose();
    }

    private async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        // _key and _identity are always set together, so _key alone marks a loaded identity. A
        // failed load leaves both null, and the next call tries again.
        if (_key is not null)
        {
            return;
        }

        var stored = await _store.TryLoadAsync(cancellationToken).ConfigureAwait(false);
        if (stored is { } existing)
        {
            _key = ImportMatchingKey(existing.identity, existing.protectedPrivateKey);
            _identity = existing.identity;
            return;
        }

        var key = DeviceIdentityCrypto.CreateKey();
        // The PKCS#8 export is plaintext key material. It is zeroed in finally whether or not the
        // save succeeds.
        var privateKey = key.ExportPkcs8PrivateKey();
        try
        {
            var publicKey = key.ExportSubjectPublicKeyInfo();
            var identity = new DeviceIdentity
            {
                DeviceId = DeviceIdentityCrypto.DeriveDeviceId(publicKey),
                PublicKey = Convert.ToBase64String(publicKey),
                CreatedAtUtc = DateTimeOffset.UtcNow,
            };
            // The fields are set only after the save succeeds. If saving throws, nothing is cached
            // and the new key is disposed.
            await _store.SaveAsync(identity, _protector.Protect(privateKey), cancellationToken).ConfigureAwait(false);
            _identity = identity;
            _key = key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    /// <summary>
    /// Rejects a stored identity whose public key or device id does not match the decrypted private
    /// key, for example when only one of the two files was replaced.
    /// </summary>
    private ECDsa ImportMatchingKey(DeviceIdentity identity, byte[] protectedPrivateKey)
    {
        var privateKey = _protector.Unprotect(protectedPrivateKey);
        var key = ECDsa.Create();
        try
        {
            key.ImportPkcs8PrivateKey(privateKey, out _);
            var publicKey = key.ExportSubjectPublicKeyInfo();
            if (!DeviceIdentityCrypto.PublicKeysMatch(publicKey, Convert.FromBase64String(identity.PublicKey))
                || !string.Equals(DeviceIdentityCrypto.DeriveDeviceId(publicKey), identity.DeviceId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The stored device identity does not match its private key.");
            }

            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateKey);
        }
    }
}
