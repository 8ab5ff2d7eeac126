using System.ComponentModel;
using System.Management;
using AppTunnel.Core.Models;
using AppTunnel.Service.Runtime;
using AppTunnel.Service.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace AppTunnel.Service.Tests;

public sealed class RuntimeConfigAndDiagnosticsTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("apptunnel-store-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task SessionDirectoriesAreOwnerOnlyAndStaleCleanupRemovesOnlyThem()
    {
        var store = new SecureRuntimeConfigStore(_directory);
        var server = new ServerConnection { Id = "de-1", Host = "upstream.test", Port = 1080 };
        // A gateway session at a port distinct from the connect tests', created alongside a mihomo
        // config.
        using var gateway = new GatewayRuntimeSession("b", "g", "de", "gateway.test", 7444, DateTimeOffset.UtcNow.AddHours(1), "token");
        var mihomo = await store.CreateAsync(Guid.NewGuid(), server, CancellationToken.None);
        var session = await store.CreateGatewaySessionAsync(Guid.NewGuid(), gateway, CancellationToken.None);
        var traffic = Path.Combine(_directory, "session-traffic.bin");
        // A file in the store root that is not a session directory must survive stale cleanup.
        File.WriteAllText(traffic, "traffic");

        // Owner-only: read, write and execute for the user, and nothing for group or others.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(mihomo.RuntimeDirectory));
        Assert.Equal(mihomo.RuntimeDirectory, Path.GetDirectoryName(mihomo.ConfigPath));
        Assert.Equal(session.RuntimeDirectory, Path.GetDirectoryName(session.GatewaySessionFilePath));

        await store.CleanupStaleAsync(CancellationToken.None);

        Assert.False(Directory.Exists(mihomo.RuntimeDirectory) || Directory.Exists(session.RuntimeDirectory));
        Assert.True(File.Exists(traffic));
    }

    [Fact]
    public async Task StageFailuresAreWrappedWithoutTheirOriginalMessages()
    {
        var logger = NullLogger.Instance;
        var plain = Assert.Throws<RuntimeStageException>(() => RuntimeStageDiagnostics.Run(
            logger, RuntimeDiagnosticStage.CONNECT_START_MIHOMO, "Test.Start",
            () => throw new InvalidOperationException("password=hunter2 in /srv/secret.yaml")));
        Assert.Equal(RuntimeDiagnosticStage.CONNECT_START_MIHOMO, plain.Stage);
        Assert.Equal("System.InvalidOperationException", plain.ExceptionType);
        Assert.Equal("The runtime operation was invalid for the current state.", plain.SanitizedError);
        Assert.DoesNotContain("hunter2", plain.ToString());

        var signature = Assert.Throws<RuntimeStageException>(() => RuntimeStageDiagnostics.Run(
            logger, RuntimeDiagnosticStage.CONNECT_START_DRIVER, "Test.Driver",
            () => throw new InvalidOperationException("start failed", new Win32Exception(1275))));
        Assert.StartsWith("Win32=1275;", signature.ErrorCode);
        Assert.Contains("signature", signature.SanitizedError);

        var network = await Assert.ThrowsAsync<RuntimeStageException>(() => RuntimeStageDiagnostics.RunAsync<NetworkConfigurationSnapshot>(
            logger, RuntimeDiagnosticStage.CONNECT_CAPTURE_NETWORK_BASELINE, "Test.Capture",
            () => throw new NetworkManagementCaptureException("DnsServers", ManagementStatus.AccessDenied, unchecked((int)0x80041003))));
        Assert.Equal("ManagementStatus=AccessDenied; HRESULT=0x80041003", network.ErrorCode);

        var nested = await Assert.ThrowsAsync<RuntimeStageException>(() => RuntimeStageDiagnostics.RunAsync(
            logger, RuntimeDiagnosticStage.CONNECT_VERIFY_NETWORK_STATE, "Test.Outer",
            () => Task.Run(() => RuntimeStageDiagnostics.Run(logger, RuntimeDiagnosticStage.CONNECT_WAIT_MIHOMO, "Test.Inner",
                () => throw new TimeoutException()))));
        Assert.Equal((RuntimeDiagnosticStage.CONNECT_WAIT_MIHOMO, "The runtime operation timed out."), (nested.Stage, nested.SanitizedError));
    }

    [Fact]
    public void NetworkVerificationIgnoresOrderButRejectsAChangedDnsServer()
    {
        var monitor = new WindowsNetworkConfigurationMonitor(NullLogger<WindowsNetworkConfigurationMonitor>.Instance);
        var baseline = new NetworkConfigurationSnapshot(["0.0.0.0/0 via gw1 if=3", "::/0 via gw6 if=3"], ["if=3 dns1"]);

        // The same routes in another order pass.
        monitor.VerifyUnchanged(baseline, new NetworkConfigurationSnapshot(["::/0 via gw6 if=3", "0.0.0.0/0 via gw1 if=3"], ["if=3 dns1"]));
        // One extra DNS entry is enough to count as a change.
        Assert.Throws<InvalidOperationException>(() =>
            monitor.VerifyUnchanged(baseline, new NetworkConfigurationSnapshot(baseline.DefaultRoutes, ["if=3 dns1", "if=9 tun-dns"])));
    }
}
