/*
 * Sends session analytics to a cloud function through one shared lazy instance.
 * ReportSessionStartAsync records the start time and sends a start event once per process, and
 * ReportSessionEndedAsync derives the duration from that time. Every event goes through
 * ReportSchemaEventAsync, which wraps a document from BuildEventDocumentAsync with a unique event
 * id and posts it, discarding any failure. Each document carries app, platform, database-version
 * and identity fields, plus a session id fixed for the process.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Services.Analytics;

public sealed class UserSessionAnalyticsReporter
{
    private static readonly System.Lazy<UserSessionAnalyticsReporter> Singleton =
        new(() => new UserSessionAnalyticsReporter());

    public static UserSessionAnalyticsReporter Instance => Singleton.Value;
    /// <summary>
    /// Computed once per process. "session_" plus 14 timestamp digits and an underscore take 23
    /// characters, so cutting to 40 keeps the first 17 hex digits of the GUID.
    /// </summary>
    private static readonly string ProcessSessionId =
        $"session_{System.DateTime.UtcNow:yyyyMMddHHmmss}_{System.Guid.NewGuid():N}".Substring(0, 40);

    private bool _hasReportedThisSession;
    private System.DateTime? _sessionStartUtc;

    private UserSessionAnalyticsReporter()
    {
    }

    public async Task ReportSessionStartAsync()
    {
        // Later calls return at once, so only the first call sets the start time and sends the
        // start event.
        if (_hasReportedThisSession)
        {
            return;
        }

        _hasReportedThisSession = true;
        _sessionStartUtc = System.DateTime.UtcNow;
        await ReportSchemaEventAsync("session_started").ConfigureAwait(false);
    }

    public async Task ReportSessionEndedAsync()
    {
        // Stays 0 if no start was reported; Math.Max also turns a negative span from a clock set
        // backwards into 0.
        var durationSeconds = 0;
        if (_sessionStartUtc.HasValue)
        {
            durationSeconds = System.Math.Max(
                0,
                (int)(System.DateTime.UtcNow - _sessionStartUtc.Value).TotalSeconds);
        }

        await ReportSchemaEventAsync("session_ended", new System.Collections.Generic.Dictionary<string, object>
        {
            ["duration_sec"] = durationSeconds
        }).ConfigureAwait(false);
    }

    public async Task ReportSchemaEventAsync(
        string eventType,
        Dictionary<string, object>? parameters = null)
    {
        // Any exception from building or posting is swallowed, so analytics never fails the caller
        // and lost events leave no trace.
        try
        {
            var eventDoc = await BuildEventDocumentAsync(eventType, parameters).ConfigureAwait(false);
            var eventId = $"{eventType}_{System.DateTime.UtcNow:yyyyMMddHHmmss}_{System.Guid.NewGuid():N}";
            var payload = new Dictionary<string, object?>
            {
                ["eventId"] = eventId,
                ["eventData"] = eventDoc
            };

            await WindowsFunctionsGatewayService.Instance.PostAsync(
                "windowsSubmitSessionAnalytics",
                payload,
                requireAuth: true).ConfigureAwait(false);
        }
        catch (System.Exception)
        {
        }
    }

    private static async Task<Dictionary<string, object?>> BuildEventDocumentAsync(
        string eventType,
        Dictionary<string, object>? parameters)
    {
        var now = System.DateTime.UtcNow;
        // Fallback value, kept when the local version lookup throws or returns blank.
        var databaseVersion = "v2026_07_22_001";

        try
        {
            var localVersion = await CloudContentManager.Instance.GetCurrentLocalVersionAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(localVersion))
            {
                databaseVersion = localVersion;
            }
        }
        catch
        {
        }

        var appInfo = AppVersionService.Instance;
        var firebaseUid = AuthService.Instance.CurrentUid;
        // Stays "unknown" if creating the install id throws.
        var installDeviceId = "unknown";
        try
        {
            installDeviceId = UserDocumentService.Instance.GetOrCreateInstallDeviceId();
        }
        catch
        {
        }

        // The auth uid wins; without one, the install device id becomes the user id.
        var userId = string.IsNullOrWhiteSpace(firebaseUid)
            ? installDeviceId
            : firebaseUid;

        var eventDocument = new Dictionary<string, object?>
        {
            ["eventType"] = eventType,
            ["timestamp"] = now,
            ["dayKey"] = now.ToString("yyyy-MM-dd"),
            ["databaseVersion"] = databaseVersion,
            ["databaseVersionReadable"] = DatabaseVersionConfig.ToReadableVersion(databaseVersion),
            ["appVersion"] = appInfo.GetCurrentAppVersion(),
            ["appBuild"] = appInfo.GetCurrentAppBuildNumber(),
            ["platform"] = "Windows",
            ["osVersion"] = System.Environment.OSVersion.VersionString,
            ["deviceModel"] = "Windows Desktop",
            ["userId"] = userId,
            ["sessionUserId"] = userId,
            ["schemaRev"] = 7,
            ["sessionId"] = ProcessSessionId,
            ["clientTimestamp"] = now.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")
        };

        if (!string.IsNullOrWhiteSpace(firebaseUid))
        {
            eventDocument["uid"] = firebaseUid;
            eventDocument["identitySource"] = "firebase_auth_uid";
        }
        else
        {
            eventDocument["identitySource"] = "legacy_user_id";
        }

        // Null or empty parameters add no "params" key.
        if (parameters is { Count: > 0 })
        {
            eventDocument["params"] = parameters;
        }

        return eventDocument;
    }
}
