namespace AppTunnel.Service.Runtime;

/// <summary>
/// Bundled runtime executables, installed beside AppTunnel.Service.exe.
/// </summary>
public sealed class RuntimeExecutablePaths
{
    public RuntimeExecutablePaths()
    {
        var serviceDirectory = AppContext.BaseDirectory;
        MihomoExecutable = Path.Combine(serviceDirectory, "mihomo.exe");
        TransparentProxyExecutable = Path.Combine(serviceDirectory, "AppTunnel.TransparentProxy.exe");
        ProxyBridgeCliExecutable = Path.Combine(serviceDirectory, "ProxyBridge_CLI.exe");
    }

    public string MihomoExecutable { get; }

    public string TransparentProxyExecutable { get; }

    public string ProxyBridgeCliExecutable { get; }
}
