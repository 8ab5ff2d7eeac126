/*
 * Maps a JSON secrets document with optional per-country upstream entries under the "US" and "ES"
 * keys, each holding a host, port and credentials.
 */
using System.Text.Json.Serialization;

namespace Locust.Gateway.Configuration;

public sealed class UpstreamCountryConfig
{
    public string Host { get; init; }
    public int Port { get; init; }
    public string Username { get; init; }
    public string Password { get; init; }
}

public sealed class UpstreamSecretsDocument
{
    /// <summary>
    /// The explicit names pin the JSON keys, so a serializer naming policy cannot change them.
    /// </summary>
    [JsonPropertyName("US")]
    public UpstreamCountryConfig? US { get; init; }
    [JsonPropertyName("ES")]
    public UpstreamCountryConfig? ES { get; init; }
}
