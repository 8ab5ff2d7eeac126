using System.Net;
using System.Net.Sockets;
using Locust.Net.Socks5;

namespace AppTunnel.TransparentProxy;

/// <summary>Outbound connection through the local mihomo SOCKS5 listener (relay-mode direct-socks).</summary>
internal sealed class DirectSocksOutboundRelayConnector : IOutboundRelayConnector
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(15);
    private readonly IPEndPoint _socksEndpoint;

    public DirectSocksOutboundRelayConnector(IPEndPoint socksEndpoint)
    {
        ArgumentNullException.ThrowIfNull(socksEndpoint);
        _socksEndpoint = socksEndpoint;
    }

    public async Task<IOutboundRelayConnection> ConnectAsync(
        IPEndPoint originalDestination,
        byte[] redirectRecords,
        CancellationToken cancellationToken)
    {
        // Passes the WFP redirect records along with the original destination to the SOCKS5
        // connector.
        var socket = await Socks5Connector.ConnectAsync(
            _socksEndpoint, originalDestination, redirectRecords, cancellationToken);
        // The stream owns the socket, so disposing the returned connection also closes the socket.
        return new StreamOutboundRelayConnection(new NetworkStream(socket, ownsSocket: true));
    }

    /// <summary>
    /// Host targets come from the SOCKS5 inbound, which carries no WFP redirect records.
    /// </summary>
    public async Task<IOutboundRelayConnection> ConnectToHostAsync(
        string destinationHost,
        int destinationPort,
        byte[] redirectRecords,
        CancellationToken cancellationToken)
    {
        // Null is rejected here as on the other path, though the records are not passed on for
        // host targets.
        ArgumentNullException.ThrowIfNull(redirectRecords);
        // The SOCKS5 listener address is handed over as text, built from the configured endpoint.
        var socket = await Socks5Client.ConnectAsync(
            new Socks5UpstreamEndpoint { Host = _socksEndpoint.Address.ToString(), Port = _socksEndpoint.Port },
            destinationHost,
            destinationPort,
            ConnectTimeout,
            HandshakeTimeout,
            cancellationToken);
        return new StreamOutboundRelayConnection(new NetworkStream(socket, ownsSocket: true));
    }
}
