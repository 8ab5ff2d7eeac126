/*
 * Writes leveled log lines to one file per local day in a single directory. Before writing, it
 * replaces registered secret strings and hides the values of credential-like key/value pairs.
 * SetSecrets replaces the whole set, and each write copies the set under the lock, so a concurrent
 * SetSecrets affects only later lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using AppTunnel.Core.Abstractions;

namespace AppTunnel.Infrastructure.Logging;

public sealed class FileAppLogger : IAppLogger
{
    private readonly object _sync = new();
    private readonly List<string> _secrets = new();

    public FileAppLogger(string directoryPath)
    {
        DirectoryPath = directoryPath;
        Directory.CreateDirectory(DirectoryPath);
    }

    public string DirectoryPath { get; }

    /// <summary>
    /// Replaces the previous set rather than adding to it; calling with no arguments clears it.
    /// </summary>
    public void SetSecrets(params string[] secrets)
    {
        lock (_sync)
        {
            _secrets.Clear();
            _secrets.AddRange(secrets);
        }
    }

    public void Info(string message) => Write("INFO", message);

    public void Error(string message) => Write("ERROR", message);

    public void CoreOutput(string message) => Write("CORE", message);

    private void Write(string level, string message)
    {
        string[] secrets;
        lock (_sync)
        {
            secrets = _secrets.ToArray();
        }

        // Local time is used for both the stamp and the file name, so a new file starts each local
        // day.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {SecretRedactor.Redact(message, secrets)}";
        var logPath = Path.Combine(DirectoryPath, $"apptunnel-{DateTime.Now:yyyyMMdd}.log");
        lock (_sync)
        {
            File.AppendAllText(logPath, line + Environment.NewLine);
        }
    }
}

public static class SecretRedactor
{
    private static readonly Regex CredentialLine = new(
        @"\b(password|passwd|pwd|username)\b\s*[:=]\s*\S+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Known secrets are replaced literally and case-sensitively first. Then any password, passwd,
    /// pwd or username pair keeps its key and hides its value. Example: "Username=bob" becomes
    /// "Username: ***".
    /// </summary>
    public static string Redact(string text, params string[] secrets)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        foreach (var secret in secrets)
        {
            if (!string.IsNullOrEmpty(secret) && secret.Length > 0)
            {
                text = text.Replace(secret, "***", StringComparison.Ordinal);
            }
        }

        return CredentialLine.Replace(text, "$1: ***");
    }
}
