/*
 * Static facade that passes key creation, signing, verification, public-key comparison and
 * device-id derivation to the shared EcdsaP256 and DeviceIdDerivation helpers, so service code
 * uses one entry point.
 */
using System.Security.Cryptography;
using Locust.Security.Contracts;

namespace AppTunnel.Service.Security.Identity;

/// <summary>ECDSA P-256 signing compatible with Locust.Api.</summary>
public static class DeviceIdentityCrypto
{
    public static ECDsa CreateKey() => EcdsaP256.CreateKey();

    /// <summary>
    /// Takes only the SPKI bytes as input.
    /// </summary>
    public static string DeriveDeviceId(byte[] subjectPublicKeyInfo) =>
        DeviceIdDerivation.DeriveDeviceId(subjectPublicKeyInfo);

    public static byte[] SignData(ECDsa key, byte[] data) => EcdsaP256.SignData(key, data);

    public static bool Verify(byte[] subjectPublicKeyInfo, byte[] data, byte[] signature) =>
        EcdsaP256.Verify(subjectPublicKeyInfo, data, signature);

    public static bool PublicKeysMatch(byte[] leftSpki, byte[] rightSpki) =>
        EcdsaP256.PublicKeysMatch(leftSpki, rightSpki);
}
