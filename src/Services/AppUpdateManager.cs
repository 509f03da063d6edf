using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services.Analytics;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Central orchestrator for app update checks, eligibility, and lifecycle management.
/// 
/// SOLE RESPONSIBILITIES:
/// - Check for updates (through AppVersionService)
/// - Determine notification eligibility (provenance + anti-spam)
/// - Manage check lifecycle and state
/// - Deduplicate concurrent checks
/// 
/// NOT RESPONSIBLE FOR:
/// - Direct notification display
/// 
/// Design:
/// - Singleton pattern
/// - Checks never throw
/// - Concurrency protection (single in-flight check)
/// - Anti-spam: Version-tracked, once-per-session, provenance-aware
/// </summary>
public sealed class AppUpdateManager : INotifyPropertyChanged
{
    private static AppUpdateManager? _instance;
    private static readonly object InstanceLock = new();
    private static readonly object CheckLock = new();

    // Update checks are network calls. Enforce a persisted minimum interval
    // so cold starts do not repeat them.
    private static readonly TimeSpan MinimumCheckInterval = TimeSpan.FromHours(72);

    private bool _hasShownNotificationThisSession;
    private AppVersionCheckResult? _cachedUpdateInfo;
    private bool _isCheckingForUpdates;
    private Task<AppVersionCheckResult?>? _inFlightCheck;
    private bool _hasHydratedPersistedState;
    private readonly UserSettingsService _settingsService;
    private int _reportedPromptSuppressedThisSession;

    private AppUpdateManager()
    {
        _settingsService = UserSettingsService.Instance;
    }

    public static AppUpdateManager Instance
    {
        get
        {
            // Double-checked creation: the lock is taken only while no instance exists.
            if (_instance is null)
            {
                lock (InstanceLock)
                {
                    _instance ??= new();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Indicates whether a check is currently in progress.
    /// </summary>
    public bool IsCheckingForUpdates
    {
        get => _isCheckingForUpdates;
        private set => SetProperty(ref _isCheckingForUpdates, value);
    }

    /// <summary>
    /// Gets the cached update result if a check has been performed this session.
    /// Null if no check has been performed or last check failed.
    /// Note: After reboot, hydrates from persisted settings if available.
    /// </summary>
    public AppVersionCheckResult? CachedUpdateInfo => _cachedUpdateInfo;

    /// <summary>
    /// Checks for app updates if throttle permits and none in flight.
    /// 
    /// Returns: AppVersionCheckResult, or null when no result is available
    /// 
    /// Throttles: No check if one performed within MinimumCheckInterval
    /// Concurrency: Deduplicates concurrent calls (returns same task)
    /// </summary>
    public async Task<AppVersionCheckResult?> CheckForUpdateIfNeededAsync(
        CancellationToken cancellationToken = default)
    {
        // Atomic check-and-set to prevent concurrent calls
        Task<AppVersionCheckResult?> checkTask;
        lock (CheckLock)
        {
            // A completed task is replaced so a later call starts a fresh check instead of reusing
            // an old result.
            if (_inFlightCheck is null || _inFlightCheck.IsCompleted)
            {
                // The first caller's cancellation token governs the shared check; later callers
                // joining it cannot cancel it.
                _inFlightCheck = RunCheckAsync(cancellationToken);
            }
            checkTask = _inFlightCheck;
        }

        // Awaiting outside the lock so concurrent callers do not hold CheckLock while the check
        // runs.
        return await checkTask;
    }

    private async Task<AppVersionCheckResult?> RunCheckAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Hydrate before the throttle test so a throttled launch can still return the
            // persisted result.
            HydrateFromPersistedStateIfNeeded();

            // Check persisted throttle
            var lastCheckTime = _settingsService.LoadAppUpdateLastCheckTime();
            if (IsThrottled(lastCheckTime, DateTimeOffset.UtcNow))
            {
                // Already checked recently; return cached result if available.
                return _cachedUpdateInfo;
            }

            IsCheckingForUpdates = true;
            try
            {
                var result = await AppVersionService.Instance
                    .CheckForAppUpdateAsync(true, cancellationToken);

                if (result is not null && result.IsSuccess)
                {
                    // Only throttle after successful checks.
                    _settingsService.SaveAppUpdateLastCheckTime(DateTimeOffset.UtcNow);
                    _cachedUpdateInfo = result;
                    // An empty string is stored when no update is available, so a stale notice is
                    // not hydrated on the next launch.
                    _settingsService.SaveAppUpdateLastResultJson(
                        result.IsUpdateAvailable ? SerializeForPersistence(result, DateTimeOffset.UtcNow) : string.Empty);
                }

                // A successful result replaced the cache above; on a failed check the older cached
                // result wins over the error result.
                return _cachedUpdateInfo ?? result;
            }
            finally
            {
                IsCheckingForUpdates = false;
            }
        }
        catch (Exception)
        {
            // Never throw; return cached result (which may be null)
            // Do not throttle on failures — allow retry on next launch.
            return _cachedUpdateInfo;
        }
        finally
        {
            // Clearing here is also harmless when the lock block above already found this task
            // completed.
            lock (CheckLock)
            {
                _inFlightCheck = null;
            }
        }
    }

    internal static bool ShouldSuppressForProvenance(InstallProvenance provenance)
    {
        return provenance == InstallProvenance.Enrolled || provenance == InstallProvenance.Unpackaged;
    }

    internal static bool IsThrottled(DateTimeOffset? lastCheckTime, DateTimeOffset nowUtc)
    {
        if (!lastCheckTime.HasValue)
        {
            return false;
        }

        var elapsed = nowUtc - lastCheckTime.Value;

        // Clock moved backwards — do not suppress checks indefinitely.
        if (elapsed < TimeSpan.Zero)
        {
            return false;
        }

        // For example a check 71 hours ago is throttled; one 72 hours ago or more is not.
        return elapsed < MinimumCheckInterval;
    }

    /// <summary>
    /// Gets the update info if it should be displayed as a notification.
    /// Returns null if:
    ///   - No check has been performed
    ///   - Install provenance doesn't support in-app updates (Enrolled or Unpackaged)
    ///   - Notification already shown this session
    ///   - User has already seen this specific version (persisted dismissal)
    /// </summary>
    public AppVersionCheckResult? GetDisplayableUpdateInfo()
    {
        // Never display if no update available
        var cachedInfo = _cachedUpdateInfo;
        if (cachedInfo is null || !cachedInfo.IsUpdateAvailable)
        {
            return null;
        }

        // Check provenance eligibility
        var provenance = InstallProvenanceService.Current;
        if (ShouldSuppressForProvenance(provenance))
        {
            // Analytics are sent at most once per session whichever reason fires first; later
            // reasons are not reported.
            ReportPromptSuppressedOncePerSession(
                provenance == InstallProvenance.Unpackaged ? "provenance_unpackaged" : "provenance_enrolled",
                cachedInfo.LatestVersion);
            return null;
        }

        // Don't show the same notification twice in one session
        if (_hasShownNotificationThisSession)
        {
            ReportPromptSuppressedOncePerSession("session_shown", cachedInfo.LatestVersion);
            return null;
        }

        // Check persistent dismissal: user may have dismissed this version
        var lastShownVersion = _settingsService.LoadAppUpdateLastShownVersion();
        // Only an exact match of the dismissed version suppresses; any newer version shows again.
        if (!string.IsNullOrEmpty(lastShownVersion) && lastShownVersion == cachedInfo.LatestVersion)
        {
            ReportPromptSuppressedOncePerSession("version_dismissed", cachedInfo.LatestVersion);
            return null;
        }

        return cachedInfo;
    }

    private void ReportPromptSuppressedOncePerSession(string reason, string? targetVersion)
    {
        // Interlocked.Exchange makes the once-per-session report hold across threads.
        if (Interlocked.Exchange(ref _reportedPromptSuppressedThisSession, 1) == 1)
        {
            return;
        }

        UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
            "update_prompt_suppressed",
            new Dictionary<string, object?>
            {
                ["reason"] = reason,
                ["target_version"] = targetVersion ?? "unknown",
            });
    }

    /// <summary>
    /// Records that a notification has been shown for this update.
    /// Prevents showing the same version again this session.
    /// </summary>
    public void MarkNotificationShown(string version)
    {
        _hasShownNotificationThisSession = true;
        
        // Note: We don't persist "prompted" here. Users should see the notification
        // at least once per version, even if they close the app immediately.
        // Session-level dedup is sufficient to prevent spam.
    }

    /// <summary>
    /// Records that the user has manually dismissed/acknowledged a specific version.
    /// Prevents showing this version's notification again (persisted across sessions).
    /// </summary>
    public void MarkVersionDismissed(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        _settingsService.SaveAppUpdateLastShownVersion(version);
    }

    /// <summary>
    /// Resets session-level tracking. Call when app is foregrounded after being backgrounded.
    /// This allows showing the notification again if the user hasn't seen it.
    /// </summary>
    public void ResetSessionTracking()
    {
        _hasShownNotificationThisSession = false;
    }

    /// <summary>
    /// Clears any cached state. Used during reset operations.
    /// </summary>
    public void ClearCache()
    {
        lock (CheckLock)
        {
            _inFlightCheck = null;
        }
        _cachedUpdateInfo = null;
        _hasHydratedPersistedState = false;
        // DateTimeOffset.MinValue is far in the past, so IsThrottled lets the next check through.
        _settingsService.SaveAppUpdateLastCheckTime(DateTimeOffset.MinValue);
        _settingsService.SaveAppUpdateLastResultJson(string.Empty);
        AppVersionService.Instance.ClearCache();
    }

    private sealed class PersistedUpdateState
    {
        public string? LatestVersion { get; set; }
        public string? DownloadUrl { get; set; }
        public string? ReleaseDate { get; set; }
        public string? ReleaseNotes { get; set; }
        public DateTimeOffset CheckedAtUtc { get; set; }
    }

    internal static string SerializeForPersistence(AppVersionCheckResult result, DateTimeOffset checkedAtUtc)
    {
        var state = new PersistedUpdateState
        {
            LatestVersion = result.LatestVersion,
            DownloadUrl = result.DownloadUrl,
            ReleaseDate = result.ReleaseDate,
            ReleaseNotes = result.ReleaseNotes,
            CheckedAtUtc = checkedAtUtc
        };

        return JsonSerializer.Serialize(state);
    }

    /// <summary>
    /// Hydrates the last update result from persisted settings.
    /// Used after app reboot to restore in-memory cache from storage.
    /// Returns null if no persisted result exists or deserialization fails.
    /// </summary>
    internal static AppVersionCheckResult? TryHydratePersistedResult(string json, string currentVersion)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Any parse failure, including a wrong shape, falls to the catch and returns null.
            var persistedState = JsonSerializer.Deserialize<PersistedUpdateState>(json);
            if (persistedState is null || string.IsNullOrWhiteSpace(persistedState.LatestVersion))
            {
                return null;
            }

            // Update availability is recomputed against the running version, so a notice persisted
            // before the app was upgraded no longer counts as available.
            return new AppVersionCheckResult(
                currentVersion: currentVersion,
                latestVersion: persistedState.LatestVersion,
                isUpdateAvailable: AppVersionService.ComputeIsUpdateAvailable(
                    persistedState.LatestVersion,
                    currentVersion),
                downloadUrl: AppVersionService.ResolveSafeDownloadUrl(persistedState.DownloadUrl),
                releaseDate: persistedState.ReleaseDate ?? string.Empty,
                releaseNotes: persistedState.ReleaseNotes ?? string.Empty,
                errorMessage: string.Empty);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Tries to hydrate the cached update info from persisted settings.
    /// Called during update check to ensure we don't re-check unnecessarily.
    /// </summary>
    private void HydrateFromPersistedStateIfNeeded()
    {
        // Runs once per session, or again after ClearCache resets the flag.
        if (_hasHydratedPersistedState || _cachedUpdateInfo is not null)
        {
            return;
        }

        // Set before loading so a failing load is not retried on every check.
        _hasHydratedPersistedState = true;

        try
        {
            // Attempt to hydrate from persisted state
            var lastResultJson = _settingsService.LoadAppUpdateLastResultJson();
            if (string.IsNullOrWhiteSpace(lastResultJson))
            {
                return;
            }

            var currentVersion = AppVersionService.Instance.GetCurrentAppVersion();
            var hydratedResult = TryHydratePersistedResult(lastResultJson, currentVersion);

            if (hydratedResult is null)
            {
                // Unreadable persisted JSON is erased so it is not reparsed on later launches.
                _settingsService.SaveAppUpdateLastResultJson(string.Empty);
                return;
            }

            // Only keep hydrated result if an update is actually available
            if (hydratedResult.IsUpdateAvailable)
            {
                _cachedUpdateInfo = hydratedResult;
            }
            else
            {
                _settingsService.SaveAppUpdateLastResultJson(string.Empty);
            }
        }
        catch (Exception)
        {
            // Silently continue without hydrated state
        }
    }

    // INotifyPropertyChanged implementation

    public event PropertyChangedEventHandler? PropertyChanged;

    private void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (!Equals(field, value))
        {
            field = value;
            PropertyChanged?.Invoke(this, new(propertyName));
        }
    }
}
