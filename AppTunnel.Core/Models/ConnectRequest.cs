/*
 * Carries what a connect call needs: server, applications, routing mode, an optional account token
 * and an attempt id. ToString and the debugger view print only ids, counts and whether a token
 * exists, never the token itself.
 */
using System.Diagnostics;

namespace AppTunnel.Core.Models;

[DebuggerDisplay("{DebuggerDisplay,nq}")]
public sealed class ConnectRequest
{
    public ServerConnection? Server { get; init; }

    public IReadOnlyList<SelectedApplication> SelectedApplications { get; init; } =
        Array.Empty<SelectedApplication>();

    public VpnRoutingMode RoutingMode { get; init; }

    /// <summary>
    /// Hidden from the debugger's member list so the token value does not appear while inspecting.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string? AccountSessionToken { get; init; }

    public Guid? ConnectAttemptId { get; init; }

    private string DebuggerDisplay => ToString();

    public override string ToString()
    {
        return $"ConnectRequest {{ ServerId = {Server?.Id ?? "<none>"}, " +
               $"RoutingMode = {RoutingMode}, " +
               $"SelectedApplicationCount = {SelectedApplications.Count}, " +
               $"HasAccountSessionToken = {!string.IsNullOrEmpty(AccountSessionToken)}, " +
               $"ConnectAttemptId = {ConnectAttemptId?.ToString("N") ?? "<none>"} }}";
    }
}
