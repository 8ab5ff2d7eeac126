using System.Net;

namespace AppTunnel.TransparentProxy;

/// <summary>
/// A relay connection that may own more than the TCP socket needed to carry
/// the target stream.
/// </summary>
internal interface IOutboundRelayConnection : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// The caller reads and writes relayed bytes here. Disposing the connection, not just this
    /// stream, releases everything the connection owns.
    /// </summary>
    Stream Stream { get; }
}

/// <summary>
/// Opens the relay endpoint to the final proxy target and applies the
/// kernel redirect records returned by WFP.
/// </summary>
internal interface IOutboundRelayConnector
{
    Task<IOutboundRelayConnection> ConnectAsync(
        IPEndPoint originalDestination,
        byte[] redirectRecords,
        CancellationToken cancellationToken);

    /// <summary>Opens the relay endpoint to a target named by host (SOCKS5 DOMAIN inbound).</summary>
    Task<IOutboundRelayConnection> ConnectToHostAsync(
        string destinationHost,
        int destinationPort,
        byte[] redirectRecords,
        CancellationToken cancellationToken);
}
