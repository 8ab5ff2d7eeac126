namespace AppTunnel.TransparentProxy;

/// <summary>A failed channel probe, with the reason as <see cref="ChannelProbeFailureKind"/>.</summary>
public sealed class ChannelProbeException : Exception
{
    public ChannelProbeException(ChannelProbeFailureKind kind, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Kind = kind;
    }

    /// <summary>
    /// Set once at construction; callers branch on this instead of parsing the message text.
    /// </summary>
    public ChannelProbeFailureKind Kind { get; }
}
