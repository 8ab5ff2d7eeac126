using System.Reflection;

namespace Locust.ClientUpdates;

public static class ClientVersionInfo
{
    /// <summary>
    /// Informational version of the running build (entry assembly), e.g. "1.4.2+abc123".
    /// </summary>
    public static string GetInformationalVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ClientVersionInfo).Assembly;
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";
    }
}
