using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services.FullAfoqtRun;
using AFOQTTBASPrep.Services.TBASRun;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;

namespace AFOQTTBASPrep.Services
{
    public sealed class ProgressSyncManager
    {
        /// <summary>
        /// Lazy creates one instance per process, and its constructor reads the settings file on
        /// first access.
        /// </summary>
        private static readonly Lazy<ProgressSyncManager> Singleton =
            new(() => new ProgressSyncManager());

        private const string CategorySyllabus = "syllabus";
        private const string CategoryAcademicTests = "academicTests";
        private const string CategoryMts = "mts";
        private const string CategoryRc = "rc";
        private const string CategoryUav = "uav";
        private static readonly string[] AllCategories =
        [
            CategorySyllabus,
            CategoryAcademicTests,
            CategoryMts,
            CategoryRc,
            CategoryUav
        ];
        private const string PendingCategoriesKey = "progressSyncPendingCategories";
        private const string LocalMigratedKey = "localProgressMigrated_v1";
        private const int BackgroundSyncDebounceMs = 650;
        private static readonly TimeSpan ForegroundSyncCooldown = TimeSpan.FromSeconds(4);
        private static readonly TimeSpan GatewayUnavailableRetryDelay = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan ProgressMetadataPollInterval = TimeSpan.FromSeconds(15);

        private string? _currentUid;
        private bool _isAuthenticated;
        private bool _hasPulledRemoteForCurrentSession;
        private bool _syncQueued;
        private bool _gatewayRetryQueued;
        private bool _remotePullRequested;
        private bool _isApplyingRemoteMerge;
        private AccountSessionTracker.Snapshot? _ownerSession;
        private readonly SessionWorkScheduler _scheduler = new();
        private DateTime? _lastSyncAtUtc;
        private DateTime? _lastObservedRemoteSyncAtUtc;
        private IDisposable? _metadataPollTimer;
        /// <summary>
        /// The pending set, the revisions, the revision counter and both full-runs tuples are
        /// guarded by _pendingLock.
        /// </summary>
        private readonly Dictionary<string, long> _pendingRevisions =
            new(StringComparer.OrdinalIgnoreCase);
        private long _nextPendingRevision;
        private readonly SemaphoreSlim _syncLock = new(1, 1);
        private readonly object _pendingLock = new();
        private readonly HashSet<string> _pendingCategories =
            new(StringComparer.OrdinalIgnoreCase);

        // P1g3 per-category pull skip. The gateway snapshot's
        // metadata.fullRunsChangedAt moves ONLY when a full-AFOQT run doc
        // is written or deleted (see the gateway's byte-identical per-run
        // CTE mirror), so when an /snapshot read shows it changed we ask
        // TBASRun to re-pull the run set - but only once per distinct
        // value, so a partner-failure retry storm can't re-download.
        internal Func<string, Task<bool>> RemoteRunsChanged { get; set; } =
            TbasRunHost.OnRemoteRunsChangedAsync;
        internal Func<string, bool> RemoteRunsPullStopped { get; set; } =
            TbasRunHost.IsSessionPullStopped;
        // Keyed per UID: the value must NOT survive an account switch on a
        // shared install. A fresh session with a matching (empty-runs-map)
        // value would skip the run pull and ship empty run arrays (the v4
        // "" identity can't match a UUID runIds entry -> silent run wipe).
        private (string Uid, string Changed)? _lastFullRunsChangedAt;
        // Value that found local state diverged but could not repair it.
        // Cleared when the remote value moves and on session teardown.
        private (string Uid, string Changed)? _fullRunsPullStopped;

        private ProgressSyncManager()
        {
            // Only the singleton restores persisted pending categories. The dependency constructor
            // starts with none.
            LoadPendingCategories();
        }

        public static ProgressSyncManager Instance => Singleton.Value;

        internal ProgressSyncManager(ProgressSyncDependencies dependencies)
        {
            _dependencies = dependencies;
        }

        private readonly ProgressSyncDependencies? _dependencies;

        private AccountSessionTracker Sessions =>
            _dependencies?.Sessions ?? AuthService.Instance.Sessions;

        private SessionWorkScheduler Scheduler =>
            _dependencies?.Scheduler ?? _scheduler;

        internal IReadOnlyCollection<string> PendingForDiagnostics =>
            SnapshotPendingCategories();

        private Task<WindowsFunctionsGatewayService.GatewayResponse> FetchSnapshotAsync(
            AccountSessionTracker.Snapshot session,
            bool metadata = false)
        {
            // metadata=true requests the lighter metadata read used by polling; otherwise the full
            // snapshot is fetched.
            return _dependencies == null
                ? (metadata
                    ? WindowsFunctionsGatewayService.Instance.GetProgressMetadataAsync(default, session.Uid)
                    : WindowsFunctionsGatewayService.Instance.GetProgressSnapshotAsync(default, session.Uid))
                : _dependencies.Fetch.Invoke(session, metadata);
        }

        private Task<WindowsFunctionsGatewayService.GatewayResponse> PushSnapshotAsync(
            AccountSessionTracker.Snapshot session,
            Dictionary<string, object?> categories)
        {
            // updateMetadata is always true, and the expected uid is the captured session's
            // rather than a re-read one.
            return _dependencies == null
                ? WindowsFunctionsGatewayService.Instance.PushProgressBatchAsync(
                    categories,
                    UserDocumentService.Instance.GetOrCreateInstallDeviceId(),
                    updateMetadata: true,
                    expectedUid: session.Uid)
                : _dependencies.Push.Invoke(session, categories);
        }

        private void NotifyProgress(AccountSessionTracker.Snapshot session)
        {
            // Delivered through Sessions.Notify and re-checked on delivery, so a session that
            // ended in between gets no notification.
            Sessions.Notify(() =>
            {
                if (!Sessions.IsCurrent(session))
                {
                    return;
                }

                if (_dependencies == null)
                {
                    NotifyUiProgressChanged();
                }
                else
                {
                    _dependencies.Notify.Invoke();
                }
            });
        }

        public Task OnSignInAsync(string uid)
        {
            return OnSignInAsync(uid, Sessions.Capture());
        }

        internal async Task OnSignInAsync(
            string uid,
            AccountSessionTracker.Snapshot session)
        {
            if (!Sessions.IsCurrent(session))
            {
                return;
            }

            // A blank uid, or an anonymous account outside the dependency path, is handled as a
            // sign-out.
            if (string.IsNullOrWhiteSpace(uid) || (_dependencies == null && AuthService.Instance.IsAnonymous))
            {
                OnSignOut();
                return;
            }
            // A uid that does not match the captured session after trimming is ignored and no
            // state is changed.
            if (!string.Equals(
                    session.Uid,
                    uid.Trim(),
                    StringComparison.Ordinal))
            {
                return;
            }

            if (!Sessions.ApplyIfCurrent(session, () =>
            {
                // These resets apply only if the captured session is still current. Otherwise the
                // sign-in is abandoned before any sync.
                _ownerSession = session;
                _syncQueued = false;
                _gatewayRetryQueued = false;
                _currentUid = uid.Trim();
                _isAuthenticated = true;
                _hasPulledRemoteForCurrentSession = false;
                _remotePullRequested = false;
                lock (_pendingLock)
                {
                    // Full-runs dedupe state is per account. Clearing it makes the new account's
                    // first metadata value always trigger a run pull.
                    _lastFullRunsChangedAt = null;
                    _fullRunsPullStopped = null;
                }
                // Every category is marked pending on sign-in, so the first pass uploads this
                // device's whole local history to the account once the merge has run.
                MarkAllCategoriesPending();
            }))
            {
                return;
            }

            // Sync runs before polling starts, so the first poll compares against a lastSyncAt
            // this pass has already observed.
            await SyncNowAsync(session);
            await Scheduler.BeforeCommit("progress.timer");
            StartProgressMetadataPolling(session);
        }

        internal async Task<bool> WaitForSyncIdleAsync(TimeSpan timeout)
        {
            // Smoke/runtime awaiters only inspect the same gate that
            // SyncNowAsync needs; the app lifecycle no longer polls it.
            if (!await _syncLock.WaitAsync(timeout).ConfigureAwait(false))
            {
                return false;
            }

            // Released straight away. True only means no pass held the gate within the timeout,
            // not that no pass is queued.
            _syncLock.Release();
            return true;
        }

        internal async Task<bool> FlushForSignOutAsync(TimeSpan timeout)
        {
            // The pass is not cancelled on timeout and keeps running after this returns false.
            // True requires the pass to finish in time and leave nothing pending.
            var pass = SyncNowAsync();
            return await Task.WhenAny(pass, Task.Delay(timeout)).ConfigureAwait(false) == pass &&
                SnapshotPendingCategories().Count == 0;
        }

        public void OnSignOut()
        {
            OnSignOut(Sessions.Capture());
        }

        internal void OnSignOut(AccountSessionTracker.Snapshot expected)
        {
            Sessions.Run(() =>
            {
                // A sign-out captured for an older session is ignored once a newer session owns
                // the manager. With no owner it always proceeds.
                if (_ownerSession is { } session && session != expected)
                {
                    return;
                }

                StopProgressMetadataPolling();
                _isAuthenticated = false;
                _currentUid = null;
                _hasPulledRemoteForCurrentSession = false;
                _remotePullRequested = false;
                lock (_pendingLock)
                {
                    _lastFullRunsChangedAt = null;
                    _fullRunsPullStopped = null;
                }
                lock (_pendingLock)
                {
                    // Pending markers and revisions are cleared and persisted, so the next account
                    // on this install does not upload categories marked for this one.
                    _pendingCategories.Clear();
                    _pendingRevisions.Clear();
                    PersistPendingCategories();
                }
                _ownerSession = null;
                _syncQueued = false;
                _gatewayRetryQueued = false;
            });
        }

        public Task RecordLessonCompletionAsync(string trackId, string lessonId)
        {
            // Writes made while a remote merge is running do not mark syllabus pending, so merged
            // rows are not queued for upload by this call.
            if (_isApplyingRemoteMerge)
            {
                return Task.CompletedTask;
            }
            MarkPending(CategorySyllabus);
            QueueBackgroundSync("lesson_completed");
            return Task.CompletedTask;
        }

        public Task RecordAcademicTestSavedAsync()
        {
            if (_isApplyingRemoteMerge)
            {
                return Task.CompletedTask;
            }
            MarkPending(CategoryAcademicTests);
            QueueBackgroundSync("academic_test_saved");
            return Task.CompletedTask;
        }

        public Task RecordSimulatorSavedAsync(string simulatorKey, string? recordId)
        {
            var normalized = (simulatorKey ?? string.Empty).Trim().ToLowerInvariant();
            // During a merge only MTS saves still mark their category and queue a sync. Keys not
            // handled below never mark anything, merge or not.
            if (_isApplyingRemoteMerge && normalized != CategoryMts)
            {
                return Task.CompletedTask;
            }
            switch (normalized)
            {
                case CategoryMts:
                    MarkPending(CategoryMts);
                    break;
                // "rc", "rearcockpit" and "rcs" all land on the one rc category.
                case CategoryRc:
                case "rearcockpit":
                case "rcs":
                    MarkPending(CategoryRc);
                    break;
                case CategoryUav:
                    MarkPending(CategoryUav);
                    break;
                default:
                    return Task.CompletedTask;
            }

            QueueBackgroundSync("simulator_result_saved");
            return Task.CompletedTask;
        }

        public Task SyncNowAsync()
        {
            return SyncNowAsync(Sessions.Capture());
        }

        private async Task SyncNowAsync(AccountSessionTracker.Snapshot session)
        {
            if (!Sessions.IsCurrent(session))
            {
                return;
            }

            if (!CanSyncNow())
            {
                return;
            }

            if (ShouldSkipByCooldown())
            {
                return;
            }

            // QueueBackgroundSync already serializes ordinary launches. The
            // only overlap here is a manual sync against the queued one; one
            // sync running at a time makes a serial metadata drain impossible.
            if (!await _syncLock.WaitAsync(0).ConfigureAwait(false))
            {
                // WaitAsync(0) does not wait. If a pass already holds the gate, this request goes
                // back through the debounce, so it is deferred rather than dropped.
                QueueBackgroundSync("sync_busy_requeue", session);
                return;
            }

            try
            {
                if (!Sessions.IsCurrent(session))
                {
                    return;
                }

                if (!CanSyncNow())
                {
                    return;
                }

                // Every await below is followed by an IsCurrent check. A sign-out or account
                // switch during the call must stop this pass before it writes local state or
                // commits for another account.
                var response = await FetchSnapshotAsync(session).ConfigureAwait(false);
                if (!Sessions.IsCurrent(session))
                {
                    return;
                }

                // A failed read or an empty payload merges and pushes nothing. The gateway retry
                // is queued and all pending categories stay marked.
                if (!response.IsSuccess || response.Payload == null)
                {
                    QueueGatewayRetry(session);
                    return;
                }

                JsonElement snapshot = response.Payload.Value;

                // The first pass of a session always merges the cloud snapshot before it builds
                // uploads. The flag is set only after the merge and the run-row check, so an
                // interrupted first pass merges again next time.
                if (!_hasPulledRemoteForCurrentSession)
                {
                    await PullCloudProgressIntoLocalAsync(snapshot).ConfigureAwait(false);
                    if (!Sessions.IsCurrent(session))
                    {
                        return;
                    }

                    AskAgainForUnlistedRunRows(session);
                    if (!Sessions.ApplyIfCurrent(session, () =>
                            _hasPulledRemoteForCurrentSession = true))
                    {
                        return;
                    }
                    NotifyProgress(session);
                    if (!Sessions.IsCurrent(session))
                    {
                        return;
                    }
                }
                else if (ConsumeRemotePullRequestFlag(session))
                {
                    // After the first pass, a merge runs only when a poll, a full-runs change or a
                    // manual request asked for one. The flag is cleared as it is read.
                    await PullCloudProgressIntoLocalAsync(snapshot).ConfigureAwait(false);
                    if (!Sessions.IsCurrent(session))
                    {
                        return;
                    }

                    AskAgainForUnlistedRunRows(session);
                    NotifyProgress(session);
                    if (!Sessions.IsCurrent(session))
                    {
                        return;
                    }
                }

                // Storing lastSyncAt from the full snapshot keeps the next metadata poll from
                // treating that same value as a remote change.
                if (TryReadRemoteSyncAtUtc(snapshot, out var observedRemoteSyncAt))
                {
                    Sessions.ApplyIfCurrent(session, () =>
                        _lastObservedRemoteSyncAtUtc = observedRemoteSyncAt);
                }

                // Taken under the lock after any merge. A pending category with no revision entry
                // maps to 0, and is cleared only while it still has no entry.
                Dictionary<string, long> pendingRevisions;
                lock (_pendingLock)
                {
                    pendingRevisions = _pendingCategories.ToDictionary(
                        category => category,
                        category => _pendingRevisions.TryGetValue(category, out var revision) ? revision : 0,
                        StringComparer.OrdinalIgnoreCase);
                }
                var pendingCopy = new HashSet<string>(
                    pendingRevisions.Keys,
                    StringComparer.OrdinalIgnoreCase);
                // Having nothing pending still counts as a finished sync for the cooldown.
                if (pendingCopy.Count == 0)
                {
                    Sessions.ApplyIfCurrent(session, () => _lastSyncAtUtc = DateTime.UtcNow);
                    return;
                }

                var outboundCategories = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var category in pendingCopy)
                {
                    var upload = await BuildCategoryUploadSafelyAsync(category, snapshot).ConfigureAwait(false);
                    if (!Sessions.IsCurrent(session))
                    {
                        return;
                    }

                    // A null upload (the builder failed, or MTS was deferred) leaves the category
                    // out of the push. It stays pending, because only pushed categories can be
                    // acknowledged.
                    if (upload != null)
                    {
                        outboundCategories[category] = upload;
                    }
                }

                if (outboundCategories.Count == 0)
                {
                    Sessions.ApplyIfCurrent(session, () => _lastSyncAtUtc = DateTime.UtcNow);
                    return;
                }

                if (_dependencies == null)
                {
                    _ = UserDocumentService.Instance.GetOrCreateInstallDeviceId();
                }
                var pushResponse = await PushSnapshotAsync(session, outboundCategories).ConfigureAwait(false);
                if (!Sessions.IsCurrent(session))
                {
                    return;
                }

                // On a failed push nothing is acknowledged. Every category stays pending for the
                // retry.
                if (!pushResponse.IsSuccess)
                {
                    QueueGatewayRetry(session);
                    return;
                }

                // Acknowledged means pushed minus any category the response names as rejected. A
                // rejected category stays pending and is sent again on the next pass.
                var acknowledged = BuildAcknowledgedCategorySet(outboundCategories.Keys, pushResponse.Payload);
                await Scheduler.BeforeCommit("progress.acknowledge");
                CommitAcknowledgement(session, acknowledged, pendingRevisions);
            }
            catch (Exception)
            {
                // Any exception in the pass, from a merge, a build or the push, queues the gateway
                // retry and leaves pending state untouched.
                QueueGatewayRetry(session);
            }
            finally
            {
                // Released in finally, so a throwing pass cannot block later passes or
                // WaitForSyncIdleAsync.
                _syncLock.Release();
            }
        }

        private bool CanSyncNow()
        {
            // All five must hold: signed in, not anonymous outside the dependency path, a uid,
            // that uid equal to the current session's, and this manager owning the current
            // session. Sign-in sets the ownership and sign-out clears it.
            return _isAuthenticated &&
                   (_dependencies != null || !AuthService.Instance.IsAnonymous) &&
                   !string.IsNullOrWhiteSpace(_currentUid) &&
                   string.Equals(_currentUid, Sessions.Capture().Uid, StringComparison.Ordinal) &&
                   _ownerSession == Sessions.Capture();
        }

        private bool ShouldSkipByCooldown()
        {
            // The cooldown never skips a requested pull or the session's first pull.
            if (_remotePullRequested || !_hasPulledRemoteForCurrentSession)
            {
                return false;
            }

            // Never let an old remote read suppress a just-saved local change.
            if (SnapshotPendingCategories().Count > 0)
            {
                return false;
            }

            // Example: a pass that finished 3 s ago with nothing pending makes this call a no-op.
            // At 4 s or later the pass runs.
            if (_lastSyncAtUtc is DateTime lastSyncAt &&
                DateTime.UtcNow - lastSyncAt < ForegroundSyncCooldown)
            {
                return true;
            }

            return false;
        }

        private void MarkPending(string category)
        {
            lock (_pendingLock)
            {
                _pendingCategories.Add(category);
                // Every mark takes a new value from the shared counter, even for a category that
                // is already pending. CommitAcknowledgement compares these values to tell a change
                // made during a push from the one that was sent. The counter is never reset, so a
                // value never repeats within a process.
                _pendingRevisions[category] = ++_nextPendingRevision;
                PersistPendingCategories();
            }
        }

        private void MarkAllCategoriesPending()
        {
            lock (_pendingLock)
            {
                foreach (var category in AllCategories)
                {
                    _pendingCategories.Add(category);
                    _pendingRevisions[category] = ++_nextPendingRevision;
                }
                PersistPendingCategories();
            }
        }

        private List<string> SnapshotPendingCategories()
        {
            lock (_pendingLock)
            {
                return _pendingCategories.ToList();
            }
        }

        private void CommitAcknowledgement(
            AccountSessionTracker.Snapshot session,
            IEnumerable<string> categories,
            IReadOnlyDictionary<string, long> sentRevisions)
        {
            Sessions.ApplyIfCurrent(session, () =>
            {
                lock (_pendingLock)
                {
                    var acknowledged = new HashSet<string>(
                        categories,
                        StringComparer.OrdinalIgnoreCase);
                    foreach (var category in acknowledged)
                    {
                        var currentRevision = _pendingRevisions.TryGetValue(category, out var revision)
                            ? revision
                            : 0;
                        // A category is cleared only if no MarkPending ran after the revisions
                        // were snapshotted. Example: revision 7 is sent, the user saves a lesson
                        // while the push is in flight and syllabus moves to revision 8; the
                        // acknowledgement of 7 leaves syllabus pending, so the next pass ships the
                        // new save.
                        if (sentRevisions.TryGetValue(category, out var sentRevision) &&
                            currentRevision == sentRevision)
                        {
                            _pendingCategories.Remove(category);
                            _pendingRevisions.Remove(category);
                        }
                    }

                    // sentRevisions holds every category that was pending, including any whose
                    // upload built to null and never left. So the migration flag is set only on a
                    // pass where every pending category was pushed and none was rejected.
                    if (!IsLocalMigrationCompleted() &&
                        acknowledged.IsSupersetOf(sentRevisions.Keys))
                    {
                        SetLocalMigrationCompleted(true);
                    }
                    _lastSyncAtUtc = DateTime.UtcNow;
                    PersistPendingCategories();
                }
            });
        }

        // Waits out the debounce (or the gateway retry delay), clears the
        // queued flag and runs one sync pass. Pending categories stay marked
        // until acknowledged, and category merges are idempotent.
        private async Task RunScheduledSyncAsync(
            AccountSessionTracker.Snapshot session,
            bool retry)
        {
            var released = false;
            try
            {
                // The delay runs before the queued flag is cleared, so requests made during it
                // join this pass.
                await Scheduler.Delay(retry
                    ? GatewayUnavailableRetryDelay
                    : TimeSpan.FromMilliseconds(BackgroundSyncDebounceMs));
                await Scheduler.BeforeCommit(retry ? "progress.retry" : "progress.debounce");
                // The flag is cleared before syncing, so a change saved during the pass can queue
                // a fresh pass instead of being lost in this one.
                Sessions.ApplyIfCurrent(session, () =>
                {
                    lock (_pendingLock)
                    {
                        if (retry)
                        {
                            _gatewayRetryQueued = false;
                        }
                        else
                        {
                            _syncQueued = false;
                        }
                    }
                    released = true;
                });
                await SyncNowAsync(session);
            }
            catch (Exception)
            {
                // Keep local pending markers for a later sign-in/sync attempt.
            }
            finally
            {
                // If the delay or the commit hook threw before the flag was cleared, it is cleared
                // here, so a stale flag cannot block later requests.
                if (!released)
                {
                    Sessions.ApplyIfCurrent(session, () =>
                    {
                        lock (_pendingLock)
                        {
                            if (retry)
                            {
                                _gatewayRetryQueued = false;
                            }
                            else
                            {
                                _syncQueued = false;
                            }
                        }
                    });
                }
                Scheduler.WorkCompleted(retry ? "progress.retry" : "progress.debounce");
            }
        }

        private void QueueBackgroundSync(string reason, AccountSessionTracker.Snapshot? owner = null)
        {
            var session = owner ?? Sessions.Capture();
            var queued = false;
            Sessions.ApplyIfCurrent(session, () =>
            {
                if (!CanSyncNow()) return;
                lock (_pendingLock)
                {
                    // At most one debounce pass is queued at a time; later requests within the
                    // window join it.
                    if (_syncQueued) return;
                    _syncQueued = true;
                    queued = true;
                }
            });
            if (queued) _ = RunScheduledSyncAsync(session, retry: false);
        }

        private void QueueGatewayRetry(AccountSessionTracker.Snapshot? owner = null)
        {
            var session = owner ?? Sessions.Capture();
            var queued = false;
            Sessions.ApplyIfCurrent(session, () =>
            {
                if (!CanSyncNow()) return;
                lock (_pendingLock)
                {
                    // Retry has its own flag, so one queued retry and one queued debounce can both
                    // be outstanding.
                    if (_gatewayRetryQueued) return;
                    _gatewayRetryQueued = true;
                    queued = true;
                }
            });
            if (queued) _ = RunScheduledSyncAsync(session, retry: true);
        }

        private void StartProgressMetadataPolling(AccountSessionTracker.Snapshot session)
        {
            Sessions.ApplyIfCurrent(session, () =>
            {
                if (!CanSyncNow())
                {
                    return;
                }

                // Any existing timer is disposed first, so repeated sign-ins leave a single timer.
                // The first tick comes after 15 s, then every 15 s.
                StopProgressMetadataPolling();
                _metadataPollTimer = Scheduler.StartTimer(
                    () => CheckRemoteMetadataTickAsync(session),
                    due: ProgressMetadataPollInterval,
                    period: ProgressMetadataPollInterval);
            });
        }

        private void StopProgressMetadataPolling()
        {
            _metadataPollTimer?.Dispose();
            _metadataPollTimer = null;
        }

        private async Task CheckRemoteMetadataTickAsync(AccountSessionTracker.Snapshot session)
        {
            if (!Sessions.IsCurrent(session))
            {
                return;
            }

            if (!CanSyncNow())
            {
                return;
            }

            try
            {
                var response = await FetchSnapshotAsync(session, metadata: true).ConfigureAwait(false);
                if (!Sessions.IsCurrent(session))
                {
                    return;
                }

                // A failed poll queues no retry. The next tick simply tries again.
                if (!response.IsSuccess || response.Payload == null)
                {
                    return;
                }

                // The full-runs check runs before the lastSyncAt comparison, so a run change is
                // noticed even when lastSyncAt has not moved.
                await NoteFullRunsChangedAtAsync(session, response.Payload.Value).ConfigureAwait(false);
                if (!Sessions.IsCurrent(session))
                {
                    return;
                }

                if (!TryReadRemoteSyncAtUtc(response.Payload.Value, out var remoteSyncAtUtc))
                {
                    return;
                }

                await Scheduler.BeforeCommit("progress.metadata");
                Sessions.ApplyIfCurrent(session, () =>
                {
                    // Only a strictly later lastSyncAt triggers a pull. Equal or older values are
                    // ignored.
                    if (_lastObservedRemoteSyncAtUtc is DateTime observed &&
                        remoteSyncAtUtc <= observed)
                    {
                        return;
                    }

                    _lastObservedRemoteSyncAtUtc = remoteSyncAtUtc;
                    _remotePullRequested = true;
                    QueueBackgroundSync("remote_progress_changed", session);
                });
            }
            catch (Exception)
            {
                // Polling is optional. Startup/manual sync still pulls as fallback.
            }
        }

        // After the /snapshot pull, ask TBASRun for anything the run index
        // does not list. The
        // miss flag is session-scoped and stamped with the session's own
        // uid on every write, so a sign-out/sign-in between the gateway
        // read and here simply fails ownership.
        private void AskAgainForUnlistedRunRows(AccountSessionTracker.Snapshot session)
        {
            if (TbasRunLeakGuard.ConsumePullAgain(session.Uid))
            {
                Sessions.ApplyIfCurrent(session, () => _remotePullRequested = true);
            }
        }

        public void RequestRemotePull(string reason)
        {
            // Capture once and pass that session through to the async
            // path. SyncNowAsync must reject a flip before its read, not
            // only at commit (A/B4-SYNC-CLOUD-PULL-REFLOW).
            var session = Sessions.Capture();
            // CanSyncNow is checked inside the session gate. QueueBackgroundSync checks it again
            // before queuing.
            Sessions.ApplyIfCurrent(session, () =>
            {
                if (!CanSyncNow())
                {
                    return;
                }
                _remotePullRequested = true;
            });
            QueueBackgroundSync(reason, session);
        }

        // P1g3 per-category pull skip: compare the gateway-provided
        // metadata.fullRunsChangedAt verbatim (opaque string, never parse) against
        // the last value we pulled for. TbasRunHost.OnRemoteRunsChangedAsync does
        // the actual pull and its 30s in-flight/coalesce sits underneath this gate.
        // May throw; callers swallow (the remote-change ping stays pending).
        internal async Task NoteFullRunsChangedAtAsync(
            AccountSessionTracker.Snapshot session,
            JsonElement payload)
        {
            var uid = session.Uid;
            if (string.IsNullOrWhiteSpace(uid) ||
                payload.ValueKind != JsonValueKind.Object ||
                !payload.TryGetProperty("metadata", out var metadata) ||
                metadata.ValueKind != JsonValueKind.Object ||
                !metadata.TryGetProperty("fullRunsChangedAt", out var changed) ||
                changed.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                return;
            }

            // GetRawText keeps the value exactly as written, so the compare is on text: 1700 and
            // 1700.0, or a string and a number, count as different values.
            var value = changed.GetRawText();
            lock (_pendingLock)
            {
                // Same account and the same value as the last successful pull: skip.
                if (_lastFullRunsChangedAt is { } last &&
                    string.Equals(last.Uid, uid, StringComparison.Ordinal) &&
                    string.Equals(last.Changed, value, StringComparison.Ordinal))
                {
                    return;
                }

                // Same value the run host refused to repair: skip until the remote value changes.
                if (_fullRunsPullStopped is { } stopped &&
                    string.Equals(stopped.Uid, uid, StringComparison.Ordinal) &&
                    string.Equals(stopped.Changed, value, StringComparison.Ordinal))
                {
                    return;
                }
            }

            bool pulled;
            try
            {
                // A pull that throws is treated as a refused pull.
                pulled = await RemoteRunsChanged(uid).ConfigureAwait(false);
            }
            catch (Exception)
            {
                pulled = false;
            }
            // A rejected pull (SQLite still draining the previous user, user-led
            // restore) must NOT stamp _lastFullRunsChangedAt: the next gateway
            // ping would read "value unchanged -> skip" while local storage was
            // never actually repaired. Ask TBASRun why it refused: a busy host
            // should be retried by the next ping, but a divert/leak refusal is a
            // local state problem only TBASRun can repair, so parking every
            // future ping on that value guarantees it can never self-heal.
            if (!pulled)
            {
                bool stopped;
                try
                {
                    stopped = RemoteRunsPullStopped(uid);
                }
                catch (Exception)
                {
                    stopped = false;
                }

                // Only a stopped refusal parks the value. A busy refusal stamps nothing, so the
                // next poll with the same value asks again.
                if (stopped)
                {
                    Sessions.ApplyIfCurrent(session, () =>
                    {
                        lock (_pendingLock)
                        {
                            _fullRunsPullStopped = (uid, value);
                        }
                    });
                }

                return;
            }

            // The pull succeeded but the session changed. Nothing is stamped, so the next session
            // starts clean.
            if (!Sessions.IsCurrent(session))
            {
                return;
            }

            var consumed = false;
            Sessions.ApplyIfCurrent(session, () =>
            {
                lock (_pendingLock)
                {
                    _lastFullRunsChangedAt = (uid, value);
                }

                // A successful run pull also requests a snapshot merge on the next pass.
                _remotePullRequested = true;
                consumed = true;
            });
            if (consumed)
            {
                QueueBackgroundSync("full_runs_changed", session);
            }
        }

        private bool ConsumeRemotePullRequestFlag(AccountSessionTracker.Snapshot session)
        {
            var requested = false;
            Sessions.ApplyIfCurrent(session, () =>
            {
                // Read and cleared in one step under the session check, so one request is consumed
                // by exactly one pass.
                requested = _remotePullRequested;
                _remotePullRequested = false;
            });
            return requested;
        }

        private static bool TryReadRemoteSyncAtUtc(
            JsonElement payload,
            out DateTime remoteSyncAtUtc)
        {
            remoteSyncAtUtc = default;
            if (payload.ValueKind != JsonValueKind.Object ||
                !payload.TryGetProperty("metadata", out var metadata) ||
                metadata.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var remoteSyncAt = ReadDateTime(metadata, "lastSyncAt");
            if (!remoteSyncAt.HasValue)
            {
                return false;
            }

            // ReadDateTime already returns UTC, so this conversion leaves the value unchanged.
            remoteSyncAtUtc = remoteSyncAt.Value.ToUniversalTime();
            return true;
        }

        private static HashSet<string> BuildAcknowledgedCategorySet(
            IEnumerable<string> attemptedCategories,
            JsonElement? responsePayload)
        {
            var attempted = new HashSet<string>(attemptedCategories, StringComparer.OrdinalIgnoreCase);
            // A successful push with no payload counts every pushed category as acknowledged.
            if (!responsePayload.HasValue)
            {
                return attempted;
            }

            var rejected = ReadRejectedCategories(responsePayload.Value);
            if (rejected.Count > 0)
            {
                attempted.ExceptWith(rejected);
            }

            return attempted;
        }

        private static HashSet<string> ReadRejectedCategories(JsonElement payload)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (payload.ValueKind != JsonValueKind.Object)
            {
                return result;
            }

            // Two reply shapes are accepted and combined: a string array under rejectedCategories,
            // and objects carrying a category field under rejected. Entries of any other kind are
            // ignored.
            if (payload.TryGetProperty("rejectedCategories", out var categoryArray) &&
                categoryArray.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in categoryArray.EnumerateArray())
                {
                    if (element.ValueKind == JsonValueKind.String)
                    {
                        result.Add(element.GetString() ?? string.Empty);
                    }
                }
            }

            if (payload.TryGetProperty("rejected", out var rejectedArray) &&
                rejectedArray.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in rejectedArray.EnumerateArray())
                {
                    if (element.ValueKind == JsonValueKind.Object &&
                        element.TryGetProperty("category", out var categoryElement) &&
                        categoryElement.ValueKind == JsonValueKind.String)
                    {
                        result.Add(categoryElement.GetString() ?? string.Empty);
                    }
                }
            }

            return result;
        }

        private async Task<List<Dictionary<string, object?>>?> BuildCategoryUploadSafelyAsync(
            string category,
            JsonElement snapshot)
        {
            // With injected dependencies the builder runs outside the try, so its exceptions reach
            // SyncNowAsync and queue a retry.
            if (_dependencies != null)
            {
                return await _dependencies.Build.Invoke(category);
            }

            try
            {
                // Any builder exception yields null and leaves that category pending. An unknown
                // category name also yields null.
                return category switch
                {
                    CategorySyllabus => await BuildSyllabusUploadAsync().ConfigureAwait(false),
                    CategoryAcademicTests => await BuildAcademicUploadAsync(snapshot).ConfigureAwait(false),
                    CategoryMts => await BuildMtsUploadAsync(snapshot).ConfigureAwait(false),
                    CategoryRc => await BuildRcUploadAsync().ConfigureAwait(false),
                    CategoryUav => await BuildUavUploadAsync().ConfigureAwait(false),
                    _ => null
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async Task<List<Dictionary<string, object?>>> BuildSyllabusUploadAsync()
        {
            var documents = new List<Dictionary<string, object?>>();
            // Initialized first because the title lookup reads its tracks.
            await SyllabusDataService.Instance.InitializeAsync().ConfigureAwait(false);
            var titleLookup = BuildLessonTitleLookup();
            var completedLessons = await UserProgressService.Instance
                .GetAllCompletedLessonsAsync()
                .ConfigureAwait(false);

            foreach (var (trackId, lessonId, completedAt) in completedLessons)
            {
                // A completed lesson whose title is not known locally is not uploaded, because the
                // cloud id is derived from the title.
                if (!titleLookup.TryGetValue((trackId, lessonId), out var lessonTitle) ||
                    string.IsNullOrWhiteSpace(lessonTitle))
                {
                    continue;
                }

                // A completion with no stored time is stamped with the current time on each build.
                var completedAtUtc = completedAt ?? DateTime.UtcNow;
                var unified = new UnifiedLessonProgress
                {
                    Id = ProgressSyncModelHelpers.NormalizedLessonId(lessonTitle),
                    LessonTitle = lessonTitle,
                    Subject = ProgressSyncModelHelpers.ToCloudSyllabusSubject(trackId),
                    Completed = true,
                    CompletedAt = completedAtUtc,
                    SyncMetadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(completedAtUtc, completedAtUtc)
                };
                documents.Add(unified.ToFirestoreDictionary());
            }

            return documents;
        }

        private async Task<List<Dictionary<string, object?>>> BuildAcademicUploadAsync(
            JsonElement snapshot)
        {
            var documents = new List<Dictionary<string, object?>>();
            var local = new StandardTestDataService();
            var tests = await local.LoadCompletedTestsAsync()
                .ConfigureAwait(false);
            // Cleanup lives in MergeRemoteAcademicAsync (DivertRunLedger):
            // a copy deleted here without an actional verdict would be
            // dropped from the ledger and lost from the device. This build
            // step is now read-only and upload-side only.
            var uploadRows = AcademicUploadRows(tests, snapshot);
            foreach (var test in uploadRows)
            {
                var unified = BuildUnifiedAcademicTest(test);
                documents.Add(unified.ToFirestoreDictionary());
            }

            return documents;
        }

        // Upload rows = local rows minus run-owned rows. Two ways a row can
        // be run-owned: the local row carries a FullAfoqtRunId (newer
        // tests), or it legacy-matches a cloud run row - the case the device
        // divert can never fix because the stale LOCAL copy is exactly what
        // re-ships the run. Every cloud run row counts, failed runs
        // included (see StaleRunRowCopies).
        internal static List<CompletedTestData> AcademicUploadRows(
            IEnumerable<CompletedTestData> local,
            JsonElement snapshot)
        {
            // A snapshot without an academicTests array gives an empty key set, leaving only the
            // FullRunId and subject checks.
            var cloudRunRows = TryGetArray(snapshot, CategoryAcademicTests, out var remoteAcademic)
                ? CloudAcademicRunRowKeys(remoteAcademic)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return StaleRunRowCopies.UploadRows(local, cloudRunRows, IsAcademicUploadRow);
        }

        // Legacy answer-replay copies of cloud run rows
        // (FullAfoqtRun/StaleLocalRunRowCleanup.cs): a run-owned row can
        // exist with no FullAfoqtRunId when an older build imported the
        // run and wrote through its Standard path, replaying its answers.
        // These keys catch that pattern - ANY cloud run row (failed runs
        // included, by key) identifies run-owned subjects via its subject
        // flag or testType (never the aggregate overall flag the same
        // legacy paths emitted).
        internal static HashSet<string> CloudAcademicRunRowKeys(JsonElement remoteAcademic)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (remoteAcademic.ValueKind != JsonValueKind.Array)
            {
                return keys;
            }

            foreach (var doc in remoteAcademic.EnumerateArray())
            {
                try
                {
                    // Malformed cloud elements (null/scalar) are skipped; a
                    // corrupt element must not abort the whole cleanup.
                    if (!StaleRunRowCopies.IsCloudRunRow(doc))
                    {
                        continue;
                    }

                    if (ReadGuid(doc, "testUUID") is not Guid testUuid)
                    {
                        continue;
                    }

                    if (ResolveAcademicSubjectFromRemote(doc) is not { } subject)
                    {
                        continue;
                    }

                    keys.Add(StaleRunRowCopies.Key(testUuid, subject));
                }
                catch (Exception)
                {
                    // One malformed cloud row must not abort the whole
                    // key pass (or the sync); the guard is best-effort.
                }
            }

            return keys;
        }

        // Upload-side gate: run-owned rows never ship to users/{uid}/tests.
        internal static bool IsAcademicUploadRow(CompletedTestData test)
        {
            // A row tied to a run is never uploaded here. Other rows need an academic subject or
            // the full-AFOQT flag.
            if (!string.IsNullOrWhiteSpace(test.FullRunId))
            {
                return false;
            }

            return IsAcademicSubject(test.Subject) || test.IsFullAFOQT;
        }

        private async Task<List<Dictionary<string, object?>>?> BuildMtsUploadAsync(
            JsonElement snapshot)
        {
            // While a full attempt is in flight (autosave seat
            // authority), its cloud row is the server's business and this
            // category is deferred, not drained: nothing may ship device
            // stamp state out from under a live attempt. The earlier shake
            // test is RETIRED:
            // a run-owned cloud/legacy MTS row must NOT defer uploads, or a
            // failed run's shared copies pin the pre-fix local stamps and
            // the cross-device stamp divergence never converges.
            if (!TryGetArray(snapshot, CategoryMts, out var remoteMts))
            {
                // Without an mts array in the snapshot, null defers the whole category for this
                // pass and it stays pending.
                return null;
            }

            var local = new MTSDataService();
            var results = await local.LoadResultsAsync().ConfigureAwait(false);
            return MtsUploadDocuments(results, remoteMts, when =>
                ProgressSyncModelHelpers.CreateWindowsSyncMetadata(when, when));
        }

        internal static List<Dictionary<string, object?>> MtsUploadDocuments(
            IEnumerable<MTSSessionResult> local,
            JsonElement remoteMts,
            Func<DateTime, SyncMetadata> windowsMetadata)
        {
            // One /snapshot drain ships every MTS row whose session is not YET
            // on this account's cloud array: full device MTS history on first
            // migration/reclaim, then only locally-new sessions on later
            // cycles. The drain is never silently capped; cloud match is by
            // sessionUUID, so remote stamp repairs do not resend by themselves.
            var cloudSessions = CloudMtsSessionIds(remoteMts);
            var documents = new List<Dictionary<string, object?>>();
            // A session is skipped when the cloud already lists it by testUUID or by documentId,
            // so a locally known session is not sent again.
            foreach (var result in local)
            {
                // Second boundary layer: the import seam's outer
                // guard is the primary
                // answer to the in-flight race; this skips a run-leg session
                // that already rides the gateway so two legs of one sitting
                // are never both drained if an older reader ever wrote one.
                if (cloudSessions.Contains(result.TestUuid) ||
                    TbasRunLeakGuard.IsRunLeg(result.TestUuid))
                {
                    continue;
                }

                var unified = ToUnifiedMts(
                    result,
                    windowsMetadata(result.DateTaken)).ToFirestoreDictionary();
                // MTS is the one category whose upload
                // rebuilds a fixed 9-key document, so the provenance the
                // converter stamped (cloudSyncMetadata) was dropped on every
                // outbound drain. Re-emit the local blob byte-preserving so a
                // run leg ships as sync_imported/import_repair and the provenance rule
                // has an enforceable backstop (single definition of "ours" on
                // the forward path). Values round-trip through JSON element
                // form only - the value types stay uninterpreted.
                if (result.CloudSyncMetadata is { Count: > 0 } provenance)
                {
                    // Only an object-shaped blob replaces syncMetadata; otherwise the metadata
                    // from windowsMetadata stays.
                    if (JsonSerializer.SerializeToElement(provenance) is
                        { ValueKind: JsonValueKind.Object } element &&
                        ToPlainValue(element) is Dictionary<string, object?> plain)
                    {
                        unified["syncMetadata"] = plain;
                    }
                }

                documents.Add(unified);
            }

            return documents;
        }

        internal static HashSet<Guid> CloudMtsSessionIds(JsonElement remoteMts)
        {
            var ids = new HashSet<Guid>();
            if (remoteMts.ValueKind != JsonValueKind.Array)
            {
                return ids;
            }

            foreach (var element in remoteMts.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // ReadGuid accepts only string values that parse as a GUID. Any other documentId
                // is not counted.
                if (ReadGuid(element, "testUUID") is { } sessionId)
                {
                    ids.Add(sessionId);
                }

                // A row may be identified by its documentId as well as its
                // testUUID; either counts so the row is never double-shipped.
                if (ReadGuid(element, "documentId") is { } documentId)
                {
                    ids.Add(documentId);
                }
            }

            return ids;
        }

        // Full keyed fidelity for the upload
        // blob (a feedback envelope throws away unknown keys, and may-touch
        // won't write through a typed dictionary - Models/SyncMetadata.cs).
        private static object? ToPlainValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.Object:
                {
                    var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
                    foreach (var property in value.EnumerateObject())
                    {
                        // Null-valued properties and array items are dropped, so a JSON null in
                        // the blob does not survive the upload. Example: {"a":1,"b":null} becomes
                        // {"a":1}.
                        if (ToPlainValue(property.Value) is { } converted)
                        {
                            dict[property.Name] = converted;
                        }
                    }

                    return dict;
                }
                case JsonValueKind.Array:
                    return value.EnumerateArray()
                        .Select(ToPlainValue)
                        .Where(item => item != null)
                        .ToList();
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.Number:
                    // Integral numbers become long and all others double: 3 stays a long 3, 2.5
                    // becomes the double 2.5, and 1e30 also becomes a double.
                    return value.TryGetInt64(out var integer) ? integer : value.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }

        internal static UnifiedMTSData ToUnifiedMts(
            MTSSessionResult result,
            SyncMetadata syncMetadata)
        {
            var doc = new UnifiedMTSData
            {
                DocumentId = ProgressSyncModelHelpers.CanonicalSimulatorDocumentId(result.TestUuid),
                TestUUID = result.TestUuid,
                DateTaken = result.DateTaken,
                MemorizationScore = result.MemorizationScore,
                GaugeScore = result.GaugeScore,
                CalculationScore = result.CalculationScore,
                RadioScore = result.RadioScore,
                TotalSimulatorTime = result.TotalSimulatorTime,
                SelectedSubtests = result.SelectedSubtests == null
                    ? null
                    : new UnifiedMTSSelectedSubtests
                    {
                        Memorization = result.SelectedSubtests.Memorization,
                        Gauge = result.SelectedSubtests.Gauge,
                        Calculation = result.SelectedSubtests.Calculation,
                        Radio = result.SelectedSubtests.Radio
                    },
                TrainingMode = result.TrainingMode,
                FullModeData = result.FullModeData?.ToFirestoreDictionary(),
                SyncMetadata = syncMetadata
            };

            // Schema v1 stops at the 9 score fields above; v2 adds the
            // denominators, per-domain count triples, and the threshold that
            // was in effect when the row was graded. Outcome 3 of the MTS
            // settings contract says a peer reading a row must be able to
            // recompute the decision after this device's threshold has moved
            // on, so every one of these has to survive the upload.
            if (result.ScoringVersion is >= 2)
            {
                // A null or v1 ScoringVersion skips this block, so the upload has the v1 shape
                // with none of these fields set.
                doc.ScoringVersion = result.ScoringVersion;
                doc.PassThreshold = result.PassThreshold;
                doc.SettingsRevision = result.SettingsRevision;
                doc.MemorizationPrompts = result.MemorizationPrompts;
                doc.MemorizationRight = result.MemorizationRight;
                doc.MemorizationWrong = result.MemorizationWrong;
                doc.MemorizationMissed = result.MemorizationMissed;
                doc.MemorizationExtraTaps = result.MemorizationExtraTaps;
                doc.CalculationPrompts = result.CalculationPrompts;
                doc.CalculationRight = result.CalculationRight;
                doc.CalculationWrong = result.CalculationWrong;
                doc.CalculationMissed = result.CalculationMissed;
                doc.CalculationExtraTaps = result.CalculationExtraTaps;
                doc.GaugePrompts = result.GaugePrompts;
                doc.GaugeRight = result.GaugeRight;
                doc.GaugeWrong = result.GaugeWrong;
                doc.GaugeMissed = result.GaugeMissed;
                doc.GaugeExtraTaps = result.GaugeExtraTaps;
                doc.RadioPrompts = result.RadioPrompts;
                doc.RadioRight = result.RadioRight;
                doc.RadioWrong = result.RadioWrong;
                doc.RadioMissed = result.RadioMissed;
                doc.RadioExtraTaps = result.RadioExtraTaps;
            }

            return doc;
        }

        private async Task<List<Dictionary<string, object?>>> BuildRcUploadAsync()
        {
            var documents = new List<Dictionary<string, object?>>();
            var local = new RCSDataService();
            var results = await local.LoadResultsAsync().ConfigureAwait(false);
            foreach (var result in results)
            {
                // Second boundary layer — see BuildMtsUploadAsync:
                // never ship a run-leg session that already rides the gateway.
                if (TbasRunLeakGuard.IsRunLeg(result.TestUuid))
                {
                    continue;
                }

                var when = result.DateTaken;
                var unified = ToUnifiedRc(
                    result,
                    ProgressSyncModelHelpers.CreateWindowsSyncMetadata(when, when));
                documents.Add(unified.ToFirestoreDictionary());
            }

            return documents;
        }

        internal static UnifiedRearCockpitData ToUnifiedRc(
            RCSGameData result,
            SyncMetadata syncMetadata)
        {
            return new UnifiedRearCockpitData
            {
                DocumentId = ProgressSyncModelHelpers.CanonicalSimulatorDocumentId(result.TestUuid),
                TestUUID = result.TestUuid,
                DateTaken = result.DateTaken,
                TimeOnTGTPercentageInteger = result.TimeOnTGTPercentageInteger,
                TimeUsed = result.TimeUsed,
                TrainingMode = ProgressSyncModelHelpers.RcTrainingModeWireValue(result.TrainingMode),
                TargetBiasRudder = result.TargetBiasRudder,
                TargetBiasMain = result.TargetBiasMain,
                TargetBiasDifference = result.TargetBiasDifference,
                FullModeData = ProgressSyncModelHelpers.ToUnifiedFullModeData(result.FullModeData),
                SyncMetadata = syncMetadata
            };
        }

        private async Task<List<Dictionary<string, object?>>> BuildUavUploadAsync()
        {
            var documents = new List<Dictionary<string, object?>>();
            using var service = new UAVDataService();
            var sessions = await service.GetAllTestResultsAsync().ConfigureAwait(false);
            foreach (var session in sessions)
            {
                // A session whose id is not a GUID is not uploaded, because the cloud id is built
                // from that GUID.
                if (!Guid.TryParse(session.TestSessionId, out var sessionGuid))
                {
                    continue;
                }

                // Second boundary layer — see BuildMtsUploadAsync:
                // never ship a run-leg session that already rides the gateway.
                if (TbasRunLeakGuard.IsRunLeg(sessionGuid))
                {
                    continue;
                }

                var targetEntities = await service.GetTargetDataForSessionAsync(session.TestSessionId)
                    .ConfigureAwait(false);
                var unified = ToUnifiedUav(
                    session,
                    sessionGuid,
                    targetEntities,
                    ProgressSyncModelHelpers.CreateWindowsSyncMetadata(session.CompletedAt, session.CompletedAt));
                documents.Add(unified.ToFirestoreDictionary());
            }

            return documents;
        }

        internal static UnifiedUAVSession ToUnifiedUav(
            UAVTestResultEntity session,
            Guid sessionGuid,
            IReadOnlyList<UAVTargetDataEntity> targetEntities,
            SyncMetadata syncMetadata)
        {
            return new UnifiedUAVSession
            {
                DocumentId = ProgressSyncModelHelpers.CanonicalSimulatorDocumentId(sessionGuid),
                SessionUUID = sessionGuid,
                DateTaken = session.CompletedAt,
                TrainingMode = session.TrainingMode,
                FullModeData = UAVFullModeData.FromJson(session.FullModeDataJson)?.ToDictionary(),
                SyncMetadata = syncMetadata,
                Targets = targetEntities.Select(target => ToUnifiedUavTarget(target, sessionGuid)).ToList()
            };
        }

        internal static UnifiedUAVTarget ToUnifiedUavTarget(
            UAVTargetDataEntity target,
            Guid sessionGuid)
        {
            return new UnifiedUAVTarget
            {
                TestUUID = sessionGuid,
                // Windows persists local wall-clock time without offset.
                // Remote simulator.targets and MTS dateTaken are UTC per
                // the schema. Mark the row Unspecified→Utc before upload
                // so DateTimeOffset.FromUnixTimeMilliseconds can normalize
                // to UTC instead of reinterpreting the local value.
                DateTaken = DateTime.SpecifyKind(target.Timestamp, DateTimeKind.Utc),
                CorrectTarget = target.IsCorrect,
                ReactionTime = target.ReactionTime,
                Offset = ParseEnumInt<Offset>(target.Offset),
                AircraftDirection = ParseEnumInt<AircraftDirection>(target.AircraftDirection),
                RequestedTarget = ParseEnumInt<RequestedTarget>(target.RequestedTarget)
            };
        }

        private UnifiedAcademicTest BuildUnifiedAcademicTest(CompletedTestData test)
        {
            var subjectKey = test.IsFullAFOQT
                ? "fullAFOQT"
                : ProgressSyncModelHelpers.AcademicSubjectKey(test.Subject);
            var testType = test.IsFullAFOQT
                ? "fullAFOQT"
                : ProgressSyncModelHelpers.AcademicTestTypeName(test.Subject);

            // For these three subjects questionsTotal is the answered count rather than
            // TotalQuestions.
            var questionsTotal = test.Subject is TestSubject.BlockCounting
                or TestSubject.InstrumentComprehension
                or TestSubject.TableReading
                ? test.QuestionsAnswered
                : test.TotalQuestions;

            // The id is the upper-case hyphenated UUID, an underscore and the subject key, then
            // sanitised, so the same test always builds the same id. The difficulty totals are
            // derived: 3 correct and 2 incorrect easy questions give an easy total of 5.
            var unified = new UnifiedAcademicTest
            {
                DocumentId = ProgressSyncModelHelpers.SanitizedFirestoreId(
                    $"{test.TestUUID.ToString().ToUpperInvariant()}_{subjectKey}"),
                TestUUID = test.TestUUID,
                TestType = testType,
                DateTaken = test.DateTaken,
                QuestionsAnswered = test.QuestionsAnswered,
                QuestionsCorrect = test.QuestionsCorrect,
                QuestionsTotal = questionsTotal,
                TimeUsed = test.TimeUsed,
                AverageTimeToAnswerQuestions = test.AverageTimeToAnswerQuestions,
                EasyQuestionsIncorrect = test.EasyQuestionsIncorrect,
                ModerateQuestionsIncorrect = test.ModerateQuestionsIncorrect,
                HardQuestionsIncorrect = test.HardQuestionsIncorrect,
                VeryHardQuestionsIncorrect = test.VeryHardQuestionsIncorrect,
                EasyQuestionsCorrect = test.EasyQuestionsCorrect,
                ModerateQuestionsCorrect = test.ModerateQuestionsCorrect,
                HardQuestionsCorrect = test.HardQuestionsCorrect,
                VeryHardQuestionsCorrect = test.VeryHardQuestionsCorrect,
                EasyQuestionsTotal = test.EasyQuestionsCorrect + test.EasyQuestionsIncorrect,
                ModerateQuestionsTotal = test.ModerateQuestionsCorrect + test.ModerateQuestionsIncorrect,
                HardQuestionsTotal = test.HardQuestionsCorrect + test.HardQuestionsIncorrect,
                VeryHardQuestionsTotal = test.VeryHardQuestionsCorrect + test.VeryHardQuestionsIncorrect,
                IsFullAFOQT = test.IsFullAFOQT,
                CorrectlyAnsweredQuestionHashes = test.CorrectlyAnsweredQuestionHashes is { Count: > 0 }
                    ? new List<string>(test.CorrectlyAnsweredQuestionHashes)
                    : null,
                IncorrectlyAnsweredQuestionHashes = test.IncorrectlyAnsweredQuestionHashes is { Count: > 0 }
                    ? new List<string>(test.IncorrectlyAnsweredQuestionHashes)
                    : null,
                SyncMetadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(test.DateTaken, test.DateTaken)
            };

            // Single-subject realm only: a third caller storing full-AFOQT
            // flags onto one legacy realm row would recreate the old bundle
            // bug. The full-AFOQT branch
            // is a dead device seam — no current caller produces imported
            // full-AFOQT rows — and its payload also has no id. If resurrected,
            // it rides the lossless FullRun path (FullRun/RunBundleDocument.cs)
            // with a runId, not this lossy realm row.
            if (!test.IsFullAFOQT)
            {
                ProgressSyncModelHelpers.ApplyAcademicSubjectFlags(unified, test.Subject);
            }

            return unified;
        }

        private async Task PullCloudProgressIntoLocalAsync(JsonElement snapshot)
        {
            if (_dependencies != null)
            {
                await _dependencies.Merge.Invoke(snapshot);
                return;
            }

            // Set for the whole merge and reset in finally, so a throwing merge cannot leave
            // Record calls suppressed.
            _isApplyingRemoteMerge = true;
            try
            {
                // Categories merge one after another in a fixed order. A failure in one is
                // swallowed and the rest still run.
                await MergeCategorySafelyAsync(CategorySyllabus, () =>
                    MergeRemoteSyllabusAsync(snapshot)).ConfigureAwait(false);
                await MergeCategorySafelyAsync(CategoryAcademicTests, () =>
                    MergeRemoteAcademicAsync(snapshot)).ConfigureAwait(false);
                await MergeCategorySafelyAsync(CategoryMts, () =>
                    MergeRemoteMtsAsync(snapshot)).ConfigureAwait(false);
                await MergeCategorySafelyAsync(CategoryRc, () =>
                    MergeRemoteRcAsync(snapshot)).ConfigureAwait(false);
                await MergeCategorySafelyAsync(CategoryUav, () =>
                    MergeRemoteUavAsync(snapshot)).ConfigureAwait(false);
            }
            finally
            {
                _isApplyingRemoteMerge = false;
            }
        }

        private static async Task MergeCategorySafelyAsync(string category, Func<Task> merge)
        {
            try
            {
                await merge().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Keep the remote category absent if parsing or merging failed.
            }
        }

        private async Task MergeRemoteSyllabusAsync(JsonElement snapshot)
        {
            if (!TryGetArray(snapshot, CategorySyllabus, out var remoteSyllabus))
            {
                return;
            }

            await SyllabusDataService.Instance.InitializeAsync().ConfigureAwait(false);
            var reverseLookup = new Dictionary<(string subject, string lessonKey), (string trackId, string lessonId)>();
            foreach (var track in SyllabusDataService.Instance.GetAllTracks())
            {
                var cloudSubject = ProgressSyncModelHelpers.ToCloudSyllabusSubject(track.TrackId);
                foreach (var lesson in track.Lessons)
                {
                    // Keys are the lower-cased cloud subject plus the title-derived id, the same
                    // pair BuildSyllabusUploadAsync sends. A later lesson with the same subject
                    // and title overwrites an earlier entry.
                    reverseLookup[(cloudSubject.ToLowerInvariant(), ProgressSyncModelHelpers.NormalizedLessonId(lesson.Title))] =
                        (track.TrackId, lesson.LessonId);
                }
            }

            foreach (var doc in remoteSyllabus.EnumerateArray())
            {
                try
                {
                    if (doc.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    if (!ReadBool(doc, "completed"))
                    {
                        continue;
                    }

                    var subject = ReadString(doc, "subject");
                    var lessonTitle = ReadString(doc, "lessonTitle");
                    var docId = ReadString(doc, "id");
                    if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(lessonTitle))
                    {
                        continue;
                    }

                    // The cloud id is tried first, then the id derived from the title, so a row
                    // with a missing or foreign id can still match by title.
                    var normalizedDocId = !string.IsNullOrWhiteSpace(docId)
                        ? docId
                        : ProgressSyncModelHelpers.NormalizedLessonId(lessonTitle);

                    if (!reverseLookup.TryGetValue((subject.ToLowerInvariant(), normalizedDocId), out var localKey))
                    {
                        var fallbackKey = (subject.ToLowerInvariant(), ProgressSyncModelHelpers.NormalizedLessonId(lessonTitle));
                        if (!reverseLookup.TryGetValue(fallbackKey, out localKey))
                        {
                            continue;
                        }
                    }

                    var existing = await UserProgressService.Instance
                        .GetLessonProgressAsync(localKey.trackId, localKey.lessonId)
                        .ConfigureAwait(false);
                    // An already completed lesson keeps its local completion time; the cloud value
                    // is not written over it.
                    if (existing.IsCompleted)
                    {
                        continue;
                    }

                    // A row with neither completedAt nor syncMetadata.createdAt throws here and is
                    // skipped by the catch.
                    var completedAt = RequiredDateOrThrow(doc, "completedAt");
                    await UserProgressService.Instance.SetLessonCompletedAsync(
                        localKey.trackId,
                        localKey.lessonId,
                        completedAt)
                        .ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Skip bad row.
                }
            }
        }

        private async Task MergeRemoteAcademicAsync(JsonElement snapshot)
        {
            if (!TryGetArray(snapshot, CategoryAcademicTests, out var remoteAcademic))
            {
                return;
            }

            var local = new StandardTestDataService();
            var existingTests = await local.LoadCompletedTestsAsync().ConfigureAwait(false);
            // Cloud run rows, computed once (never per candidate row).
            // Legacy copies are NOT deleted here; they are queued as
            // replay-only candidates and passed through the canonical
            // locator below (FullAfoqtRunDataService.DivertRunLedger), so a
            // pass blocked by an active run cannot drop the queue and a
            // user-deleted k=0 row cannot return.
            var staleKeys = AFOQTTBASPrep.Services.FullAfoqtRun.StaleRunRowCopies.KeysToRemove(
                existingTests,
                CloudAcademicRunRowKeys(remoteAcademic));
            // The key is the 32-digit GUID form, a colon and the subject name, compared
            // case-insensitively. The key built inside the loop uses the same form, so both sides
            // match.
            var existingKeys = new HashSet<string>(
                existingTests.Select(t => $"{t.TestUUID:N}:{t.Subject}"),
                StringComparer.OrdinalIgnoreCase);

            foreach (var doc in remoteAcademic.EnumerateArray())
            {
                try
                {
                    if (doc.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    if (ReadGuid(doc, "testUUID") is not { } testUuid)
                    {
                        continue;
                    }

                    if (ResolveAcademicSubjectFromRemote(doc) is not { } subject)
                    {
                        continue;
                    }

                    var key = $"{testUuid:N}:{subject}";
                    var legacyRunCopy = staleKeys.Contains(key);
                    // A row already on disk is skipped unless it is a queued legacy run copy,
                    // which still goes through the divert check below.
                    if (existingKeys.Contains(key) && !legacyRunCopy)
                    {
                        continue;
                    }

                    var completedAt = RequiredDateOrThrow(doc, "dateTaken");
                    // The cloud time is converted to local time before it is stored.
                    var test = new CompletedTestData
                    {
                        TestUUID = testUuid,
                        Subject = subject,
                        DateTaken = completedAt.ToLocalTime(),
                        QuestionsAnswered = ReadInt(doc, "questionsAnswered"),
                        QuestionsCorrect = ReadInt(doc, "questionsCorrect"),
                        TimeUsed = ReadDouble(doc, "timeUsed"),
                        AverageTimeToAnswerQuestions = ReadDouble(doc, "averageTimeToAnswerQuestions"),
                        EasyQuestionsCorrect = ReadInt(doc, "easyQuestionsCorrect"),
                        ModerateQuestionsCorrect = ReadInt(doc, "moderateQuestionsCorrect"),
                        HardQuestionsCorrect = ReadInt(doc, "hardQuestionsCorrect"),
                        VeryHardQuestionsCorrect = ReadInt(doc, "veryHardQuestionsCorrect"),
                        EasyQuestionsIncorrect = ReadInt(doc, "easyQuestionsIncorrect"),
                        ModerateQuestionsIncorrect = ReadInt(doc, "moderateQuestionsIncorrect"),
                        HardQuestionsIncorrect = ReadInt(doc, "hardQuestionsIncorrect"),
                        VeryHardQuestionsIncorrect = ReadInt(doc, "veryHardQuestionsIncorrect"),
                        IsFullAFOQT = ReadBool(doc, "isFullAFOQT"),
                        CorrectlyAnsweredQuestionHashes = ReadStringList(doc, "correctlyAnsweredQuestionHashes"),
                        IncorrectlyAnsweredQuestionHashes = ReadStringList(doc, "incorrectlyAnsweredQuestionHashes"),
                        SelectedSubjects = new List<string> { subject.ToString() }
                    };

                    ApplyLocalCompletedTestFlags(test, subject);

                    // The canonical divert locator: routes run-owned and
                    // recoverable rows into the ledger - including rows the
                    // parser shelved as malformed with a recoverable result -
                    // and ONLY accepts a replay-only ledger entry for the
                    // task's row. Same-key actional / user-resolved /
                    // user-deleted entries are never satisfied by the task's
                    // payload.
                    if (FullAfoqtRunDataService.Instance.TryDivertPulledRunRow(
                            doc, test, out var divertedToLedger))
                    {
                        // Only a legacy copy that actually went to the ledger is deleted locally.
                        if (legacyRunCopy && divertedToLedger)
                        {
                            await RemoveStaleAcademicCopyAsync(testUuid, subject)
                                .ConfigureAwait(false);
                            staleKeys.Remove(key);
                        }

                        // A diverted legacy copy is no longer on disk: keep
                        // later task rows off the recoordinated path in this
                        // same downloaded cycle.
                        existingKeys.Add(key);
                        continue;
                    }

                    if (legacyRunCopy)
                    {
                        // The ledger already has an actional / user-resolved /
                        // user-deleted entry for this key (or the file was
                        // unreadable): that decision stands. The deletion queue
                        // is discarded, never converted into a divert nobody
                        // asked for.
                        continue;
                    }

                    await local.SaveTestResultAsync(test).ConfigureAwait(false);
                    existingKeys.Add(key);
                }
                catch (Exception)
                {
                    // Skip bad row.
                }
            }
        }

        // Best-effort delete of one legacy answer-replay copy of a cloud
        // run row, main copy only. Direct SQLite + ownership-proof rules in
        // FullAfoqtRun/StaleLocalRunRowCleanup.cs Step 2, including the
        // guard: a run whose final file cannot be read keeps its
        // copies (recoverable debt), and any other failed path keeps the
        // row for the next cycle's full guard checkpoint.
        private static async Task RemoveStaleAcademicCopyAsync(
            Guid testUuid,
            TestSubject subject)
        {
            try
            {
                await DeleteStaleAcademicCopiesAsync(
                    DatabaseService.Instance.DatabasePath,
                    testUuid,
                    subject).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // File busy or row gone: the next cycle's guard checkpoint
                // retries.
            }
        }

        internal static async Task<int> DeleteStaleAcademicCopiesAsync(
            string databasePath,
            Guid testUuid,
            TestSubject subject)
        {
            // Initialized before opening a SQLite-net connection directly on the database path.
            SQLitePCL.Batteries_V2.Init();
            var db = new SQLite.SQLiteAsyncConnection(
                databasePath,
                SQLite.SQLiteOpenFlags.ReadWrite | SQLite.SQLiteOpenFlags.SharedCache);
            try
            {
                // Waits up to 3 s for a lock held by another connection before failing. The caller
                // swallows that failure.
                await db.SetBusyTimeoutAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                // TestUuid is compared lower-cased against the lower-case hyphenated form, so
                // stored values in either case match.
                var rows = await db.QueryAsync<StoredAcademicRow>(
                    "SELECT Id, JsonPayload FROM CompletedStandardTests " +
                    "WHERE lower(TestUuid) = ? AND Subject = ?",
                    testUuid.ToString("D").ToLowerInvariant(),
                    subject.ToString()).ConfigureAwait(false);

                var idsToDelete = new List<int>();
                foreach (var row in rows)
                {
                    CompletedTestData? test;
                    try
                    {
                        test = string.IsNullOrWhiteSpace(row.JsonPayload)
                            ? null
                            : System.Text.Json.JsonSerializer.Deserialize<CompletedTestData>(row.JsonPayload);
                    }
                    catch (Exception)
                    {
                        test = null;
                    }

                    // Defence in depth: never a k=0 result-only row (the
                    // failed-run case), never a replay-only row for a run
                    // that completed after the cloud read, and never a
                    // copy whose payload cannot even be read (row count =
                    // recoverable debt). Only readable main copies of an
                    // unambiguous cloud run row qualify.
                    if (test != null &&
                        test.TestUUID == testUuid &&
                        test.Subject == subject &&
                        string.IsNullOrWhiteSpace(test.FullRunId))
                    {
                        idsToDelete.Add(row.Id);
                    }
                }

                var deleted = 0;
                foreach (var id in idsToDelete)
                {
                    // Rows are deleted one id at a time. The sum counts rows actually removed,
                    // which can be fewer than idsToDelete if a row vanished in between.
                    deleted += await db.ExecuteAsync(
                        "DELETE FROM CompletedStandardTests WHERE Id = ?",
                        id).ConfigureAwait(false);
                }

                return deleted;
            }
            finally
            {
                // Closed in finally so the connection is not left open when a query throws.
                await db.CloseAsync().ConfigureAwait(false);
            }
        }

        private async Task MergeRemoteMtsAsync(JsonElement snapshot)
        {
            if (!TryGetArray(snapshot, CategoryMts, out var remoteMts))
            {
                return;
            }

            var service = new MTSDataService();
            var results = await service.LoadResultsAsync().ConfigureAwait(false);
            var localById = new Dictionary<string, MTSSessionResult>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var session in results)
            {
                // First match wins; a device with duplicate local sessions
                // must not trade the winner every merge pass.
                localById.TryAdd(session.TestUuid.ToString("N"), session);
            }
            var existingIds = new HashSet<string>(
                localById.Keys, StringComparer.OrdinalIgnoreCase);

            foreach (var doc in remoteMts.EnumerateArray())
            {
                try
                {
                    if (doc.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    if (ReadGuid(doc, "testUUID") is not { } testUuid)
                    {
                        continue;
                    }

                    // Run-leg UUIDs ride aggregates.tbas only - a
                    // legacy simulator row pulled down for one is dropped,
                    // and the drop is answered from the per-test import
                    // counter.
                    TbasRunLeakGuard.NotePulledRow(doc, testUuid);

                    // NotePulledRow above runs before any local match, so every pulled row with a
                    // testUUID is noted, whether it is then merged, repaired or skipped.
                    var idKey = testUuid.ToString("N");
                    if (localById.TryGetValue(idKey, out var local))
                    {
                        // A local row for the same session. Grading fields
                        // written after the first upload have to reach a
                        // device that is doing the pulling, or each device
                        // keeps grading that session by its own threshold
                        // and the two quietly disagree. The local row is
                        // passed through as its own grading so the grader
                        // only ever fills fields that are still missing and
                        // never second-guesses an answer already on disk.
                        if (IsGradedMtsDocument(doc))
                        {
                            // Grading is merged only into local rows below scoring version 2. A
                            // local v2 row keeps its own grading.
                            if (local.ScoringVersion is null or < 2)
                            {
                                var merged = MTSGrader.MergeRecord(
                                    local.ToRecordDictionary(),
                                    ReadMtsGradingRecord(doc));
                                await service.UpdateGradingAsync(local.WithGradingFrom(merged))
                                    .ConfigureAwait(false);
                            }
                        }

                        // Runs for every matched row, graded or not. It returns a value only when
                        // the local row has no full-mode detail.
                        var repair = MtsFullRepairFor(local, doc);
                        if (repair is not null)
                        {
                            await service.UpdateFullModeAsync(local.TestUuid, repair)
                                .ConfigureAwait(false);
                        }

                        continue;
                    }

                    // Catches a second cloud row with the same testUUID in one pass: once the
                    // first is saved, its id is in existingIds but not in localById.
                    if (existingIds.Contains(idKey))
                    {
                        continue;
                    }

                    await service.SaveResultAsync(FromRemoteMts(doc, testUuid))
                        .ConfigureAwait(false);
                    existingIds.Add(idKey);
                    // No backfill re-stamp needed: the converter marks a
                    // pulled row pulled-already (CloudSyncMetadata), so the
                    // next drain neither re-uploads it nor rewrites its
                    // file. The run-import
                    // seam's validated cloud-row bridge is an opt-in, run-only member gate - satisfying
                    // it here would fire that consumer on every non-run row
                    // and alias attic rows once its source is swapped -
                    // FullAfoqtRunDataService.RunMemberCloudRow.
                }
                catch (Exception)
                {
                    // Skip bad row.
                }
            }
        }

        // Builds a local row the same way every pulled category does (one
        // private Models type per category). Malformed input
        // throws (to the caller's per-doc catch) before a local row
        // exists, via the Remote.cs row readers.
        internal static MTSSessionResult FromRemoteMts(
            JsonElement doc,
            Guid testUuid)
        {
            // Time falls back from totalSimulatorTime to timeUsed, then to 0.
            var totalTime = ReadIntNullable(doc, "totalSimulatorTime")
                            ?? ReadIntNullable(doc, "timeUsed") ?? 0;
            MTSSelectedSubtests? subtests = null;
            if (doc.TryGetProperty("selectedSubtests", out var subtestsEl) &&
                subtestsEl.ValueKind == JsonValueKind.Object)
            {
                subtests = new MTSSelectedSubtests
                {
                    Memorization = ReadBool(subtestsEl, "memorization"),
                    Gauge = ReadBool(subtestsEl, "gauge"),
                    Calculation = ReadBool(subtestsEl, "calculation"),
                    Radio = ReadBool(subtestsEl, "radio")
                };
            }

            // The rows that carry grading fields are the same rows that can
            // stand in for subtest titles: a graded row holds the answer
            // stamps needed to rebuild the subtests, so it must not land as
            // 0/0 just because the pull that created it did not carry the
            // titles along (PARITY_AUDIT A3 concern 2).
            var grading = IsGradedMtsDocument(doc)
                ? ReadMtsGradingRecord(doc)
                : null;

            // An old row, or a document the cloud mirror wrote from a
            // legacy payload, still has to be attributable: one subject
            // that produced any score belongs to every subject recorded.
            subtests ??= grading != null
                ? MTSGrader.DeriveSelectedSubtests(grading)
                : DeriveLegacySelectedSubtests(doc);

            var localResult = new MTSSessionResult
            {
                TestUuid = testUuid,
                DateTaken = RequiredDateOrThrow(doc, "dateTaken"),
                MemorizationScore = ReadInt(doc, "memorizationScore"),
                GaugeScore = ReadInt(doc, "gaugeScore"),
                CalculationScore = ReadInt(doc, "calculationScore"),
                RadioScore = ReadInt(doc, "radioScore"),
                TotalSimulatorTime = totalTime,
                SelectedSubtests = subtests ?? new MTSSelectedSubtests()
            };
            // Classify + pull the break-break full-mode detail
            // together. FullModeData.cs is the
            // LOCAL schema (minutes); this pull of the UTC/seconds
            // WINDOWS detail schema routes through this type's own
            // parser seam below (FromJson = FromRemote), so this
            // method owns no pull parser.
            var (trainingMode, fullMode) = ClassifyRemoteMts(doc);
            localResult.TrainingMode = trainingMode;
            localResult.FullModeData = fullMode;

            // One merge, not two: the model's own reader owns this
            // shape. It also means a pulled row can never carry result
            // fields with no threshold to grade them against.
            if (grading != null)
            {
                localResult = localResult.WithGradingFrom(grading);
            }

            // v4: attach pulled CloudSyncMetadata (unknown-key preserve)
            localResult.CloudSyncMetadata = ReadSyncMetadataMap(doc);
            return localResult;
        }

        // v4: extract sync metadata map for CloudSyncMetadata
        private static Dictionary<string, JsonElement>? ReadSyncMetadataMap(JsonElement doc)
        {
            if (!doc.TryGetProperty("syncMetadata", out var smEl) || smEl.ValueKind != JsonValueKind.Object)
                return null;
            var dict = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var prop in smEl.EnumerateObject())
                dict[prop.Name] = prop.Value.Clone();
            // An empty syncMetadata object stores null, the same as a missing one. Values are
            // cloned so they stay usable after the snapshot document is released.
            return dict.Count > 0 ? dict : null;
        }

        // "full" plus the break-break detail when the mirrored map
        // carries one; a present but unparsable map still marks the row
        // "full"; otherwise the legacy workout-kind rule.
        // Legacy-shaped docs (mts.js:2298-2307 sniff)
        // resolve null and stay grouped as quick.
        // The nested fromRemote throws on malformed chart maps.
        internal static (string TrainingMode, MTSFullModeData? FullMode)
            ClassifyRemoteMts(JsonElement doc)
        {
            // TryGetProperty is true for any value kind, so a fullModeData key holding null or a
            // string still marks the row "full" below.
            var hasFullModeData = doc.TryGetProperty("fullModeData", out var fmEl);
            if (hasFullModeData)
            {
                var fm = MTSFullModeData.FromJson(fmEl);
                if (fm != null) return ("full", fm);
            }

            var kindRaw = ReadString(doc, "trainingMode") ?? string.Empty;
            var isFull = hasFullModeData || string.Equals(
                kindRaw.Trim(), "full", StringComparison.OrdinalIgnoreCase);
            // A non-full row gets a null training mode.
            return (isFull ? "full" : null, null);
        }

        // The pull half of the single-seat MTS refresh: a local
        // full row (recovery-seeded or attic-moved) adopts the remote
        // chart once the cloud value parses. Never
        // propagated back upstream (the
        // row-creating import seam owns the converter's desktop-sim
        // token; this adopt is display-only).
        internal static MTSFullModeData? MtsFullRepairFor(
            MTSSessionResult local,
            JsonElement doc)
        {
            return local.FullModeData == null
                   && ClassifyRemoteMts(doc).FullMode is { } repaired
                ? repaired
                : null;
        }

        // Local-model scoringVersion is {1, 2}; v1 rows predate the
        // denominators and must stay display-only. The mirror ships one
        // reserved enum value ("immutable": -1, Swift-boundary fail-closed).
        private static bool IsGradedMtsDocument(JsonElement doc)
        {
            // Example: scoringVersion 2.7 truncates to 2 and counts as graded. -1, the string "2",
            // or a missing key read as null and do not count.
            return ReadNumberTruncated(doc, "scoringVersion") is >= 2;
        }

        // A row older than per-subtest selection tenure carried no subtest
        // titles; a subtest counts as selected when its score field is
        // present as a finite number (PARITY_AUDIT A3 concern 2).
        private static MTSSelectedSubtests DeriveLegacySelectedSubtests(JsonElement doc)
        {
            return new MTSSelectedSubtests
            {
                Memorization = HasFiniteNumber(doc, "memorizationScore"),
                Calculation = HasFiniteNumber(doc, "calculationScore"),
                Gauge = HasFiniteNumber(doc, "gaugeScore"),
                Radio = HasFiniteNumber(doc, "radioScore")
            };
        }

        // Present as a finite JSON number.
        private static bool HasFiniteNumber(JsonElement doc, string key)
        {
            return doc.TryGetProperty(key, out var el) &&
                   el.ValueKind == JsonValueKind.Number &&
                   el.TryGetDouble(out var value) && double.IsFinite(value);
        }

        // Present, finite, and non-negative. A raw double cast would let a
        // value at or past int.MaxValue wrap into the proof surface.
        // Returns nil for anything that cannot be carried faithfully: an
        // absent key, a non-number, a non-finite double, or a number that
        // will not fit. Callers treat nil as absent, not as zero, so a 0/0
        // ungraded source row can never masquerade as a real tally.
        private static int? ReadNumberTruncated(JsonElement doc, string key)
        {
            if (!doc.TryGetProperty(key, out var el) || el.ValueKind != JsonValueKind.Number)
                return null;
            if (!el.TryGetDouble(out var value) || !double.IsFinite(value)) return null;
            var t = Math.Truncate(value);
            // Examples: 3.9 gives 3, -0.5 truncates to zero and gives 0, and 3e9 gives null.
            if (t < 0 || t > int.MaxValue) return null;
            return (int)t;
        }

        // Carried keys are kept,
        // numeric presence is NOT, and missing stays missing. This reader
        // is the boundary that keeps the rules from drifting apart.
        private static IReadOnlyDictionary<string, object?> ReadMtsGradingRecord(JsonElement doc)
        {
            var record = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in MTSGrader.GradingKeys)
            {
                // A key present with a value of any other kind is recorded as null, so its
                // presence still reaches the grader.
                if (!doc.TryGetProperty(key, out var el))
                    continue;

                record[key] = el.ValueKind switch
                {
                    JsonValueKind.Number => el.TryGetInt64(out var l)
                        ? l
                        : (object?)el.GetDouble(),
                    JsonValueKind.String => el.GetString(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null
                };
            }

            return record;
        }

        private async Task MergeRemoteRcAsync(JsonElement snapshot)
        {
            if (!TryGetArray(snapshot, CategoryRc, out var remoteRc))
            {
                return;
            }

            var local = new RCSDataService();
            var results = await local.LoadResultsAsync().ConfigureAwait(false);
            var localById = new Dictionary<string, RCSGameData>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var session in results)
            {
                // The first local row per session wins, as in the MTS merge.
                localById.TryAdd(session.TestUuid.ToString("N"), session);
            }
            var existingIds = new HashSet<string>(
                localById.Keys, StringComparer.OrdinalIgnoreCase);

            foreach (var doc in remoteRc.EnumerateArray())
            {
                try
                {
                    if (doc.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    if (ReadGuid(doc, "testUUID") is not { } testUuid)
                    {
                        continue;
                    }

                    // The completeness verdict on a run-leg row this reader
                    // drops rides the per-test import counter.
                    TbasRunLeakGuard.NotePulledRow(doc, testUuid);

                    // NotePulledRow above runs before any local match, so every pulled row with a
                    // testUUID is noted.
                    var idKey = testUuid.ToString("N");
                    if (localById.TryGetValue(idKey, out var localSession))
                    {
                        // A local row for the same session only adopts the
                        // cloud full-mode detail (see TryRepairKnownRcRow).
                        if (TryRepairKnownRcRow(localSession, doc))
                        {
                            await local.UpdatePayloadAsync(localSession)
                                .ConfigureAwait(false);
                        }

                        continue;
                    }

                    if (existingIds.Contains(idKey))
                    {
                        continue;
                    }

                    var localResult = FromRemoteRc(doc, testUuid);
                    await local.SaveResultAsync(localResult).ConfigureAwait(false);
                    existingIds.Add(idKey);
                    // Unlike MTS, a saved row also enters localById, so a second cloud row for the
                    // same session in this pass goes to the repair path.
                    localById[idKey] = localResult;
                }
                catch (Exception)
                {
                    // Skip bad row.
                }
            }
        }

        // Builds a local RC row from a pulled document (one private
        // Models type per category). Throws on malformed
        // input before a row exists; the caller wraps it in its
        // per-doc try, matching the Remote.cs row seam.
        internal static RCSGameData FromRemoteRc(JsonElement doc, Guid testUuid)
        {
            // Controller type is not read from the cloud; every pulled row stores Keyboard.
            var localResult = new RCSGameData
            {
                TestUuid = testUuid,
                DateTaken = RequiredDateOrThrow(doc, "dateTaken"),
                // Map to the TrainingMode the
                // device browser/stats already read (MTS pulls do the
                // same with their modes) and promote a malformed full
                // payload to Full whenever a full-mode map is present.
                TrainingMode = ClassifyRemoteRcTrainingMode(doc),
                // Desktop rcs-runs.js:585-602:
                // gateway and desktop uploads need the device-shaped names
                // above.
                ControllerType = RCSControllerType.Keyboard, // not keys shipped back; keep flow default
                TimeOnTGTPercentageInteger = ReadInt(doc, "timeOnTGTPercentageInteger"),
                TimeUsed = ReadInt(doc, "timeUsed"),
                TargetBiasRudder = ReadIntNullable(doc, "targetBiasRudder"),
                TargetBiasMain = ReadIntNullable(doc, "targetBiasMain"),
                TargetBiasDifference = ReadIntNullable(doc, "targetBiasDifference")
            };

            // Full-mode detail (totalTimeUsed + breakDurations + per-section
            // parse-time snapshots). Absent when the pulled row predates or
            // lacks the payload.
            localResult.FullModeData = ParseFullModeData(doc);

            return localResult;
        }

        // Desktop rcs-runs.js:1452-1524: pulled
        // full-mode detail uses the device schema (minutes/seconds) rather
        // than the converter's storage-unit schema (seconds/ms), so it
        // cannot reuse ToUnifiedFullModeData. A present but unparsable
        // full-mode map classifies the row as Full; otherwise the mode is
        // read through the canonical strict reader below, never a
        // substring sniff. The legacy desktop "control" tag is not one of
        // the approved spellings and falls to the ATT default.
        internal static RCTrainingMode ClassifyRemoteRcTrainingMode(JsonElement doc)
        {
            // Checked before the mode string, so an object map that fails to parse wins over any
            // trainingMode value.
            if (HasUnparsableFullModeMap(doc))
            {
                return RCTrainingMode.Full;
            }

            return ParseRcTrainingMode(ReadString(doc, "trainingMode"));
        }

        private static bool HasUnparsableFullModeMap(JsonElement doc)
        {
            return doc.TryGetProperty("fullModeData", out var element) &&
                   element.ValueKind == JsonValueKind.Object &&
                   ParseFullModeData(doc) == null;
        }

        // The canonical strict RC reader: the four exact
        // approved wire spellings. Anything else — including the legacy
        // desktop "control" tag — fails to the ATT default.
        internal static RCTrainingMode ParseRcTrainingMode(string wireValue) =>
            (wireValue ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "att" => RCTrainingMode.ATT,
                "htt" => RCTrainingMode.HTT,
                "combo" => RCTrainingMode.Combo,
                "full" => RCTrainingMode.Full,
                _ => RCTrainingMode.ATT
            };

        // Returns null unless every section map is present and an object.
        internal static RCSFullModeData? ParseFullModeData(JsonElement doc)
        {
            if (!doc.TryGetProperty("fullModeData", out var fmEl) ||
                fmEl.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var httSection = ParseFullModeSection(fmEl, "httSection");
            var attSection = ParseFullModeSection(fmEl, "attSection");
            var comboSection = ParseFullModeSection(fmEl, "comboSection");
            // All three sections must be objects. One missing section makes the whole map null,
            // which the classifier then treats as unparsable.
            if (httSection == null || attSection == null || comboSection == null)
            {
                return null;
            }

            var breakDurations = new List<double>();
            if (fmEl.TryGetProperty("breakDurations", out var bdEl) &&
                bdEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in bdEl.EnumerateArray())
                {
                    // An unreadable entry becomes 0 rather than being dropped, so the number of
                    // breaks matches the cloud array.
                    breakDurations.Add(ReadFlexibleDouble(item));
                }
            }

            return new RCSFullModeData
            {
                HttSection = httSection,
                AttSection = attSection,
                ComboSection = comboSection,
                TotalTimeUsed = ReadInt(fmEl, "totalTimeUsed"),
                BreakDurations = breakDurations,
                OverallPassed = ReadBool(fmEl, "overallPassed"),
                // The schema version is read by STRICT shape only.
                SchemaVersion = ReadStrictIntNullable(fmEl, "schemaVersion"),
                SectionCount = ReadIntNullable(fmEl, "sectionCount"),
                SectionSeconds = ReadIntNullable(fmEl, "sectionSeconds")
            };
        }

        private static RCSFullModeSectionResult? ParseFullModeSection(
            JsonElement parent,
            string key)
        {
            if (!parent.TryGetProperty(key, out var sectionEl) ||
                sectionEl.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var tgtPct = ReadInt(sectionEl, "timeOnTGTPercentageInteger");
            // A section reading 0 falls back to score when that key exists. Example:
            // {timeOnTGTPercentageInteger: 0, score: 72} gives 72, and so does a missing
            // timeOnTGTPercentageInteger with score 72.
            if (tgtPct == 0 && sectionEl.TryGetProperty("score", out _))
            {
                tgtPct = ReadInt(sectionEl, "score");
            }

            return new RCSFullModeSectionResult
            {
                TimeOnTGTPercentageInteger = tgtPct,
                TimeUsed = ReadInt(sectionEl, "timeUsed"),
                Passed = ReadBool(sectionEl, "passed"),
                TargetBiasRudder = ReadIntNullable(sectionEl, "targetBiasRudder"),
                TargetBiasMain = ReadIntNullable(sectionEl, "targetBiasMain"),
                TargetBiasDifference = ReadIntNullable(sectionEl, "targetBiasDifference"),
                PassThreshold = ReadIntNullable(sectionEl, "passThreshold")
            };
        }

        private static double ReadFlexibleDouble(JsonElement value)
        {
            return value.ValueKind switch
            {
                JsonValueKind.Number when value.TryGetDouble(out var d) => d,
                JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) => d,
                _ => 0
            };
        }

        private async Task MergeRemoteUavAsync(JsonElement snapshot)
        {
            if (!TryGetArray(snapshot, CategoryUav, out var remoteUav))
            {
                return;
            }

            using var service = new UAVDataService();
            var sessions = await service.GetAllTestResultsAsync().ConfigureAwait(false);
            var existingSessionIds = new HashSet<string>(
                sessions.Select(s => (s.TestSessionId ?? string.Empty).ToLowerInvariant()),
                StringComparer.OrdinalIgnoreCase);

            foreach (var doc in remoteUav.EnumerateArray())
            {
                try
                {
                    if (doc.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    if (ReadGuid(doc, "sessionUUID") is not { } sessionGuid)
                    {
                        continue;
                    }

                    // The completeness verdict on a run-leg UAV session
                    // (desktop uav-runs.js:405-416) rides the per-test
                    // import counter before the legacy drop.
                    TbasRunLeakGuard.NotePulledRow(doc, sessionGuid);

                    // GUID ToString gives the lower-case hyphenated form, matching the lower-cased
                    // local ids.
                    var sessionId = sessionGuid.ToString();
                    var fmEl = doc.TryGetProperty("fullModeData", out var fmProp) ? fmProp : (JsonElement?)null;
                    UAVFullModeData? fullMode = fmEl.HasValue ? UAVFullModeData.FromJsonElement(fmEl.Value) : null;

                    // An existing session can be missing detail (imported
                    // before the detail schema adopted, or a run leg saved
                    // without one). The pull half of
                    // the single-seat refresh:
                    // attach it once instead of dropping every
                    // pulled payload after the first.
                    if (existingSessionIds.Contains(sessionId.ToLowerInvariant()))
                    {
                        if (fullMode != null)
                        {
                            // An existing session only gains full-mode detail; its results and
                            // targets are left as stored.
                            await service.SetFullModeDataIfMissingAsync(
                                sessionId, fullMode.ToJson()).ConfigureAwait(false);
                        }

                        continue;
                    }

                    var repairable = FromRemoteUav(doc, sessionGuid);
                    // Null means no object target survived, and such a session is not saved.
                    if (repairable is null)
                    {
                        continue;
                    }

                    var (testResult, targetDataList, parsedFullMode) = repairable.Value;
                    // The row is stored as "full" only when the cloud detail parsed.
                    await service.SaveTestResultAsync(
                        testResult,
                        targetDataList,
                        fullMode != null ? "full" : null,
                        fullMode?.ToJson()).ConfigureAwait(false);
                    existingSessionIds.Add(sessionId.ToLowerInvariant());
                }
                catch (Exception)
                {
                    // Skip bad row.
                }
            }
        }

        // Builds a repairable UAV record from a pulled session document.
        // Non-object targets are
        // skipped, and a session with no surviving target yields null.
        // Correct-count is recomputed from target correctness.
        // Throws on a missing session date; the caller skips that row.
        internal static (UAVTestResult Result, List<TargetData> Targets, UAVFullModeData? FullMode)?
            FromRemoteUav(JsonElement doc, Guid sessionGuid)
        {
            var fmEl = doc.TryGetProperty("fullModeData", out var fmProp)
                ? fmProp
                : (JsonElement?)null;
            UAVFullModeData? fullMode = fmEl.HasValue
                ? UAVFullModeData.FromJsonElement(fmEl.Value)
                : null;

            var sessionTimestamp = RequiredDateOrThrow(doc, "dateTaken");

            var targetDataList = new List<TargetData>();
            if (doc.TryGetProperty("targets", out var tArr) &&
                tArr.ValueKind == JsonValueKind.Array)
            {
                int tgtIdx = 0;
                foreach (var t in tArr.EnumerateArray())
                {
                    if (t.ValueKind != JsonValueKind.Object) continue;
                    // Counted after the kind check, so skipped non-object targets use no number
                    // and the kept targets are numbered 1 to n.
                    tgtIdx++;
                    // Target ids are generated fresh on each pull rather than carried from the
                    // cloud. A target without its own time takes the session time.
                    targetDataList.Add(new TargetData
                    {
                        Id = Guid.NewGuid(),
                        TestSessionId = sessionGuid,
                        QuestionNumber = tgtIdx,
                        AircraftDirection = (AircraftDirection)ReadInt(t, "aircraftDirection"),
                        RequestedTarget = (RequestedTarget)ReadInt(t, "requestedTarget"),
                        Offset = (Offset)ReadInt(t, "offset"),
                        IsCorrect = ReadBool(t, "correctTarget"),
                        ReactionTime = ReadDouble(t, "reactionTime"),
                        Timestamp = ReadDateTime(t, "dateTaken") ?? sessionTimestamp,
                        UserId = string.Empty,
                        DeviceInfo = string.Empty,
                        AppVersion = string.Empty
                    });
                }
            }

            // Returning here also keeps the Min and Max below off an empty list, which would
            // throw.
            if (targetDataList.Count == 0)
            {
                return null;
            }

            // CompletedAt is stored as local time. TotalDuration is always 0 for pulled sessions.
            var testResult = new UAVTestResult
            {
                TestSessionId = sessionGuid,
                TotalQuestions = targetDataList.Count,
                CorrectAnswers = targetDataList.Count(t => t.IsCorrect),
                AverageReactionTime = UAVTestResult.CalculateAverageReactionTimeForCorrectTargets(targetDataList),
                FastestReactionTime = targetDataList.Min(t => t.ReactionTime),
                SlowestReactionTime = targetDataList.Max(t => t.ReactionTime),
                CompletedAt = sessionTimestamp.ToLocalTime(),
                TotalDuration = 0
            };
            return (testResult, targetDataList, fullMode);
        }

        private static Dictionary<(string trackId, string lessonId), string> BuildLessonTitleLookup()
        {
            var lookup = new Dictionary<(string trackId, string lessonId), string>();
            foreach (var track in SyllabusDataService.Instance.GetAllTracks())
            {
                foreach (var lesson in track.Lessons)
                {
                    lookup[(track.TrackId, lesson.LessonId)] = lesson.Title;
                }
            }

            return lookup;
        }


        private static bool IsAcademicSubject(TestSubject subject) =>
            subject is TestSubject.MathKnowledge or
                       TestSubject.ArithmeticReasoning or
                       TestSubject.WordKnowledge or
                       TestSubject.VerbalAnalogies or
                       TestSubject.ReadingComprehension or
                       TestSubject.TableReading or
                       TestSubject.PhysicalScience or
                       TestSubject.AviationInformation or
                       TestSubject.InstrumentComprehension or
                       TestSubject.BlockCounting;

        private static TestSubject? ResolveAcademicSubjectFromRemote(JsonElement doc)
        {
            // Subject flags are tried in this fixed order and the first true one wins. The keys
            // must match the wire names exactly, because TryGetProperty is case-sensitive.
            if (ReadBool(doc, "isMathKnowledge")) return TestSubject.MathKnowledge;
            if (ReadBool(doc, "isArethmeticReasoning")) return TestSubject.ArithmeticReasoning;
            if (ReadBool(doc, "isWordKnowledge")) return TestSubject.WordKnowledge;
            if (ReadBool(doc, "isVerbalAnalogies")) return TestSubject.VerbalAnalogies;
            if (ReadBool(doc, "isTableReading")) return TestSubject.TableReading;
            if (ReadBool(doc, "isReadingComprehensionTest")) return TestSubject.ReadingComprehension;
            if (ReadBool(doc, "isInstrumentComprehension")) return TestSubject.InstrumentComprehension;
            if (ReadBool(doc, "isBlockCounting")) return TestSubject.BlockCounting;
            if (ReadBool(doc, "isAviationInformation")) return TestSubject.AviationInformation;
            if (ReadBool(doc, "isScienceTest")) return TestSubject.PhysicalScience;

            var testTypeRaw = ReadString(doc, "testType");
            // testType is parsed case-insensitively, and a numeric string also parses as an enum
            // value. A non-academic subject gives null.
            if (!string.IsNullOrWhiteSpace(testTypeRaw) &&
                Enum.TryParse<TestSubject>(testTypeRaw, true, out var parsed))
            {
                return IsAcademicSubject(parsed) ? parsed : null;
            }

            return null;
        }

        private static void ApplyLocalCompletedTestFlags(CompletedTestData test, TestSubject subject)
        {
            switch (subject)
            {
                case TestSubject.MathKnowledge:
                case TestSubject.ArithmeticReasoning:
                    test.IsMathTest = true;
                    break;
                case TestSubject.WordKnowledge:
                case TestSubject.VerbalAnalogies:
                case TestSubject.ReadingComprehension:
                    test.IsReadingTest = true;
                    break;
                // TableReading sets both the reading flag and the table-reading flag.
                case TestSubject.TableReading:
                    test.IsReadingTest = true;
                    test.IsTableReadingTest = true;
                    break;
                case TestSubject.PhysicalScience:
                    test.IsPhysicalScienceTest = true;
                    break;
                case TestSubject.AviationInformation:
                case TestSubject.InstrumentComprehension:
                    test.IsAviationTest = true;
                    break;
                case TestSubject.BlockCounting:
                    test.IsBlockCountingTest = true;
                    break;
            }
        }

        // Repairs a local RC row from the pulled document for the same
        // session (identity was already decided by testUUID): a row without
        // a full-mode schema version adopts a parsed schema v2+ detail map,
        // and a non-full row without detail whose cloud map is unreadable is
        // regrouped as Full. Returns true when the local row changed.
        internal static bool TryRepairKnownRcRow(RCSGameData local, JsonElement doc)
        {
            // A row with the key but an illegible value is cloud damage,
            // not an old row, and comes back unconverted.
            if (local.FullModeData?.SchemaVersion is null &&
                ParseFullModeData(doc) is { SchemaVersion: >= 2 } repairedFull)
            {
                local.FullModeData = repairedFull;
                return true;
            }

            // A row this device stored as NOT full whose cloud detail map is
            // unreadable must not stay grouped with Tracking attempts; a
            // parseable non-full row keeps its own mode untouched.
            if (local.FullModeData == null &&
                local.TrainingMode != RCTrainingMode.Full &&
                HasUnparsableFullModeMap(doc))
            {
                local.TrainingMode = RCTrainingMode.Full;
                return true;
            }

            return false;
        }

        private static int ParseEnumInt<TEnum>(string raw) where TEnum : struct, Enum
        {
            // Names parse case-insensitively; an empty or unknown name becomes 0.
            if (!string.IsNullOrWhiteSpace(raw) && Enum.TryParse<TEnum>(raw, true, out var parsed))
            {
                return Convert.ToInt32(parsed, CultureInfo.InvariantCulture);
            }

            return 0;
        }

        private static bool TryGetArray(JsonElement snapshot, string property, out JsonElement array)
        {
            array = default;
            return snapshot.ValueKind == JsonValueKind.Object &&
                   snapshot.TryGetProperty(property, out array) &&
                   array.ValueKind == JsonValueKind.Array;
        }

        private static string ReadString(JsonElement doc, string key)
        {
            if (doc.ValueKind == JsonValueKind.Object &&
                doc.TryGetProperty(key, out var element) &&
                element.ValueKind == JsonValueKind.String)
            {
                return element.GetString() ?? string.Empty;
            }

            return string.Empty;
        }

        private static bool ReadBool(JsonElement doc, string key)
        {
            if (doc.ValueKind != JsonValueKind.Object ||
                !doc.TryGetProperty(key, out var element))
            {
                return false;
            }

            // Any non-zero number is true: 1, -1 and 0.5 all read as true.
            return element.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number when element.TryGetDouble(out var value) => value != 0,
                // A remote mirror shipping "true" as a JSON string must not
                // restore as false: JSON strings accept bool.TryParse only.
                JsonValueKind.String => bool.TryParse(element.GetString(), out var parsed) && parsed,
                _ => false
            };
        }

        private static int ReadInt(JsonElement doc, string key)
        {
            return ReadIntNullable(doc, key) ?? 0;
        }

        // Reads an EXACT wire integer for a gateway-normalized lifecycle field.
        // wireTypes pins these to int64, so a JSON
        // String/Boolean/Number-with-fraction/exponent is a contract violation
        // and reads as ABSENT rather than coerced into a false lifecycle owner.
        // Deliberately separate from ReadIntNullable, whose lenient contract
        // still parses grading/gateway data.
        private static int? ReadStrictIntNullable(JsonElement doc, string key)
        {
            if (doc.ValueKind != JsonValueKind.Object ||
                !doc.TryGetProperty(key, out var element))
            {
                return null;
            }

            // Example: 2 reads as 2, while 2.0 and "2" read as null.
            return element.ValueKind == JsonValueKind.Number &&
                   element.TryGetInt32(out var value)
                ? value
                : null;
        }

        private static int? ReadIntNullable(JsonElement doc, string key)
        {
            if (doc.ValueKind != JsonValueKind.Object ||
                !doc.TryGetProperty(key, out var element))
            {
                return null;
            }

            // Rounding uses Math.Round's default to-even rule: 2.5 gives 2, 3.5 gives 4 and 2.6
            // gives 3. Numeric strings are rounded the same way.
            return element.ValueKind switch
            {
                JsonValueKind.Number when element.TryGetDouble(out var number) => (int)Math.Round(number),
                JsonValueKind.String when double.TryParse(element.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var number) => (int)Math.Round(number),
                _ => null
            };
        }

        private static double ReadDouble(JsonElement doc, string key)
        {
            if (doc.ValueKind != JsonValueKind.Object ||
                !doc.TryGetProperty(key, out var element))
            {
                return 0;
            }

            return element.ValueKind switch
            {
                JsonValueKind.Number when element.TryGetDouble(out var number) => number,
                JsonValueKind.String when double.TryParse(element.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var number) => number,
                _ => 0
            };
        }

        private static Guid? ReadGuid(JsonElement doc, string key)
        {
            var raw = ReadString(doc, key);
            // A missing or non-string value reads as empty, fails to parse and gives null.
            return Guid.TryParse(raw, out var parsed) ? parsed : null;
        }

        // Above this the seconds-vs-milliseconds heuristic would misread present-day epoch seconds as
        // a far-past ms, so they are handled as seconds.
        private const double MillisecondEpochThreshold = 1e11;

        // DateTime's representable range (year 1 through 9999) in epoch seconds, applied before the
        // value can become a DateTime.
        private const double MinEpochSeconds = -62_135_596_800d;
        private const double MaxEpochSeconds = 253_402_300_799d;

        // Epoch → UTC without going through DateTime construction, so there is no
        // ArgumentOutOfRangeException to wrap and no local-time pitfall: epoch seconds or
        // milliseconds are read as UTC.
        internal static DateTime? EpochToUtc(double epoch)
        {
            if (double.IsNaN(epoch) || double.IsInfinity(epoch)) return null;

            // A magnitude between 1e9 and 1e11 is read as seconds; anything smaller
            // is rejected rather than guessed at.
            var magnitude = Math.Abs(epoch);
            // Examples: 1.7e9 is read as seconds and 1.7e12 as milliseconds, while 5e8 and -5e8
            // are rejected.
            var isMilliseconds = magnitude >= MillisecondEpochThreshold;
            if (!isMilliseconds && magnitude < 1e9) return null;

            var bounds = isMilliseconds
                ? (Min: MinEpochSeconds * 1000, Max: MaxEpochSeconds * 1000 + 999)
                : (Min: MinEpochSeconds, Max: MaxEpochSeconds);
            // The range is checked before conversion, so FromUnixTimeSeconds and
            // FromUnixTimeMilliseconds cannot throw for years outside 1 to 9999.
            if (epoch < bounds.Min || epoch > bounds.Max) return null;

            return isMilliseconds
                ? DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Truncate(epoch)).UtcDateTime
                : DateTimeOffset.FromUnixTimeSeconds((long)Math.Truncate(epoch)).UtcDateTime;
        }

        // Pull-side resolution order: an explicit root date wins; otherwise
        // syncMetadata.createdAt. Legacy admin rows lack root
        // dateTaken/completedAt (authoritative-architecture.js:648-653,
        // mts.js:2308-2311) but readers must not ingest them as missing dates.
        internal static DateTime? ReadRequiredDate(JsonElement doc, string key)
        {
            if (ReadDateTime(doc, key) is { } root) return root;
            if (doc.ValueKind == JsonValueKind.Object &&
                doc.TryGetProperty("syncMetadata", out var meta) &&
                meta.ValueKind == JsonValueKind.Object &&
                ReadDateTime(meta, "createdAt") is { } createdAt)
            {
                return createdAt;
            }
            return null;
        }

        internal static DateTime RequiredDateOrThrow(JsonElement doc, string key)
        {
            // The FormatException is caught by each merge's per-row catch, so only that row is
            // skipped.
            return ReadRequiredDate(doc, key)
                   ?? throw new FormatException(
                       $"no valid {key} or syncMetadata.createdAt (admin#217): row skipped");
        }

        // Accepts the forms a cloud document actually holds: a date string (read as UTC when it
        // carries no offset) or a numeric epoch in seconds or milliseconds. Anything else, or an
        // unparseable value, yields null. Seconds and milliseconds are told apart by magnitude.
        internal static DateTime? ReadDateTime(JsonElement doc, string key)
        {
            if (doc.ValueKind != JsonValueKind.Object ||
                !doc.TryGetProperty(key, out var element)) return null;

            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    var raw = element.GetString();
                    if (string.IsNullOrWhiteSpace(raw)) return null;
                    // A string without an offset is taken as UTC; one with an offset is converted
                    // to UTC.
                    if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
                            DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal,
                            out var date))
                    {
                        return date.UtcDateTime;
                    }

                    return null;
                case JsonValueKind.Number:
                    if (element.TryGetDouble(out var epoch))
                    {
                        // null, not a thrown exception: "no parseable date" is an expected outcome
                        // here, and a caller wrapping every row in one try would read the exception as
                        // "skip the row" and drop data the other readers keep.
                        return EpochToUtc(epoch);
                    }

                    break;
            }

            return null;
        }

        // A missing key or a non-array value yields null. Non-string and empty
        // elements are skipped, and a list with nothing left is null as well.
        private static List<string>? ReadStringList(JsonElement doc, string key)
        {
            if (doc.ValueKind != JsonValueKind.Object ||
                !doc.TryGetProperty(key, out var element) ||
                element.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var result = new List<string>();
            foreach (var item in element.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    var value = item.GetString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        result.Add(value);
                    }
                }
            }

            return result.Count > 0 ? result : null;
        }

        private static void NotifyUiProgressChanged()
        {
            try
            {
                App.NotifyUserProgressDataChanged();
            }
            catch (Exception)
            {
                // App may not be initialized in some test contexts.
            }
        }

        private void LoadPendingCategories()
        {
            try
            {
                var settings = LoadSettings();
                if (settings.TryGetValue(PendingCategoriesKey, out var pendingCategories) &&
                    !string.IsNullOrWhiteSpace(pendingCategories))
                {
                    lock (_pendingLock)
                    {
                        // Entries are trimmed and names outside AllCategories are dropped. Each
                        // restored category gets a fresh revision.
                        foreach (var category in pendingCategories.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (!AllCategories.Contains(category, StringComparer.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            _pendingCategories.Add(category);
                            _pendingRevisions[category] = ++_nextPendingRevision;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Pending categories are a best-effort phase-1 optimization.
            }
        }

        private void PersistPendingCategories()
        {
            try
            {
                var settings = LoadSettings();
                // Comma-joined to match the split in LoadPendingCategories. Callers hold
                // _pendingLock.
                settings[PendingCategoriesKey] = string.Join(",", _pendingCategories);
                SaveSettings(settings);
            }
            catch (Exception)
            {
                // Best-effort only.
            }
        }

        private bool IsLocalMigrationCompleted()
        {
            try
            {
                var settings = LoadSettings();
                // Only "true", in any case, counts. A missing or unreadable file reads as not
                // migrated.
                return settings.TryGetValue(LocalMigratedKey, out var value) &&
                       string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private void SetLocalMigrationCompleted(bool completed)
        {
            try
            {
                var settings = LoadSettings();
                settings[LocalMigratedKey] = completed ? "true" : "false";
                SaveSettings(settings);
            }
            catch (Exception)
            {
                // Best-effort only.
            }
        }

        private static string SettingsFilePath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AFOQTTBASPrep");
            // The folder is created on every call, so the first write cannot fail on a missing
            // directory.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "progress_sync_settings.json");
        }

        private Dictionary<string, string> LoadSettings()
        {
            if (_dependencies != null)
            {
                // With injected dependencies the shared dictionary is returned and changed in
                // place, so SaveSettings has nothing to write.
                return _dependencies.Settings;
            }

            var path = SettingsFilePath();
            if (!File.Exists(path))
            {
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }

            try
            {
                var json = File.ReadAllText(path);
                // A file that fails to parse is treated as empty, and the next save overwrites it.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                       ?? new Dictionary<string, string>(StringComparer.Ordinal);
            }
            catch
            {
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }
        }

        private void SaveSettings(Dictionary<string, string> settings)
        {
            if (_dependencies != null)
            {
                return;
            }

            var path = SettingsFilePath();
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = false });
            File.WriteAllText(path, json);
        }

        internal sealed class StoredAcademicRow
        {
            public int Id { get; set; }
            public string JsonPayload { get; set; } = string.Empty;
        }
    }
}
