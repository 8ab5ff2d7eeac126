using System.Security.Cryptography;
using System.Text.Json.Nodes;
using AppTunnel.Service.Security.Identity;
using Locust.Security.Contracts;

namespace AppTunnel.Service.Tests;

public sealed class IdentityTests : IDisposable
{
    /// <summary>
    /// A unique root per test instance keeps stored identities from leaking between tests.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "apptunnel-identity-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task IdentityIsCreatedOnceAndReloadedWithItsProtectedKey()
    {
        using var first = new EcdsaDeviceIdentityProvider(new FileDeviceIdentityStore(_root), new TaggingKeyProtector());
        var created = await first.GetOrCreateAsync();

        // A second provider on the same root must load the stored identity, not create a new one.
        using var restarted = new EcdsaDeviceIdentityProvider(new FileDeviceIdentityStore(_root), new TaggingKeyProtector());
        var loaded = await restarted.GetOrCreateAsync();
        var challenge = "challenge"u8.ToArray();
        var signature = await restarted.SignChallengeAsync(challenge);

        var publicKey = Convert.FromBase64String(loaded.PublicKey);
        Assert.Equal(created.DeviceId, loaded.DeviceId);
        // The device id must match the one derived from the loaded public key.
        Assert.Equal(DeviceIdDerivation.DeriveDeviceId(publicKey), loaded.DeviceId);
        Assert.True(EcdsaP256.Verify(publicKey, challenge, signature));
    }

    [Fact]
    public async Task StoredIdentityThatDoesNotMatchItsKeyIsRefused()
    {
        using (var provider = new EcdsaDeviceIdentityProvider(new FileDeviceIdentityStore(_root), new TaggingKeyProtector()))
        {
            await provider.GetOrCreateAsync();
        }

        var identityPath = Path.Combine(_root, "device-identity.json");
        var identity = JsonNode.Parse(File.ReadAllText(identityPath))!;
        using var otherKey = EcdsaP256.CreateKey();
        // Only the public key is replaced. The stored private key stays as it was, so the pair no
        // longer matches.
        identity["publicKey"] = Convert.ToBase64String(otherKey.ExportSubjectPublicKeyInfo());
        File.WriteAllText(identityPath, identity.ToJsonString());

        using var reloaded = new EcdsaDeviceIdentityProvider(new FileDeviceIdentityStore(_root), new TaggingKeyProtector());
        await Assert.ThrowsAsync<InvalidOperationException>(() => reloaded.GetOrCreateAsync());
    }

    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }
}

/// <summary>Stands in for DPAPI (Windows only): unprotect fails unless the blob was protected.</summary>
internal sealed class TaggingKeyProtector : IPrivateKeyProtector
{
    /// <summary>
    /// This prefix marks a blob as protected. Unprotect strips it and throws when it is missing, so
    /// a key stored without protection fails to load.
    /// </summary>
    private static readonly byte[] Tag = "TEST-PROTECTED:"u8.ToArray();

    public byte[] Protect(byte[] plaintextPrivateKey) => [.. Tag, .. plaintextPrivateKey];

    public byte[] Unprotect(byte[] protectedPrivateKey) =>
        protectedPrivateKey.AsSpan().StartsWith(Tag)
            ? protectedPrivateKey[Tag.Length..]
            : throw new CryptographicException("Blob was not protected.");
}
