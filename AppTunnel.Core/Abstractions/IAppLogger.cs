/*
 * Logging contract with a known log directory, separate output channels and registered secrets.
 */
namespace AppTunnel.Core.Abstractions;

public interface IAppLogger
{
    string DirectoryPath { get; }

    void Info(string message);

    void Error(string message);

    void CoreOutput(string message);

    void SetSecrets(params string[] secrets);
}
