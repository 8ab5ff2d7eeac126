using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;
using AppTunnel.Core.Models;
using AppTunnel.Infrastructure.Ipc;
using AppTunnel.Service.Ipc;
using AppTunnel.Service.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace AppTunnel.Service.Tests;

public sealed class ControlPipeTests
{
    /// <summary>
    /// A fixed id lets the protocol tests check whether a response echoes it.
    /// </summary>
    private const string RequestId = "6f1c2a0e-0b7d-4f43-9a55-2d0c8f3e9b11";
    private static readonly AuthorizedClientContext Owner = new("owner-hash", 1);

    /// <summary>
    /// Shared by all Serve calls in a test, so state carries over from connect to status to
    /// disconnect across separate pipe connections.
    /// </summary>
    private readonly FakeRuntimeStateMachine _manager =
        new(new ServiceHostOptions(), NullLogger<FakeRuntimeStateMachine>.Instance);

    [Fact]
    public async Task ClientConnectsReadsStatusAndOnlyTheOwnerDisconnects()
    {
        var connected = await Serve(Owner, name => Client(name).ConnectAsync(new ConnectRequest
        {
            Server = new ServerConnection { Id = "us-live", Host = string.Empty },
            SelectedApplications = [new SelectedApplication { ExecutablePath = "/apps/game.exe" }],
        }));
        Assert.True(connected.Succeeded);
        Assert.Equal(ConnectionState.Connected, connected.Status.State);
        Assert.Equal("us-live", connected.Status.ActiveServerId);
        Assert.Equal(1, connected.Status.SelectedApplicationCount);

        var status = await Serve(Owner, name => Client(name).GetStatusAsync(new RuntimeStatusRequest()));
        Assert.Equal(connected.Status.SessionId, status.SessionId);

        var stranger = await Serve(
            new AuthorizedClientContext("other-hash", 1),
            name => Client(name).DisconnectAsync(new DisconnectRequest()));
        Assert.Equal(ServiceErrorCode.Unauthorized, stranger.Error?.Code);
        Assert.Equal(ConnectionState.Connected, stranger.Status.State);

        var disconnected = await Serve(Owner, name => Client(name).DisconnectAsync(
            new DisconnectRequest { SessionId = connected.Status.SessionId }));
        Assert.True(disconnected.Succeeded);
        Assert.Equal(ConnectionState.Disconnected, disconnected.Status.State);
    }

    [Fact]
    public async Task UnauthorizedClientIsRefusedBeforeDispatch()
    {
        // A null context makes the policy refuse. The manager must stay Disconnected, which shows
        // nothing was dispatched.
        var error = await Serve(null, name => Assert.ThrowsAsync<AppTunnelServiceClientException>(
            () => Client(name).ConnectAsync(new ConnectRequest
            {
                Server = new ServerConnection { Id = "us-live", Host = string.Empty },
                SelectedApplications = [new SelectedApplication { ExecutablePath = "/apps/game.exe" }],
            })));

        Assert.Equal(ServiceErrorCode.Unauthorized, error.ErrorCode);
        Assert.Equal(ProtocolErrorCode.Unauthorized, error.ProtocolErrorCode);
        Assert.Equal(ConnectionState.Disconnected, _manager.GetStatus().State);
    }

    [Theory]
    [InlineData("{\"protocolVersion\":2,\"requestId\":\"" + RequestId + "\",\"operation\":2}", ProtocolErrorCode.VersionMismatch)]
    [InlineData("{\"protocolVersion\":1,\"requestId\":\"" + RequestId + "\",\"operation\":0}", ProtocolErrorCode.MalformedRequest)]
    [InlineData("{\"protocolVersion\":1,\"requestId\":\"" + RequestId + "\",\"operation\":9}", ProtocolErrorCode.UnsupportedOperation)]
    [InlineData("{not json", ProtocolErrorCode.MalformedRequest)]
    [InlineData(null, ProtocolErrorCode.MessageTooLarge)]
    public async Task ProtocolFaultsAreAnsweredWithTheirCode(string? json, ProtocolErrorCode expected)
    {
        var response = await Serve(Owner, async name =>
        {
            await using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync();
            var payload = json is null ? [] : Encoding.UTF8.GetBytes(json);
            var prefix = new byte[4];
            // With no JSON, the prefix claims 1 << 20 = 1,048,576 bytes and none follow. The
            // server must refuse from the declared length alone, without waiting for a body.
            BinaryPrimitives.WriteInt32LittleEndian(prefix, json is null ? 1 << 20 : payload.Length);
            await pipe.WriteAsync(prefix);
            await pipe.WriteAsync(payload);
            return await LengthPrefixedJsonChannel.ReadAsync<IpcResponseEnvelope>(pipe);
        });

        Assert.Equal(expected, response.ProtocolErrorCode);
        Assert.False(response.Succeeded);
        // The request id is echoed only when the frame contains it. Otherwise the response carries
        // Guid.Empty.
        Assert.Equal(json?.Contains(RequestId) == true ? Guid.Parse(RequestId) : Guid.Empty, response.RequestId);
    }

    private static AppTunnelServiceClient Client(string pipeName) =>
        new(new AppTunnelServiceClientOptions { PipeName = pipeName });

    /// <summary>Serves one connection through the server's protocol handling on a plain pipe.</summary>
    private async Task<T> Serve<T>(AuthorizedClientContext? authorizedAs, Func<string, Task<T>> call)
    {
        // A random 12-hex-character suffix keeps pipe names from colliding between tests.
        var name = "at" + Guid.NewGuid().ToString("N")[..12];
        var options = new ServiceHostOptions { PipeName = name };
        var server = new NamedPipeServiceServer(
            options,
            new SecuredNamedPipeFactory(options, null!),
            new InTestAuthorizationPolicy(authorizedAs),
            _manager,
            NullLogger<NamedPipeServiceServer>.Instance);
        await using var pipe = new NamedPipeServerStream(
            name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serve = Task.Run(async () =>
        {
            await pipe.WaitForConnectionAsync();
            // Calls the per-client handler directly, with authorization coming from the in-test
            // policy. The policy never reads the null! identity.
            await server.HandleClientAsync(pipe, new AuthorizedWindowsIdentity(null!, 1), CancellationToken.None);
        });

        var result = await call(name);
        // Awaiting the server task makes exceptions on the server side fail the test.
        await serve;
        return result;
    }

    private sealed class InTestAuthorizationPolicy(AuthorizedClientContext? client) : IClientAuthorizationPolicy
    {
        public bool TryAuthorize(
            NamedPipeServerStream pipe,
            AuthorizedWindowsIdentity expectedIdentity,
            out AuthorizedClientContext authorized)
        {
            // The out value must be assigned even on refusal, so null! is passed through with a
            // false result.
            authorized = client!;
            return client is not null;
        }
    }
}
