using System;
using System.Security.Cryptography;

namespace Locust.Security.Contracts;

public static class SecureNonce
{
    public static string Create(int byteLength = 16)
    {
        if (byteLength < 16)
        {
            throw new ArgumentOutOfRangeException(nameof(byteLength), "Nonce must contain at least 128 bits of entropy.");
        }

        Span<byte> buffer = stackalloc byte[byteLength];
        RandomNumberGenerator.Fill(buffer);
        // Output is twice byteLength hex characters, so the default 16 bytes gives 32.
        return Convert.ToHexString(buffer).ToLowerInvariant();
    }
}
