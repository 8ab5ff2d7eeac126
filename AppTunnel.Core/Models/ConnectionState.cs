/*
 * Lifecycle states of a connection as reported in RuntimeStatus.
 */
namespace AppTunnel.Core.Models;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Faulted
}
