/*
 * Keeps upload and download byte totals that threads can add to and read without locks, using
 * Interlocked for every access.
 */
namespace AppTunnel.TransparentProxy;

/// <summary>Bytes relayed through the active transparent-proxy session window.</summary>
internal sealed class SessionTrafficCounters
{
    private long _bytesUploaded;
    private long _bytesDownloaded;

    public long BytesUploaded => Interlocked.Read(ref _bytesUploaded);

    public long BytesDownloaded => Interlocked.Read(ref _bytesDownloaded);

    public void AddUploaded(long bytes)
    {
        // Zero and negative counts are ignored, so the totals only shrink through Reset.
        if (bytes <= 0) return;
        Interlocked.Add(ref _bytesUploaded, bytes);
    }

    public void AddDownloaded(long bytes)
    {
        if (bytes <= 0) return;
        Interlocked.Add(ref _bytesDownloaded, bytes);
    }

    /// <summary>
    /// The two counters are zeroed one after the other, so a concurrent reader can see one already
    /// reset and the other not yet.
    /// </summary>
    public void Reset()
    {
        Interlocked.Exchange(ref _bytesUploaded, 0);
        Interlocked.Exchange(ref _bytesDownloaded, 0);
    }
}
