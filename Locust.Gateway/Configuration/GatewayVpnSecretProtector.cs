using System;
using System.Security.Cryptography;
using System.Text;

namespace Locust.Gateway.Configuration;

/// <summary>
/// Unprotects VPN upstream passwords stored with DPAPI on Windows.
/// </summary>
public static class GatewayVpnSecretProtector
{
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("LOCUST.VpnUpstream.v1");

    /// <summary>
    /// Unprotects a password stored as Base64 DPAPI ciphertext on Windows or a Base64 UTF-8 blob prefixed with <c>PLAIN:</c> elsewhere.
    /// </summary>
    /// <param name="base64">Base64 encoded protected secret.</param>
    /// <returns>Clear-text password.</returns>
    public static string UnprotectFromBase64(string base64)
    {
        var raw = Convert.FromBase64String(base64);
        if (OperatingSystem.IsWindows())
        {
            var plain = ProtectedData.Unprotect(raw, Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }

        var text = Encoding.UTF8.GetString(raw);
        if (text.StartsWith("PLAIN:", StringComparison.Ordinal))
        {
            return text["PLAIN:".Length..];
        }

        throw new CryptographicException("Unsupported secret blob.");
    }
}
