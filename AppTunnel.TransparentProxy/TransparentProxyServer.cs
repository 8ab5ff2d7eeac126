using System.Net;
using System.Net.Sockets;
using AppTunnel.Core.Models;
using Locust.Net.Socks5;

namespace AppTunnel.TransparentProxy;

/// <summary>
/// Local relay on 127.0.0.1 and [::1]: takes each accepted connection's target from the SOCKS5
/// front end or from the WFP redirect context, opens it through the outbound connector and relays
/// both directions, counting bytes into the telemetry file.
/// </summary>
internal sealed class TransparentProxyServer : IDisposable
{
    private static readonly TimeSpan TelemetryInterval = TimeSpan.FromSeconds(1);
    private readonly ProxyOptions _options;
    private readonly IOutboundRelayConnector _connector;
    private readonly SessionTrafficCounters _counters = new();
    private readonly List<Socket> _listeners = new();
    /// <summary>
    /// -1 differs from any byte count starting at zero, so the first write always happens, even
    /// before traffic.
    /// </summary>
    private (long Uploaded, long Downloaded) _writtenTraffic = (-1, -1);

    public TransparentProxyServer(ProxyOptions options, IOutboundRelayConnector connector)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(connector);
        _options = options;
        _connector = connector;
    }

    /// <summary>The bound port (the configured one, or the one chosen for port 0).</summary>
    public int ListenPort { get; private set; }

    /// <summary>Binds 127.0.0.1 and then [::1] on the same port.</summary>
    public void Start()
    {
        // Start runs once. Each listener is added before Bind so Dispose closes it even if Bind or
        // Listen throws.
        if (_listeners.Count > 0)
            throw new InvalidOperationException("TransparentProxy is already listening.");

        ListenPort = _options.ListenPort;
        foreach (var address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
        {
            var listener = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            _listeners.Add(listener);
            // With port 0 the first bind lets the system choose, and the port read back is reused
            // for [::1]. For example, IPv4 gets 50123, then [::1] binds 50123.
            listener.Bind(new IPEndPoint(address, ListenPort));
            listener.Listen(512);
            ListenPort = ((IPEndPoint)listener.LocalEndPoint!).Port;
        }
    }

    /// <summary>Accepts and relays until cancelled, then closes the listeners and writes the last telemetry.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        if (_listeners.Count == 0)
            throw new InvalidOperationException("TransparentProxy is not listening.");

        // Writes at startup so the file exists before the first tick.
        WriteTelemetry();
        try
        {
            var loops = _listeners.Select(listener => AcceptLoopAsync(listener, cancellationToken)).ToList();
            loops.Add(TelemetryLoopAsync(cancellationToken));
            await Task.WhenAll(loops);
        }
        finally
        {
            // Listeners are closed before the final write; connections already accepted continue
            // with a cancelled token.
            Dispose();
            WriteTelemetry();
        }
    }

    public void Dispose()
    {
        foreach (var listener in _listeners)
            listener.Dispose();
    }

    /// <summary>
    /// Maps a connect failure to a SOCKS5 reply. Arms are tried in order, so an explicit reply code
    /// wins and NetworkUnreachable is matched before other socket errors. The two message arms need
    /// an exact string match.
    /// </summary>
    internal static byte ReplyCodeFor(Exception exception) => exception switch
    {
        Socks5Exception { ReplyCode: { } code } => code,
        SocketException { SocketErrorCode: SocketError.NetworkUnreachable } => Socks5InboundHandshake.ReplyNetworkUnreachable,
        SocketException => Socks5InboundHandshake.ReplyHostUnreachable,
        TimeoutException or OperationCanceledException => Socks5InboundHandshake.ReplyTtlExpired,
        IOException { Message: "gateway_rejected" } => Socks5InboundHandshake.ReplyNotAllowed,
        InvalidOperationException { Message: "gateway_session_expired" } => Socks5InboundHandshake.ReplyNotAllowed,
        _ => Socks5InboundHandshake.ReplyGeneralFailure
    };

    private async Task AcceptLoopAsync(Socket listener, CancellationToken cancellationToken)
    {
        while (true)
        {
            Socket client;
            try
            {
                client = await listener.AcceptAsync(cancellationToken);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                // Cancellation or a disposed listener ends this loop; other socket errors are
                // logged and accepting continues.
                return;
            }
            catch (SocketException ex)
            {
                Console.Error.WriteLine($"ACCEPT_FAIL; Error={ex.SocketErrorCode}");
                continue;
            }

            // Not awaited. HandleAsync catches its own exceptions, so one connection never stops
            // the accept loop.
            _ = HandleAsync(client, cancellationToken);
        }
    }

    private async Task HandleAsync(Socket client, CancellationToken cancellationToken)
    {
        // ownsSocket is true, so the client socket is closed on every path when this stream is
        // disposed.
        using var clientStream = new NetworkStream(client, ownsSocket: true);
        try
        {
            // Null means the handshake was refused or the connect failed and was already answered;
            // the client is then just closed.
            await using var outbound = _options.InboundMode == TransparentProxyInboundMode.Socks5
                ? await ConnectSocks5TargetAsync(clientStream, cancellationToken)
                : await ConnectWfpRedirectTargetAsync(client, clientStream, cancellationToken);
            if (outbound is not null)
                await RelayAsync(clientStream, outbound.Stream, cancellationToken);
        }
        catch (Exception ex)
        {
            // Once shutdown is requested, failures are expected and not logged.
            if (!cancellationToken.IsCancellationRequested)
                Console.Error.WriteLine($"RELAY_FAIL; Inbound={_options.InboundMode}; Error={ex.GetType().Name}");
        }
    }

    private async Task<IOutboundRelayConnection?> ConnectSocks5TargetAsync(
        Stream client,
        CancellationToken cancellationToken)
    {
        var target = await Socks5InboundHandshake.ReadConnectRequestAsync(client, cancellationToken);
        if (target is null)
            return null;

        IOutboundRelayConnection outbound;
        try
        {
            // The SOCKS5 front end has no WFP redirect records to pass on.
            outbound = target is DnsEndPoint host
                ? await _connector.ConnectToHostAsync(host.Host, host.Port, Array.Empty<byte>(), cancellationToken)
                : await _connector.ConnectAsync((IPEndPoint)target, Array.Empty<byte>(), cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            var reply = ReplyCodeFor(ex);
            Console.Error.WriteLine(
                $"RELAY_CONNECT_FAIL; Inbound=Socks5; RelayMode={_options.RelayMode}; Reply={reply}; Error={ex.GetType().Name}");
            await Socks5InboundHandshake.WriteReplyAsync(client, reply, cancellationToken);
            return null;
        }

        try
        {
            // Success is reported only after the outbound connects. If this write fails, the
            // caller never gets the outbound, so it is disposed here.
            await Socks5InboundHandshake.WriteReplyAsync(client, Socks5InboundHandshake.ReplySucceeded, cancellationToken);
            return outbound;
        }
        catch
        {
            await outbound.DisposeAsync();
            throw;
        }
    }

    private async Task<IOutboundRelayConnection?> ConnectWfpRedirectTargetAsync(
        Socket client,
        Stream clientStream,
        CancellationToken cancellationToken)
    {
        byte[] redirectRecords;
        IPEndPoint originalDestination;
        try
        {
            redirectRecords = WfpRedirectNative.QueryRedirectRecords(client);
            originalDestination = RedirectContext.Parse(WfpRedirectNative.QueryRedirectContext(client));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Console.Error.WriteLine(
                "WFP_REDIRECT_QUERY_FAIL; WFP redirect inbound needs Windows (Ws2_32); use --inbound-mode socks5 here.");
            return null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidDataException)
        {
            // Not redirected by the callout (the service's channel probe): answered as the SOCKS5 front end.
            return await ConnectSocks5TargetAsync(clientStream, cancellationToken);
        }

        // The records are passed so the outbound connect carries this connection's redirect state.
        return await _connector.ConnectAsync(originalDestination, redirectRecords, cancellationToken);
    }

    private async Task RelayAsync(Stream client, Stream outbound, CancellationToken cancellationToken)
    {
        // Linked so cancelling it stops both pumps without cancelling the server token.
        using var relayCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var upload = PumpAsync(client, outbound, _counters.AddUploaded, relayCts.Token);
        var download = PumpAsync(outbound, client, _counters.AddDownloaded, relayCts.Token);
        // Whichever direction ends first ends the relay for both; a half-closed connection is not
        // kept open.
        await Task.WhenAny(upload, download);
        relayCts.Cancel();
        try
        {
            // Waits for both pumps so neither still uses a stream when the streams are disposed.
            await Task.WhenAll(upload, download);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            // One side closed or reset: the relay ends for both.
        }
    }

    private static async Task PumpAsync(
        Stream source,
        Stream destination,
        Action<long> count,
        CancellationToken cancellationToken)
    {
        // 81920 bytes per direction for each relayed connection.
        var buffer = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // Bytes are counted when read, before the write, so a failed write still counts them.
            count(read);
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
    }

    private async Task TelemetryLoopAsync(CancellationToken cancellationToken)
    {
        // Without a file this returns at once and WhenAll only waits on the accept loops.
        if (_options.TelemetryFile is null)
            return;

        using var timer = new PeriodicTimer(TelemetryInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
                WriteTelemetry();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void WriteTelemetry()
    {
        var current = (_counters.BytesUploaded, _counters.BytesDownloaded);
        // Skips the write when nothing changed since the last successful write. A failed write
        // leaves the stored value as is, so the next tick retries.
        if (_options.TelemetryFile is null || current == _writtenTraffic)
            return;

        try
        {
            SessionTrafficSnapshot.Write(_options.TelemetryFile, current.Item1, current.Item2);
            _writtenTraffic = current;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine($"TELEMETRY_WRITE_FAIL; Error={ex.GetType().Name}");
        }
    }
}
