using System;
using System.Security.Cryptography;
using System.Text;

namespace Locust.Gateway.Contracts;

/// <summary>
/// Opaque Gateway-scoped session token helpers.
/// Tokens are random hex.
/// </summary>
public static class GatewayTokenCrypto
{
    /// <summary>
    /// 32 random bytes give a 64-character hex token.
    /// </summary>
    public const int TokenByteLength = 32;

    /// <summary>Creates a new URL-safe lowercase hex Gateway bearer token.</summary>
    public static string CreateToken()
    {
        Span<byte> buffer = stackalloc byte[TokenByteLength];
        RandomNumberGenerator.Fill(buffer);
        // Convert.ToHexString emits uppercase, so it is lowered to match the lowercase form.
        return Convert.ToHexString(buffer).ToLowerInvariant();
    }

    /// <summary>SHA-256 of the UTF-8 token bytes; used for persistence and comparison.</summary>
    public static byte[] HashToken(string gatewayToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayToken);
        // The token is trimmed before hashing, so surrounding whitespace does not change the hash.
        string trimmed = gatewayToken.Trim();
        byte[] utf8 = Encoding.UTF8.GetBytes(trimmed);
        return SHA256.HashData(utf8);
    }

    /// <summary>
    /// SHA-256 hashes are always 32 bytes, so the length check only rejects malformed input. Only
    /// the length can be learned from timing.
    /// </summary>
    public static bool FixedTimeEqualsHash(ReadOnlySpan<byte> storedHash, ReadOnlySpan<byte> candidateHash) =>
        storedHash.Length == candidateHash.Length &&
        CryptographicOperations.FixedTimeEquals(storedHash, candidateHash);
}
