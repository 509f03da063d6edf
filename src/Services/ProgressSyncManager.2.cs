/*
 * Keeps local study progress (completed syllabus lessons, academic test results and three kinds of
 * simulator results) in step with a remote progress store reached through a gateway. A local save
 * marks its category pending with a fresh revision number, persists the pending list to a settings
 * file and queues a debounced background sync. SyncNowAsync fetches the remote snapshot and merges
 * remote records into the local stores, only filling gaps. It does this on the first sync of a
 * session, or when metadata polling has seen a newer remote lastSyncAt. It then rebuilds and
 * pushes every pending category and clears only those the server did not reject and that were not
 * re-marked meanwhile. All state changes are tied to an account session snapshot and are rechecked
 * after each await. Sign-in marks everything pending, syncs, then starts polling; sign-out stops
 * polling and clears the pending state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Views.Tests.TBAS;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;

namespace AFOQTTBASPrep.Services
{
    /// <summary>
    /// Production code uses the lazily created Instance. The internal constructor takes a
    /// dependencies object, and every I/O step (fetch, push, build, merge, notify, settings) then
    /// goes through it instead of the gateway and the local data services.
    /// </summary>
    public sealed class ProgressSyncManager
    {
        /// <summary>
        /// These keys name the pending categories. They are also the property names of the arrays
        /// read from the remote snapshot, and the keys of the outbound push dictionary.
        /// </summary>
        private const string CategorySyllabus = "syllabus";
        private const string CategoryAcademicTests = "academicTests";
        private const string CategoryMts = "mts";
        private const string CategoryRc = "rc";
        private const string CategoryUav = "uav";
        /// <summary>
        /// Settings key under which the pending categories are stored as one comma-joined string,
        /// so unsent work survives a restart.
        /// </summary>
        private const string PendingCategoriesKey = "progressSyncPendingCategories";
        /// <summary>
        /// Settings key for the flag that CommitAcknowledgement sets to "true" once a push has had
        /// every category it sent acknowledged.
        /// </summary>
        private const string LocalMigratedKey = "localProgressMigrated_v1";
        /// <summary>
        /// Delay in milliseconds between queuing a background sync and running it, so a burst of
        /// saves collapses into one sync.
        /// </summary>
        private const int BackgroundSyncDebounceMs = 650;

        /// <summary>
        /// Null for the singleton. When set, it replaces the gateway, the data services, UI
        /// notification and the settings file.
        /// </summary>
        private readonly ProgressSyncDependencies _dependencies;
        private readonly SessionWorkScheduler _scheduler = new();
        /// <summary>
        /// Holds, per pending category, the revision stamped when it was last marked. An upload is
        /// acknowledged only if the revision has not changed since the send. Guarded by
        /// _pendingLock.
        /// </summary>
        private readonly Dictionary<string, long> _pendingRevisions = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The session that performed the current sign-in. CanSyncNow requires it to equal the
        /// current capture, and OnSignOut ignores requests from any other session.
        /// </summary>
        private AccountSessionTracker.Snapshot? _ownerSession;
        /// <summary>
        /// Counter that only grows, incremented under _pendingLock. For example, sign-in stamps the
        /// five categories 1 to 5, and a later lesson completion restamps syllabus as 6.
        /// </summary>
        private long _nextPendingRevision;

        /// <summary>
        /// The Lazy wrapper builds the singleton on first access through the private constructor,
        /// which loads the persisted pending categories.
        /// </summary>
        private static readonly Lazy<ProgressSyncManager> Singleton = new(() => new ProgressSyncManager());

        /// <summary>
        /// Fixed list of every category. MarkAllCategoriesPending walks it in this order, and
        /// LoadPendingCategories uses it to drop unknown names read from settings.
        /// </summary>
        private static readonly string[] AllCategories =
        {
            CategorySyllabus,
            CategoryAcademicTests,
            CategoryMts,
            CategoryRc,
            CategoryUav
        };

        /// <summary>
        /// One permit. SyncNowAsync tries it with a zero timeout, so an overlapping call requeues
        /// itself instead of waiting behind the running sync.
        /// </summary>
        private readonly SemaphoreSlim _syncLock = new(1, 1);
        /// <summary>
        /// Guards _pendingCategories, _pendingRevisions, the revision counter and the two queued
        /// flags.
        /// </summary>
        private readonly object _pendingLock = new();
        private readonly HashSet<string> _pendingCategories = new(StringComparer.OrdinalIgnoreCase);
        private string? _currentUid;
        private bool _isAuthenticated;
        /// <summary>
        /// False until the first successful snapshot merge of the session. While false,
        /// SyncNowAsync merges remote data before uploading, and the cooldown does not apply.
        /// </summary>
        private bool _hasPulledRemoteForCurrentSession;
        /// <summary>
        /// Set while a debounced sync is scheduled, so repeated saves start only one delayed run.
        /// </summary>
        private bool _syncQueued;
        /// <summary>
        /// Set while a gateway retry is scheduled, so repeated failures start only one 20-second
        /// retry.
        /// </summary>
        private bool _gatewayRetryQueued;
        /// <summary>
        /// Raised by the metadata poll when the remote lastSyncAt moves forward. The next sync
        /// consumes it and merges the snapshot again.
        /// </summary>
        private bool _remotePullRequested;
        /// <summary>
        /// True while remote records are being written into local stores. The Record methods return
        /// early during that time, so the merge's own saves are not marked pending and sent back.
        /// </summary>
        private bool _isApplyingRemoteMerge;
        /// <summary>
        /// Time of the last sync that finished without a failure. ShouldSkipByCooldown reads it.
        /// </summary>
        private DateTime? _lastSyncAtUtc;
        /// <summary>
        /// Latest remote lastSyncAt seen, either from a snapshot or from a poll. A poll reacts only
        /// to a strictly newer value.
        /// </summary>
        private DateTime? _lastObservedRemoteSyncAtUtc;
        private IDisposable? _metadataPollTimer;
        /// <summary>
        /// Minimum gap between foreground syncs when nothing is pending and no pull is due.
        /// </summary>
        private static readonly TimeSpan ForegroundSyncCooldown = TimeSpan.FromSeconds(4);
        private static readonly TimeSpan GatewayUnavailableRetryDelay = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Period of the remote metadata poll started after sign-in.
        /// </summary>
        private static readonly TimeSpan ProgressMetadataPollInterval = TimeSpan.FromSeconds(15);

        public static ProgressSyncManager Instance => Singleton.Value;

        /// <summary>
        /// Returns a copy taken under the lock, so callers cannot observe or change the live set.
        /// </summary>
        internal IReadOnlyCollection<string> PendingForDiagnostics => SnapshotPendingCategories();

        private AccountSessionTracker Sessions => _dependencies?.Sessions ?? AuthService.Instance.Sessions;
        private SessionWorkScheduler Scheduler => _dependencies?.Scheduler ?? _scheduler;

        /// <summary>
        /// Unlike the private constructor, this one loads no pending categories; its settings come
        /// from the dependencies object.
        /// </summary>
        internal ProgressSyncManager(ProgressSyncDependencies dependencies)
        {
            _dependencies = dependencies;
        }

        /// <summary>
        /// With metadata true it asks only for the lighter metadata payload, which the poll uses.
        /// Otherwise it asks for the full per-category snapshot.
        /// </summary>
        private Task<WindowsFunctionsGatewayService.GatewayResponse> FetchSnapshotAsync(
            AccountSessionTracker.Snapshot session,
            bool metadata = false)
        {
            if (_dependencies != null)
            {
                return _dependencies.Fetch(session, metadata);
            }

            return metadata
                ? WindowsFunctionsGatewayService.Instance.GetProgressMetadataAsync(CancellationToken.None, session.Uid)
                : WindowsFunctionsGatewayService.Instance.GetProgressSnapshotAsync(CancellationToken.None, session.Uid);
        }

        /// <summary>
        /// The production push sends the categories with the install device id and append set to
        /// true, for the session's uid.
        /// </summary>
        private Task<WindowsFunctionsGatewayService.GatewayResponse> PushSnapshotAsync(
            AccountSessionTracker.Snapshot session,
            Dictionary<string, object> categories)
        {
            if (_dependencies != null)
            {
                return _dependencies.Push(session, categories);
            }

            return WindowsFunctionsGatewayService.Instance.PushProgressBatchAsync(
                categories,
                UserDocumentService.Instance.GetOrCreateInstallDeviceId(),
                append: true,
                CancellationToken.None,
                session.Uid);
        }

        /// <summary>
        /// The callback may run later on another context, so it checks again that the session is
        /// still current before raising the UI change signal.
        /// </summary>
        private void NotifyProgress(AccountSessionTracker.Snapshot session)
        {
            Sessions.Notify(() =>
            {
                if (!Sessions.IsCurrent(session))
                {
                    return;
                }

                if (_dependencies != null)
                {
                    _dependencies.Notify();
                    return;
                }

                NotifyUiProgressChanged();
            });
        }

        /// <summary>
        /// Runs once through the Lazy singleton, restoring pending marks saved by a previous run
        /// before any sign-in.
        /// </summary>
        private ProgressSyncManager()
        {
            LoadPendingCategories();
        }

        /// <summary>
        /// Captures the current session snapshot so that every later step can detect an account
        /// switch.
        /// </summary>
        public Task OnSignInAsync(string? uid)
        {
            return OnSignInAsync(uid, Sessions.Capture());
        }

        /// <summary>
        /// Order matters here: reset state and mark every category, run the first sync (which
        /// merges remote data), then pass the scheduler gate and start polling.
        /// </summary>
        internal async Task OnSignInAsync(string? uid, AccountSessionTracker.Snapshot session)
        {
            if (!Sessions.IsCurrent(session))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(uid)
                || (_dependencies == null && AuthService.Instance.IsAnonymous))
            {
                // Sign-in hydration treats null and anonymous users as signed out.
                OnSignOut();
                return;
            }

            // A uid that differs from the captured session's uid (after trimming) means the call
            // belongs to another account, so nothing changes.
            if (!string.Equals(session.Uid, uid.Trim(), StringComparison.Ordinal))
            {
                return;
            }

            // The reset runs only while the session is still current. A false result means the
            // account changed in between, and no sync or timer is started.
            if (!Sessions.ApplyIfCurrent(session, () =>
                {
                    _ownerSession = session;
                    _syncQueued = false;
                    _gatewayRetryQueued = false;
                    _currentUid = uid.Trim();
                    _isAuthenticated = true;
                    _hasPulledRemoteForCurrentSession = false;
                    _remotePullRequested = false;
                    // Marking all categories makes the first sync upload the full local state, not
                    // just changes made after sign-in.
                    MarkAllCategoriesPending();
                }))
            {
                return;
            }

            await SyncNowAsync(session);

            // Re-check the transition before arming a new timer onto an old session.
            await Scheduler.BeforeCommit("progress.timer");
            // StartProgressMetadataPolling checks the session and CanSyncNow again, so a sign-out
            // during the sync leaves no timer behind.
            StartProgressMetadataPolling(session);
        }

        public void OnSignOut()
        {
            OnSignOut(Sessions.Capture());
        }

        /// <summary>
        /// Runs through Sessions.Run. If another session owns the manager, the call is ignored;
        /// with no owner, the state is still cleared.
        /// </summary>
        internal void OnSignOut(AccountSessionTracker.Snapshot expected)
        {
            Sessions.Run(() =>
            {
                if (_ownerSession.HasValue && _ownerSession.Value != expected)
                {
                    return;
                }

                // The timer is stopped first so that no poll tick can queue a sync against the
                // state being cleared.
                StopProgressMetadataPolling();
                _isAuthenticated = false;
                _currentUid = null;
                _hasPulledRemoteForCurrentSession = false;
                _remotePullRequested = false;

                // Pending marks and revisions are wiped and the empty list is persisted, so work
                // recorded under one account is never uploaded under the next.
                lock (_pendingLock)
                {
                    _pendingCategories.Clear();
                    _pendingRevisions.Clear();
                    PersistPendingCategories();
                }

                _ownerSession = null;
                _syncQueued = false;
                _gatewayRetryQueued = false;
            });
        }

        /// <summary>
        /// Marks the whole syllabus category rather than the single lesson; the upload rebuilds
        /// every completed lesson from local storage.
        /// </summary>
        public Task RecordLessonCompletionAsync(string trackId, string lessonId)
        {
            if (_isApplyingRemoteMerge)
            {
                return Task.CompletedTask;
            }

            MarkPending(CategorySyllabus);
            QueueBackgroundSync(reason: "lesson_completed");
            return Task.CompletedTask;
        }

        public Task RecordAcademicTestSavedAsync()
        {
            if (_isApplyingRemoteMerge)
            {
                return Task.CompletedTask;
            }

            MarkPending(CategoryAcademicTests);
            QueueBackgroundSync(reason: "academic_test_saved");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The simulator key is trimmed and lowercased first. For example "RearCockpit" becomes
        /// "rearcockpit" and maps to the rc category. An unrecognised key returns without marking
        /// or queuing anything.
        /// </summary>
        public Task RecordSimulatorSavedAsync(string simulatorKey, string recordId)
        {
            if (_isApplyingRemoteMerge)
            {
                return Task.CompletedTask;
            }

            var category = (simulatorKey ?? string.Empty).Trim().ToLowerInvariant();
            switch (category)
            {
                case CategoryMts:
                    MarkPending(CategoryMts);
                    break;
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

            QueueBackgroundSync(reason: "simulator_result_saved");
            return Task.CompletedTask;
        }

        public Task SyncNowAsync()
        {
            return SyncNowAsync(Sessions.Capture());
        }

        /// <summary>
        /// Full sync pass: checks, a non-blocking lock, snapshot fetch, optional merge into local,
        /// remote timestamp capture, building of pending categories, push, then a gated
        /// acknowledgement. Any exception inside the lock schedules a gateway retry.
        /// </summary>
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

            // Skipped only when the session has already pulled, no pull is requested and nothing
            // is pending, within 4 seconds of the last sync.
            if (ShouldSkipByCooldown())
            {
                return;
            }

            // Another sync holds the lock. Queuing a debounced run ensures that marks added during
            // that sync get another pass after it ends.
            if (!await _syncLock.WaitAsync(0).ConfigureAwait(false))
            {
                QueueBackgroundSync(reason: "sync_busy_requeue", owner: session);
                return;
            }

            try
            {
                // The session and sign-in state are checked again now that the lock is held, since
                // they may have changed while the caller waited to get here.
                if (!Sessions.IsCurrent(session))
                {
                    return;
                }

                if (!CanSyncNow())
                {
                    return;
                }

                // The snapshot is fetched even when nothing is pending, because it feeds both the
                // merge and the remote timestamp.
                var snapshotResponse = await FetchSnapshotAsync(session).ConfigureAwait(false);
                if (!Sessions.IsCurrent(session))
                {
                    return;
                }

                // A failed fetch or a missing payload schedules a retry 20 seconds later. Nothing
                // is pushed, so the pending marks stay as they were.
                if (!snapshotResponse.IsSuccess || !snapshotResponse.Payload.HasValue)
                {
                    QueueGatewayRetry(session);
                    return;
                }

                var snapshot = snapshotResponse.Payload.Value;
                // The first successful sync of a session always merges remote data into local
                // stores before uploading, so the upload includes records that exist only
                // remotely.
                if (!_hasPulledRemoteForCurrentSession)
                {
                    await PullCloudProgressIntoLocalAsync(snapshot).ConfigureAwait(false);
                    if (!Sessions.IsCurrent(session))
                    {
                        return;
                    }

                    // The pulled flag is set only while the session is current; otherwise the pass
                    // ends without notifying or uploading.
                    if (!Sessions.ApplyIfCurrent(session, () => _hasPulledRemoteForCurrentSession = true))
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
                    // Later merges happen only after the metadata poll has raised a pull request.
                    // ConsumeRemotePullRequestFlag clears the flag, so each request causes one
                    // merge.
                    await PullCloudProgressIntoLocalAsync(snapshot).ConfigureAwait(false);
                    if (!Sessions.IsCurrent(session))
                    {
                        return;
                    }

                    NotifyProgress(session);
                    if (!Sessions.IsCurrent(session))
                    {
                        return;
                    }
                }

                // Storing the snapshot's lastSyncAt keeps the next poll from treating this same
                // remote state as new.
                if (TryReadRemoteSyncAtUtc(snapshot, out var observedRemoteSyncAt))
                {
                    Sessions.ApplyIfCurrent(session, () => _lastObservedRemoteSyncAtUtc = observedRemoteSyncAt);
                }

                Dictionary<string, long> pendingRevisions;
                // The set is copied with each category's current revision while under the lock. A
                // category with no stored revision gets 0, which CommitAcknowledgement later
                // compares against.
                lock (_pendingLock)
                {
                    pendingRevisions = _pendingCategories.ToDictionary(
                        category => category,
                        category => _pendingRevisions.TryGetValue(category, out var revision) ? revision : 0L,
                        StringComparer.OrdinalIgnoreCase);
                }
                var pending = new HashSet<string>(pendingRevisions.Keys, StringComparer.OrdinalIgnoreCase);
                // When nothing is pending, the pass just stamps the sync time so that the cooldown
                // applies to the next foreground call.
                if (pending.Count == 0)
                {
                    Sessions.ApplyIfCurrent(session, () => _lastSyncAtUtc = DateTime.UtcNow);
                    return;
                }

                var outboundCategories = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Categories are built one after another. A null result, from a build failure or
                // an unknown category, is left out of the push and stays pending.
                foreach (var category in pending)
                {
                    var categoryValue = await BuildCategoryUploadSafelyAsync(category).ConfigureAwait(false);
                    if (!Sessions.IsCurrent(session))
                    {
                        return;
                    }

                    if (categoryValue != null)
                    {
                        outboundCategories[category] = categoryValue;
                    }
                }

                if (outboundCategories.Count == 0)
                {
                    // Nothing buildable locally: advance cooldown only; skip empty append POST.
                    Sessions.ApplyIfCurrent(session, () => _lastSyncAtUtc = DateTime.UtcNow);
                    return;
                }

                if (_dependencies == null)
                {
                    // Resolves the install device id ahead of the push; the production push reads
                    // it again for the request.
                    UserDocumentService.Instance.GetOrCreateInstallDeviceId();
                }

                var response = await PushSnapshotAsync(session, outboundCategories).ConfigureAwait(false);

                if (!Sessions.IsCurrent(session))
                {
                    return;
                }

                // A failed push schedules a retry, and no category is acknowledged, so everything
                // sent stays pending.
                if (!response.IsSuccess)
                {
                    QueueGatewayRetry(session);
                    return;
                }

                // Every category sent counts as acknowledged except those the response names as
                // rejected.
                var acknowledged = BuildAcknowledgedCategorySet(outboundCategories.Keys, response.Payload);

                // Local acknowledgement is also report-gated. Otherwise a snapshot started
                // immediately before the active-test guard could clear marks from the
                // following attempt after the guard arrived.
                await Scheduler.BeforeCommit("progress.acknowledge");
                // Revisions taken before the build are compared here, so a category re-marked
                // during the push stays pending.
                CommitAcknowledgement(session, acknowledged, pendingRevisions);
            }
            catch (Exception)
            {
                QueueGatewayRetry(session);
            }
            finally
            {
                // The permit is always returned, even after an early return or a caught exception,
                // so later syncs can run.
                _syncLock.Release();
            }
        }

        /// <summary>
        /// All five conditions must hold: signed in, not anonymous (unless a dependencies object is
        /// set), a uid present, the uid equal to the captured session's uid, and the owning session
        /// equal to the current capture.
        /// </summary>
        private bool CanSyncNow()
        {
            return _isAuthenticated
                && (_dependencies != null || !AuthService.Instance.IsAnonymous)
                && !string.IsNullOrWhiteSpace(_currentUid)
                && string.Equals(_currentUid, Sessions.Capture().Uid, StringComparison.Ordinal)
                && _ownerSession == Sessions.Capture();
        }

        /// <summary>
        /// Example: a sync finished 2 seconds ago, with the pull done, no pull requested and an
        /// empty pending set, so the call is skipped. Any pending category, a requested pull or a
        /// missing first pull makes it run regardless of the time.
        /// </summary>
        private bool ShouldSkipByCooldown()
        {
            if (_remotePullRequested || !_hasPulledRemoteForCurrentSession)
            {
                return false;
            }

            if (SnapshotPendingCategories().Count > 0)
            {
                return false;
            }

            if (_lastSyncAtUtc is { } last && DateTime.UtcNow - last < ForegroundSyncCooldown)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Re-marking an already pending category still assigns a new revision. That is how an
        /// acknowledgement detects a save made after the snapshot was sent.
        /// </summary>
        private void MarkPending(string category)
        {
            lock (_pendingLock)
            {
                _pendingCategories.Add(category);
                _pendingRevisions[category] = ++_nextPendingRevision;
                PersistPendingCategories();
            }
        }

        /// <summary>
        /// Each category gets its own new revision, and the list is persisted once after the loop.
        /// </summary>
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

        /// <summary>Remove acknowledged categories; successful sync always records lastSyncAtUtc (including empty payload path).</summary>
        private void CommitAcknowledgement(
            AccountSessionTracker.Snapshot session,
            IEnumerable<string> categories,
            IReadOnlyDictionary<string, long> sentRevisions)
        {
            // Only runs while the session is current, so a reply arriving after an account switch
            // clears nothing.
            Sessions.ApplyIfCurrent(session, () =>
            {
                lock (_pendingLock)
                {
                    var acknowledged = new HashSet<string>(categories, StringComparer.OrdinalIgnoreCase);
                    foreach (var category in acknowledged)
                    {
                        var currentRevision = _pendingRevisions.TryGetValue(category, out var revision)
                            ? revision
                            : 0L;
                        // Example: syllabus was sent with revision 6. A lesson completed during
                        // the push restamps it as 7. Since 7 is not 6, syllabus stays pending and
                        // goes out again on the next sync.
                        if (sentRevisions.TryGetValue(category, out var sentRevision)
                            && currentRevision == sentRevision)
                        {
                            _pendingCategories.Remove(category);
                            _pendingRevisions.Remove(category);
                        }
                    }

                    // The migration flag is set the first time every sent category is
                    // acknowledged, even if some were kept pending because they were re-marked
                    // during the push.
                    if (!IsLocalMigrationCompleted() && acknowledged.IsSupersetOf(sentRevisions.Keys))
                    {
                        SetLocalMigrationCompleted(true);
                    }

                    // The sync time is stamped even when some categories stay pending, but
                    // ShouldSkipByCooldown ignores it while anything is pending.
                    _lastSyncAtUtc = DateTime.UtcNow;
                    PersistPendingCategories();
                }
            });
        }

        /// <summary>
        /// Shared body for debounced runs and gateway retries. It waits, passes the scheduler gate,
        /// clears its own queued flag, then runs SyncNowAsync for the session that queued it.
        /// </summary>
        private async Task RunScheduledSyncAsync(AccountSessionTracker.Snapshot session, bool retry)
        {
            var released = false;
            try
            {
                // The wait is 20 seconds for a retry and 650 ms for a debounce.
                await Scheduler.Delay(retry ? GatewayUnavailableRetryDelay : TimeSpan.FromMilliseconds(BackgroundSyncDebounceMs));
                await Scheduler.BeforeCommit(retry ? "progress.retry" : "progress.debounce");

                // Pending work remains durable, but its launch/queued flag is cleared
                // only while the original owner is still current.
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
                    // Clearing the flag before the sync starts lets saves made during the sync
                    // queue a fresh run. Setting released stops the finally block from clearing it
                    // a second time.
                    released = true;
                });

                // SyncNowAsync checks the session itself, so a run that outlived its session
                // returns at its first check.
                await SyncNowAsync(session);
            }
            catch (Exception)
            {
                // Browsing/report tasks cancelled safely; a later resume can
                // recreate the timer from the still-unacknowledged pending marks.
            }
            finally
            {
                // If the wait or the gate threw, the flag is still cleared here, again only for a
                // current session. Sign-in and sign-out reset both flags themselves.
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

                // Reports completion under the same label that was passed to BeforeCommit, whether
                // the run synced, was cancelled or failed.
                Scheduler.WorkCompleted(retry ? "progress.retry" : "progress.debounce");
            }
        }

        /// <summary>
        /// Queues at most one debounced sync at a time, and only when the session is current and
        /// CanSyncNow holds. Otherwise the pending marks just wait for a later trigger.
        /// </summary>
        private void QueueBackgroundSync(string reason, AccountSessionTracker.Snapshot? owner = null)
        {
            // With no owner given, the current session is captured, so a call from a save binds
            // the run to whoever is signed in now.
            var session = owner ?? Sessions.Capture();
            var shouldQueue = false;
            Sessions.ApplyIfCurrent(session, () =>
            {
                if (!CanSyncNow())
                {
                    return;
                }

                lock (_pendingLock)
                {
                    if (_syncQueued)
                    {
                        return;
                    }

                    _syncQueued = true;
                    shouldQueue = true;
                }
            });

            if (!shouldQueue)
            {
                return;
            }

            // Started without awaiting; RunScheduledSyncAsync catches its own exceptions.
            _ = RunScheduledSyncAsync(session, retry: false);
        }

        /// <summary>
        /// Same single-flight scheme as QueueBackgroundSync, using its own flag and the longer
        /// retry delay, so a retry and a debounce can both be scheduled at once.
        /// </summary>
        private void QueueGatewayRetry(AccountSessionTracker.Snapshot? owner = null)
        {
            var session = owner ?? Sessions.Capture();
            var shouldQueue = false;
            Sessions.ApplyIfCurrent(session, () =>
            {
                if (!CanSyncNow())
                {
                    return;
                }

                lock (_pendingLock)
                {
                    if (_gatewayRetryQueued)
                    {
                        return;
                    }

                    _gatewayRetryQueued = true;
                    shouldQueue = true;
                }
            });

            if (!shouldQueue)
            {
                return;
            }

            _ = RunScheduledSyncAsync(session, retry: true);
        }

        /// <summary>
        /// Any existing timer is disposed first, so the manager never runs more than one poll
        /// timer. Nothing starts if the session changed or sync is not allowed.
        /// </summary>
        private void StartProgressMetadataPolling(AccountSessionTracker.Snapshot session)
        {
            Sessions.ApplyIfCurrent(session, () =>
            {
                if (!CanSyncNow())
                {
                    return;
                }

                StopProgressMetadataPolling();
                // Each tick is bound to this session, so ticks after an account change return at
                // their first IsCurrent check until sign-out disposes the timer.
                _metadataPollTimer = Scheduler.StartTimer(
                    () => CheckRemoteMetadataTickAsync(session),
                    ProgressMetadataPollInterval,
                    ProgressMetadataPollInterval);
            });
        }

        /// <summary>
        /// Disposes and forgets the timer. It is safe to call with no timer running.
        /// </summary>
        private void StopProgressMetadataPolling()
        {
            _metadataPollTimer?.Dispose();
            _metadataPollTimer = null;
        }

        /// <summary>
        /// Cheap change detection: it fetches only metadata and, when the remote lastSyncAt is
        /// newer than anything seen, asks for a pull and queues a sync.
        /// </summary>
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
                var metadataResponse = await FetchSnapshotAsync(session, metadata: true).ConfigureAwait(false);
                if (!Sessions.IsCurrent(session))
                {
                    return;
                }

                // A failed or empty metadata read is dropped without a retry; the next tick simply
                // tries again.
                if (!metadataResponse.IsSuccess || !metadataResponse.Payload.HasValue)
                {
                    return;
                }

                if (!TryReadRemoteSyncAtUtc(metadataResponse.Payload.Value, out var remoteSyncAtUtc))
                {
                    return;
                }

                // The foreground notification is also report-time work. Keeping
                // it behind the guard prevents network-read snapshot restore.
                await Scheduler.BeforeCommit("progress.metadata");

                // Example: last observed 10:00:00 and the poll reads 10:00:00, so nothing happens.
                // If it reads 10:00:05, the value is stored and a pull is requested.
                Sessions.ApplyIfCurrent(session, () =>
                {
                    if (_lastObservedRemoteSyncAtUtc.HasValue && remoteSyncAtUtc <= _lastObservedRemoteSyncAtUtc.Value)
                    {
                        return;
                    }

                    _lastObservedRemoteSyncAtUtc = remoteSyncAtUtc;
                    _remotePullRequested = true;
                    // The queued sync bypasses the cooldown because _remotePullRequested is set,
                    // and then merges the snapshot.
                    QueueBackgroundSync("remote_progress_changed", session);
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads and clears the flag in one session-guarded step. For a stale session it returns
        /// false and leaves the flag unchanged.
        /// </summary>
        private bool ConsumeRemotePullRequestFlag(AccountSessionTracker.Snapshot session)
        {
            bool requested = false;
            Sessions.ApplyIfCurrent(session, () =>
            {
                requested = _remotePullRequested;
                _remotePullRequested = false;
            });
            return requested;
        }

        /// <summary>
        /// Expects an object with a "metadata" object holding "lastSyncAt". ReadDateTime already
        /// returns UTC values, so the conversion leaves them unchanged.
        /// </summary>
        private static bool TryReadRemoteSyncAtUtc(JsonElement payload, out DateTime remoteSyncAtUtc)
        {
            remoteSyncAtUtc = DateTime.MinValue;
            if (payload.ValueKind != JsonValueKind.Object
                || !payload.TryGetProperty("metadata", out var metadata)
                || metadata.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var syncAt = ReadDateTime(metadata, "lastSyncAt");
            if (!syncAt.HasValue)
            {
                return false;
            }

            remoteSyncAtUtc = syncAt.Value.ToUniversalTime();
            return true;
        }

        /// <summary>
        /// With no response payload, every attempted category counts as acknowledged.
        /// </summary>
        private static HashSet<string> BuildAcknowledgedCategorySet(IEnumerable<string> attemptedCategories, JsonElement? responsePayload)
        {
            var acknowledged = new HashSet<string>(attemptedCategories, StringComparer.OrdinalIgnoreCase);
            if (!responsePayload.HasValue)
            {
                return acknowledged;
            }

            var rejected = ReadRejectedCategories(responsePayload.Value);
            if (rejected.Count > 0)
            {
                acknowledged.ExceptWith(rejected);
            }

            return acknowledged;
        }

        /// <summary>
        /// Collects rejected names from two shapes: a plain string array under
        /// "rejectedCategories", and an array of objects with a "category" string under "rejected".
        /// Both are merged case-insensitively.
        /// </summary>
        private static HashSet<string> ReadRejectedCategories(JsonElement payload)
        {
            var rejected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (payload.ValueKind != JsonValueKind.Object)
            {
                return rejected;
            }

            if (payload.TryGetProperty("rejectedCategories", out var rejectedCategories)
                && rejectedCategories.ValueKind == JsonValueKind.Array)
            {
                foreach (var category in rejectedCategories.EnumerateArray())
                {
                    if (category.ValueKind == JsonValueKind.String)
                    {
                        // A null string becomes an empty entry, which matches no category name.
                        rejected.Add(category.GetString() ?? string.Empty);
                    }
                }
            }

            if (payload.TryGetProperty("rejected", out var rejectedList)
                && rejectedList.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in rejectedList.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Object
                        && item.TryGetProperty("category", out var categoryProperty)
                        && categoryProperty.ValueKind == JsonValueKind.String)
                    {
                        rejected.Add(categoryProperty.GetString() ?? string.Empty);
                    }
                }
            }

            return rejected;
        }

        /// <summary>
        /// The dependencies path is not wrapped in the try, so its exceptions reach SyncNowAsync's
        /// catch and schedule a retry. In production, a build exception just leaves that category
        /// out of the push.
        /// </summary>
        private async Task<List<Dictionary<string, object>>?> BuildCategoryUploadSafelyAsync(string category)
        {
            if (_dependencies != null)
            {
                return await _dependencies.Build(category);
            }

            try
            {
                return category switch
                {
                    CategorySyllabus => await BuildSyllabusUploadAsync().ConfigureAwait(false),
                    CategoryAcademicTests => await BuildAcademicUploadAsync().ConfigureAwait(false),
                    CategoryMts => await BuildMtsUploadAsync().ConfigureAwait(false),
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

        /// <summary>
        /// Rebuilds the full set of completed lessons every time rather than a delta, so the remote
        /// side can receive the whole category in one push.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> BuildSyllabusUploadAsync()
        {
            var documents = new List<Dictionary<string, object>>();
            await SyllabusDataService.Instance.InitializeAsync().ConfigureAwait(false);

            // The syllabus is initialised first, because the title lookup reads its tracks and
            // lessons.
            var titleLookup = BuildLessonTitleLookup();
            var completed = await UserProgressService.Instance.GetAllCompletedLessonsAsync().ConfigureAwait(false);

            foreach (var row in completed)
            {
                var localTrack = row.trackId;
                var localLessonId = row.lessonId;
                var completedAt = row.completedAt;

                // Completions whose track and lesson are absent from the current syllabus, or
                // whose title is blank, are not uploaded.
                if (!titleLookup.TryGetValue((localTrack, localLessonId), out var lessonTitle) || string.IsNullOrWhiteSpace(lessonTitle))
                {
                    continue;
                }

                // A completion with no stored time is sent with the current UTC time, both as
                // CompletedAt and in the sync metadata.
                var timestamp = completedAt ?? DateTime.UtcNow;
                // The cloud id and subject come from the lesson title and track, not from local
                // ids. MergeRemoteSyllabusAsync reverses this mapping on the way back.
                var progress = new UnifiedLessonProgress
                {
                    Id = ProgressSyncModelHelpers.NormalizedLessonId(lessonTitle),
                    LessonTitle = lessonTitle,
                    Subject = ProgressSyncModelHelpers.ToCloudSyllabusSubject(localTrack),
                    Completed = true,
                    CompletedAt = timestamp,
                    SyncMetadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(timestamp, timestamp)
                };

                documents.Add(progress.ToFirestoreDictionary());
            }

            return documents;
        }

        /// <summary>
        /// Uploads every completed test whose subject is academic, plus any full AFOQT test
        /// whatever its subject.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> BuildAcademicUploadAsync()
        {
            var documents = new List<Dictionary<string, object>>();
            var testDataService = new StandardTestDataService();
            var completedTests = await testDataService.LoadCompletedTestsAsync().ConfigureAwait(false);

            foreach (var test in completedTests)
            {
                if (test == null || (!IsAcademicSubject(test.Subject) && !test.IsFullAFOQT))
                {
                    continue;
                }

                var unified = BuildUnifiedAcademicTest(test);
                documents.Add(unified.ToFirestoreDictionary());
            }

            return documents;
        }

        /// <summary>
        /// One document per stored MTS result, with its id derived from the test UUID.
        /// SelectedSubtests stays null when the local result has none.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> BuildMtsUploadAsync()
        {
            var documents = new List<Dictionary<string, object>>();
            var service = new MTSDataService();
            var results = await service.LoadResultsAsync().ConfigureAwait(false);

            foreach (var result in results)
            {
                var timestamp = result.DateTaken;
                var unified = new UnifiedMTSData
                {
                    DocumentId = ProgressSyncModelHelpers.CanonicalSimulatorDocumentId(result.TestUuid),
                    TestUUID = result.TestUuid,
                    DateTaken = timestamp,
                    MemorizationScore = result.MemorizationScore,
                    GaugeScore = result.GaugeScore,
                    CalculationScore = result.CalculationScore,
                    RadioScore = result.RadioScore,
                    TotalSimulatorTime = result.TotalSimulatorTime,
                    SelectedSubtests = result.SelectedSubtests != null
                        ? new UnifiedMTSSelectedSubtests
                        {
                            Memorization = result.SelectedSubtests.Memorization,
                            Gauge = result.SelectedSubtests.Gauge,
                            Calculation = result.SelectedSubtests.Calculation,
                            Radio = result.SelectedSubtests.Radio
                        }
                        : null,
                    SyncMetadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(timestamp, timestamp)
                };

                documents.Add(unified.ToFirestoreDictionary());
            }

            return documents;
        }

        /// <summary>
        /// One document per stored rear cockpit result. The training mode is converted to its wire
        /// string, which ParseRcTrainingMode reads back on merge.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> BuildRcUploadAsync()
        {
            var documents = new List<Dictionary<string, object>>();
            var service = new RCSDataService();
            var results = await service.LoadResultsAsync().ConfigureAwait(false);

            foreach (var result in results)
            {
                var timestamp = result.DateTaken;
                var unified = new UnifiedRearCockpitData
                {
                    DocumentId = ProgressSyncModelHelpers.CanonicalSimulatorDocumentId(result.TestUuid),
                    TestUUID = result.TestUuid,
                    DateTaken = timestamp,
                    TimeOnTGTPercentageInteger = result.TimeOnTGTPercentageInteger,
                    TimeUsed = result.TimeUsed,
                    TrainingMode = ProgressSyncModelHelpers.RcTrainingModeWireValue(result.TrainingMode),
                    TargetBiasRudder = result.TargetBiasRudder,
                    TargetBiasMain = result.TargetBiasMain,
                    TargetBiasDifference = result.TargetBiasDifference,
                    FullModeData = ProgressSyncModelHelpers.ToUnifiedFullModeData(result.FullModeData),
                    SyncMetadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(timestamp, timestamp)
                };

                documents.Add(unified.ToFirestoreDictionary());
            }

            return documents;
        }

        /// <summary>
        /// The service is disposed when the method returns, after the per-session target queries
        /// have run.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> BuildUavUploadAsync()
        {
            var documents = new List<Dictionary<string, object>>();
            using var service = new UAVDataService();
            var sessions = await service.GetAllTestResultsAsync().ConfigureAwait(false);

            foreach (var session in sessions)
            {
                // Sessions whose id is not a GUID are skipped, since the GUID serves as both the
                // document id and each target's test UUID.
                if (!Guid.TryParse(session.TestSessionId, out var sessionGuid))
                {
                    continue;
                }

                // Targets are loaded with one query per session.
                var targets = await service.GetTargetDataForSessionAsync(session.TestSessionId).ConfigureAwait(false);
                var timestamp = session.CompletedAt;
                // Target enum fields are stored as strings locally. ParseEnumInt turns them into
                // ints, and an empty or unknown name becomes 0.
                var unified = new UnifiedUAVSession
                {
                    DocumentId = ProgressSyncModelHelpers.CanonicalSimulatorDocumentId(sessionGuid),
                    SessionUUID = sessionGuid,
                    DateTaken = timestamp,
                    SyncMetadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(timestamp, timestamp),
                    Targets = targets.Select(target => new UnifiedUAVTarget
                    {
                        TestUUID = sessionGuid,
                        DateTaken = target.Timestamp,
                        CorrectTarget = target.IsCorrect,
                        ReactionTime = target.ReactionTime,
                        Offset = ParseEnumInt<AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.Offset>(target.Offset),
                        AircraftDirection = ParseEnumInt<AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.AircraftDirection>(target.AircraftDirection),
                        RequestedTarget = ParseEnumInt<AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.RequestedTarget>(target.RequestedTarget)
                    }).ToList()
                };

                documents.Add(unified.ToFirestoreDictionary());
            }

            return documents;
        }

        /// <summary>
        /// Maps one local completed test to the cloud model. Full AFOQT tests use "fullAFOQT" as
        /// both subject key and test type, and get no subject flags.
        /// </summary>
        private UnifiedAcademicTest BuildUnifiedAcademicTest(CompletedTestData test)
        {
            var subjectKey = test.IsFullAFOQT
                ? "fullAFOQT"
                : ProgressSyncModelHelpers.AcademicSubjectKey(test.Subject);
            var testType = test.IsFullAFOQT
                ? "fullAFOQT"
                : ProgressSyncModelHelpers.AcademicTestTypeName(test.Subject);

            // Block counting, instrument comprehension and table reading report the number
            // answered as the total; every other subject reports TotalQuestions.
            int questionsTotal;
            switch (test.Subject)
            {
                case TestSubject.BlockCounting:
                case TestSubject.InstrumentComprehension:
                case TestSubject.TableReading:
                    questionsTotal = test.QuestionsAnswered;
                    break;
                default:
                    questionsTotal = test.TotalQuestions;
                    break;
            }

            // The document id is the uppercase UUID joined to the subject key. This gives the same
            // UUID distinct ids per subject, for example a UUID followed by "_fullAFOQT". Each
            // difficulty total is the sum of its correct and incorrect counts, and empty hash
            // lists are sent as null.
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
                CorrectlyAnsweredQuestionHashes = test.CorrectlyAnsweredQuestionHashes?.Count > 0
                    ? new List<string>(test.CorrectlyAnsweredQuestionHashes)
                    : null,
                IncorrectlyAnsweredQuestionHashes = test.IncorrectlyAnsweredQuestionHashes?.Count > 0
                    ? new List<string>(test.IncorrectlyAnsweredQuestionHashes)
                    : null,
                SyncMetadata = ProgressSyncModelHelpers.CreateWindowsSyncMetadata(test.DateTaken, test.DateTaken)
            };

            // Subject flags are applied only to single-subject tests.
            if (!test.IsFullAFOQT)
            {
                ProgressSyncModelHelpers.ApplyAcademicSubjectFlags(unified, test.Subject);
            }

            return unified;
        }

        /// <summary>
        /// The merge only adds records that are missing locally. The flag stays raised across all
        /// five category merges and is lowered in finally, even if one of them throws.
        /// </summary>
        private async Task PullCloudProgressIntoLocalAsync(JsonElement snapshot)
        {
            if (_dependencies != null)
            {
                await _dependencies.Merge(snapshot);
                return;
            }

            _isApplyingRemoteMerge = true;
            try
            {
                // Local-first snapshot rule: remote only fills gaps; never overwrite local-winning fields.
                await MergeCategorySafelyAsync(CategorySyllabus, () => MergeRemoteSyllabusAsync(snapshot)).ConfigureAwait(false);
                // The merges run in a fixed order, each isolated so that one category's failure
                // does not stop the rest.
                await MergeCategorySafelyAsync(CategoryAcademicTests, () => MergeRemoteAcademicAsync(snapshot)).ConfigureAwait(false);
                await MergeCategorySafelyAsync(CategoryMts, () => MergeRemoteMtsAsync(snapshot)).ConfigureAwait(false);
                await MergeCategorySafelyAsync(CategoryRc, () => MergeRemoteRcAsync(snapshot)).ConfigureAwait(false);
                await MergeCategorySafelyAsync(CategoryUav, () => MergeRemoteUavAsync(snapshot)).ConfigureAwait(false);
            }
            finally
            {
                _isApplyingRemoteMerge = false;
            }
        }

        /// <summary>
        /// Exceptions are swallowed. A category that fails to merge is not retried until the next
        /// pull.
        /// </summary>
        private static async Task MergeCategorySafelyAsync(string category, Func<Task> merge)
        {
            try
            {
                await merge().ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A remote completion is mapped back to a local lesson through the lowercased cloud
        /// subject and the normalized title. If a title is reused within a subject, the later
        /// lesson wins the key.
        /// </summary>
        private async Task MergeRemoteSyllabusAsync(JsonElement snapshot)
        {
            if (!TryGetArray(snapshot, CategorySyllabus, out var array))
            {
                return;
            }

            await SyllabusDataService.Instance.InitializeAsync().ConfigureAwait(false);

            var reverse = new Dictionary<(string Subject, string Id), (string TrackId, string LessonId)>();
            foreach (var track in SyllabusDataService.Instance.GetAllTracks())
            {
                var subject = ProgressSyncModelHelpers.ToCloudSyllabusSubject(track.TrackId);
                foreach (var lesson in track.Lessons)
                {
                    reverse[(subject.ToLowerInvariant(), ProgressSyncModelHelpers.NormalizedLessonId(lesson.Title))]
                        = (track.TrackId, lesson.LessonId);
                }
            }

            foreach (var doc in array.EnumerateArray())
            {
                if (doc.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // Only documents with a truthy "completed" value are applied; incomplete remote
                // entries never undo local progress.
                if (!ReadBool(doc, "completed"))
                {
                    continue;
                }

                var subject = ReadString(doc, "subject");
                var lessonTitle = ReadString(doc, "lessonTitle");
                var id = ReadString(doc, "id");
                if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(lessonTitle))
                {
                    continue;
                }

                // The remote id is tried first. When no lesson matches it, the normalized remote
                // title is tried, which handles ids built from a different title form.
                var normalizedId = !string.IsNullOrWhiteSpace(id)
                    ? id
                    : ProgressSyncModelHelpers.NormalizedLessonId(lessonTitle);

                if (!reverse.TryGetValue((subject.ToLowerInvariant(), normalizedId), out var local)
                    && !reverse.TryGetValue(
                        (subject.ToLowerInvariant(), ProgressSyncModelHelpers.NormalizedLessonId(lessonTitle)),
                        out local))
                {
                    continue;
                }

                var existing = await UserProgressService.Instance.GetLessonProgressAsync(local.TrackId, local.LessonId).ConfigureAwait(false);
                // An existing local completion wins, and its completion time is kept.
                if (existing.IsCompleted)
                {
                    continue; // local already has completion
                }

                // A missing or unreadable completion time becomes the current UTC time.
                var completedAt = ReadDateTime(doc, "completedAt") ?? DateTime.UtcNow;
                await UserProgressService.Instance.SetLessonCompletedAsync(local.TrackId, local.LessonId, completedAt).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Local and remote tests are matched on the UUID in "N" format (32 hex digits) plus the
        /// subject name. A remote test is added only if that key is absent.
        /// </summary>
        private async Task MergeRemoteAcademicAsync(JsonElement snapshot)
        {
            if (!TryGetArray(snapshot, CategoryAcademicTests, out var array))
            {
                return;
            }

            var service = new StandardTestDataService();
            var local = await service.LoadCompletedTestsAsync().ConfigureAwait(false);
            var existingKeys = new HashSet<string>(
                local.Select(t => $"{t.TestUUID:N}:{t.Subject}"),
                StringComparer.OrdinalIgnoreCase);

            foreach (var doc in array.EnumerateArray())
            {
                if (doc.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var testUuid = ReadGuid(doc, "testUUID");
                if (testUuid == null)
                {
                    continue;
                }

                // Documents whose subject cannot be resolved to an academic subject are skipped.
                var subject = ResolveAcademicSubjectFromRemote(doc);
                if (subject == null)
                {
                    continue;
                }

                var key = $"{testUuid.Value:N}:{subject.Value}";
                if (existingKeys.Contains(key))
                {
                    continue;
                }

                // Remote times are read as UTC and stored as local time. A missing date becomes
                // the current time.
                var dateTaken = ReadDateTime(doc, "dateTaken") ?? DateTime.UtcNow;
                var completed = new CompletedTestData
                {
                    TestUUID = testUuid.Value,
                    Subject = subject.Value,
                    DateTaken = dateTaken.ToLocalTime(),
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
                    SelectedSubjects = new List<string> { subject.Value.ToString() }
                };

                ApplyLocalCompletedTestFlags(completed, subject.Value);
                await service.SaveTestResultAsync(completed).ConfigureAwait(false);
                // Adding the key stops duplicate entries within the same remote array from being
                // saved twice.
                existingKeys.Add(key);
            }
        }

        /// <summary>
        /// Adds MTS results whose UUID is absent locally, compared in "N" format.
        /// </summary>
        private async Task MergeRemoteMtsAsync(JsonElement snapshot)
        {
            if (!TryGetArray(snapshot, CategoryMts, out var array))
            {
                return;
            }

            var service = new MTSDataService();
            var local = await service.LoadResultsAsync().ConfigureAwait(false);
            var existingIds = new HashSet<string>(local.Select(r => r.TestUuid.ToString("N")), StringComparer.OrdinalIgnoreCase);

            foreach (var doc in array.EnumerateArray())
            {
                if (doc.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var testUuid = ReadGuid(doc, "testUUID");
                if (testUuid == null || existingIds.Contains(testUuid.Value.ToString("N")))
                {
                    continue;
                }

                // Simulator time is read from "totalSimulatorTime", falling back to "timeUsed" and
                // then 0.
                var timeUsed = ReadIntNullable(doc, "totalSimulatorTime") ?? ReadIntNullable(doc, "timeUsed") ?? 0;
                AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models.MTSSelectedSubtests? selectedSubtests = null;
                if (doc.TryGetProperty("selectedSubtests", out var subtests) && subtests.ValueKind == JsonValueKind.Object)
                {
                    selectedSubtests = new AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models.MTSSelectedSubtests
                    {
                        Memorization = ReadBool(subtests, "memorization"),
                        Gauge = ReadBool(subtests, "gauge"),
                        Calculation = ReadBool(subtests, "calculation"),
                        Radio = ReadBool(subtests, "radio")
                    };
                }

                // Without a selectedSubtests object, a default subtests instance is stored instead
                // of null.
                var result = new AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models.MTSSessionResult
                {
                    TestUuid = testUuid.Value,
                    DateTaken = ReadDateTime(doc, "dateTaken") ?? DateTime.UtcNow,
                    MemorizationScore = ReadInt(doc, "memorizationScore"),
                    GaugeScore = ReadInt(doc, "gaugeScore"),
                    CalculationScore = ReadInt(doc, "calculationScore"),
                    RadioScore = ReadInt(doc, "radioScore"),
                    TotalSimulatorTime = timeUsed,
                    SelectedSubtests = selectedSubtests ?? new AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models.MTSSelectedSubtests()
                };

                await service.SaveResultAsync(result).ConfigureAwait(false);
                existingIds.Add(testUuid.Value.ToString("N"));
            }
        }

        /// <summary>
        /// Adds rear cockpit results missing locally. ControllerType is set to Keyboard for every
        /// merged record, and the full mode data is kept only when all three sections parse.
        /// </summary>
        private async Task MergeRemoteRcAsync(JsonElement snapshot)
        {
            if (!TryGetArray(snapshot, CategoryRc, out var array))
            {
                return;
            }

            var service = new RCSDataService();
            var local = await service.LoadResultsAsync().ConfigureAwait(false);
            var existingIds = new HashSet<string>(local.Select(r => r.TestUuid.ToString("N")), StringComparer.OrdinalIgnoreCase);

            foreach (var doc in array.EnumerateArray())
            {
                if (doc.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var testUuid = ReadGuid(doc, "testUUID");
                if (testUuid == null || existingIds.Contains(testUuid.Value.ToString("N")))
                {
                    continue;
                }

                var result = new AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCSGameData
                {
                    TestUuid = testUuid.Value,
                    DateTaken = ReadDateTime(doc, "dateTaken") ?? DateTime.UtcNow,
                    TrainingMode = ParseRcTrainingMode(ReadString(doc, "trainingMode")),
                    ControllerType = AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCSControllerType.Keyboard,
                    TimeOnTGTPercentageInteger = ReadInt(doc, "timeOnTGTPercentageInteger"),
                    TimeUsed = ReadInt(doc, "timeUsed"),
                    TargetBiasRudder = ReadIntNullable(doc, "targetBiasRudder"),
                    TargetBiasMain = ReadIntNullable(doc, "targetBiasMain"),
                    TargetBiasDifference = ReadIntNullable(doc, "targetBiasDifference"),
                    FullModeData = ParseFullModeData(doc)
                };

                await service.SaveResultAsync(result).ConfigureAwait(false);
                existingIds.Add(testUuid.Value.ToString("N"));
            }
        }

        /// <summary>
        /// Rebuilds a local UAV session with its targets from a remote document keyed by
        /// "sessionUUID".
        /// </summary>
        private async Task MergeRemoteUavAsync(JsonElement snapshot)
        {
            if (!TryGetArray(snapshot, CategoryUav, out var array))
            {
                return;
            }

            using var service = new UAVDataService();
            var localSessions = await service.GetAllTestResultsAsync().ConfigureAwait(false);
            // Local ids are lowercased to match the lowercase hyphenated form that Guid.ToString
            // produces for remote UUIDs.
            var existingSessionIds = new HashSet<string>(
                localSessions.Select(s => (s.TestSessionId ?? string.Empty).ToLowerInvariant()),
                StringComparer.OrdinalIgnoreCase);

            foreach (var doc in array.EnumerateArray())
            {
                if (doc.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var sessionUuid = ReadGuid(doc, "sessionUUID");
                if (sessionUuid == null)
                {
                    continue;
                }

                var sessionId = sessionUuid.Value.ToString();
                if (existingSessionIds.Contains(sessionId.ToLowerInvariant()))
                {
                    continue;
                }

                var completedAt = ReadDateTime(doc, "dateTaken") ?? DateTime.UtcNow;
                var targets = new List<AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.TargetData>();
                if (doc.TryGetProperty("targets", out var targetsElement) && targetsElement.ValueKind == JsonValueKind.Array)
                {
                    // The question number counts only object entries and starts at 1, so skipped
                    // non-object items leave no gaps.
                    var index = 0;
                    foreach (var target in targetsElement.EnumerateArray())
                    {
                        if (target.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }

                        index++;
                        targets.Add(new AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.TargetData
                        {
                            Id = Guid.NewGuid(),
                            TestSessionId = sessionUuid.Value,
                            QuestionNumber = index,
                            AircraftDirection = (AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.AircraftDirection)ReadInt(target, "aircraftDirection"),
                            RequestedTarget = (AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.RequestedTarget)ReadInt(target, "requestedTarget"),
                            Offset = (AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.Offset)ReadInt(target, "offset"),
                            IsCorrect = ReadBool(target, "correctTarget"),
                            Timestamp = ReadDateTime(target, "dateTaken") ?? completedAt,
                            ReactionTime = ReadDouble(target, "reactionTime"),
                            UserId = string.Empty,
                            DeviceInfo = string.Empty,
                            AppVersion = string.Empty
                        });
                    }
                }

                // Sessions with no usable targets are skipped. This also keeps Min and Max from
                // running on an empty list, which would throw.
                if (targets.Count == 0)
                {
                    continue;
                }

                // Totals come from the rebuilt targets: the count, the number correct, the
                // correct-only average reaction time, and the fastest and slowest times. Duration
                // is stored as 0.
                var result = new AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.UAVTestResult
                {
                    TestSessionId = sessionUuid.Value,
                    TotalQuestions = targets.Count,
                    CorrectAnswers = targets.Count(t => t.IsCorrect),
                    AverageReactionTime = AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.UAVTestResult.CalculateAverageReactionTimeForCorrectTargets(targets),
                    FastestReactionTime = targets.Min(t => t.ReactionTime),
                    SlowestReactionTime = targets.Max(t => t.ReactionTime),
                    CompletedAt = completedAt.ToLocalTime(),
                    TotalDuration = 0
                };

                await service.SaveTestResultAsync(result, targets).ConfigureAwait(false);
                existingSessionIds.Add(sessionId.ToLowerInvariant());
            }
        }

        /// <summary>
        /// Maps (track, lesson) to title. A duplicate pair keeps the last title seen.
        /// </summary>
        private static Dictionary<(string TrackId, string LessonId), string> BuildLessonTitleLookup()
        {
            var lookup = new Dictionary<(string, string), string>();
            foreach (var track in SyllabusDataService.Instance.GetAllTracks())
            {
                foreach (var lesson in track.Lessons)
                {
                    lookup[(track.TrackId, lesson.LessonId)] = lesson.Title;
                }
            }
            return lookup;
        }

        /// <summary>
        /// The ten subjects counted as academic, both for upload filtering and for the testType
        /// fallback on merge.
        /// </summary>
        private static bool IsAcademicSubject(TestSubject subject)
        {
            switch (subject)
            {
                case TestSubject.MathKnowledge:
                case TestSubject.ArithmeticReasoning:
                case TestSubject.WordKnowledge:
                case TestSubject.VerbalAnalogies:
                case TestSubject.ReadingComprehension:
                case TestSubject.TableReading:
                case TestSubject.PhysicalScience:
                case TestSubject.AviationInformation:
                case TestSubject.InstrumentComprehension:
                case TestSubject.BlockCounting:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The first true flag wins, in the order listed, using the flag names exactly as the
        /// remote documents spell them. Otherwise a case-insensitive testType naming an academic
        /// subject is accepted; anything else yields null.
        /// </summary>
        private static TestSubject? ResolveAcademicSubjectFromRemote(JsonElement doc)
        {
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

            var testType = ReadString(doc, "testType");
            if (!string.IsNullOrWhiteSpace(testType) && Enum.TryParse<TestSubject>(testType, ignoreCase: true, out var parsed)
                && IsAcademicSubject(parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>
        /// Sets the local category flags for a merged test. Table reading counts as both a reading
        /// test and a table reading test.
        /// </summary>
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

        /// <summary>
        /// Matching ignores case and surrounding spaces. Null, empty or unknown values fall back to
        /// ATT.
        /// </summary>
        private static AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCTrainingMode ParseRcTrainingMode(string wireValue)
        {
            return (wireValue ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "att" => AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCTrainingMode.ATT,
                "htt" => AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCTrainingMode.HTT,
                "combo" => AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCTrainingMode.Combo,
                "full" => AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCTrainingMode.Full,
                _ => AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCTrainingMode.ATT
            };
        }

        /// <summary>
        /// Returns null unless the htt, att and combo sections are all objects, so a partial remote
        /// record never yields partial full mode data.
        /// </summary>
        private static AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCSFullModeData? ParseFullModeData(JsonElement doc)
        {
            if (!doc.TryGetProperty("fullModeData", out var full) || full.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var http = ParseFullModeSection(full, "httSection");
            var att = ParseFullModeSection(full, "attSection");
            var combo = ParseFullModeSection(full, "comboSection");
            if (http == null || att == null || combo == null)
            {
                return null;
            }

            var breaks = new List<double>();
            if (full.TryGetProperty("breakDurations", out var breakArray) && breakArray.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in breakArray.EnumerateArray())
                {
                    // Break entries that are neither numbers nor numeric strings are kept as 0, so
                    // the list keeps its length.
                    breaks.Add(ReadFlexibleDouble(item));
                }
            }

            return new AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCSFullModeData
            {
                HttSection = http,
                AttSection = att,
                ComboSection = combo,
                TotalTimeUsed = ReadInt(full, "totalTimeUsed"),
                BreakDurations = breaks,
                OverallPassed = ReadBool(full, "overallPassed")
            };
        }

        private static AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCSFullModeSectionResult? ParseFullModeSection(JsonElement parent, string key)
        {
            if (!parent.TryGetProperty(key, out var section) || section.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var tgtPct = ReadInt(section, "timeOnTGTPercentageInteger");
            // When the percentage reads as 0 and a "score" property exists, the score is used
            // instead.
            if (tgtPct == 0 && section.TryGetProperty("score", out _))
            {
                tgtPct = ReadInt(section, "score");
            }

            return new AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCSFullModeSectionResult
            {
                TimeOnTGTPercentageInteger = tgtPct,
                TimeUsed = ReadInt(section, "timeUsed"),
                Passed = ReadBool(section, "passed"),
                TargetBiasRudder = ReadIntNullable(section, "targetBiasRudder"),
                TargetBiasMain = ReadIntNullable(section, "targetBiasMain"),
                TargetBiasDifference = ReadIntNullable(section, "targetBiasDifference")
            };
        }

        /// <summary>
        /// Accepts a JSON number or a numeric string; anything else becomes 0.
        /// </summary>
        private static double ReadFlexibleDouble(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
            {
                return number;
            }

            if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), out var parsed))
            {
                return parsed;
            }

            return 0d;
        }

        /// <summary>
        /// Enum.TryParse accepts member names in any case and also numeric strings, so "3" yields
        /// 3. Blank or unknown text yields 0.
        /// </summary>
        private static int ParseEnumInt<TEnum>(string? raw) where TEnum : struct, Enum
        {
            if (!string.IsNullOrWhiteSpace(raw) && Enum.TryParse<TEnum>(raw, ignoreCase: true, out var parsed))
            {
                return Convert.ToInt32(parsed, CultureInfo.InvariantCulture);
            }

            return 0;
        }

        /// <summary>
        /// Succeeds only when the snapshot is an object and the named property is an array; absent
        /// or malformed categories are skipped by the merges.
        /// </summary>
        private static bool TryGetArray(JsonElement snapshot, string property, out JsonElement array)
        {
            array = default;
            if (snapshot.ValueKind == JsonValueKind.Object
                && snapshot.TryGetProperty(property, out var value)
                && value.ValueKind == JsonValueKind.Array)
            {
                array = value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Missing keys, non-string values and JSON null all read as an empty string.
        /// </summary>
        private static string ReadString(JsonElement doc, string key)
        {
            if (doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString() ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// True, a nonzero number, or a string that parses as true (in any case) read as true;
        /// everything else, including a missing key, reads as false.
        /// </summary>
        private static bool ReadBool(JsonElement doc, string key)
        {
            if (doc.ValueKind != JsonValueKind.Object || !doc.TryGetProperty(key, out var value))
            {
                return false;
            }

            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => value.TryGetDouble(out var number) && number != 0,
                JsonValueKind.String => bool.TryParse(value.GetString(), out var parsed) && parsed,
                _ => false
            };
        }

        /// <summary>
        /// A missing or unreadable value becomes 0. Callers that need to tell absence apart use
        /// ReadIntNullable.
        /// </summary>
        private static int ReadInt(JsonElement doc, string key)
        {
            return ReadIntNullable(doc, key) ?? 0;
        }

        /// <summary>
        /// Numbers and invariant-culture numeric strings are rounded to the nearest even at
        /// midpoints, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        private static int? ReadIntNullable(JsonElement doc, string key)
        {
            if (doc.ValueKind != JsonValueKind.Object || !doc.TryGetProperty(key, out var value))
            {
                return null;
            }

            switch (value.ValueKind)
            {
                case JsonValueKind.Number when value.TryGetDouble(out var number):
                    return (int)Math.Round(number);
                case JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed):
                    return (int)Math.Round(parsed);
            }

            return null;
        }

        /// <summary>
        /// Same sources as ReadIntNullable but unrounded; a missing or unreadable value gives 0.
        /// </summary>
        private static double ReadDouble(JsonElement doc, string key)
        {
            if (doc.ValueKind != JsonValueKind.Object || !doc.TryGetProperty(key, out var value))
            {
                return 0d;
            }

            return value.ValueKind switch
            {
                JsonValueKind.Number when value.TryGetDouble(out var number) => number,
                JsonValueKind.String when double.TryParse(value.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) => parsed,
                _ => 0d
            };
        }

        /// <summary>
        /// A blank or non-GUID string yields null, which makes the merges skip the document.
        /// </summary>
        private static Guid? ReadGuid(JsonElement doc, string key)
        {
            return Guid.TryParse(ReadString(doc, key), out var guid) ? guid : null;
        }

        /// <summary>
        /// Strings without an offset are taken as UTC. Numbers of magnitude at least 1e11 are read
        /// as Unix milliseconds, those at least 1e9 as Unix seconds, and smaller ones as null. For
        /// example, 1700000000 is read as seconds and 1700000000000 as milliseconds.
        /// </summary>
        private static DateTime? ReadDateTime(JsonElement doc, string key)
        {
            if (doc.ValueKind != JsonValueKind.Object || !doc.TryGetProperty(key, out var value))
            {
                return null;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                if (string.IsNullOrWhiteSpace(text))
                {
                    return null;
                }

                if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal, out var parsed))
                {
                    return parsed.UtcDateTime;
                }
                return null;
            }

            if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var numeric))
            {
                var magnitude = Math.Abs(numeric);
                if (magnitude >= 1e11)
                {
                    return DateTimeOffset.FromUnixTimeMilliseconds((long)numeric).UtcDateTime;
                }

                if (magnitude >= 1e9)
                {
                    return DateTimeOffset.FromUnixTimeSeconds((long)numeric).UtcDateTime;
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// Keeps only non-empty strings and returns null when none remain, matching the builder,
        /// which sends null for empty hash lists.
        /// </summary>
        private static List<string>? ReadStringList(JsonElement doc, string key)
        {
            if (doc.ValueKind != JsonValueKind.Object
                || !doc.TryGetProperty(key, out var value)
                || value.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var list = new List<string>();
            foreach (var item in value.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    var s = item.GetString();
                    if (!string.IsNullOrEmpty(s))
                    {
                        list.Add(s);
                    }
                }
            }

            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// UI notification failures are swallowed, so they cannot interrupt a sync.
        /// </summary>
        private static void NotifyUiProgressChanged()
        {
            try
            {
                App.NotifyUserProgressDataChanged();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Revisions are not persisted, so restored categories get fresh ones from the counter.
        /// Unknown names are dropped, and read errors leave the set empty.
        /// </summary>
        private void LoadPendingCategories()
        {
            try
            {
                if (LoadSettings().TryGetValue(PendingCategoriesKey, out var raw) && !string.IsNullOrWhiteSpace(raw))
                {
                    lock (_pendingLock)
                    {
                        foreach (var category in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        {
                            if (AllCategories.Contains(category, StringComparer.OrdinalIgnoreCase))
                            {
                                _pendingCategories.Add(category);
                                _pendingRevisions[category] = ++_nextPendingRevision;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every caller shown holds _pendingLock. The whole settings file is reloaded and
        /// rewritten, so other keys such as the migration flag are kept.
        /// </summary>
        private void PersistPendingCategories()
        {
            try
            {
                var settings = LoadSettings();
                settings[PendingCategoriesKey] = string.Join(",", _pendingCategories);
                SaveSettings(settings);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Any value other than "true", including a missing key or a read failure, counts as not
        /// migrated.
        /// </summary>
        private bool IsLocalMigrationCompleted()
        {
            try
            {
                return LoadSettings().TryGetValue(LocalMigratedKey, out var raw)
                    && string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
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
            }
        }

        /// <summary>
        /// Creates the folder under local application data if needed on every call, so reads and
        /// writes never fail on a missing directory.
        /// </summary>
        private static string SettingsFilePath()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AFOQTTBASPrep");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "progress_sync_settings.json");
        }

        /// <summary>
        /// With dependencies, the shared dictionary itself is returned, so the caller's edits land
        /// in it directly and SaveSettings has nothing left to do. A missing or unreadable file
        /// yields an empty dictionary.
        /// </summary>
        private Dictionary<string, string> LoadSettings()
        {
            if (_dependencies != null)
            {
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
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                       ?? new Dictionary<string, string>(StringComparer.Ordinal);
            }
            catch
            {
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Overwrites the whole file with the serialized dictionary; callers load, change one key,
        /// then save.
        /// </summary>
        private void SaveSettings(Dictionary<string, string> settings)
        {
            if (_dependencies != null)
            {
                return;
            }

            var path = SettingsFilePath();
            var json = JsonSerializer.Serialize(settings);
            File.WriteAllText(path, json);
        }
    }
}
