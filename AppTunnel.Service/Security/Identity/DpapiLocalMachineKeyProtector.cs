using System.Security.Cryptography;
using System.Text;

namespace AppTunnel.Service.Security.Identity;

/// <summary>Protects the device private key with DPAPI, machine scope (Windows only).</summary>
public sealed class DpapiLocalMachineKeyProtector : IPrivateKeyProtector
{
    /// <summary>
    /// These entropy bytes must never change, or keys stored earlier cannot be unprotected. With
    /// LocalMachine scope, any process on this machine that uses the same entropy can decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LOCUST.DeviceIdentity.v1");

    public byte[] Protect(byte[] plaintextPrivateKey)
    {
        ArgumentNullException.ThrowIfNull(plaintextPrivateKey);
        return ProtectedData.Protect(plaintextPrivateKey, Entropy, DataProtectionScope.LocalMachine);
    }

    public byte[] Unprotect(byte[] protectedPrivateKey)
    {
        ArgumentNullException.ThrowIfNull(protectedPrivateKey);
        return ProtectedData.Unprotect(protectedPrivateKey, Entropy, DataProtectionScope.LocalMachine);
    }
}
