namespace AppTunnel.Core.Abstractions;

public interface ICoreLocator
{
    string ExpectedExecutablePath { get; }

    /// <summary>
    /// Returns the absolute path to the core executable, or null when the
    /// executable cannot be found.
    /// </summary>
    string? FindExecutable();

    /// <summary>
    /// The check is made against the executable path passed in, not against ExpectedExecutablePath.
    /// </summary>
    bool WintunExists(string executablePath);
}
