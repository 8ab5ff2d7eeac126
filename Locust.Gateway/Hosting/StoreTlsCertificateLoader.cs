/*
 * Loads the TLS server certificate described by the Certificate options. It checks the source,
 * store location, store name and thumbprint, then opens the store read-only and searches by
 * thumbprint. It keeps the first match that has a private key and confirms that an RSA or ECDSA
 * private key can actually be opened. Every failure surfaces as InvalidOperationException, and the
 * caller owns and must dispose the returned certificate. NormalizeThumbprint is shared with
 * GatewayTransportPolicy, so validation and loading see the same thumbprint string.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Locust.Gateway.Configuration;

namespace Locust.Gateway.Hosting;

/// <summary>
/// Loads the TLS server certificate from the Windows certificate store.
/// </summary>
public static class StoreTlsCertificateLoader
{
    public static X509Certificate2 Load(GatewayCertificateOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        if (!string.Equals(options.Source, "Store", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("LocustGateway:Certificate:Source must be 'Store'.");

        if (!TryParseStoreLocation(options.StoreLocation, out var location))
            throw new InvalidOperationException("LocustGateway:Certificate:StoreLocation is missing or unsupported.");

        if (!TryParseStoreName(options.StoreName, out var storeName))
            throw new InvalidOperationException("LocustGateway:Certificate:StoreName is missing or unsupported.");

        var normalized = NormalizeThumbprint(options.Thumbprint);
        if (normalized.Length is 0)
            throw new InvalidOperationException("LocustGateway:Certificate:Thumbprint is not configured.");

        // Normalization can leave non-hex letters such as 'Z', so the hex check is needed on top
        // of the length check.
        if (normalized.Length is not 40 || !IsHex(normalized))
            throw new InvalidOperationException("LocustGateway:Certificate:Thumbprint is invalid.");

        using var store = new X509Store(storeName, location);
        store.Open(OpenFlags.ReadOnly);
        // With validOnly false, expired or untrusted certificates still match; chain validity is
        // not checked here.
        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, normalized, validOnly: false);
        if (matches.Count is 0)
            throw new InvalidOperationException("LocustGateway TLS certificate was not found in the configured store.");

        X509Certificate2? chosen = null;
        // Every candidate except the chosen one is disposed, so only the returned certificate
        // stays alive.
        foreach (var candidate in matches)
        {
            if (chosen is null && candidate.HasPrivateKey)
            {
                chosen = candidate;
                continue;
            }

            candidate.Dispose();
        }

        if (chosen is null)
            throw new InvalidOperationException("LocustGateway TLS certificate was found but has no private key.");

        try
        {
            // Opening a key proves the private key is usable. The using statements dispose only
            // the key objects, not the certificate.
            using var rsa = chosen.GetRSAPrivateKey();
            using var ecdsa = chosen.GetECDsaPrivateKey();
            if (rsa is null && ecdsa is null)
            {
                chosen.Dispose();
                throw new InvalidOperationException("LocustGateway TLS certificate private key could not be opened.");
            }
        }
        catch (InvalidOperationException)
        {
            // Rethrows the no-key exception unwrapped; the certificate has already been disposed
            // on that path.
            throw;
        }
        catch (Exception ex)
        {
            chosen.Dispose();
            throw new InvalidOperationException("LocustGateway TLS certificate private key could not be opened.", ex);
        }

        return chosen;
    }

    public static string NormalizeThumbprint(string? thumbprint)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
            return string.Empty;

        // For example, " ab:cd 12 " becomes "ABCD12". char.IsLetterOrDigit also keeps non-ASCII
        // letters, which the later hex check rejects.
        return new string(thumbprint.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
    }

    public static bool TryParseStoreLocation(string? value, out StoreLocation location)
    {
        // On failure the out value is left at LocalMachine, but callers must rely on the return
        // value.
        location = StoreLocation.LocalMachine;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Enum.TryParse also accepts numeric strings such as "2", including values that are not
        // defined members.
        return Enum.TryParse(value.Trim(), ignoreCase: true, out location);
    }

    public static bool TryParseStoreName(string? value, out StoreName storeName)
    {
        storeName = StoreName.My;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        return Enum.TryParse(value.Trim(), ignoreCase: true, out storeName);
    }

    /// <summary>
    /// Uri.IsHexDigit accepts both letter cases, though input arrives already uppercased.
    /// </summary>
    private static bool IsHex(string value) => value.All(Uri.IsHexDigit);
}
