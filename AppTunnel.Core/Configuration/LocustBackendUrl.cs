/*
 * Validates a configured backend address and reduces it to scheme, authority and path, throwing
 * LocustClientConfigurationException for any rejected input. NormalizeAndValidate is the single
 * validation path. ToHttpClientBaseAddress runs it again and appends the trailing slash that
 * relative HttpClient requests need. IsLoopbackHost only chooses which error message an http
 * address gets.
 */
using System.Net;

namespace AppTunnel.Core.Configuration;

/// <summary>
/// Derives from InvalidOperationException, so callers catching that type also catch configuration
/// errors.
/// </summary>
public sealed class LocustClientConfigurationException : InvalidOperationException
{
    public LocustClientConfigurationException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Нормализует LOCUST Backend base URL для HTTP API: принимается только
/// абсолютный HTTPS-адрес, результат — scheme://authority/path без
/// завершающего слэша. Некорректный адрес падает локально
/// LocustClientConfigurationException.
/// </summary>
public static class LocustBackendUrl
{
    public const string DevelopmentDefault = "https://localhost:7443";

    public static string NormalizeAndValidate(string apiBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            throw new LocustClientConfigurationException(
                "LOCUST Backend ApiBaseUrl is missing or empty.");
        }

        // Input is trimmed before parsing; a relative string such as "/api" or a URI without a
        // host fails here.
        if (!Uri.TryCreate(apiBaseUrl.Trim(), UriKind.Absolute, out var uri) ||
            string.IsNullOrWhiteSpace(uri.Scheme) ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new LocustClientConfigurationException(
                "LOCUST Backend ApiBaseUrl is not a valid absolute URI.");
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new LocustClientConfigurationException(
                "LOCUST Backend ApiBaseUrl must be an http or https URI.");
        }

        var isLoopback = IsLoopbackHost(uri.Host);
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            if (!isLoopback)
            {
                throw new LocustClientConfigurationException(
                    "LOCUST Backend ApiBaseUrl must use HTTPS for non-loopback hosts.");
            }

            throw new LocustClientConfigurationException(
                "LOCUST Backend ApiBaseUrl must use HTTPS.");
        }

        var path = uri.AbsolutePath;
        if (string.Equals(path, "/", StringComparison.Ordinal) ||
            string.Equals(path, string.Empty, StringComparison.Ordinal))
        {
            path = string.Empty;
        }
        else
        {
            path = path.TrimEnd('/');
        }

        // Uri lowercases scheme and host, so differently cased inputs normalize to the same
        // string; Authority keeps a non-default port such as 7443.
        return uri.Scheme + "://" + uri.Authority + path;
    }

    /// <summary>
    /// Accepts raw or normalized input because it normalizes again; the appended slash makes
    /// relative paths resolve under the base path instead of replacing its last segment.
    /// </summary>
    public static Uri ToHttpClientBaseAddress(string normalizedApiBaseUrl)
    {
        return new Uri(NormalizeAndValidate(normalizedApiBaseUrl).TrimEnd('/') + "/", UriKind.Absolute);
    }

    public static bool IsLoopbackHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip);
    }
}
