using System;
using System.Security.Cryptography;

namespace Locust.Security.Contracts;

/// <summary>
/// Canonical device id: lower-case hex SHA-256 of the device's ECDSA public key, SubjectPublicKeyInfo DER.
/// </summary>
public static class DeviceIdDerivation
{
    public static string DeriveDeviceId(byte[] subjectPublicKeyInfo)
    {
        ArgumentNullException.ThrowIfNull(subjectPublicKeyInfo);
        // Always 64 lowercase hex characters, because SHA-256 yields 32 bytes; empty input still
        // hashes.
        return Convert.ToHexString(SHA256.HashData(subjectPublicKeyInfo)).ToLowerInvariant();
    }
}
