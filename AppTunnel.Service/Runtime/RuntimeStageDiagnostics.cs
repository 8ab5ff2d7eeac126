/*
 * Runs runtime stages with entry, success and failure logging, and turns failures into a
 * RuntimeStageException built from the exception type and native codes rather than the original
 * message. Each Run and RunAsync overload logs entry, runs the operation, logs success, and
 * rethrows an existing RuntimeStageException unchanged so nested stages are not wrapped twice.
 * Other exceptions go to LogAndCreateFailure, which derives a type name, an error code string and
 * sanitized text, logs them with any nested Win32 code, and returns the exception for the caller
 * to throw. FindWin32 is shared by the code and text builders.
 */
using System.ComponentModel;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace AppTunnel.Service.Runtime;

/// <summary>
/// Bounded runtime stage failure carrying the exception type and restricted details.
/// The original exception message is intentionally not copied to service status.
/// </summary>
public sealed class RuntimeStageException : Exception
{
    /// <summary>
    /// The base message is the sanitized text and no inner exception is passed, so Message never
    /// carries the wrapped exception's own wording.
    /// </summary>
    public RuntimeStageException(
        RuntimeDiagnosticStage stage,
        string exceptionType,
        string errorCode,
        string sanitizedError,
        string sourceMethod)
        : base(sanitizedError)
    {
        Stage = stage;
        ExceptionType = exceptionType;
        ErrorCode = errorCode;
        SanitizedError = sanitizedError;
        SourceMethod = sourceMethod;
        // Fixed to E_FAIL whatever the wrapped exception's HRESULT was; the real value survives
        // only inside ErrorCode.
        HResult = unchecked((int)0x80004005); // E_FAIL
    }

    public RuntimeDiagnosticStage Stage { get; }

    public string ExceptionType { get; }

    public string ErrorCode { get; }

    public string SanitizedError { get; }

    public string SourceMethod { get; }

    /// <summary>
    /// Prints only the bounded fields, without the stack trace that the base ToString would add.
    /// </summary>
    public override string ToString()
        => $"RuntimeStageException {{ Stage = {Stage}, ExceptionType = {ExceptionType}, " +
           $"ErrorCode = {ErrorCode}, SanitizedError = {SanitizedError}, " +
           $"SourceMethod = {SourceMethod} }}";
}

/// <summary>
/// Bounded stage execution. Logs entry, success and failure of a stage and wraps
/// failures in a <see cref="RuntimeStageException"/> with sanitized details.
/// </summary>
public static class RuntimeStageDiagnostics
{
    /// <summary>
    /// Adapts the Action to Run&lt;T&gt; with a null result so synchronous stages share one logging
    /// path.
    /// </summary>
    public static void Run(
        ILogger logger,
        RuntimeDiagnosticStage stage,
        string sourceMethod,
        Action operation,
        string safeContext = "<none>")
        => Run<object?>(logger, stage, sourceMethod, () => { operation(); return null; }, safeContext);

    public static T Run<T>(
        ILogger logger,
        RuntimeDiagnosticStage stage,
        string sourceMethod,
        Func<T> operation,
        string safeContext = "<none>")
    {
        LogEntered(logger, stage, sourceMethod, safeContext);
        try
        {
            T result = operation();
            LogSucceeded(logger, stage, sourceMethod);
            return result;
        }
        catch (RuntimeStageException)
        {
            // A failure already wrapped by an inner stage keeps its own stage and source method
            // and is not logged a second time.
            throw;
        }
        catch (Exception exception)
        {
            // LogAndCreateFailure only builds the exception; throwing here gives it this call
            // site's stack.
            throw LogAndCreateFailure(logger, stage, sourceMethod, exception);
        }
    }

    public static async Task RunAsync(
        ILogger logger,
        RuntimeDiagnosticStage stage,
        string sourceMethod,
        Func<Task> operation,
        string safeContext = "<none>")
    {
        LogEntered(logger, stage, sourceMethod, safeContext);
        try
        {
            // A synchronous throw from operation() itself also happens inside the try, so it is
            // wrapped like a faulted task.
            await operation().ConfigureAwait(false);
            LogSucceeded(logger, stage, sourceMethod);
        }
        catch (RuntimeStageException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw LogAndCreateFailure(logger, stage, sourceMethod, exception);
        }
    }

    public static async Task<T> RunAsync<T>(
        ILogger logger,
        RuntimeDiagnosticStage stage,
        string sourceMethod,
        Func<Task<T>> operation,
        string safeContext = "<none>")
    {
        LogEntered(logger, stage, sourceMethod, safeContext);
        try
        {
            T result = await operation().ConfigureAwait(false);
            LogSucceeded(logger, stage, sourceMethod);
            return result;
        }
        catch (RuntimeStageException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw LogAndCreateFailure(logger, stage, sourceMethod, exception);
        }
    }

    private static void LogEntered(
        ILogger logger,
        RuntimeDiagnosticStage stage,
        string sourceMethod,
        string safeContext)
        => logger.LogInformation(
            "Runtime stage entered; Stage={Stage}; SourceMethod={SourceMethod}; SafeContext={SafeContext}.",
            stage,
            sourceMethod,
            safeContext);

    private static void LogSucceeded(
        ILogger logger,
        RuntimeDiagnosticStage stage,
        string sourceMethod)
        => logger.LogInformation(
            "Runtime stage succeeded; Stage={Stage}; SourceMethod={SourceMethod}.",
            stage,
            sourceMethod);

    private static RuntimeStageException LogAndCreateFailure(
        ILogger logger,
        RuntimeDiagnosticStage stage,
        string sourceMethod,
        Exception exception)
    {
        // FullName can be null for some types, so the short Name is used instead.
        string exceptionType = exception.GetType().FullName ?? exception.GetType().Name;
        string errorCode = GetErrorCode(exception);
        string sanitizedError = GetSanitizedError(exception);
        // Logged on its own so a Win32 code nested inside another exception type still appears in
        // the log.
        int? win32 = FindWin32(exception)?.NativeErrorCode;

        logger.LogError(
            "Runtime stage failed; Stage={Stage}; SourceMethod={SourceMethod}; " +
            "ExceptionType={ExceptionType}; ErrorCode={ErrorCode}; " +
            "InnerWin32={InnerWin32}; SanitizedError={SanitizedError}.",
            stage,
            sourceMethod,
            exceptionType,
            errorCode,
            win32?.ToString() ?? "none",
            sanitizedError);
        return new RuntimeStageException(stage, exceptionType, errorCode, sanitizedError, sourceMethod);
    }

    private static string GetErrorCode(Exception exception)
    {
        Win32Exception? win32 = FindWin32(exception);
        // SocketException derives from Win32Exception, so its arm must precede the Win32Exception
        // arm. For a Win32Exception, FindWin32 returns the exception itself on the first step, so
        // win32 is non-null there. The fallback still reports a Win32 code found in the inner
        // chain, giving "Win32=<code>; HRESULT=0x…" for, say, an IOException wrapping a
        // Win32Exception.
        return exception switch
        {
            NetworkManagementCaptureException network => $"ManagementStatus={network.ManagementStatus}; " +
                                                         $"HRESULT=0x{network.NativeHResult:X8}",
            WfpControl.WfpException wfp => $"WFP=0x{wfp.Status:X8}; HRESULT=0x{exception.HResult:X8}",
            SocketException socket => $"WSA={socket.ErrorCode}; SocketError={socket.SocketErrorCode}; " +
                                      $"HRESULT=0x{exception.HResult:X8}",
            Win32Exception => $"Win32={win32!.NativeErrorCode}; HRESULT=0x{exception.HResult:X8}",
            System.Runtime.InteropServices.COMException com => $"HRESULT=0x{com.HResult:X8}",
            _ => win32 is not null
                ? $"Win32={win32.NativeErrorCode}; HRESULT=0x{exception.HResult:X8}"
                : $"HRESULT=0x{exception.HResult:X8}"
        };
    }

    private static string GetSanitizedError(Exception exception)
    {
        Win32Exception? win32 = FindWin32(exception);
        // A Win32 error anywhere in the chain takes priority over the outer type. The text comes
        // from a fresh Win32Exception built from the code alone, so only the system message for
        // that code is used, never the thrown message.
        if (win32 is not null)
        {
            int code = win32.NativeErrorCode;
            // These two codes get the fixed driver-rejection text instead of the system message.
            if (code is 577 or 1275)
            {
                return "Windows rejected the LOCUST WFP driver (signature/code integrity).";
            }

            return $"Windows operation failed with code {win32.NativeErrorCode}: " +
                   new Win32Exception(win32.NativeErrorCode).Message;
        }

        // FileNotFoundException and DirectoryNotFoundException derive from IOException, so they
        // must come before it. The guarded InvalidOperationException arm passes its message
        // through only when IsSafeDriverDiagnosticMessage accepts it; otherwise the next arm
        // returns fixed text. NetworkManagementCaptureException's message is used as is.
        return exception switch
        {
            NetworkManagementCaptureException network => network.Message,
            WfpControl.WfpException wfp => $"WFP operation failed with status 0x{wfp.Status:X8}.",
            SocketException socket => $"Socket operation failed with code {socket.ErrorCode}.",
            UnauthorizedAccessException => "Access to the required runtime resource was denied.",
            FileNotFoundException => "A required runtime file was not found.",
            DirectoryNotFoundException => "A required runtime directory was not found.",
            TimeoutException => "The runtime operation timed out.",
            IOException => "A runtime file or pipe I/O operation failed.",
            ArgumentException => "A runtime argument or path was invalid.",
            InvalidOperationException invalid when IsSafeDriverDiagnosticMessage(invalid.Message) => invalid.Message,
            InvalidOperationException => "The runtime operation was invalid for the current state.",
            _ => "The runtime operation failed."
        };
    }

    /// <summary>
    /// Case-insensitive. Accepts a message only when it is non-blank, contains none of the blocked
    /// substrings and contains at least one driver phrase. "WFP callout driver failed to start"
    /// passes; the same text with "token=" appended does not.
    /// </summary>
    private static bool IsSafeDriverDiagnosticMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        if (message.Contains("password", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Bearer", StringComparison.OrdinalIgnoreCase)
            || message.Contains("token=", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return message.Contains("WFP callout driver", StringComparison.OrdinalIgnoreCase)
               || message.Contains("AppTunnel WFP driver", StringComparison.OrdinalIgnoreCase)
               || message.Contains("driver signature enforcement", StringComparison.OrdinalIgnoreCase)
               || message.Contains("driver service", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Starts with the exception itself, so an outer Win32Exception wins over any nested one.
    /// Returns null when the chain holds none.
    /// </summary>
    private static Win32Exception? FindWin32(Exception? exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is Win32Exception win32)
            {
                return win32;
            }
        }

        return null;
    }
}
