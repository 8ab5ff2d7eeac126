/*
 * Server entry with location, endpoint, credentials, availability and sort order. Type defaults to
 * "socks5", credentials are hidden from the debugger, and the debugger display shows only id,
 * name, country id and availability.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace AppTunnel.Core.Models;

[DebuggerDisplay("{DebuggerDisplay,nq}")]
public sealed class VpnServer
{
    public required string Id { get; init; }

    public string Country { get; init; } = string.Empty;

    public string CountryId { get; init; } = string.Empty;

    public required string Name { get; init; }

    public required string Host { get; init; }

    public int Port { get; init; }

    public string Type { get; init; } = "socks5";

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string Username { get; init; } = string.Empty;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public string Password { get; init; } = string.Empty;

    /// <summary>
    /// System.Text.Json serializes this as the enum name, for example "Maintenance", rather than
    /// its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ServerAvailability Availability { get; init; }

    public int SortOrder { get; init; }

    public bool IsAvailable => Availability == ServerAvailability.Enabled;

    private string DebuggerDisplay =>
        $"VpnServer {{ Id = {Id}, Name = {Name}, CountryId = {CountryId}, Availability = {Availability} }}";

    /// <summary>
    /// Returns Name alone, leaving out the endpoint and credentials.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}
