/*
 * Reports the running app's version, taken from the MSIX package identity when there is one and
 * from the assembly version otherwise, and checks a remote JSON endpoint for a newer release.
 * CheckForAppUpdateAsync resolves the endpoint and sends a no-cache GET through one shared
 * HttpClient. It then parses latestVersion and the optional fields, compares versions with
 * ParseVersion and ComputeIsUpdateAvailable, and passes the download link through
 * ResolveSafeDownloadUrl. Successful results are cached on the singleton for an hour, until
 * ClearCache or forceRefresh, while error results are returned but never cached. Every failure
 * adds a breadcrumb, but exception logging and the analytics event are each sent at most once per
 * process.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Sentry;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Provides the running app version and checks a remote endpoint for newer releases.
/// </summary>
public sealed class AppVersionService
{
    /// <summary>
    /// Created lazily by Instance using double-checked locking on InstanceLock.
    /// </summary>
    private static AppVersionService? _instance;
    private static readonly object InstanceLock = new();

    /// <summary>Production version endpoint.</summary>
    private const string ProductionVersionEndpoint = "https://vendor.example/api/windows/afoqt-app-version";

    /// <summary>Environment variable that can redirect the version endpoint.</summary>
    private const string EndpointOverrideEnvVar = "AFOQT_APP_UPDATE_VERSION_ENDPOINT";

    /// <summary>Safe download page used when any remote download URL fails host validation.</summary>
    internal const string FallbackDownloadPageUrl = "https://vendor.example/windows-download-afoqt";

    /// <summary>
    /// One client is shared by all checks; the pooled connection lifetime makes the handler drop
    /// connections after ten minutes, so later requests open fresh ones and resolve the host again.
    /// </summary>
    private static readonly System.Net.Http.HttpClient HttpClient = new(new System.Net.Http.SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
    })
    {
        // A request slower than ten seconds ends in a TaskCanceledException that the check reports
        // as a connection timeout.
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// Last successful result; it is read together with _lastCheckTime to serve repeat calls within
    /// _cacheExpiration.
    /// </summary>
    private AppVersionCheckResult? _cachedResult;

    /// <summary>
    /// Once-per-process gate for <see cref="ErrorReportingService.LogExceptionAsync"/> on
    /// version-check failures.
    /// </summary>
    private static int _checkFailureReported;

    /// <summary>
    /// Once-per-session guard for the <c>update_check_failed</c> analytics event.
    /// Distinct from <see cref="_checkFailureReported"/> (which gates error reporting only).
    /// </summary>
    private static int _reportedUpdateCheckFailedThisSession;
    /// <summary>
    /// MinValue, set here and again in ClearCache, puts the elapsed time far past the one-hour
    /// expiry, so the first call always goes to the network.
    /// </summary>
    private DateTime _lastCheckTime = DateTime.MinValue;
    private readonly TimeSpan _cacheExpiration = TimeSpan.FromHours(1);

    private AppVersionService()
    {
    }

    /// <summary>Singleton instance.</summary>
    public static AppVersionService Instance
    {
        get
        {
            // The unlocked null check skips the lock once the instance exists; the ??= inside the
            // lock stops two threads that both saw null from creating two instances.
            if (_instance == null)
            {
                lock (InstanceLock)
                {
                    _instance ??= new AppVersionService();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Display version (e.g., "1.0.0.3").
    /// Routes through <see cref="PackageVersion"/> when a real MSIX identity is
    /// detected; falls back to <see cref="GetAssemblyVersionString"/> for
    /// unpackaged contexts.
    /// </summary>
    public string GetCurrentAppVersion()
    {
        if (TryGetPackageVersion(out var packageVersion))
        {
            return FormatPackageVersion(packageVersion);
        }

        return GetAssemblyVersionString("unknown");
    }

    /// <summary>
    /// Revision portion of the version string (e.g., 3 from "1.0.0.3"). Outside a
    /// real MSIX package the assembly revision is used, or "unknown" when unavailable.
    /// </summary>
    public string GetCurrentAppBuildNumber()
    {
        if (TryGetPackageVersion(out var packageVersion))
        {
            return packageVersion.Revision.ToString();
        }

        try
        {
            // Version.Revision is -1 when the assembly version has fewer than four parts, so this
            // can return "-1"; "unknown" only comes from a missing version or an exception.
            var fallback = typeof(AppVersionService).Assembly.GetName().Version?.Revision;
            return fallback?.ToString() ?? "unknown";
        }
        catch (Exception)
        {
            return "unknown";
        }
    }

    /// <summary>
    /// True only when the running process has a real MSIX package identity.
    /// </summary>
    public bool IsRunningPackaged
    {
        get
        {
            return TryGetPackageVersion(out _);
        }
    }

    /// <summary>
    /// Package.Current throws when the process has no package identity; any exception is treated as
    /// unpackaged, with packageVersion left at its default.
    /// </summary>
    private static bool TryGetPackageVersion(out PackageVersion packageVersion)
    {
        try
        {
            packageVersion = Package.Current.Id.Version;
            return true;
        }
        catch (Exception)
        {
            packageVersion = default;
            return false;
        }
    }

    private static string FormatPackageVersion(PackageVersion version)
    {
        return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
    }

    private static string GetAssemblyVersionString(string fallback)
    {
        try
        {
            return NormalizeAssemblyVersion(typeof(AppVersionService).Assembly.GetName().Version, fallback);
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    internal static string NormalizeAssemblyVersion(Version? version, string fallback)
    {
        if (version is null)
        {
            return fallback;
        }

        var isPlaceholderVersion =
            version.Major == 1 && version.Minor == 0 && version.Build <= 0 && version.Revision <= 0 ||
            version.Major == 0 && version.Minor == 0 && version.Build <= 0 && version.Revision <= 0;

        return isPlaceholderVersion ? fallback : version.ToString();
    }

    /// <summary>
    /// The environment variable can replace the production URL only with an absolute URI that is
    /// HTTPS or points at a loopback host, such as a local test server over plain HTTP; anything
    /// else, including a failure reading the variable, yields the production endpoint.
    /// </summary>
    internal static string ResolveVersionEndpoint()
    {
        try
        {
            var overrideValue = Environment.GetEnvironmentVariable(EndpointOverrideEnvVar);

            if (!string.IsNullOrWhiteSpace(overrideValue) &&
                Uri.TryCreate(overrideValue.Trim(), UriKind.Absolute, out var overrideUri))
            {
                if (overrideUri.Scheme == Uri.UriSchemeHttps || overrideUri.IsLoopback)
                {
                    return overrideUri.ToString();
                }
            }
        }
        catch (Exception)
        {
            
        }

        return ProductionVersionEndpoint;
    }

    /// <summary>
    /// Check for app updates from the version endpoint.
    /// Uses caching to prevent excessive server requests (1-hour cache).
    /// </summary>
    /// <param name="forceRefresh">Force a fresh check, bypassing the cache.</param>
    /// <param name="cancellationToken">Cancellation token for the request.</param>
    public async System.Threading.Tasks.Task<AppVersionCheckResult> CheckForAppUpdateAsync(
        bool forceRefresh = false,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The cached result is reused only when the call is not forced and the result is younger
        // than one hour; a success 59 minutes ago is reused, one 61 minutes ago is fetched again.
        if (!forceRefresh && _cachedResult != null &&
            DateTime.UtcNow - _lastCheckTime < _cacheExpiration)
        {
            return _cachedResult;
        }

        // Read before the try so every error path can still report and return the running version.
        var currentVersion = GetCurrentAppVersion();
        var baseUrl = ResolveVersionEndpoint();

        try
        {
            
            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, baseUrl);
            
            // Both no-cache headers ask the server and any proxy for a fresh response rather than
            // a stored copy.
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            request.Headers.Pragma.ParseAdd("no-cache");

            var response = await HttpClient.SendAsync(request, cancellationToken);

            // A non-success status is reported like an exception and classified as unknown for
            // analytics.
            if (!response.IsSuccessStatusCode)
            {
                ReportCheckFailure(
                    new System.Net.Http.HttpRequestException(
                        $"App-version endpoint returned {(int)response.StatusCode} {response.StatusCode}"),
                    currentVersion);
                ReportUpdateCheckFailedOncePerSession("unknown");
                return CreateErrorResult(currentVersion, $"Server returned {response.StatusCode}");
            }

            var jsonContent = await response.Content.ReadAsStringAsync(cancellationToken);
            // Malformed JSON throws a JsonException, which falls through to the general catch
            // below.
            using var jsonDoc = JsonDocument.Parse(jsonContent);
            var root = jsonDoc.RootElement;

            // Extract version info
            if (!root.TryGetProperty("latestVersion", out var latestVersionElement))
            {
                ReportCheckFailure(
                    new System.FormatException("App-version response missing 'latestVersion'"),
                    currentVersion);
                ReportUpdateCheckFailedOncePerSession("parse_error");
                return CreateErrorResult(currentVersion, "Invalid response format");
            }

            var latestVersion = latestVersionElement.GetString() ?? string.Empty;
            
            var parsedLatest = ParseVersion(latestVersion);
            
            if (parsedLatest == new Version(0, 0, 0, 0))
            {
                ReportCheckFailure(
                    new System.FormatException(
                        $"App-version response has unparseable latestVersion '{latestVersion}'"),
                    currentVersion);
                ReportUpdateCheckFailedOncePerSession("invalid_version");
                return CreateErrorResult(currentVersion, "Invalid latestVersion in response");
            }

            // Missing or null optional fields become empty strings; a non-string value makes
            // GetString throw and lands in the general catch.
            var downloadUrl = root.TryGetProperty("downloadUrl", out var urlElement)
                ? (urlElement.GetString() ?? string.Empty)
                : string.Empty;

            var releaseDate = root.TryGetProperty("releaseDate", out var dateElement)
                ? (dateElement.GetString() ?? string.Empty)
                : string.Empty;

            var releaseNotes = root.TryGetProperty("releaseNotes", out var notesElement)
                ? (notesElement.GetString() ?? string.Empty)
                : string.Empty;

            var updateAvailable = ComputeIsUpdateAvailable(latestVersion, currentVersion);

            // Only this success path writes the cache; the download URL is replaced by the
            // fallback page unless it passes host validation, and the last argument is empty
            // because there is no error.
            _cachedResult = new AppVersionCheckResult(
                currentVersion,
                latestVersion,
                updateAvailable,
                ResolveSafeDownloadUrl(downloadUrl),
                releaseDate,
                releaseNotes,
                string.Empty);
            // Stamped right after the result is stored, so both cache fields change together on
            // success.
            _lastCheckTime = DateTime.UtcNow;

            return _cachedResult;
        }
        catch (TaskCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation requested by the caller returns quietly, with no breadcrumb, log or
            // analytics event.
            return CreateErrorResult(currentVersion, "Check cancelled");
        }
        catch (TaskCanceledException taskCanceled)
        {
            
            // A TaskCanceledException without caller cancellation comes from the client's
            // ten-second timeout.
            ReportCheckFailure(taskCanceled, currentVersion);
            ReportUpdateCheckFailedOncePerSession("endpoint_unreachable");
            return CreateErrorResult(currentVersion, "Connection timeout");
        }
        catch (System.Net.Http.HttpRequestException httpException)
        {
            ReportCheckFailure(httpException, currentVersion);
            ReportUpdateCheckFailedOncePerSession("endpoint_unreachable");
            return CreateErrorResult(currentVersion, "Network error");
        }
        catch (Exception ex)
        {
            // Anything else, including JSON errors, non-string fields or a negative version part,
            // is reported as unknown, with the exception message in the result.
            ReportCheckFailure(ex, currentVersion);
            ReportUpdateCheckFailedOncePerSession("unknown");
            return CreateErrorResult(currentVersion, $"Error: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Fire the <c>update_check_failed</c> schema event once per session.
    /// </summary>
    private static void ReportUpdateCheckFailedOncePerSession(string errorCode)
    {
        // Exchange returns the previous value, so only the first failure in the process sees 0 and
        // sends the event; later failures are dropped whatever their error code.
        if (System.Threading.Interlocked.Exchange(ref _reportedUpdateCheckFailedThisSession, 1) == 1)
            return;
        AFOQTTBASPrep.Services.Analytics.UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
            "update_check_failed", new System.Collections.Generic.Dictionary<string, object?>
            {
                ["error_code"] = errorCode,
            });
    }

    /// <summary>
    /// Record a failed app-version check to Sentry (breadcrumb) and
    /// ErrorReportingService (exception, once per process).
    /// </summary>
    private static void ReportCheckFailure(Exception exception, string currentVersion)
    {
        // Reporting errors are swallowed so that reporting itself never turns a failed check into
        // an exception for the caller.
        try
        {
            // A breadcrumb is added on every failure, unlike the exception log below.
            Sentry.SentrySdk.AddBreadcrumb(
                $"app_update_check failed: {exception.Message}",
                category: "network",
                data: null,
                level: BreadcrumbLevel.Warning);

            // Uses the same once-only gate as the analytics event but on its own flag, so the two
            // reports fire independently of each other.
            if (System.Threading.Interlocked.Exchange(ref _checkFailureReported, 1) == 0)
            {
                ErrorReportingService.Instance.LogExceptionAsync(
                    exception,
                    new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["operation"] = "app_update_check",
                        ["current_version"] = currentVersion
                    });
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Compare two version strings. Returns true if latestVersion is newer.
    /// </summary>
    internal static bool ComputeIsUpdateAvailable(string latestVersion, string currentVersion)
    {
        try
        {
            var parsedCurrent = ParseVersion(currentVersion);
            var parsedLatest = ParseVersion(latestVersion);

            if (parsedCurrent == new Version(0, 0, 0, 0) || parsedLatest == new Version(0, 0, 0, 0))
            {
                return false;
            }

            return parsedLatest > parsedCurrent;
        }
        catch (Exception)
        {
            // ParseVersion throws on a negative part such as "1.-2", which counts here as no
            // update.
            return false;
        }
    }

    internal static Version ParseVersion(string? versionString)
    {
        if (string.IsNullOrWhiteSpace(versionString))
            return new Version(0, 0, 0, 0);

        var normalized = versionString.Trim();
        // A leading v or V is dropped only when more text follows, so "v2.1" becomes "2.1", while
        // a lone "v" stays and parses to 0.0.0.0.
        if (normalized.Length > 1 && (normalized[0] == 'v' || normalized[0] == 'V'))
            normalized = normalized.Substring(1);

        if (Version.TryParse(normalized, out var parsedVersion))
        {
            return new Version(
                Math.Max(parsedVersion.Major, 0),
                Math.Max(parsedVersion.Minor, 0),
                Math.Max(parsedVersion.Build, 0),
                Math.Max(parsedVersion.Revision, 0));
        }

        var parts = normalized.Split('.');
        var major = parts.Length > 0 && int.TryParse(parts[0], out var majorValue) ? majorValue : 0;
        var minor = parts.Length > 1 && int.TryParse(parts[1], out var minorValue) ? minorValue : 0;
        var build = parts.Length > 2 && int.TryParse(parts[2], out var buildValue) ? buildValue : 0;
        var revision = parts.Length > 3 && int.TryParse(parts[3], out var revisionValue) ? revisionValue : 0;

        return new Version(major, minor, build, revision);
    }

    /// <summary>
    /// Return the remote download URL only when it is an HTTPS URL on an allowed host;
    /// otherwise the fallback download page.
    /// </summary>
    internal static string ResolveSafeDownloadUrl(string? rawUrl)
    {
        // Empty, relative or non-HTTPS links all map to the fallback download page.
        if (string.IsNullOrWhiteSpace(rawUrl))
            return FallbackDownloadPageUrl;

        if (!Uri.TryCreate(rawUrl.Trim(), UriKind.Absolute, out var uri))
            return FallbackDownloadPageUrl;

        if (uri.Scheme != Uri.UriSchemeHttps)
            return FallbackDownloadPageUrl;

        var host = uri.Host;
        // The host must equal the allowlisted domain or end with it after a dot, ignoring case; a
        // subdomain passes, but a host that merely contains the name elsewhere, or ends with it
        // without the dot, does not.
        var isAllowlisted = string.Equals(host, "vendor.example", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase);

        if (!isAllowlisted)
            return FallbackDownloadPageUrl;

        // Returned through Uri.ToString, the canonical form rather than the raw trimmed text.
        return uri.ToString();
    }

    /// <summary>
    /// Reports the running version as the latest so callers see no update, with no download link
    /// and the message in the last argument; this result is not cached.
    /// </summary>
    private AppVersionCheckResult CreateErrorResult(string currentVersion, string errorMessage)
    {
        return new AppVersionCheckResult(
            currentVersion,
            currentVersion,
            false,
            string.Empty,
            string.Empty,
            string.Empty,
            errorMessage);
    }

    /// <summary>Clear the cached version check result (force fresh check on next call).</summary>
    public void ClearCache()
    {
        // Resetting the time as well as the result means the next call always skips the cache.
        _cachedResult = null;
        _lastCheckTime = DateTime.MinValue;
    }
}
