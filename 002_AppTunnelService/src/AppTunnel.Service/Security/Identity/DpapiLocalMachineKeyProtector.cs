using System.Security.Cryptography;
using System.Text;

namespace AppTunnel.Service.Security.Identity;

/// <summary>Protects the device private key with DPAPI, machine scope (Windows only).</summary>
public sealed class DpapiLocalMachineKeyProtector : IPrivateKeyProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LOCUST.DeviceIdentity.v1");

    public byte[] Protect(byte[] plaintextPrivateKey)
    {
        ArgumentNullException.ThrowIfNull(plaintextPrivateKey);
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("DPAPI device key protection is available on Windows only.");
        }

        return ProtectedData.Protect(plaintextPrivateKey, Entropy, DataProtectionScope.LocalMachine);
    }

    public byte[] Unprotect(byte[] protectedPrivateKey)
    {
        ArgumentNullException.ThrowIfNull(protectedPrivateKey);
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("DPAPI device key protection is available on Windows only.");
        }

        return ProtectedData.Unprotect(protectedPrivateKey, Entropy, DataProtectionScope.LocalMachine);
    }
}
