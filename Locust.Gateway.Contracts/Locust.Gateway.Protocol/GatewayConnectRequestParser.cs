using System.Globalization;
using System.Text;

namespace Locust.Gateway.Protocol;

/// <summary>
/// One CONNECT request from TransparentProxy to the Gateway. <see cref="GatewayToken"/> must never be logged.
/// </summary>
public sealed record GatewayConnectRequest(string GatewaySessionId, string GatewayToken, string Host, int Port)
{
    /// <summary>
    /// Only the first 8 characters of the session id are shown: "abcdef123456" prints as
    /// "abcdef12...". The token is never printed.
    /// </summary>
    public override string ToString() =>
        $"GatewayConnectRequest {{ GatewaySessionId = {(GatewaySessionId.Length <= 8 ? GatewaySessionId : GatewaySessionId[..8] + "...")}, " +
        $"Host = {Host}, Port = {Port}, GatewayToken = <redacted> }}";
}

/// <summary>
/// The Gateway CONNECT line: <c>CONNECT &lt;gatewaySessionId&gt; &lt;gatewayToken&gt; &lt;host&gt; &lt;port&gt;\n</c> (ASCII).
/// The Gateway answers one line: <c>OK</c>, or <c>ERR &lt;reason&gt;</c> before it closes.
/// </summary>
public static class GatewayConnectRequestParser
{
    public const string ConnectVerb = "CONNECT";
    public const string OkStatus = "OK";
    public const string ErrorStatus = "ERR";
    /// <summary>
    /// Applies to session id, token, host and reason. The port is range-checked on its own.
    /// </summary>
    public const int MaxFieldLength = 255;

    public static byte[] EncodeConnectRequest(string gatewaySessionId, string gatewayToken, string host, int port)
    {
        var sessionId = RequireField(gatewaySessionId, nameof(gatewaySessionId));
        var token = RequireField(gatewayToken, nameof(gatewayToken));
        var target = RequireField(host, nameof(host));
        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        // RequireField has trimmed each field and rejected spaces and control characters, so the
        // line splits back into exactly five parts.
        return Encoding.ASCII.GetBytes(
            string.Create(CultureInfo.InvariantCulture, $"{ConnectVerb} {sessionId} {token} {target} {port}\n"));
    }

    /// <summary>Parses a line read by <see cref="ReadLineLimitedAsync"/>; false when it is not one well-formed CONNECT.</summary>
    public static bool TryParseConnectRequest(ReadOnlySpan<byte> line, out GatewayConnectRequest? request)
    {
        request = null;
        // Tab, CR, DEL and any non-ASCII byte reject the line before it is decoded. Space (0x20)
        // passes as the separator.
        foreach (var value in line)
        {
            if (value is < 0x20 or > 0x7E)
            {
                return false;
            }
        }

        // Split keeps empty entries. A doubled, leading or trailing space gives an empty field or
        // a sixth part and fails.
        var parts = Encoding.ASCII.GetString(line).Split(' ');
        if (parts.Length != 5 ||
            !string.Equals(parts[0], ConnectVerb, StringComparison.Ordinal) ||
            !IsField(parts[1]) || !IsField(parts[2]) || !IsField(parts[3]) ||
            !int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out var port) ||
            port is < 1 or > 65535)
        {
            return false;
        }

        request = new GatewayConnectRequest(parts[1], parts[2], parts[3], port);
        return true;
    }

    public static byte[] EncodeOk() => Encoding.ASCII.GetBytes(OkStatus + "\n");

    /// <summary>
    /// The reason must be a single token without spaces, e.g. "ERR expired".
    /// </summary>
    public static byte[] EncodeError(string reason) =>
        Encoding.ASCII.GetBytes($"{ErrorStatus} {RequireField(reason, nameof(reason))}\n");

    /// <summary>
    /// Reads one <c>\n</c>-terminated line without reading past it. Returns the line without its terminator
    /// (and a trailing <c>\r</c>), or null when the stream ends first or the line with its terminator would
    /// be longer than <paramref name="maxBytes"/>.
    /// </summary>
    public static async Task<byte[]?> ReadLineLimitedAsync(Stream stream, int maxBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1);

        var line = new MemoryStream();
        // One byte per read, so bytes after the newline stay in the stream for the next reader.
        var buffer = new byte[1];
        // The terminator counts toward maxBytes. With maxBytes 4, "abc\n" returns "abc", while
        // "abcd\n" returns null after consuming 4 bytes.
        while (line.Length < maxBytes)
        {
            if (await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false) == 0)
            {
                return null;
            }

            if (buffer[0] == (byte)'\n')
            {
                var bytes = line.ToArray();
                // Only one trailing CR is dropped. A CR elsewhere stays in the line and
                // TryParseConnectRequest rejects it.
                return bytes.Length > 0 && bytes[^1] == (byte)'\r' ? bytes[..^1] : bytes;
            }

            line.WriteByte(buffer[0]);
        }

        return null;
    }

    private static bool IsField(string value) => value.Length is > 0 and <= MaxFieldLength;

    private static string RequireField(string value, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, name);
        var trimmed = value.Trim();
        // After trimming, a field must be 1–255 characters in 0x21–0x7E.
        if (trimmed.Length > MaxFieldLength || trimmed.Any(ch => ch is < (char)0x21 or > (char)0x7E))
        {
            throw new ArgumentException($"Gateway CONNECT field '{name}' must be printable ASCII without spaces.", name);
        }

        return trimmed;
    }
}
