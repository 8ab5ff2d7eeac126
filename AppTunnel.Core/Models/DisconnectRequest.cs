/*
 * Asks to disconnect, optionally naming a session; ToString shows only whether an id is present.
 */
namespace AppTunnel.Core.Models;

public sealed class DisconnectRequest
{
    public Guid? SessionId { get; init; }

    public override string ToString()
    {
        return $"DisconnectRequest {{ HasSessionId = {SessionId.HasValue} }}";
    }
}
