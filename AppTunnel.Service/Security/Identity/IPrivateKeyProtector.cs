namespace AppTunnel.Service.Security.Identity;

/// <summary>
/// Wraps and unwraps private key material. The protected blob is opaque to callers.
/// </summary>
public interface IPrivateKeyProtector
{
    byte[] Protect(byte[] plaintextPrivateKey);

    /// <summary>
    /// Must accept blobs from Protect, including ones persisted across restarts.
    /// </summary>
    byte[] Unprotect(byte[] protectedPrivateKey);
}
