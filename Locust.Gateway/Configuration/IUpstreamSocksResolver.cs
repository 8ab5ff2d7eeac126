using System.Collections.Generic;
using Locust.Net.Socks5;

namespace Locust.Gateway.Configuration;

/// <summary>
/// Resolves Locust egress proxies by sales country code or VPN channel name.
/// Multiple profiles per key allow rotation between capacity units.
/// </summary>
public interface IUpstreamSocksResolver
{
    /// <summary>
    /// Gets the configured ISO country codes or channel names (for example <c>AV</c>) that users can select from the client.
    /// </summary>
    IReadOnlyList<string> ConfiguredCountries { get; }

    /// <summary>
    /// Resolves a SOCKS5 upstream profile for the requested sales country in <paramref name="countryId"/>.
    /// </summary>
    /// <param name="countryId">ISO country code or channel identifier; comparison is case-insensitive.</param>
    /// <param name="endpoint">Resolved endpoint or <c>null</c> when unknown.</param>
    /// <returns><c>true</c> when a profile exists for the sales country.</returns>
    bool TryResolve(string countryId, out Socks5UpstreamEndpoint? endpoint);

    /// <summary>
    /// Returns every enabled capacity unit for a country key, ordered for rotation (first entry is used when <see cref="TryResolve"/> runs).
    /// </summary>
    /// <param name="countryId">ISO country code or channel identifier; comparison is case-insensitive.</param>
    /// <returns>Ordered list of profiles; empty when the country is unknown.</returns>
    IReadOnlyList<Socks5UpstreamEndpoint> ResolveAll(string countryId);
}
