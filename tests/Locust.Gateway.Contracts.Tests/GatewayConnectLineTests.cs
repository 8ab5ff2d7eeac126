using System.Text;
using Locust.Gateway.Protocol;

namespace Locust.Gateway.Contracts.Tests;

public sealed class GatewayConnectLineTests
{
    [Fact]
    public async Task ConnectLineRoundTripsAndLeavesTheRelayBytesUnread()
    {
        // The session id has surrounding spaces and parses back as "sid-1", so encoding trims it.
        var line = GatewayConnectRequestParser.EncodeConnectRequest(" sid-1 ", "token-abc", "91-108-4-1.sslip.io", 443);
        // Relay bytes follow the line directly in the same stream.
        using var stream = new MemoryStream([.. line, .. "payload"u8.ToArray()]);

        var read = await GatewayConnectRequestParser.ReadLineLimitedAsync(stream, 4096, CancellationToken.None);

        Assert.True(GatewayConnectRequestParser.TryParseConnectRequest(read, out var request));
        Assert.Equal(new GatewayConnectRequest("sid-1", "token-abc", "91-108-4-1.sslip.io", 443), request);
        // ToString must not expose the token, so logging a request cannot leak it.
        Assert.DoesNotContain("token-abc", request!.ToString());
        // Reading stops right after the terminator and leaves the relay bytes unread.
        Assert.Equal("payload", Encoding.ASCII.GetString(stream.ToArray()[(int)stream.Position..]));
    }

    [Fact]
    public async Task OverLongOrUnterminatedLinesAreRefused()
    {
        var line = GatewayConnectRequestParser.EncodeConnectRequest("sid", "token", "example.test", 80);

        // The limit includes the terminator: exactly line.Length passes, and one byte less gives
        // null.
        Assert.NotNull(await GatewayConnectRequestParser.ReadLineLimitedAsync(new MemoryStream(line), line.Length, CancellationToken.None));
        Assert.Null(await GatewayConnectRequestParser.ReadLineLimitedAsync(new MemoryStream(line), line.Length - 1, CancellationToken.None));
        // Dropping the last terminator byte makes the line unterminated.
        Assert.Null(await GatewayConnectRequestParser.ReadLineLimitedAsync(new MemoryStream(line[..^1]), 4096, CancellationToken.None));
        // The CRLF terminator is stripped from the returned bytes.
        Assert.Equal("OK"u8.ToArray(), await GatewayConnectRequestParser.ReadLineLimitedAsync(new MemoryStream("OK\r\n"u8.ToArray()), 256, CancellationToken.None));
    }

    /// <summary>
    /// Rules checked here: exactly five fields separated by single spaces, upper-case CONNECT, no
    /// tabs, and a port from 1 to 65535 without a sign.
    /// </summary>
    [Theory]
    [InlineData("CONNECT sid token example.test")]
    [InlineData("CONNECT sid token example.test 0")]
    [InlineData("CONNECT sid token example.test 65536")]
    [InlineData("CONNECT sid token example.test +80")]
    [InlineData("CONNECT sid  example.test 80")]
    [InlineData("connect sid token example.test 80")]
    [InlineData("CONNECT sid token exam\tple.test 80")]
    [InlineData("CONNECT sid token example.test 80 extra")]
    public void MalformedLinesAreRefused(string line)
    {
        Assert.False(GatewayConnectRequestParser.TryParseConnectRequest(Encoding.ASCII.GetBytes(line), out var request));
        Assert.Null(request);
    }

    [Fact]
    public void FieldsThatWouldBreakTheLineCannotBeEncoded()
    {
        // A space or newline inside a field would split or end the line.
        Assert.Throws<ArgumentException>(() => GatewayConnectRequestParser.EncodeConnectRequest("sid", "tok en", "example.test", 80));
        Assert.Throws<ArgumentException>(() => GatewayConnectRequestParser.EncodeConnectRequest("sid", "token", "exam\nple.test", 80));
        Assert.Throws<ArgumentOutOfRangeException>(() => GatewayConnectRequestParser.EncodeConnectRequest("sid", "token", "example.test", 0));
    }
}
