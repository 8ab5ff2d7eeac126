/*
 * Sealed exception that carries a message and, optionally, an inner exception; it adds no members.
 */
using System;

namespace AppTunnel.Core.Tunnel;

public sealed class TunnelCoreException : Exception
{
    public TunnelCoreException(string message) : base(message)
    {
    }

    public TunnelCoreException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
