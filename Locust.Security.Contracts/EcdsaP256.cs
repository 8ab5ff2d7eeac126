using System;
using System.Security.Cryptography;

namespace Locust.Security.Contracts;

/// <summary>
/// ECDSA P-256 helpers for device proof-of-possession.
/// </summary>
public static class EcdsaP256
{
    public static ECDsa CreateKey()
    {
        return ECDsa.Create(ECCurve.NamedCurves.nistP256);
    }

    public static byte[] SignData(ECDsa key, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(data);
        return key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    public static bool Verify(byte[] subjectPublicKeyInfo, byte[] data, byte[] signature)
    {
        ArgumentNullException.ThrowIfNull(subjectPublicKeyInfo);
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(signature);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
        return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    public static bool TryImportPublicKey(byte[] subjectPublicKeyInfo, out byte[] normalizedSpki)
    {
        normalizedSpki = Array.Empty<byte>();

        if (subjectPublicKeyInfo is null || subjectPublicKeyInfo.Length == 0)
        {
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
            normalizedSpki = ecdsa.ExportSubjectPublicKeyInfo();
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public static bool PublicKeysMatch(byte[] leftSpki, byte[] rightSpki) =>
        leftSpki.AsSpan().SequenceEqual(rightSpki);
}
