using AppTunnel.Core;
using AppTunnel.Core.Models;
using AppTunnel.Core.Servers;
using AppTunnel.Core.Validation;
using AppTunnel.Infrastructure.Ipc;
using AppTunnel.Infrastructure.Logging;
using AppTunnel.WfpControl;
using Locust.Gateway.Contracts;
using Locust.Security.Contracts;

// Device proof: a new P-256 key, its device id, a signed payload and its verification.
using (var key = EcdsaP256.CreateKey())
{
    var publicKey = key.ExportSubjectPublicKeyInfo();
    var deviceId = DeviceIdDerivation.DeriveDeviceId(publicKey);
    // The same five fields must be passed to Build again on the verifying side, or the signature
    // will not verify.
    var payload = DeviceSigningPayload.Build(deviceId, "us-live", SecureNonce.Create(), "1.0.0", DateTimeOffset.UtcNow);
    var signature = EcdsaP256.SignData(key, payload);
    Console.WriteLine($"Device id: {deviceId} ({DeviceDisplayNames.FromDeviceId(deviceId)})");
    Console.WriteLine($"Signature verifies: {EcdsaP256.Verify(publicKey, payload, signature)}");
}

// Gateway contracts: country ids and endpoint policy.
foreach (var countryId in new[] { "us-live", "de-live", "es-live", "nl", "atlantis" })
{
    // The mapper returns null for ids it does not know, which prints as "<unknown>".
    Console.WriteLine($"Country '{countryId}' -> {GatewayCountryIdMapper.ResolveGatewayCountryId(countryId) ?? "<unknown>"}");
}

var endpoint = GatewayEndpointPolicy.Create("gateway.example.net", 7444, GatewayTransportSecurity.Tls, null);
GatewayEndpointPolicy.ValidateOrThrow(endpoint, productionEnvironment: true);
Console.WriteLine($"Valid endpoint: {endpoint}");
try
{
    // Plaintext is expected to be refused even outside production; the catch prints that refusal.
    GatewayEndpointPolicy.ValidateOrThrow("gateway.example.net", 7444, GatewayTransportSecurity.Plaintext, null, productionEnvironment: false);
}
catch (InvalidOperationException exception)
{
    Console.WriteLine($"Refused endpoint: {exception.Message}");
}

// AppTunnel.Core: request validation, channel selection, formatting, traffic snapshot.
var executable = Path.Combine(Path.GetTempPath(), "Apps", "telegram.exe");
// The second entry differs only in case, so normalization is expected to keep one application.
var validation = ConnectRequestValidator.ValidateAndNormalize(new ConnectRequest
{
    Server = new ServerConnection { Id = "us-live", Host = "127.0.0.1", Port = 1080 },
    SelectedApplications =
    [
        new SelectedApplication { ExecutablePath = executable, DisplayName = "Telegram" },
        new SelectedApplication { ExecutablePath = executable.ToUpperInvariant(), DisplayName = "Telegram" },
    ],
});
Console.WriteLine($"Connect request valid: {validation.IsValid}; applications after normalization: {validation.NormalizedRequest?.SelectedApplications.Count}");

VpnServer[] catalog =
[
    new() { Id = "us-live", Name = "United States", Host = "us.example.net", Port = 1080, SortOrder = 1, Availability = ServerAvailability.Maintenance },
    new() { Id = "us-backup", Name = "USA backup", Host = "us2.example.net", Port = 1080, SortOrder = 2 },
    new() { Id = "es-live", Name = "Spain", Host = "es.example.net", Port = 1080, SortOrder = 3 },
];
// The saved id is the legacy alias and us-live is in maintenance, so us-backup is expected: the
// first available channel by sort order.
var selected = ChannelCatalogPolicy.ResolveSelectedChannel(ChannelCatalogPolicy.LegacyDeLiveChannelId, catalog);
Console.WriteLine($"Selected channel for saved 'de-live': {selected?.Id} ({selected?.CountryId})");

// 1,572,864 = 1.5 × 1024 × 1024, so binary units give 1.5 MB; 3725 s is 1 h 2 min 5 s.
Console.WriteLine($"Formatted: {ByteCountFormatter.Format(1_572_864)}, {ByteCountFormatter.FormatRussian(512)}, {SessionDurationFormatter.Format(TimeSpan.FromSeconds(3725))}");

// The process id keeps concurrent runs from sharing one snapshot file.
var snapshotPath = Path.Combine(Path.GetTempPath(), $"locust-example-{Environment.ProcessId}.bin");
SessionTrafficSnapshot.Write(snapshotPath, bytesUploaded: 4096, bytesDownloaded: 65536);
Console.WriteLine($"Snapshot read back: {SessionTrafficSnapshot.Read(snapshotPath)}");
File.Delete(snapshotPath);

// AppTunnel.Infrastructure: a log line with its secret redacted, a control-channel round trip.
var logDirectory = Directory.CreateTempSubdirectory("locust-example-logs-").FullName;
var logger = new FileAppLogger(logDirectory);
// Registered secrets are masked wherever they appear; "password=" values are masked by their key
// without being registered.
logger.SetSecrets("s3cr3t");
logger.Info("Upstream token s3cr3t accepted; password=hunter2");
Console.WriteLine($"Log line: {File.ReadAllText(Directory.GetFiles(logDirectory).Single()).Trim()}");
Directory.Delete(logDirectory, recursive: true);

using (var pipe = new MemoryStream())
{
    var request = new IpcRequestEnvelope { ProtocolVersion = 1, RequestId = Guid.NewGuid(), Operation = IpcOperation.GetStatus, RuntimeStatusRequest = new RuntimeStatusRequest() };
    await LengthPrefixedJsonChannel.WriteAsync(pipe, request);
    // Rewind so the read starts at the length prefix.
    pipe.Position = 0;
    Console.WriteLine($"Channel round trip ({pipe.Length} bytes): {await LengthPrefixedJsonChannel.ReadAsync<IpcRequestEnvelope>(pipe)}");
}

// AppTunnel.WfpControl (Windows only): the APP_ID of an executable (first argument, default: this example)
// and a dynamic WFP session that is opened and disposed; elsewhere the error it gets is printed.
try
{
    Console.WriteLine($"WFP APP_ID: {WfpApplicationIdResolver.Resolve(args.Length > 0 ? args[0] : Environment.ProcessPath!)}");
    using (DynamicWfpSession.Open())
    {
        Console.WriteLine("Dynamic WFP session opened; disposing it removes everything it added.");
    }
}
catch (Exception exception) when (exception is WfpException or DllNotFoundException or EntryPointNotFoundException or FileNotFoundException)
{
    // Off Windows the native WFP library or entry point is missing, so load failures are caught
    // too; any other exception still propagates.
    Console.WriteLine($"WFP not available: {(exception is WfpException wfp ? $"{wfp.Operation} status 0x{wfp.Status:X8}" : exception.GetType().Name)}");
}
