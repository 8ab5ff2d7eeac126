namespace Locust.Net.Socks5;

/// <summary>
/// SOCKS5 upstream with RFC 1929 credentials. <see cref="Password"/> must never be logged.
/// </summary>
public sealed class Socks5UpstreamEndpoint
{
    public required string Host { get; init; }

    public required int Port { get; init; }

    public string Username { get; init; } = string.Empty;

    public string Password { get; init; } = string.Empty;

    public override string ToString() =>
        $"Socks5UpstreamEndpoint {{ Host = {Host}, Port = {Port}, HasCredentials = {Username.Length > 0}, Password = <redacted> }}";
}
