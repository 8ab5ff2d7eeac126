using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using AppTunnel.Core.Models;
using AppTunnel.Infrastructure.Tunnel;
using AppTunnel.Service.Security;

namespace AppTunnel.Service.Runtime;

/// <summary>
/// Per-session runtime files under %ProgramData%\AppTunnel\runtime\&lt;session&gt;: the mihomo
/// configuration (it holds the upstream credentials) or the gateway session file that
/// TransparentProxy reads. On Windows each session directory is readable only by SYSTEM and
/// Administrators; elsewhere only by its owner.
/// </summary>
public sealed class SecureRuntimeConfigStore : IRuntimeConfigStore
{
    private const string MihomoConfigFileName = "config.yaml";
    private const string GatewaySessionFileName = "gateway-session.json";

    private readonly string _rootDirectory;

    public SecureRuntimeConfigStore()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AppTunnel", "runtime"))
    {
    }

    public SecureRuntimeConfigStore(string rootDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        _rootDirectory = Path.GetFullPath(rootDirectory);
    }

    public Task<RuntimeConfigLease> CreateAsync(Guid sessionId, ServerConnection server, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(server);
        cancellationToken.ThrowIfCancellationRequested();
        var directory = CreateSessionDirectory(sessionId);
        var configPath = Path.Combine(directory, MihomoConfigFileName);
        new MihomoLocalProxyConfigWriter().Write(configPath, new VpnServer
        {
            Id = server.Id,
            Name = server.Id,
            Host = server.Host,
            Port = server.Port,
            Type = server.Type,
            Username = server.Username,
            Password = server.Password
        });
        return Task.FromResult(new RuntimeConfigLease(directory, configPath));
    }

    public async Task<RuntimeConfigLease> CreateGatewaySessionAsync(Guid sessionId, GatewayRuntimeSession gatewaySession, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(gatewaySession);
        var directory = CreateSessionDirectory(sessionId);
        var sessionFilePath = Path.Combine(directory, GatewaySessionFileName);
        var json = JsonSerializer.Serialize(new
        {
            gatewaySessionId = gatewaySession.GatewaySessionId,
            gatewayToken = gatewaySession.GatewayToken,
            expiresAtUtc = gatewaySession.ExpiresAtUtc
        });
        await File.WriteAllTextAsync(sessionFilePath, json, cancellationToken).ConfigureAwait(false);
        return new RuntimeConfigLease(directory, sessionFilePath, sessionFilePath);
    }

    public Task DeleteAsync(RuntimeConfigLease lease, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        cancellationToken.ThrowIfCancellationRequested();
        if (Directory.Exists(lease.RuntimeDirectory))
        {
            Directory.Delete(lease.RuntimeDirectory, recursive: true);
        }

        return Task.CompletedTask;
    }

    public Task CleanupStaleAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_rootDirectory))
        {
            return Task.CompletedTask;
        }

        foreach (var directory in Directory.EnumerateDirectories(_rootDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Guid.TryParseExact(Path.GetFileName(directory), "N", out _))
            {
                Directory.Delete(directory, recursive: true);
            }
        }

        return Task.CompletedTask;
    }

    private string CreateSessionDirectory(Guid sessionId)
    {
        Directory.CreateDirectory(_rootDirectory);
        var directory = Path.Combine(_rootDirectory, sessionId.ToString("N"));
        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }

        if (OperatingSystem.IsWindows())
        {
            new DirectoryInfo(directory).Create(CreateSystemAndAdministratorsOnlySecurity());
        }
        else
        {
            Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        return directory;
    }

    /// <summary>Protected ACL: full control for SYSTEM and Administrators only, inherited by the contents.</summary>
    internal static DirectorySecurity CreateSystemAndAdministratorsOnlySecurity()
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }

        return security;
    }
}
