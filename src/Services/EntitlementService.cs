/*
 * Tracks whether the signed-in account has full access, keeps that flag in a local cache, and
 * answers lock questions for lessons and flashcards. The singleton first loads the cached flag
 * from LocalSettings, or from a JSON file under the user's application data folder.
 * RefreshEntitlementAsync then fetches the server value, commits it through the scheduler and the
 * session tracker, and starts a 60-second poll tied to that session snapshot. A fetched result is
 * applied only if the snapshot captured before the request is still current. Each real change to
 * HasFullAccess saves the cache and raises PropertyChanged and EntitlementChanged through the
 * tracker's Notify.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.System;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Backend-authority subscription entitlement. The server is the source of truth; the client caches it
/// in LocalSettings (or a file when unpackaged) and re-checks it via GetEntitlement and a periodic poll.
/// The advisory auth gate simply reads this.
/// </summary>
public sealed class EntitlementService : INotifyPropertyChanged
{
    /// <summary>
    /// Shared instance used by the app; the internal constructor creates separate instances with
    /// injected dependencies instead.
    /// </summary>
    public static EntitlementService Instance => Singleton.Value;

    /// <summary>
    /// The value is stored as bool.ToString() text and read back with bool.TryParse in
    /// HydrateCache.
    /// </summary>
    private const string LocalSettingsKey = "afoqtCachedHasFullAccess";
    private const string UnpackagedFolderName = "AFOQTPrep";
    private const string UnpackagedFileName = "entitlement_settings.json";
    /// <summary>
    /// Disposable handle for the current poll timer; StopPolling disposes and clears it under
    /// _lock.
    /// </summary>
    private IDisposable? _pollTimer;
    private readonly object _lock = new();
    /// <summary>
    /// This initializer applies only to the singleton; the internal constructor replaces it with
    /// the injected scheduler.
    /// </summary>
    private readonly SessionWorkScheduler _scheduler = new();

    private bool _hasFullAccess;
    private bool _isEntitlementResolved;
    /// <summary>
    /// A non-null value also marks an injected instance, which skips analytics and the
    /// anonymous-user checks.
    /// </summary>
    private readonly AccountSessionTracker? _injectedSessions;
    private readonly Func<AccountSessionTracker.Snapshot, Task<WindowsFunctionsGatewayService.GatewayResponse>>? _fetchEntitlement;
    private readonly Action<bool>? _persistEntitlement;
    /// <summary>
    /// Snapshot that owns the running poll timer; StartOwnedPolling compares against it so it does
    /// not restart the timer for the same session.
    /// </summary>
    private AccountSessionTracker.Snapshot? _listenerSession;
    private bool _hasLoggedEntitlementLaunchResolution;
    /// <summary>
    /// Last entitlement reported to analytics; null until the first report, so that first report is
    /// never counted as a change.
    /// </summary>
    private bool? _lastReportedEntitlement;

    private static readonly Lazy<EntitlementService> Singleton = new(() => new EntitlementService());

    /// <summary>Lessons that never require full access.</summary>
    private static readonly HashSet<string> FreeAllowedLessonIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "lesson_overview_introduction_001",
        "lesson_overview_afoqt_specifics_002",
        "lesson_overview_how_to_use_afoqt_prep_003",
        "lesson_math_tests_overview_001",
        "lesson_math_types_of_numbers_002",
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Resolved on every access, so the singleton always uses whatever tracker AuthService
    /// currently exposes.
    /// </summary>
    private AccountSessionTracker Sessions => _injectedSessions ?? AuthService.Instance.Sessions;

    /// <summary>Internal coordinator seam for disposable unit instances with injected dependencies.</summary>
    internal EntitlementService(
        AccountSessionTracker? sessions,
        Func<AccountSessionTracker.Snapshot, Task<WindowsFunctionsGatewayService.GatewayResponse>>? fetch,
        Action<bool>? persist,
        SessionWorkScheduler scheduler)
    {
        // No cache is loaded here, so an injected instance starts free and unresolved until a
        // commit or a reset.
        _injectedSessions = sessions;
        _fetchEntitlement = fetch;
        _persistEntitlement = persist;
        _scheduler = scheduler;
    }

    private Task<WindowsFunctionsGatewayService.GatewayResponse> FetchEntitlementAsync(AccountSessionTracker.Snapshot session)
        => _fetchEntitlement != null
            ? _fetchEntitlement(session)
            : WindowsFunctionsGatewayService.Instance.GetEntitlementAsync(expectedUid: session.Uid);

    /// <summary>
    /// Awaits the scheduler hooks, then applies the result inside ApplyIfCurrent. A null value
    /// keeps the current HasFullAccess but still marks entitlement resolved. Polling starts inside
    /// the same callback, so it starts only for a session that is still current.
    /// </summary>
    private async Task CommitEntitlementAsync(AccountSessionTracker.Snapshot session, bool? value, bool startPolling)
    {
        await _scheduler.BeforeCommit("entitlement.commit");
        if (startPolling)
            await _scheduler.BeforeCommit("entitlement.timer");
        Sessions.ApplyIfCurrent(session, () =>
        {
            if (value is bool snapshotValue)
                HasFullAccess = snapshotValue;
            SetEntitlementResolved(true);
            if (startPolling)
                StartOwnedPolling(session);
        });
    }

    private EntitlementService()
    {
        // If loading fails, the fields keep their defaults: no full access and not resolved.
        try { HydrateCache(); } catch (Exception) { /* Hydrate failure falls back to default (free). */ }
    }

    private void LogEntitlementSyncCompleted(string origin, bool entitlement)
    {
        // Only report from the singleton; a coordinator uses fake seams in tests and must never emit
        // a real analytics event.
        if (_injectedSessions != null)
            return;

        // Trace: a first call with true reports origin launch_check with changed=false. A second
        // call with true reports nothing. A third call with false reports the passed origin with
        // changed=true.
        bool changed = _lastReportedEntitlement.HasValue && _lastReportedEntitlement.Value != entitlement;
        bool launchResolution = !_hasLoggedEntitlementLaunchResolution;
        _hasLoggedEntitlementLaunchResolution = true;
        _lastReportedEntitlement = entitlement;

        if (!launchResolution && !changed)
            return;

        var reporter = AFOQTTBASPrep.Services.Analytics.UserSessionAnalyticsReporter.Instance;
        // Fire-and-forget; the returned task is not awaited.
        _ = reporter.ReportSchemaEventAsync("entitlement_sync_completed", new Dictionary<string, object>
        {
            ["origin"] = launchResolution ? "launch_check" : origin,
            ["entitlement"] = entitlement ? "full" : "free",
            ["changed"] = changed
        });
    }

    private void LogEntitlementSyncFailed(string origin, string stage, string errorCode)
    {
        if (_injectedSessions != null)
            return;

        var reporter = AFOQTTBASPrep.Services.Analytics.UserSessionAnalyticsReporter.Instance;
        _ = reporter.ReportSchemaEventAsync("entitlement_sync_failed", new Dictionary<string, object>
        {
            ["origin"] = origin,
            ["stage"] = stage,
            ["error_code"] = errorCode
        });
    }

    /// <summary>
    /// Re-check entitlement at launch and after restore. Failure keeps the cached value (offline graceful-degradation).
    /// </summary>
    public async Task RefreshEntitlementAsync()
    {
        var session = Sessions.Capture();
        // Injected coordinators are self-contained; the real singleton still requires a signed-in account.
        if (_injectedSessions == null && AuthService.Instance.IsAnonymous || string.IsNullOrWhiteSpace(session.Uid))
        {
            ResetToFreeAccess(session);
            return;
        }

        try
        {
            var response = await FetchEntitlementAsync(session).ConfigureAwait(false);
            if (!Sessions.IsCurrent(session))
                return;
            // On a gateway failure the cached value stays in place and the resolved flag is not
            // set.
            if (!response.IsSuccess || response.Payload is not JsonElement payload)
            {
                LogEntitlementSyncFailed("launch_check", "read", "gateway_error");
                return;
            }

            // A missing or non-boolean hasFullAccess leaves this null; the commit still marks the
            // entitlement resolved without changing access.
            bool? entitlement = null;
            if (payload.TryGetProperty("hasFullAccess", out var node))
            {
                if (node.ValueKind == JsonValueKind.True) entitlement = true;
                else if (node.ValueKind == JsonValueKind.False) entitlement = false;
            }
            await CommitEntitlementAsync(session, entitlement, startPolling: true);
            if (Sessions.IsCurrent(session))
                LogEntitlementSyncCompleted("launch_check", HasFullAccess);
        }
        catch (Exception)
        {
            LogEntitlementSyncFailed("launch_check", "read", "exception");
            // Swallow; keep the cached value so an offline launch behaves as before.
        }
    }

    public void ResetToFreeAccess()
        => ResetToFreeAccess(Sessions.Capture());

    internal void ResetToFreeAccess(AccountSessionTracker.Snapshot expected)
    {
        // Inside Run the session is read again. The reset goes ahead when no Uid is signed in or
        // the session still equals expected. Otherwise a newer session has taken over and nothing
        // changes.
        Sessions.Run(() =>
        {
            var captured = Sessions.Capture();
            if (captured.Uid != null && captured != expected)
                return;
            StopPolling();
            HasFullAccess = false;
            SetEntitlementResolved(true);
            _listenerSession = null;
        });
    }

    /// <summary>Test/debug seam.</summary>
    public void SetFullAccessForTesting(bool value)
    {
        // Skips the session checks; going through the setter still saves the cache and raises the
        // change events.
        HasFullAccess = value;
        SetEntitlementResolved(true);
    }

    /// <summary>Free lesson policy.</summary>
    public bool IsLessonLocked(string trackId, string lessonId, int lessonIndex)
    {
        // Trace with no full access: track "math" at index 1 is unlocked; index 2 is unlocked only
        // if its trimmed id is in FreeAllowedLessonIds. A blank id is always locked.
        if (HasFullAccess) return false;
        if (string.IsNullOrWhiteSpace(lessonId)) return true;
        if (string.Equals(trackId, "overview", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(trackId, "math", StringComparison.OrdinalIgnoreCase) && lessonIndex >= 0 && lessonIndex < 2) return false;
        return !FreeAllowedLessonIds.Contains(lessonId.Trim());
    }

    /// <summary>Flashcards are always a full-access feature.</summary>
    public bool IsFlashcardLocked() => !HasFullAccess;

    /// <summary>No purchasing: anonymous users see the auth gate, signed-in users see the upgrade message.</summary>
    public void RouteLockedContentAttempt()
    {
        // Injected instances skip the anonymous check, so they always get the upgrade message.
        if (_injectedSessions == null && AuthService.Instance.IsAnonymous)
        {
            AuthGateManager.Instance.ShowAuthGate();
            return;
        }
        AuthGateManager.Instance.ShowUpgradeMessage();
    }

    // Backward-compatible entry points retained for existing call sites.
    public void ShowFullAccessPrompt()
    {
        RouteLockedContentAttempt();
    }

    /// <summary>Purchasing removed from this build; locked users are routed to the upgrade path.</summary>
    public Task<bool> PurchaseFullAccessAsync()
    {
        RouteLockedContentAttempt();
        // Always false, since no purchase happens.
        return Task.FromResult(false);
    }

    public void RestorePurchases()
    {
        // Fire-and-forget; RefreshEntitlementAsync catches its own exceptions.
        _ = RefreshEntitlementAsync();
    }

    /// <summary>Periodic poll so a delayed server-side change lands without a relaunch.</summary>
    private void StartOwnedPolling(AccountSessionTracker.Snapshot session)
    {
        // The same snapshot with a live timer means polling is already owned, so the call does
        // nothing.
        if (_listenerSession == session && _pollTimer != null)
            return;
        StopPolling();
        _listenerSession = session;
        // Both timing arguments are 60 seconds, and each tick polls for the snapshot captured
        // here.
        _pollTimer = _scheduler.StartTimer(
            () => PollOnceAsync(session),
            TimeSpan.FromSeconds(60),
            TimeSpan.FromSeconds(60));
    }

    private void StopPolling()
    {
        lock (_lock)
        {
            // Exceptions from Dispose are ignored so the handle is always cleared.
            try { _pollTimer?.Dispose(); } catch { }
            _pollTimer = null;
        }
    }

    private async Task PollOnceAsync(AccountSessionTracker.Snapshot session)
    {
        if (!Sessions.IsCurrent(session))
            return;
        try
        {
            // The same precedence as in RefreshEntitlementAsync. Here the poll stops without
            // resetting access.
            if (_injectedSessions == null && AuthService.Instance.IsAnonymous || string.IsNullOrWhiteSpace(session.Uid))
            {
                StopPolling();
                return;
            }
            var response = await FetchEntitlementAsync(session).ConfigureAwait(false);
            if (!Sessions.IsCurrent(session))
                return;
            if (!response.IsSuccess || response.Payload is not JsonElement payload)
                return;
            if (payload.TryGetProperty("hasFullAccess", out var node))
            {
                // Starts from the current value, so a non-boolean field counts as no change and
                // nothing is committed.
                bool polled = HasFullAccess;
                if (node.ValueKind == JsonValueKind.True) polled = true;
                else if (node.ValueKind == JsonValueKind.False) polled = false;
                if (polled != HasFullAccess)
                {
                    // Commits only on a real change and passes startPolling false, because this
                    // timer is already running.
                    await CommitEntitlementAsync(session, polled, startPolling: false);
                    if (!Sessions.IsCurrent(session))
                        return;
                    LogEntitlementSyncCompleted("listener", polled);
                }
            }
        }
        catch (Exception)
        {
            // Poll failure leaves cached value intact.
        }
    }

    /// <summary>
    /// Writes the fields directly instead of using the setters, so loading neither saves the cache
    /// again nor raises events. A value found in LocalSettings wins. A missing, malformed or
    /// non-boolean file leaves the defaults.
    /// </summary>
    private void HydrateCache()
    {
        // Packaged app: ApplicationData.Current works.
        try
        {
            // ApplicationData.Current throws without package identity; the catch then falls
            // through to the file.
            var settings = Windows.Storage.ApplicationData.Current.LocalSettings.Values;
            if (settings is not null && settings.TryGetValue(LocalSettingsKey, out var raw) && raw is string rawStr)
            {
                if (bool.TryParse(rawStr, out var hydrated))
                {
                    lock (_lock)
                    {
                        _hasFullAccess = hydrated;
                        _isEntitlementResolved = true;
                    }
                    return;
                }
            }
        }
        catch { /* Fall through to file cache. */ }

        // Unpackaged build (no Identity): use FileSystem cache.
        try
        {
            var path = GetUnpackagedFilePath();
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("hasFullAccess", out var node)
                    && (node.ValueKind == JsonValueKind.True || node.ValueKind == JsonValueKind.False))
                {
                    lock (_lock)
                    {
                        _hasFullAccess = node.ValueKind == JsonValueKind.True;
                        _isEntitlementResolved = true;
                    }
                }
            }
        }
        catch { /* Default to free. */ }
    }

    /// <summary>
    /// Uses the injected delegate if there is one, otherwise LocalSettings, and falls back to the
    /// JSON file only when LocalSettings throws.
    /// </summary>
    private void PersistCache(bool value)
    {
        if (_persistEntitlement is not null)
        {
            _persistEntitlement(value);
            return;
        }

        try
        {
            var settings = Windows.Storage.ApplicationData.Current.LocalSettings.Values;
            settings[LocalSettingsKey] = value.ToString();
            return;
        }
        catch { /* Fall through to file cache. */ }

        try
        {
            var path = GetUnpackagedFilePath();
            var dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);
            // Writes the same shape HydrateCache accepts, for example {"hasFullAccess":true}.
            File.WriteAllText(path, "{\"hasFullAccess\":" + (value ? "true" : "false") + "}");
        }
        catch (Exception)
        {
            // Best effort.
        }
    }

    private static string GetUnpackagedFilePath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), UnpackagedFolderName, UnpackagedFileName);

    /// <summary>
    /// Any exception from Notify or from a handler is ignored.
    /// </summary>
    private void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
    {
        try
        {
            Sessions.Notify(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
        }
        catch (Exception)
        {
            // DispatcherQueue may not be available in non-UI contexts; ViewModels bring their own dispatcher.
        }
    }

    /// <summary>Fires whenever full access resolves or changes, so screens can re-render lock state.</summary>
    public event Action? EntitlementChanged;

    public bool HasFullAccess
    {
        get { lock (_lock) return _hasFullAccess; }
        private set
        {
            bool changed;
            // Compares and sets under the lock; saving and events run outside it, and only on an
            // actual change.
            lock (_lock) { changed = _hasFullAccess != value; _hasFullAccess = value; }
            if (changed)
            {
                PersistCache(value);
                RaisePropertyChanged(nameof(HasFullAccess));
                RaiseEntitlementChanged();
            }
        }
    }

    /// <summary>
    /// Stays false until loading succeeds or the first commit or reset.
    /// </summary>
    public bool IsEntitlementResolved
    {
        get { lock (_lock) return _isEntitlementResolved; }
    }

    private void RaiseEntitlementChanged()
    {
        try
        {
            Sessions.Notify(() => EntitlementChanged?.Invoke());
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Raises events only on a transition; every caller shown passes true.
    /// </summary>
    private void SetEntitlementResolved(bool value)
    {
        bool changed;
        lock (_lock)
        {
            changed = _isEntitlementResolved != value;
            _isEntitlementResolved = value;
        }

        if (!changed)
            return;

        RaisePropertyChanged(nameof(IsEntitlementResolved));
        RaiseEntitlementChanged();
    }
}
