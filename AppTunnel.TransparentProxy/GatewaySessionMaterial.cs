/*
 * Holds a gateway session id, token and expiry read from a JSON file for authorizing CONNECT
 * requests. The constructor is private, so LoadFromFile is the only way to build one; it parses
 * the file, rejects a blank id or token and trims both. IsExpired compares against the system
 * clock or a supplied time. ToString shows at most the first eight characters of the id and
 * replaces the token with a placeholder.
 */
namespace AppTunnel.TransparentProxy;

/// <summary>Gateway session fields needed for CONNECT authorization.</summary>
internal sealed class GatewaySessionMaterial
{
    public string GatewaySessionId { get; }

    public string GatewayToken { get; }

    public DateTimeOffset ExpiresAtUtc { get; }

    private GatewaySessionMaterial(string gatewaySessionId, string gatewayToken, DateTimeOffset expiresAtUtc)
    {
        GatewaySessionId = gatewaySessionId;
        GatewayToken = gatewayToken;
        ExpiresAtUtc = expiresAtUtc;
    }

    /// <summary>
    /// Expiry is inclusive: at exactly ExpiresAtUtc the session already counts as expired. A
    /// supplied utcNow replaces the system clock.
    /// </summary>
    public bool IsExpired(DateTimeOffset? utcNow = null) =>
        (utcNow ?? DateTimeOffset.UtcNow) >= ExpiresAtUtc;

    public static GatewaySessionMaterial LoadFromFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
        var root = json.RootElement;
        var sid = root.GetProperty("gatewaySessionId").GetString();
        var token = root.GetProperty("gatewayToken").GetString();
        // A missing property makes GetProperty throw, and a value that is not a date makes
        // GetDateTimeOffset throw, before the blank-value check below runs.
        var expires = root.GetProperty("expiresAtUtc").GetDateTimeOffset();
        if (string.IsNullOrWhiteSpace(sid) || string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("gateway_session_file_invalid");
        return new GatewaySessionMaterial(sid.Trim(), token.Trim(), expires);
    }

    public override string ToString()
    {
        return $"{nameof(GatewaySessionMaterial)} {{ {nameof(GatewaySessionId)} = {Truncate(GatewaySessionId)}, " +
               $"{nameof(ExpiresAtUtc)} = {ExpiresAtUtc:O}, {nameof(GatewayToken)} = <redacted> }}";
    }

    /// <summary>
    /// Example: a 20-character id prints as its first 8 characters followed by an ellipsis, while
    /// an id of 8 or fewer characters prints whole.
    /// </summary>
    private static string Truncate(string value) =>
        string.IsNullOrEmpty(value) ? "<none>" : value.Length <= 8 ? value : value[..8] + "…";
}
