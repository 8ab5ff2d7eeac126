using System.Security.Cryptography;
using System.Text;
using Locust.Security.Contracts;

namespace Locust.Security.Contracts.Tests;

public sealed class DeviceProofTests
{
    /// <summary>
    /// The +03:00 offset shows the payload converts to UTC: 10:00+03:00 is written as 07:00+00:00.
    /// </summary>
    private static readonly DateTimeOffset IssuedAt = new(2026, 12, 1, 10, 0, 0, TimeSpan.FromHours(3));

    [Fact]
    public void SignedPayloadVerifiesAgainstTheDevicePublicKeyAndFailsWhenTampered()
    {
        using var key = EcdsaP256.CreateKey();
        var publicKey = key.ExportSubjectPublicKeyInfo();
        var deviceId = DeviceIdDerivation.DeriveDeviceId(publicKey);
        var payload = DeviceSigningPayload.Build(deviceId, "us-live", SecureNonce.Create(), "1.2.3", IssuedAt);

        var signature = EcdsaP256.SignData(key, payload);

        Assert.True(EcdsaP256.Verify(publicKey, payload, signature));
        var tamperedSignature = (byte[])signature.Clone();
        // Flipping one bit of the last byte is enough to break verification.
        tamperedSignature[^1] ^= 0x01;
        Assert.False(EcdsaP256.Verify(publicKey, payload, tamperedSignature));
        // A payload with a different country and nonce must not verify under the first signature.
        var tamperedPayload = DeviceSigningPayload.Build(deviceId, "es-live", "00112233445566778899aabbccddeeff", "1.2.3", IssuedAt);
        Assert.False(EcdsaP256.Verify(publicKey, tamperedPayload, signature));
        using var otherKey = EcdsaP256.CreateKey();
        Assert.False(EcdsaP256.Verify(otherKey.ExportSubjectPublicKeyInfo(), payload, signature));
    }

    [Fact]
    public void PayloadIsCanonicalAndRefusesMissingOrMultilineFields()
    {
        // Surrounding spaces are trimmed, so " abc " signs as "abc".
        var payload = Encoding.UTF8.GetString(
            DeviceSigningPayload.Build(" abc ", "us-live", "nonce", "1.0", IssuedAt));

        // One key=value per line, each ending in \n, after a fixed version header.
        Assert.Equal(
            "LOCUST.DEVICE.SIGN.V1\ndeviceId=abc\ncountryId=us-live\nrequestNonce=nonce\n" +
            "clientVersion=1.0\nissuedAtUtc=2026-12-01T07:00:00.0000000+00:00\n",
            payload);
        Assert.Throws<ArgumentException>(() => DeviceSigningPayload.Build(" ", "us-live", "nonce", "1.0", IssuedAt));
        // A CR or LF in any field is rejected because it would let a value inject extra lines.
        Assert.Throws<ArgumentException>(() => DeviceSigningPayload.Build("abc", "us\nlive", "nonce", "1.0", IssuedAt));
        Assert.Throws<ArgumentException>(() => DeviceSigningPayload.Build("abc", "us-live", "non\rce", "1.0", IssuedAt));
    }

    [Fact]
    public void DeviceIdIsLowerHexSha256OfThePublicKey()
    {
        using var key = EcdsaP256.CreateKey();
        var publicKey = key.ExportSubjectPublicKeyInfo();

        var deviceId = DeviceIdDerivation.DeriveDeviceId(publicKey);

        Assert.Equal(Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant(), deviceId);
        // The display name uses the first four hex characters, uppercased.
        Assert.Equal($"Windows PC • {deviceId[..4].ToUpperInvariant()}", DeviceDisplayNames.FromDeviceId(deviceId));
        Assert.True(EcdsaP256.TryImportPublicKey(publicKey, out var normalized));
        Assert.True(EcdsaP256.PublicKeysMatch(publicKey, normalized));
        Assert.False(EcdsaP256.TryImportPublicKey([1, 2, 3], out _));
    }

    [Fact]
    public void NonceHasAtLeast128BitsOfEntropy()
    {
        // Two characters per byte: the default 16 bytes gives 32 characters. 15 bytes is under 128
        // bits and is rejected.
        Assert.Equal(32, SecureNonce.Create().Length);
        Assert.Equal(64, SecureNonce.Create(32).Length);
        Assert.NotEqual(SecureNonce.Create(), SecureNonce.Create());
        Assert.Throws<ArgumentOutOfRangeException>(() => SecureNonce.Create(15));
    }

    [Fact]
    public void DisplayNameIsSanitizedAndBounded()
    {
        // Input that is only control characters falls back to the default name.
        Assert.Equal(DeviceBindingProof.DefaultDisplayName, DeviceBindingProof.SanitizeDisplayName("\u0001\u0002"));
        // Control characters are removed and the ends trimmed, giving "Office PC".
        Assert.Equal("Office PC", DeviceBindingProof.SanitizeDisplayName("  Office\u0007 PC "));
        Assert.Equal(DeviceBindingProof.MaxDisplayNameLength, DeviceBindingProof.SanitizeDisplayName(new string('x', 100)).Length);
    }
}
