using AppTunnel.Core;
using AppTunnel.Core.Configuration;
using AppTunnel.Core.Models;
using AppTunnel.Core.Servers;
using AppTunnel.Core.Tunnel;
using AppTunnel.Core.Validation;

namespace AppTunnel.Core.Tests;

/// <summary>
/// Platform-independent rules of AppTunnel.Core: request normalization, channel catalog, server
/// checks, backend URL, snapshot and formatting.
/// </summary>
public sealed class CoreRulesTests
{
    /// <summary>
    /// Absolute and ending in .exe, the two things the path check demands.
    /// </summary>
    private static readonly string AppPath = Path.Combine(Path.GetTempPath(), "Apps", "app.exe");

    private static readonly ServerConnection Server = new() { Id = "us-live", Host = "127.0.0.1", Port = 1080 };

    [Fact]
    public void ConnectRequestIsNormalizedAndDeduplicated()
    {
        // Paths are trimmed and compared case-insensitively; the first entry's casing survives and
        // the later duplicate is dropped.
        var result = ConnectRequestValidator.ValidateAndNormalize(new ConnectRequest
        {
            Server = Server,
            SelectedApplications =
            [
                new SelectedApplication { ExecutablePath = $" {AppPath} ", DisplayName = "App" },
                new SelectedApplication { ExecutablePath = AppPath.ToUpperInvariant() },
            ],
            AccountSessionToken = "  token  ",
        });

        Assert.True(result.IsValid);
        var application = Assert.Single(result.NormalizedRequest!.SelectedApplications);
        Assert.Equal(AppPath, application.ExecutablePath);
        Assert.Equal("token", result.NormalizedRequest.AccountSessionToken);
    }

    [Fact]
    public void ConnectRequestRefusesMissingServerAndBadPaths()
    {
        // An empty request reports both errors, server first.
        Assert.Equal(
            [ConnectRequestValidationError.MissingServer, ConnectRequestValidationError.NoSelectedApplications],
            ConnectRequestValidator.ValidateAndNormalize(new ConnectRequest()).Errors);
        // A whitespace id alone makes the server invalid; no application error is added because
        // the path is good.
        Assert.Equal(
            [ConnectRequestValidationError.InvalidServer],
            ConnectRequestValidator.ValidateAndNormalize(new ConnectRequest
            {
                Server = new ServerConnection { Id = " ", Host = "h" },
                SelectedApplications = [new SelectedApplication { ExecutablePath = AppPath }],
            }).Errors);

        // A relative path, a non-.exe file and a blank path each give exactly one
        // InvalidExecutablePath.
        foreach (var badPath in new[] { "relative\\app.exe", Path.Combine(Path.GetTempPath(), "notes.txt"), " " })
        {
            var result = ConnectRequestValidator.ValidateAndNormalize(new ConnectRequest
            {
                Server = Server,
                SelectedApplications = [new SelectedApplication { ExecutablePath = badPath }],
            });
            Assert.Equal([ConnectRequestValidationError.InvalidExecutablePath], result.Errors);
        }
    }

    [Fact]
    public void FullDeviceModeSkipsBadPathsButNeedsOneApplication()
    {
        // In FullDevice mode bad paths are skipped rather than failing the request, but at least
        // one valid application must remain.
        var skipped = ConnectRequestValidator.ValidateAndNormalize(new ConnectRequest
        {
            Server = Server,
            RoutingMode = VpnRoutingMode.FullDevice,
            SelectedApplications = [new SelectedApplication { ExecutablePath = "bad" }, new SelectedApplication { ExecutablePath = AppPath }],
        });
        var empty = ConnectRequestValidator.ValidateAndNormalize(new ConnectRequest
        {
            Server = Server,
            RoutingMode = VpnRoutingMode.FullDevice,
            SelectedApplications = [new SelectedApplication { ExecutablePath = "bad" }],
        });

        Assert.True(skipped.IsValid);
        Assert.Single(skipped.NormalizedRequest!.SelectedApplications);
        Assert.Equal([ConnectRequestValidationError.NoSelectedApplications], empty.Errors);
    }

    [Fact]
    public void ChannelCatalogHidesTheLegacyAliasAndPrefersAvailableChannels()
    {
        // Covers each filter: the legacy alias, a channel in maintenance, and a repeated id whose
        // later entry is dropped.
        VpnServer[] catalog =
        [
            Channel("de-live", "Legacy", 0),
            Channel("us-live", "United States", 1, ServerAvailability.Maintenance),
            Channel("us-2", "USA 2", 2),
            Channel("es-live", "Spain", 3),
            Channel("es-live", "Spain duplicate", 4),
        ];

        var rows = ChannelCatalogPolicy.BuildVisibleCountryRows(catalog);

        // Country ids come out upper-case without the "-live" suffix.
        Assert.Equal(["us-2", "es-live"], rows.Select(row => row.Id));
        Assert.Equal(["US", "ES"], rows.Select(row => row.CountryId));
        // The legacy alias and unknown ids fall back to the first visible row; lookup ignores
        // case.
        Assert.Equal("us-2", ChannelCatalogPolicy.ResolveSelectedChannel("de-live", catalog)?.Id);
        Assert.Equal("es-live", ChannelCatalogPolicy.ResolveSelectedChannel("ES-LIVE", catalog)?.Id);
        Assert.Equal("us-2", ChannelCatalogPolicy.ResolveSelectedChannel("missing", catalog)?.Id);
        // With no available channel, a null selection still returns the channel in maintenance,
        // but the legacy alias alone resolves to nothing.
        Assert.Equal("us-live", ChannelCatalogPolicy.ResolveSelectedChannel(null, [catalog[1]])?.Id);
        Assert.Null(ChannelCatalogPolicy.ResolveSelectedChannel("us-live", [catalog[0]]));
        // Values are trimmed and "Down" means maintenance; null means enabled.
        Assert.Equal(ServerAvailability.Maintenance, ChannelCatalogPolicy.ParseAvailability(" Down "));
        Assert.Equal(ServerAvailability.Enabled, ChannelCatalogPolicy.ParseAvailability(null));
    }

    [Fact]
    public void ServerValidatorAsksToFillPlaceholdersAndConnectPreconditionsChainIt()
    {
        var filled = Channel("us-live", "US", 0);
        // Placeholder text in the host or in the credentials gets the same fill-in message.
        var placeholder = new VpnServer { Id = "us-live", Name = "US", Host = "SERVER_IP", Port = 1080 };
        var placeholderCredentials = new VpnServer { Id = "us-live", Name = "US", Host = "10.0.0.1", Port = 1080, Username = "PUT_USERNAME_HERE" };
        var wrongType = new VpnServer { Id = "x", Name = "X", Host = "h", Port = 1, Type = "vless" };
        RoutedApplication[] apps = [new() { ProcessName = "app" }];

        Assert.True(ServerValidator.TryValidateSocks5(filled, out _));
        Assert.False(ServerValidator.TryValidateSocks5(placeholder, out var error));
        Assert.Equal(ServerValidator.LocalSocks5FillMessage, error);
        Assert.False(ServerValidator.TryValidateSocks5(placeholderCredentials, out error));
        Assert.Equal(ServerValidator.LocalSocks5FillMessage, error);
        // 70000 is above the 65535 port maximum.
        Assert.False(ServerValidator.TryValidateSocks5(new VpnServer { Id = "a", Name = "a", Host = "h", Port = 70000 }, out _));
        Assert.False(ServerValidator.TryValidateSelectedChannel(wrongType, out error));
        Assert.Contains("vless", error);
        Assert.False(ServerValidator.TryValidateSelectedChannel(Channel("us-live", "US", 0, ServerAvailability.Maintenance), out error));
        Assert.Equal(ServerValidator.ChannelUnavailableMessage, error);

        // The server check runs before the application check, so its message wins.
        Assert.Equal(ServerValidator.LocalSocks5FillMessage, ConnectPreconditions.GetBlockingReason(placeholder, apps, "/core", "/core"));
        Assert.NotNull(ConnectPreconditions.GetBlockingReason(filled, [], "/core", "/core"));
        // A missing core path yields a reason naming the expected path.
        Assert.Contains("/expected/mihomo", ConnectPreconditions.GetBlockingReason(filled, apps, null, "/expected/mihomo"));
        Assert.Null(ConnectPreconditions.GetBlockingReason(filled, apps, "/core", "/core"));
    }

    [Fact]
    public void BackendUrlAcceptsOnlyHttps()
    {
        // Surrounding spaces and the trailing slash are removed.
        Assert.Equal("https://api.example.net/v1", LocustBackendUrl.NormalizeAndValidate(" https://api.example.net/v1/ "));
        // The HttpClient base address gets a trailing slash so relative request paths append
        // rather than replace the last segment.
        Assert.Equal(new Uri("https://localhost:7443/"), LocustBackendUrl.ToHttpClientBaseAddress(LocustBackendUrl.DevelopmentDefault));

        // HTTP is refused even on loopback; only non-loopback hosts get the longer message.
        var loopbackHttp = Assert.Throws<LocustClientConfigurationException>(() => LocustBackendUrl.NormalizeAndValidate("http://127.0.0.1:5000"));
        var remoteHttp = Assert.Throws<LocustClientConfigurationException>(() => LocustBackendUrl.NormalizeAndValidate("http://api.example.net"));
        Assert.Equal("LOCUST Backend ApiBaseUrl must use HTTPS.", loopbackHttp.Message);
        Assert.Contains("non-loopback", remoteHttp.Message);
        Assert.Throws<LocustClientConfigurationException>(() => LocustBackendUrl.NormalizeAndValidate("ftp://api.example.net"));
        Assert.Throws<LocustClientConfigurationException>(() => LocustBackendUrl.NormalizeAndValidate("api.example.net"));
        Assert.Throws<LocustClientConfigurationException>(() => LocustBackendUrl.NormalizeAndValidate(""));
    }

    [Fact]
    public void TrafficSnapshotRoundTripsAndShortFilesReadAsZero()
    {
        var path = Path.Combine(Path.GetTempPath(), $"core-tests-{Guid.NewGuid():N}", "traffic.bin");
        try
        {
            SessionTrafficSnapshot.Write(path, 10, 20);
            // The second write replaces the first, and long.MaxValue survives the round trip.
            SessionTrafficSnapshot.Write(path, 1234, long.MaxValue);
            Assert.Equal(new SessionTrafficSnapshot(1234, long.MaxValue), SessionTrafficSnapshot.Read(path));

            // One byte short of a full payload reads as Zero, just like a missing file.
            File.WriteAllBytes(path, new byte[SessionTrafficSnapshot.PayloadLength - 1]);
            Assert.Equal(SessionTrafficSnapshot.Zero, SessionTrafficSnapshot.Read(path));
            Assert.Equal(SessionTrafficSnapshot.Zero, SessionTrafficSnapshot.Read(path + ".missing"));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }

    [Fact]
    public void FormattersUseBinaryUnitsAndHourTotals()
    {
        Assert.Equal("1023 B", ByteCountFormatter.Format(1023));
        Assert.Equal("1.5 KB", ByteCountFormatter.Format(1536));
        // Negative counts clamp to zero.
        Assert.Equal("0 Б", ByteCountFormatter.FormatRussian(-5));
        // Hours are totals and do not wrap at 24.
        Assert.Equal("26:00:05", SessionDurationFormatter.Format(TimeSpan.FromHours(26) + TimeSpan.FromSeconds(5)));
        Assert.Equal("00:00:00", SessionDurationFormatter.Format(-1000));
    }

    private static VpnServer Channel(string id, string name, int sortOrder, ServerAvailability availability = ServerAvailability.Enabled) =>
        new() { Id = id, Name = name, Host = "10.0.0.1", Port = 1080, SortOrder = sortOrder, Availability = availability };
}
