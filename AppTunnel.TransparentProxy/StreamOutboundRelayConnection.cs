namespace AppTunnel.TransparentProxy;

/// <summary>A relay connection that owns one stream (plain socket or TLS over it).</summary>
internal sealed class StreamOutboundRelayConnection : IOutboundRelayConnection
{
    public StreamOutboundRelayConnection(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        Stream = stream;
    }

    public Stream Stream { get; }

    /// <summary>
    /// Disposing the connection, in either form, disposes the stream it owns.
    /// </summary>
    public void Dispose() => Stream.Dispose();

    public ValueTask DisposeAsync() => Stream.DisposeAsync();
}
