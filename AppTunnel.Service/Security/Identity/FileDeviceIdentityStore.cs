using System.Text.Json;
using AppTunnel.Service.Runtime;

namespace AppTunnel.Service.Security.Identity;

/// <summary>
/// Device identity in %ProgramData%\AppTunnel\identity: the public identity as JSON and the
/// protected private key beside it. On Windows the folder is limited to SYSTEM and Administrators.
/// </summary>
public sealed class FileDeviceIdentityStore : IDeviceIdentityStore
{
    private const string IdentityFileName = "device-identity.json";
    private const string PrivateKeyFileName = "device-key.bin";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public FileDeviceIdentityStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "AppTunnel",
            "identity"))
    {
    }

    public FileDeviceIdentityStore(string rootDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        RootDirectory = Path.GetFullPath(rootDirectory);
    }

    public string RootDirectory { get; }

    private string IdentityPath => Path.Combine(RootDirectory, IdentityFileName);

    private string PrivateKeyPath => Path.Combine(RootDirectory, PrivateKeyFileName);

    /// <summary>
    /// Both files must exist. A lone file counts as no identity, so a new identity is created and
    /// written over it.
    /// </summary>
    public bool Exists() => File.Exists(IdentityPath) && File.Exists(PrivateKeyPath);

    public async Task<(DeviceIdentity identity, byte[] protectedPrivateKey)?> TryLoadAsync(
        CancellationToken cancellationToken = default)
    {
        if (!Exists())
        {
            return null;
        }

        DeviceIdentity? identity;
        try
        {
            var json = await File.ReadAllBytesAsync(IdentityPath, cancellationToken).ConfigureAwait(false);
            identity = JsonSerializer.Deserialize<DeviceIdentity>(json, JsonOptions);
        }
        catch (JsonException)
        {
            // Invalid JSON and a literal null both end in the malformed error below. I/O errors
            // are not caught here.
            identity = null;
        }

        if (identity is null)
        {
            throw new InvalidOperationException("The stored device identity is malformed.");
        }

        var protectedPrivateKey = await File.ReadAllBytesAsync(PrivateKeyPath, cancellationToken).ConfigureAwait(false);
        return (identity, protectedPrivateKey);
    }

    public async Task SaveAsync(
        DeviceIdentity identity,
        byte[] protectedPrivateKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(protectedPrivateKey);

        CreateRootDirectory();
        // The key is written before the JSON. Because Exists needs both files, a stop between the
        // two writes leaves a JSON-less key, never a JSON without its key.
        await WriteReplacingAsync(PrivateKeyPath, protectedPrivateKey, cancellationToken).ConfigureAwait(false);
        await WriteReplacingAsync(
            IdentityPath,
            JsonSerializer.SerializeToUtf8Bytes(identity, JsonOptions),
            cancellationToken).ConfigureAwait(false);
    }

    private void CreateRootDirectory()
    {
        var directory = Directory.CreateDirectory(RootDirectory);
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // The ACL is applied on every save, including when the folder already exists.
        directory.SetAccessControl(SecureRuntimeConfigStore.CreateSystemAndAdministratorsOnlySecurity());
    }

    private static async Task WriteReplacingAsync(string path, byte[] content, CancellationToken cancellationToken)
    {
        // Writes to a sibling .tmp file and moves it over the target, so readers see the old file
        // or the new one. A leftover .tmp is overwritten on the next write.
        var temporaryPath = path + ".tmp";
        await File.WriteAllBytesAsync(temporaryPath, content, cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, path, overwrite: true);
    }
}
