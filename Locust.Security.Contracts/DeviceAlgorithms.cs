namespace Locust.Security.Contracts;

public static class DeviceAlgorithms
{
    /// <summary>
    /// Identifier for ECDSA on curve P-256 with SHA-256 digests.
    /// </summary>
    public const string EcdsaP256Sha256 = "ECDSA_P256_SHA256";
}
