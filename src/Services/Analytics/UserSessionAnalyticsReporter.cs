/*
 * Builds and posts session telemetry for the signed-in user through a functions gateway.
 * ReportSessionStartAsync and ReportSessionEndedAsync each send at most once per reporter, and the
 * end event needs a recorded start so it can carry a duration. Every event goes through
 * ReportSchemaEventAsync. That method captures the current auth session, builds a document with
 * device, version and identity fields, and drops the event if the session or uid changed during
 * the build. All failures are swallowed.
 */
namespace AFOQTTBASPrep.Services.Analytics;

/// <summary>
/// Reports user session telemetry events.
/// </summary>
public sealed class UserSessionAnalyticsReporter
{
    /// <summary>
    /// Fixed for the process: "session_" plus a 14-digit UTC time and an underscore makes 23
    /// characters, so the 40-character cut keeps the first 17 of the 32 GUID hex digits.
    /// </summary>
    private static readonly string ProcessSessionId =
        $"session_{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid():N}"[..40];
    /// <summary>
    /// The shared instance has no gateway, so its posts fall back to
    /// WindowsFunctionsGatewayService.Instance.
    /// </summary>
    private static readonly Lazy<UserSessionAnalyticsReporter> Singleton = new(() => new());
    private readonly WindowsFunctionsGatewayService? gateway;

    public static UserSessionAnalyticsReporter Instance => Singleton.Value;
    internal UserSessionAnalyticsReporter(WindowsFunctionsGatewayService? gateway = null)
    {
        this.gateway = gateway;
    }

    /// <summary>
    /// Each flag is set once to 1 by Interlocked.Exchange; the two flags gate the start and end
    /// events separately.
    /// </summary>
    private int _hasReportedThisSession;
    private int _hasReportedSessionEnd;
    private DateTime? _sessionStartUtc;

    public async Task ReportSessionStartAsync()
    {
        if (Interlocked.Exchange(ref _hasReportedThisSession, 1) != 0) return;
        _sessionStartUtc = DateTime.UtcNow;
        await ReportSchemaEventAsync("session_started").ConfigureAwait(false);
    }

    public async Task ReportSessionEndedAsync()
    {
        // With no recorded start there is no end event, and only the first end call gets past this
        // check.
        if (_sessionStartUtc is null
            || Interlocked.Exchange(ref _hasReportedSessionEnd, 1) != 0)
            return;
        var durationSeconds = 0;
        // Whole seconds since the start, clamped to 0 if the clock went backward.
        if (_sessionStartUtc is { } sessionStart)
            durationSeconds = Math.Max(
                0,
                (int)(DateTime.UtcNow - sessionStart).TotalSeconds);
        await ReportSchemaEventAsync(
            "session_ended",
            new Dictionary<string, object?>
            {
                ["duration_sec"] = durationSeconds
            }).ConfigureAwait(false);
    }

    public async Task ReportSchemaEventAsync(
        string eventType,
        Dictionary<string, object?>? parameters = null)
    {
        try
        {
            var sessions = AuthService.Instance.Sessions;
            var owner = sessions.Capture();
            // The parameters are copied so that later changes by the caller do not reach the
            // document being built.
            var eventParameters = parameters is null
                ? null
                : new Dictionary<string, object?>(parameters);
            var document = await BuildEventDocumentAsync(eventType, eventParameters).ConfigureAwait(false);
            var ownerUid = AuthService.Instance.CurrentUid;
            document.TryGetValue("uid", out var snapshotUid);
            // The event is dropped when the session captured above is no longer current, has no
            // uid, or the document's uid no longer matches the current uid; a signed-out document
            // has no uid key and compares as empty.
            if (!sessions.IsCurrent(owner)
                || string.IsNullOrWhiteSpace(owner.Uid)
                || !string.Equals(snapshotUid as string ?? "", ownerUid ?? "", StringComparison.Ordinal)) return;
            // The event type, a UTC time to the second and a fresh GUID are joined, so two events
            // in the same second still get different ids.
            var eventId = $"{eventType}_{DateTime.UtcNow:yyyyMMddHHmmss}_{Guid.NewGuid():N}";
            var requestPayload = new Dictionary<string, object?>
            {
                ["eventId"] = eventId,
                ["eventData"] = document
            };

            var gateway = this.gateway ?? WindowsFunctionsGatewayService.Instance;
            // The post is bound to the captured owner's uid and does not refresh the token on a
            // 401.
            await gateway.PostAsync(
                "windowsSubmitSessionAnalytics",
                requestPayload,
                includeAuthToken: true,
                cancellationToken: CancellationToken.None,
                expectedUid: owner.Uid,
                refreshTokenOn401: false).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    private static async Task<Dictionary<string, object?>> BuildEventDocumentAsync(
        string eventType,
        Dictionary<string, object?>? parameters)
    {
        var timestamp = DateTime.UtcNow;
        var databaseVersion = "v2026_07_22_001";
        var appVersionService = AppVersionService.Instance;
        var uid = AuthService.Instance.CurrentUid;
        var installDeviceId = "unknown";
        try
        {
            installDeviceId = UserDocumentService.Instance.GetOrCreateInstallDeviceId();
        }
        catch
        {
        }
        // Signed-in events use the auth uid as userId; otherwise the install device id is used, or
        // "unknown" if reading it threw.
        var testerBoundUid = string.IsNullOrWhiteSpace(uid) ? installDeviceId : uid;

        var document = new Dictionary<string, object?>
        {
            ["eventType"] = eventType,
            ["timestamp"] = timestamp,
            ["dayKey"] = timestamp.ToString("yyyy-MM-dd"),
            ["databaseVersion"] = databaseVersion,
            ["databaseVersionReadable"] = DatabaseVersionConfig.ToReadableVersion(databaseVersion),
            ["appVersion"] = appVersionService.GetCurrentAppVersion(),
            ["appBuild"] = appVersionService.GetCurrentAppBuildNumber(),
            ["platform"] = "Windows",
            ["osVersion"] = Environment.OSVersion.VersionString,
            ["deviceModel"] = "Windows Desktop",
            ["userId"] = testerBoundUid,
            ["sessionUserId"] = testerBoundUid,
            ["schemaRev"] = 7,
            ["sessionId"] = ProcessSessionId,
            ["clientTimestamp"] = timestamp.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")
        };

        // Only signed-in events carry a uid key, which ReportSchemaEventAsync compares afterwards.
        if (!string.IsNullOrWhiteSpace(uid))
        {
            document["uid"] = uid;
            document["identitySource"] = "firebase_auth_uid";
        }
        else
        {
            document["identitySource"] = "legacy_user_id";
        }

        // Null or empty parameters leave out the params key.
        if (parameters is not null && parameters.Count > 0)
        {
            document["params"] = parameters;
        }

        try
        {
            // A non-blank, locally published content version replaces the built-in default, and
            // both version fields are rewritten afterwards so they always agree.
            var publishedDatabaseVersion = await CloudContentManager.Instance
                .GetCurrentLocalVersionAsync().ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(publishedDatabaseVersion))
                databaseVersion = publishedDatabaseVersion;
        }
        catch
        {
        }
        document["databaseVersion"] = databaseVersion;
        document["databaseVersionReadable"] = DatabaseVersionConfig.ToReadableVersion(databaseVersion);

        return document;
    }
}
