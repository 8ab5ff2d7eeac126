/*
 * Appends single-line connect diagnostics to a text file and is shared by the per-user app and the
 * service. Each line starts with a UTC timestamp and, when set, the attempt id held in an
 * AsyncLocal, so concurrent async flows keep separate ids. All caller-supplied text passes through
 * Sanitize, which redacts token- and password-like fragments and flattens control characters. The
 * target file is a per-flow override if one is set; otherwise it is the service or user log,
 * chosen by the executable name. Write and Fail swallow every exception, so a logging failure
 * never reaches the caller.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

namespace AppTunnel.Infrastructure.Logging;

/// <summary>
/// Shared connect diagnostics for the per-user application and the
/// service (sanitized lines only).
/// </summary>
public static class ConnectAttemptLog
{
    /// <summary>
    /// Serializes appends within this process only.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// AsyncLocal values flow into awaited continuations and child tasks, and values set inside a
    /// child flow do not leak back to the parent.
    /// </summary>
    private static readonly AsyncLocal<Guid?> CurrentAttempt = new();
    private static readonly AsyncLocal<string?> PathOverride = new();

    /// <summary>Per-user application log: %LocalAppData%\AppTunnel\logs\connect.log</summary>
    public static string AppLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AppTunnel",
        "logs",
        "connect.log");

    /// <summary>Service log: %ProgramData%\LOCUST VPN\logs\service-connect.log</summary>
    public static string ServiceLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "LOCUST VPN",
        "logs",
        "service-connect.log");

    /// <summary>
    /// Set this before a connect attempt to tag every later line from the same async flow. Null
    /// omits the tag.
    /// </summary>
    public static Guid? AttemptId
    {
        get => CurrentAttempt.Value;
        set => CurrentAttempt.Value = value;
    }

    /// <summary>
    /// A blank path clears the override and restores the default choice of file.
    /// </summary>
    public static void UsePath(string absolutePath)
        => PathOverride.Value = string.IsNullOrWhiteSpace(absolutePath) ? null : absolutePath;

    public static void Write(string stage, string? detail = null)
    {
        try
        {
            var attempt = CurrentAttempt.Value;
            var line = new StringBuilder();
            line.Append(UtcStamp());
            if (attempt is { } id)
            {
                // The "N" format prints 32 hex digits without hyphens.
                line.Append(" AttemptId=").Append(id.ToString("N"));
            }

            line.Append(" STAGE=").Append(Sanitize(stage));
            if (!string.IsNullOrEmpty(detail))
            {
                line.Append(' ').Append(Sanitize(detail));
            }

            AppendLine(line.ToString());
        }
        catch
        {
            // Diagnostics must never break connect.
        }
    }

    /// <summary>
    /// Writes a CONNECT_FAIL line naming the failing stage, with the optional state, detail and
    /// exception fields in a fixed order. Exception type names and the HResult are written as is,
    /// while message text goes through Sanitize.
    /// </summary>
    public static void Fail(
        string stage,
        Exception? exception = null,
        string? serviceState = null,
        string? detail = null)
    {
        try
        {
            var attempt = CurrentAttempt.Value;
            var line = new StringBuilder();
            line.Append(UtcStamp());
            if (attempt is { } id)
            {
                line.Append(" AttemptId=").Append(id.ToString("N"));
            }

            line.Append(" STAGE=CONNECT_FAIL");
            line.Append(" FailStage=").Append(Sanitize(stage));
            if (!string.IsNullOrEmpty(serviceState))
            {
                line.Append(" ServiceState=").Append(Sanitize(serviceState));
            }

            if (!string.IsNullOrEmpty(detail))
            {
                line.Append(' ').Append(Sanitize(detail));
            }

            if (exception is not null)
            {
                line.Append(" ExceptionType=").Append(exception.GetType().FullName);
                // Example: an HResult of -2147467259 prints as 0x80004005.
                line.Append(" HResult=0x").Append(
                    exception.HResult.ToString("X8", CultureInfo.InvariantCulture));
                if (TryGetWin32Native(exception, out var native))
                {
                    line.Append(" NativeErrorCode=").Append(native.ToString(CultureInfo.InvariantCulture));
                }

                line.Append(" Message=").Append(Sanitize(exception.Message));

                // Only the first inner exception is written; deeper ones are reached only by the
                // native-error search.
                var inner = exception.InnerException;
                if (inner is not null)
                {
                    line.Append(" InnerExceptionType=").Append(inner.GetType().FullName);
                    line.Append(" InnerMessage=").Append(Sanitize(inner.Message));
                }
            }

            AppendLine(line.ToString());
        }
        catch
        {
            // Diagnostics must never break connect.
        }
    }

    /// <summary>
    /// Walks the inner-exception chain from the outermost exception and returns the native code of
    /// the first Win32Exception found.
    /// </summary>
    private static bool TryGetWin32Native(Exception ex, out int native)
    {
        native = 0;
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is Win32Exception w32)
            {
                native = w32.NativeErrorCode;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Case-insensitive. It matches a bearer token with an optional authorization prefix, or
    /// accountsessiontoken= or password= followed by non-space text, and the whole match is
    /// replaced.
    /// </summary>
    private static readonly Regex BearerLike = new(
        @"(?i)((?:authorization\s*[:=]\s*)?bearer\s+[a-z0-9\-_.=+/]+|accountsessiontoken\s*=\s*\S+|password\s*=\s*\S+)",
        RegexOptions.Compiled);

    private static void AppendLine(string line)
    {
        // The directory is created on every call, so a deleted log folder is recreated with the
        // next line.
        var path = PathOverride.Value ??
                   (IsLikelyServiceProcess() ? ServiceLogPath : AppLogPath);
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        lock (Gate)
        {
            File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
        }
    }

    /// <summary>
    /// Any error while reading the process path counts as not being the service.
    /// </summary>
    private static bool IsLikelyServiceProcess()
    {
        try
        {
            var name = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? string.Empty);
            return name.Equals("AppTunnel.Service", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Millisecond precision, invariant culture and a Z suffix.
    /// </summary>
    private static string UtcStamp()
        => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns empty for null or empty input. Otherwise it redacts first, then replaces every
    /// control character except tab with a space, so one call writes exactly one line. Example:
    /// "a\r\nb" becomes "a  b".
    /// </summary>
    internal static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var text = BearerLike.Replace(value, "[REDACTED]");
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (char.IsControl(chars[i]) && chars[i] != '\t')
            {
                chars[i] = ' ';
            }
        }

        return new string(chars);
    }
}
