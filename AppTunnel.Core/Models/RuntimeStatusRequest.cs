/*
 * Status query optionally scoped to a session; ToString reveals only whether an id is set.
 */
namespace AppTunnel.Core.Models;

public sealed class RuntimeStatusRequest
{
    public Guid? SessionId { get; init; }

    public override string ToString()
    {
        return $"RuntimeStatusRequest {{ HasSessionId = {SessionId.HasValue} }}";
    }
}
