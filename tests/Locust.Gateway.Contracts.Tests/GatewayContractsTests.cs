using Locust.Gateway.Contracts;

namespace Locust.Gateway.Contracts.Tests;

public sealed class GatewayContractsTests
{
    /// <summary>
    /// A name (second argument) or country (third) overrides the id, and "de-live" maps to US as an
    /// alias. Blank or unknown input gives null.
    /// </summary>
    [Theory]
    [InlineData("us-live", null, null, "US")]
    [InlineData("de-live", null, null, "US")]
    [InlineData("es-2", null, null, "ES")]
    [InlineData("nl-live", null, null, "NL")]
    [InlineData("fi", null, null, "FI")]
    [InlineData("x-1", "Германия", null, "DE")]
    [InlineData("us-live", null, "Spain", "ES")]
    [InlineData("unknown-id", null, null, null)]
    [InlineData(" ", null, null, null)]
    public void CountryIdMapperResolvesNamesIdsAndAliases(string id, string? name, string? country, string? expected)
    {
        Assert.Equal(expected, GatewayCountryIdMapper.ResolveGatewayCountryId(id, name, country));
    }

    [Fact]
    public void ResponseCountryMustMatchTheRequestedChannel()
    {
        // Matching ignores case, applies the same alias mapping, and never matches a null
        // response.
        Assert.True(GatewayCountryIdMapper.ResponseMatchesRequest("us-live", "us"));
        Assert.True(GatewayCountryIdMapper.ResponseMatchesRequest("de-live", "US"));
        Assert.False(GatewayCountryIdMapper.ResponseMatchesRequest("us-live", "ES"));
        Assert.False(GatewayCountryIdMapper.ResponseMatchesRequest("us-live", null));
    }

    [Theory]
    [InlineData("127.0.0.1")]
    [InlineData("localhost")]
    [InlineData("::1")]
    [InlineData("[::1]")]
    public void PlaintextIsAllowedOnLoopbackOutsideProduction(string host)
    {
        // Bracketed IPv6 and "localhost" also count as loopback.
        GatewayEndpointPolicy.ValidateOrThrow(host, 7444, GatewayTransportSecurity.Plaintext, null, productionEnvironment: false);
    }

    [Fact]
    public void EndpointPolicyRefusesUnsafeOrMalformedEndpoints()
    {
        var remotePlain = Assert.Throws<InvalidOperationException>(() =>
            GatewayEndpointPolicy.ValidateOrThrow("10.1.2.3", 7444, GatewayTransportSecurity.Plaintext, null, false));
        // These assertions match message text, so rewording the messages breaks them.
        Assert.Contains("only allowed for loopback", remotePlain.Message);

        var productionPlain = Assert.Throws<InvalidOperationException>(() =>
            GatewayEndpointPolicy.ValidateOrThrow("127.0.0.1", 7444, GatewayTransportSecurity.Plaintext, null, true));
        Assert.Contains("Production cannot use plaintext", productionPlain.Message);

        var badSni = Assert.Throws<InvalidOperationException>(() =>
            GatewayEndpointPolicy.ValidateOrThrow("gw.example.net", 7444, GatewayTransportSecurity.Tls, "not a name", true));
        Assert.Contains("TLS requires a valid Host or TlsServerName", badSni.Message);

        // Port 0 and an undefined enum value are both refused.
        Assert.Throws<InvalidOperationException>(() =>
            GatewayEndpointPolicy.ValidateOrThrow("gw.example.net", 0, GatewayTransportSecurity.Tls, null, true));
        Assert.Throws<InvalidOperationException>(() =>
            GatewayEndpointPolicy.ValidateOrThrow("gw.example.net", 7444, (GatewayTransportSecurity)7, null, true));
        // TLS with no server name falls back to the host.
        GatewayEndpointPolicy.ValidateOrThrow("gw.example.net", 7444, GatewayTransportSecurity.Tls, null, true);
    }

    [Fact]
    public void CreateResolvesTheTlsServerNameOnlyForTls()
    {
        // The host is trimmed and also serves as the TLS server name when none is given.
        var tls = GatewayEndpointPolicy.Create(" gw.example.net ", 443, GatewayTransportSecurity.Tls, null);
        var plain = GatewayEndpointPolicy.Create("127.0.0.1", 7444, GatewayTransportSecurity.Plaintext, "ignored.example.net");

        Assert.Equal("gw.example.net", tls.TlsServerName);
        Assert.Equal("gw.example.net", tls.Host);
        // Plaintext drops any server name passed in.
        Assert.Null(plain.TlsServerName);
    }

    [Fact]
    public void TokenHashComparesInFixedTimeAndIgnoresSurroundingSpace()
    {
        var token = GatewayTokenCrypto.CreateToken();
        var stored = GatewayTokenCrypto.HashToken(token);

        Assert.Equal(64, token.Length);
        // The token is trimmed before hashing, so surrounding spaces still match.
        Assert.True(GatewayTokenCrypto.FixedTimeEqualsHash(stored, GatewayTokenCrypto.HashToken($" {token} ")));
        Assert.False(GatewayTokenCrypto.FixedTimeEqualsHash(stored, GatewayTokenCrypto.HashToken(GatewayTokenCrypto.CreateToken())));
        // A stored value cut to 16 characters never matches.
        Assert.False(GatewayTokenCrypto.FixedTimeEqualsHash(stored, stored.AsSpan(0, 16)));
        // A whitespace-only token is refused.
        Assert.Throws<ArgumentException>(() => GatewayTokenCrypto.HashToken(" "));
    }
}
