using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using AppTunnel.Core.Models;
using AppTunnel.Infrastructure.Ipc;

namespace AppTunnel.Infrastructure.Tests;

/// <summary>
/// Wire framing, size limits and how the client maps service and protocol faults.
/// </summary>
public sealed class ControlChannelTests
{
    [Fact]
    public async Task EnvelopeRoundTripsThroughTheChannel()
    {
        var request = new IpcRequestEnvelope
        {
            ProtocolVersion = 1,
            RequestId = Guid.NewGuid(),
            Operation = IpcOperation.Connect,
            ConnectRequest = new ConnectRequest
            {
                Server = new ServerConnection { Id = "us-live", Host = "h", Port = 1080 },
                SelectedApplications = [new SelectedApplication { ExecutablePath = "/apps/a.exe" }],
            },
        };
        using var stream = new MemoryStream();

        await LengthPrefixedJsonChannel.WriteAsync(stream, request);
        stream.Position = 0;
        var read = await LengthPrefixedJsonChannel.ReadAsync<IpcRequestEnvelope>(stream);

        // The frame is a 4-byte little-endian length followed by exactly that many payload bytes.
        Assert.Equal(stream.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(stream.ToArray()));
        Assert.Equal(request.RequestId, read.RequestId);
        Assert.Equal(IpcOperation.Connect, read.Operation);
        Assert.Equal("/apps/a.exe", Assert.Single(read.ConnectRequest!.SelectedApplications).ExecutablePath);
    }

    [Fact]
    public async Task OversizedMessagesAreRefusedBothWays()
    {
        var big = new IpcResponseEnvelope { ActiveServerId = new string('x', 200) };
        // Writing is refused when the serialized payload exceeds the limit passed, here 100 bytes.
        var write = await Assert.ThrowsAsync<IpcProtocolException>(
            () => LengthPrefixedJsonChannel.WriteAsync(new MemoryStream(), big, 100));
        Assert.Equal(ProtocolErrorCode.MessageTooLarge, write.ErrorCode);

        // Reading is refused on the declared length of 200 alone, against the same limit.
        var read = await Assert.ThrowsAsync<IpcProtocolException>(
            () => LengthPrefixedJsonChannel.ReadAsync<IpcResponseEnvelope>(Framed(new byte[200]), 100));
        Assert.Equal(ProtocolErrorCode.MessageTooLarge, read.ErrorCode);
    }

    /// <summary>
    /// An empty payload, broken JSON, an unmapped member and a literal null all count as malformed,
    /// not as a default envelope.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{not json")]
    [InlineData("{\"unknownMember\":1}")]
    [InlineData("null")]
    public async Task MalformedPayloadsAreMalformedRequests(string json)
    {
        // An empty string is framed as a zero-length payload.
        var stream = json.Length == 0 ? Framed([]) : Framed(Encoding.UTF8.GetBytes(json));
        var error = await Assert.ThrowsAsync<IpcProtocolException>(
            () => LengthPrefixedJsonChannel.ReadAsync<IpcResponseEnvelope>(stream));
        Assert.Equal(ProtocolErrorCode.MalformedRequest, error.ErrorCode);
    }

    [Fact]
    public async Task TruncatedPayloadIsMalformed()
    {
        var stream = Framed(Encoding.UTF8.GetBytes("{}"));
        // Dropping one byte leaves the stream shorter than its declared length.
        stream.SetLength(stream.Length - 1);
        var error = await Assert.ThrowsAsync<IpcProtocolException>(
            () => LengthPrefixedJsonChannel.ReadAsync<IpcResponseEnvelope>(stream));
        Assert.Equal(ProtocolErrorCode.MalformedRequest, error.ErrorCode);
    }

    [Fact]
    public async Task ClientConnectsAndReportsTheServiceStatus()
    {
        var sessionId = Guid.NewGuid();
        RuntimeStatus? raised = null;
        var result = await WithServer(
            request => new IpcResponseEnvelope
            {
                RequestId = request.RequestId,
                Succeeded = true,
                State = ConnectionState.Connected,
                SessionId = sessionId,
                SelectedApplicationCount = request.ConnectRequest!.SelectedApplications.Count,
            },
            client =>
            {
                // The event carries the status built from the response.
                client.StatusChanged += (_, status) => raised = status;
                return client.ConnectAsync(new ConnectRequest
                {
                    Server = new ServerConnection { Id = "us-live", Host = string.Empty },
                    SelectedApplications = [new SelectedApplication { ExecutablePath = "/apps/a.exe" }],
                });
            });

        Assert.True(result.Succeeded);
        Assert.Equal(ConnectionState.Connected, result.Status.State);
        Assert.Equal(sessionId, result.Status.SessionId);
        Assert.Equal(1, result.Status.SelectedApplicationCount);
        Assert.Equal(sessionId, raised?.SessionId);
    }

    [Fact]
    public async Task ServiceFailureBecomesAFailedResult()
    {
        // A service error code in the response becomes a failed result rather than an exception.
        var result = await WithServer(
            request => new IpcResponseEnvelope
            {
                RequestId = request.RequestId,
                ServiceErrorCode = ServiceErrorCode.SubscriptionRequired,
            },
            client => client.DisconnectAsync(new DisconnectRequest { SessionId = Guid.NewGuid() }));

        Assert.False(result.Succeeded);
        Assert.Equal(ServiceErrorCode.SubscriptionRequired, result.Error?.Code);
    }

    /// <summary>
    /// Rows: an unknown protocol version, an Unauthorized answer, a reply to another request id,
    /// and an unsupported operation.
    /// </summary>
    [Theory]
    [InlineData(2, null, false, ServiceErrorCode.ServiceUnavailable, ProtocolErrorCode.VersionMismatch)]
    [InlineData(1, ProtocolErrorCode.Unauthorized, false, ServiceErrorCode.Unauthorized, ProtocolErrorCode.Unauthorized)]
    [InlineData(1, null, true, ServiceErrorCode.ServiceUnavailable, ProtocolErrorCode.MalformedRequest)]
    [InlineData(1, ProtocolErrorCode.UnsupportedOperation, false, ServiceErrorCode.InternalError, ProtocolErrorCode.UnsupportedOperation)]
    public async Task ProtocolFaultsBecomeClientErrors(
        int version,
        ProtocolErrorCode? answer,
        bool otherRequestId,
        ServiceErrorCode expected,
        ProtocolErrorCode expectedProtocol)
    {
        var error = await WithServer(
            request => new IpcResponseEnvelope
            {
                ProtocolVersion = version,
                RequestId = otherRequestId ? Guid.NewGuid() : request.RequestId,
                ProtocolErrorCode = answer,
            },
            client => Assert.ThrowsAsync<AppTunnelServiceClientException>(
                () => client.GetStatusAsync(new RuntimeStatusRequest())));

        Assert.Equal(expected, error.ErrorCode);
        Assert.Equal(expectedProtocol, error.ProtocolErrorCode);
    }

    [Fact]
    public async Task NoServiceMeansServiceUnavailable()
    {
        // Nothing listens on a fresh random pipe name; the short timeout keeps the failure quick.
        var client = new AppTunnelServiceClient(new AppTunnelServiceClientOptions
        {
            PipeName = PipeName(),
            ConnectionTimeout = TimeSpan.FromMilliseconds(300),
        });

        var error = await Assert.ThrowsAsync<AppTunnelServiceClientException>(
            () => client.GetStatusAsync(new RuntimeStatusRequest()));

        Assert.Equal(ServiceErrorCode.ServiceUnavailable, error.ErrorCode);
    }

    private static async Task<T> WithServer<T>(
        Func<IpcRequestEnvelope, IpcResponseEnvelope> respond,
        Func<AppTunnelServiceClient, Task<T>> call)
    {
        var name = PipeName();
        // One server instance serves exactly one request and one response.
        await using var server = new NamedPipeServerStream(
            name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serve = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var request = await LengthPrefixedJsonChannel.ReadAsync<IpcRequestEnvelope>(server);
            await LengthPrefixedJsonChannel.WriteAsync(server, respond(request));
        });

        var result = await call(new AppTunnelServiceClient(new AppTunnelServiceClientOptions { PipeName = name }));
        // Awaiting the server task surfaces any failure on its side.
        await serve;
        return result;
    }

    /// <summary>
    /// A random name per test keeps tests that run in parallel off each other's pipes.
    /// </summary>
    private static string PipeName() => "at" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Builds a frame by hand so invalid payloads can be fed to the reader.
    /// </summary>
    private static MemoryStream Framed(byte[] payload)
    {
        var stream = new MemoryStream();
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, payload.Length);
        stream.Write(prefix);
        stream.Write(payload);
        stream.Position = 0;
        return stream;
    }
}
