/*
 * An immutable record that pairs a client's SidHash with its session id.
 */
namespace AppTunnel.Service;

public sealed record AuthorizedClientContext(
    string SidHash,
    int SessionId);
