using System;
using System.Globalization;
using System.Text;

namespace Locust.Security.Contracts;

/// <summary>
/// Canonical bytes signed by the Windows device key for State A proofs.
/// Lines are <c>key=value</c>, <c>\n</c>-joined, UTF-8, starting with the version sentinel.
/// <c>requestNonce</c> must be a <see cref="SecureNonce"/> value.
/// <c>issuedAtUtc</c> is UTC ISO-8601 with offset.
/// </summary>
public static class DeviceSigningPayload
{
    public const string Version = "LOCUST.DEVICE.SIGN.V1";

    public static byte[] Build(
        string deviceId,
        string countryId,
        string requestNonce,
        string clientVersion,
        DateTimeOffset issuedAtUtc)
    {
        var builder = new StringBuilder(256);
        // Field order is fixed, and reordering changes the signed bytes and breaks existing
        // signatures.
        builder.Append(Version).Append('\n');
        AppendField(builder, "deviceId", deviceId);
        AppendField(builder, "countryId", countryId);
        AppendField(builder, "requestNonce", requestNonce);
        AppendField(builder, "clientVersion", clientVersion);
        // Normalised to UTC in round-trip format so signer and verifier produce identical text.
        AppendField(builder, "issuedAtUtc", issuedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    private static void AppendField(StringBuilder builder, string name, string value)
    {
        var safe = RequireSafe(value, name);
        // Every field line, including the last, ends with a newline.
        builder.Append(name).Append('=').Append(safe).Append('\n');
    }

    private static string RequireSafe(string value, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"Signing payload field '{fieldName}' is required.");
        }

        // Values are signed trimmed, so surrounding whitespace never changes the bytes.
        var trimmed = value.Trim();
        // A newline inside a value would add an extra key=value line to the signed text.
        if (trimmed.Contains('\n', StringComparison.Ordinal) || trimmed.Contains('\r', StringComparison.Ordinal))
        {
            throw new ArgumentException($"Signing payload field '{fieldName}' must not contain newlines.");
        }

        return trimmed;
    }
}
