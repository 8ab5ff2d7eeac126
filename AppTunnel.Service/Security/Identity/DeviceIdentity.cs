/*
 * Holds a device's public identity record: an id, a base64 SPKI public key, an algorithm label and
 * a creation time, with no private key field. ToString also serves as the debugger display and
 * shortens the device id.
 */
using System.Security.Cryptography;

namespace AppTunnel.Service.Security.Identity;

/// <summary>Persisted device identity (non-secret keys only on disk).</summary>
[System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
public sealed class DeviceIdentity
{
    public const string AlgorithmEcdsaP256Sha256 = "ECDSA_P256_SHA256";

    public required string DeviceId { get; init; }

    /// <summary>Subject public key info (SPKI), base64-encoded.</summary>
    public required string PublicKey { get; init; }

    public string Algorithm { get; init; } = AlgorithmEcdsaP256Sha256;

    public DateTimeOffset CreatedAtUtc { get; init; }

    private string DebuggerDisplay => ToString();

    public override string ToString()
        => $"DeviceIdentity {{ DeviceId = {Truncate(DeviceId)}, Algorithm = {Algorithm}, " +
           $"CreatedAtUtc = {CreatedAtUtc:O} }}";

    private static string Truncate(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "<none>";
        }

        return value.Length <= 12 ? value : value[..12] + "…";
    }
}
