/*
 * Runs a signed-in account's timed test run from start to finish, keeping local storage, a run
 * engine and a server sync path in step. Store, Engine and Sender are built lazily and share one
 * data root. BeginRun or ContinueRun publishes a record as ActiveRecord. BeginLegAsync,
 * SaveLegRowAsync and CompleteLegAsync then move each leg's saved row into the engine, and Kick
 * drains the sender's outbox in the background. A row the engine could not record is kept in
 * memory and on disk, so later sweeps, closes and clears can still find it. Sessions are pulled
 * page by page with stored cursors and a backoff timer, and an account change cancels drains and
 * resets pull state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services.FullAfoqtRun;
using AFOQTTBASPrep.ViewModels.Tests.TBAS;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using SQLite;

namespace AFOQTTBASPrep.Services.TBASRun;

public static class TbasRunHost
{
    /// <summary>
    /// Endpoint name that PostAsync appends to the normalized functions origin, with a single slash
    /// between them.
    /// </summary>
    public const string FunctionName = "fullTestSessionSync";

    /// <summary>
    /// One-shot timer that calls Kick again after a drain asked to retry later. It is replaced
    /// under SyncGate on every schedule, so at most one retry is pending.
    /// </summary>
    private static Timer? retryTimer;
    /// <summary>
    /// One-shot timer for a backed-off session pull. It is cleared on success, on a final status,
    /// on an account change and by StopPullTimer.
    /// </summary>
    private static Timer? pullRetryTimer;
    /// <summary>
    /// Owner seen at the last auth event or at launch. OnAuthStateChanged compares against it to
    /// tell a real account switch from a repeated notification.
    /// </summary>
    private static string? lastOwner;
    /// <summary>
    /// Owner whose session pull was deferred by backoff or failed and is still owed. OnForeground
    /// retries the pull only when this matches the current owner.
    /// </summary>
    private static string? pullOwedFor;
    /// <summary>
    /// Retry-After from the last non-200 page, in ticks, or 0 when none was given.
    /// PullSessionsForOwnerAsync reads it and zeroes it in one atomic exchange when it computes the
    /// next delay.
    /// </summary>
    private static long pullRetryAfterTicks;
    /// <summary>
    /// Owner whose last pull ended on a final status. IsSessionPullStopped reports it, and it is
    /// cleared when a new pull actually starts for that owner.
    /// </summary>
    private static string? pullStoppedFor;
    /// <summary>
    /// Counts pulls that actually started, not those deferred by backoff. It is incremented
    /// atomically.
    /// </summary>
    internal static int PullsStarted;
    /// <summary>
    /// Set to 1 when handing a session to FullAfoqtRunHost throws during a pull. PullAllPagesAsync
    /// resets it before the walk and swaps it out afterwards, which turns an otherwise good walk
    /// into a failure.
    /// </summary>
    private static int afoqtMergeFailed;

    // The next pull cursor per owner, and whether membership was still pending when that walk began.
    private static readonly Dictionary<string, (string Cursor, bool Attested)> PullCursors = new(StringComparer.Ordinal);

    /// <summary>
    /// One fetched page. Status 200 means Body may be used, and RetryAfter is the server's
    /// requested delay, if any.
    /// </summary>
    internal readonly record struct TbasSessionPage(int Status, JsonElement? Body, TimeSpan? RetryAfter);

    /// <summary>Walks the cursor pages for one owner, resuming from the stored cursor when it still applies.
    /// Stops when the owner changes, a fetch or merge fails, or a cursor repeats; the stored cursor advances
    /// only after its page has been merged.</summary>
    internal static async Task<(bool Ok, int Status)> PullPagesAsync(
        string owner,
        Func<string?, Task<TbasSessionPage>> fetchPage,
        Func<bool> stillOwner,
        Action<JsonObject> merge,
        Func<bool> membershipPending)
    {
        // A membership check that throws counts as pending. A fresh walk then marks its cursors as
        // attested, which is the case that keeps them reusable later.
        bool pending;
        try { pending = membershipPending(); }
        catch (Exception) { pending = true; }
        bool attested;
        string? cursor;
        lock (PullCursors)
        {
            // A saved cursor is reused when it was stored by a walk that began while membership
            // was pending, or when membership is settled now. Example: a cursor saved with
            // Attested false, while membership is pending again, is dropped and the walk restarts
            // from the first page.
            if (PullCursors.TryGetValue(owner, out var saved) && (saved.Attested || !pending))
            {
                cursor = saved.Cursor;
                attested = saved.Attested;
            }
            else
            {
                PullCursors.Remove(owner);
                cursor = null;
                // A fresh walk records the pending state it began with. Every cursor it stores
                // carries that flag.
                attested = pending;
            }
        }
        // Canonical cursors seen in this walk, seeded with the resume cursor. A server that hands
        // back the starting position ends the walk as a repeat.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (cursor is not null) seen.Add(cursor);
        for (;;)
        {
            // The owner is checked before each fetch and before each item. A sign-out or account
            // switch mid-walk then stops merging into the wrong account, with status 0, which is
            // not a final status.
            if (!stillOwner()) return (false, 0);
            var page = await fetchPage(cursor).ConfigureAwait(false);
            if (page.Status != 200)
            {
                // The page's retry delay is handed to the caller's backoff through a shared field.
                // Zero means the page gave none.
                Volatile.Write(ref pullRetryAfterTicks, page.RetryAfter?.Ticks ?? 0);
                return (false, page.Status);
            }
            // A 200 page whose body is not an object, or has no session array, fails with status
            // 0. The caller then backs off and retries instead of stopping for good.
            if (page.Body is not { ValueKind: JsonValueKind.Object } body) return (false, 0);
            if (!body.TryGetProperty("fullTestSessions", out var list) || list.ValueKind != JsonValueKind.Array) return (false, 0);
            foreach (var item in list.EnumerateArray())
            {
                if (!stillOwner()) return (false, 0);
                // Each item is reparsed into a mutable JsonObject for merging. Array items that
                // are not objects are skipped without failing the page.
                if (JsonNode.Parse(item.GetRawText()) is not JsonObject map) continue;
                // A throwing merge ends the walk before the cursor advances, so the next walk
                // fetches this page again.
                try { merge(map); }
                catch (Exception) { return (false, 0); }
            }
            // No next cursor object means this was the last page. The stored cursor is removed, so
            // the next walk starts from the beginning.
            if (!body.TryGetProperty("fullTestSessionsCursor", out var next) || next.ValueKind != JsonValueKind.Object)
            {
                lock (PullCursors) PullCursors.Remove(owner);
                return (true, 200);
            }
            // The cursor is round-tripped by the server; two different textual spellings of the same
            // position must not defeat the no-repeats rule, so compare its canonical form.
            var canonical = TbasCanonicalJson.Canonicalize(JsonNode.Parse(next.GetRawText())!.AsObject());
            // A repeated cursor forgets the stored one and fails, so a server stuck on one
            // position cannot keep the loop running.
            if (!seen.Add(canonical))
            {
                lock (PullCursors) PullCursors.Remove(owner);
                return (false, 0);
            }
            cursor = canonical;
            // The cursor is stored only after every item of its page merged. fetchPage
            // deserializes this canonical text back into a dictionary for the next request.
            lock (PullCursors) PullCursors[owner] = (cursor, attested);
        }
    }

    /// <summary>
    /// Built on first use with DataRoot as it is at that moment. The engine and the sender both
    /// wrap this same store.
    /// </summary>
    public static TbasRunStore Store => LazyStore.Value;

    public static TbasRunEngine Engine => LazyEngine.Value;

    public static TbasSessionSender Sender => LazySender.Value;

    /// <summary>
    /// Falls back to "0" when the version service throws, so callers always get a string.
    /// </summary>
    public static string AppVersion
    {
        get
        {
            try { return AppVersionService.Instance.GetCurrentAppVersion(); }
            catch (Exception) { return "0"; }
        }
    }

    /// <summary>
    /// The current uid only when signed in with email and the uid is not blank, otherwise null.
    /// Most entry points return early on null.
    /// </summary>
    public static string? SignedInOwner
    {
        get
        {
            if (!AuthService.Instance.IsSignedInWithEmail || string.IsNullOrWhiteSpace(AuthService.Instance.CurrentUid)) return null;
            return AuthService.Instance.CurrentUid;
        }
    }

    /// <summary>
    /// The run open in this process. Open sets it, and CloseActiveRun or ReleaseActiveRun clears
    /// it; it is read and written without a lock.
    /// </summary>
    public static TbasRunRecord? ActiveRecord { get; private set; }

    /// <summary>
    /// Effective MTS profile converted from the active record's snapshot, kept in step with
    /// ActiveRecord.
    /// </summary>
    public static MTSEffectiveProfile? ActiveMtsProfile { get; private set; }

    public static GateResult CheckAtTap() => Gate(SignedInOwner, EntitlementService.Instance.HasFullAccess);

    /// <summary>
    /// Sign-in is checked before access. A signed-out user without full access therefore gets
    /// NeedsSignIn, not NeedsFullAccess.
    /// </summary>
    internal static GateResult Gate(string? signedInOwner, bool hasFullAccess)
    {
        if (string.IsNullOrWhiteSpace(signedInOwner)) return GateResult.NeedsSignIn;
        if (!hasFullAccess) return GateResult.NeedsFullAccess;
        return GateResult.Allowed;
    }

    public static bool StartVisible => Sender.Switch.StartVisible;

    /// <summary>
    /// Returns null when signed out or when a run is already open. Otherwise it captures the
    /// current MTS profile as a snapshot stored with the run, lets the engine create the record,
    /// opens it and kicks a drain. Any exception yields null with nothing published as active.
    /// </summary>
    public static TbasRunRecord? BeginRun()
    {
        var owner = SignedInOwner;
        if (owner is null) return null;
        if (ActiveRecord is not null) return null;
        try
        {
            var channel = IsTestChannel() ? "test" : "live";
            var snapshot = TbasMtsSnapshotAdapter.Capture(MTSProfileStore.Instance.Snapshot(), channel, DateTime.UtcNow);
            var record = Engine.BeginRun(owner, snapshot, "tests");
            Open(record);
            Kick();
            return record;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Reuses the local record, or adopts a remote run only when no local record exists and the
    /// remote copy is compatible. It rejects states other than paused or inProgress, incompatible
    /// records, and a different run already open.
    /// </summary>
    public static TbasRunRecord? ContinueRun(string runId)
    {
        var owner = SignedInOwner;
        if (owner is null) return null;
        TbasRunRecord? record;
        try
        {
            record = Store.LoadRecord(owner, runId);
            if (record is null)
            {
                var remote = Engine.RemoteRuns(owner).FirstOrDefault(r => r.RunId == runId);
                if (remote is null || IncompatibilityReason(remote) is not null) return null;
                record = Engine.AdoptRemote(owner, runId);
            }
        }
        catch (Exception) { return null; }
        if (record is null || record.State is not ("paused" or "inProgress")) return null;
        if (IncompatibilityReason(record) is not null) return null;
        if (ActiveRecord is not null && ActiveRecord.RunId != record.RunId) return null;
        // The run is marked open before MarkContinued. If that throws, the open mark is cleared,
        // unless this same run is already active, so the open mark of the active run is kept.
        Engine.MarkOpen(record);
        try
        {
            Engine.MarkContinued(record);
        }
        catch (Exception)
        {
            if (ActiveRecord?.RunId != record.RunId) Engine.ClearOpen(record.RunId);
            return null;
        }
        // MarkContinued can change the record, so it is checked again. Example: with every leg
        // done, NextIndex equals ComponentCount and the call returns null instead of opening a
        // finished run.
        if (record.State is not ("paused" or "inProgress") || record.NextIndex >= TbasRunContract.ComponentCount)
        {
            if (ActiveRecord?.RunId != record.RunId) Engine.ClearOpen(record.RunId);
            return null;
        }
        Open(record);
        return record;
    }

    /// <summary>
    /// "local" when the run's local outbox still holds a start op, otherwise "cloud". An unreadable
    /// outbox also counts as local.
    /// </summary>
    public static string ResumeSource(TbasRunRecord record)
    {
        try
        {
            var outbox = Store.LoadOutbox(record.OwnerUid, record.RunId);
            return outbox is not null && outbox.Ops.Any(o => o.OpName == "start") ? "local" : "cloud";
        }
        catch (Exception) { return "local"; }
    }

    /// <summary>
    /// Null means compatible. The engine's reason wins; when it has none, the stored MTS snapshot
    /// must still convert to an effective profile, or the reason is "mts_profile".
    /// </summary>
    public static string? IncompatibilityReason(TbasRunRecord record)
    {
        var reason = TbasRunEngine.IncompatibilityReason(record, TbasMtsSnapshotAdapter.ProfileAccepted);
        if (reason is null)
        {
            if (TbasMtsSnapshotAdapter.ToEffectiveProfile(record.MtsProfileSnapshot) is not null) return null;
            reason = "mts_profile";
        }
        return reason;
    }

    /// <summary>
    /// Marks the run open in the engine before publishing it and its profile as active.
    /// </summary>
    private static void Open(TbasRunRecord record)
    {
        Engine.MarkOpen(record);
        ActiveRecord = record;
        ActiveMtsProfile = TbasMtsSnapshotAdapter.ToEffectiveProfile(record.MtsProfileSnapshot);
    }

    /// <summary>
    /// Returns null when no run is open. If the leg's reserved attempt already has a saved local
    /// row and the leg is not completed, that row's payload is rebuilt so the engine can record it.
    /// afterFailedSave skips the rebuild and passes false to the engine's last argument.
    /// </summary>
    public static async Task<TbasLegStart?> BeginLegAsync(TbasRunLegKind kind, bool afterFailedSave = false)
    {
        var record = ActiveRecord;
        if (record is null) return null;
        try
        {
            // Saved row ids are read up front, so the callbacks handed to the engine below stay
            // synchronous.
            var existing = await TbasLegPayloadBuilder.SavedRowIdsAsync(kind).ConfigureAwait(false);
            JsonObject? savedPayload = null;
            var reserved = record.Legs[(int)kind].AttemptId;
            if (!afterFailedSave && !record.Legs[(int)kind].IsCompleted
                && Guid.TryParse(reserved, out var reservedId) && existing.Contains(reservedId))
            {
                // A rebuild that throws leaves savedPayload null, and the engine then gets no
                // payload for the reserved attempt.
                try { savedPayload = await TbasLegPayloadBuilder.BuildFromSavedRowAsync(kind, reserved).ConfigureAwait(false); }
                catch (Exception) { }
            }
            // After the awaits the open run or the account may have changed. The leg is then
            // abandoned rather than begun on a stale record.
            if (!ReferenceEquals(ActiveRecord, record) || !string.Equals(SignedInOwner, record.OwnerUid, StringComparison.Ordinal))
                return null;
            // The first callback answers whether an attempt has a row, either saved locally or
            // kept unrecorded. The second returns the rebuilt payload only for the reserved
            // attempt id.
            var start = Engine.BeginLeg(record, kind,
                id => (Guid.TryParse(id, out var rowId) && existing.Contains(rowId)) || IsUnrecorded(record.OwnerUid, id),
                id => savedPayload is not null && TbasRunContract.SameId(id, reserved) ? savedPayload : null,
                !afterFailedSave);
            // When the engine reports the row as already saved, the kept copy of that attempt is
            // dropped and a drain is kicked.
            if (start.RowAlreadySaved)
            {
                ForgetUnrecorded(record.OwnerUid, start.Context.AttemptId);
                Kick();
            }
            return start;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Production wiring: the lock is AuthService's local data write for the captured account
    /// snapshot, and the hand-off is RecordSavedLegAsync.
    /// </summary>
    internal static Task<bool> SaveLegRowAsync(TbasLegContext? leg, AccountSessionTracker.Snapshot owner, Func<Task<bool>> saveRow)
        => SaveLegRowCoreAsync(leg, write => AuthService.Instance.WriteLocalDataAsync(owner, write), saveRow, RecordSavedLegAsync);

    /// <summary>Saves the row under the local data lock, then hands the leg to the engine; a failed hand-off
    /// is noted so the clear can secure it later.</summary>
    internal static Task<bool> SaveLegRowCoreAsync(
        TbasLegContext? leg,
        Func<Func<Task<bool>>, Task<bool>> underLocalDataLock,
        Func<Task<bool>> saveRow,
        Func<TbasLegContext, Task<bool>> recordLeg)
        => TrackLegSaveAsync(leg, () => underLocalDataLock(async () =>
        {
            // A failed row save returns false, with no hand-off and nothing noted.
            if (!await saveRow().ConfigureAwait(false)) return false;
            if (leg is not null)
            {
                bool recorded;
                // A hand-off that throws or returns false still yields true, because the row
                // itself saved. The leg is noted, so SecureUnrecordedLegsBeforeClearAsync can keep
                // it before a clear.
                try { recorded = await recordLeg(leg).ConfigureAwait(false); }
                catch (Exception) { recorded = false; }
                if (!recorded) NoteHandOffMissing(leg);
            }
            return true;
        }));

    /// <summary>
    /// A leg that already has a kept row is not noted, since that row covers it. The Unrecorded
    /// lock guards both dictionaries.
    /// </summary>
    private static void NoteHandOffMissing(TbasLegContext leg)
    {
        lock (Unrecorded)
        {
            if (!Unrecorded.ContainsKey(leg.AttemptId)) HandOffMissing[leg.AttemptId] = leg;
        }
    }

    /// <summary>
    /// Returns false when no saved row can be rebuilt, and keeps nothing in that case.
    /// </summary>
    internal static async Task<bool> RecordSavedLegAsync(TbasLegContext leg)
    {
        var payload = await TbasLegPayloadBuilder.BuildFromSavedRowAsync(leg.Kind, leg.AttemptId).ConfigureAwait(false);
        if (payload is null) return false;
        return RecordLeg(leg, payload);
    }

    /// <summary>
    /// Commits through the engine against the current ActiveRecord, which may be null. On failure
    /// the payload is kept in memory and, if the write succeeds, on disk. On success every kept row
    /// of this run's leg slot is dropped and a drain is kicked.
    /// </summary>
    internal static bool RecordLeg(TbasLegContext leg, JsonObject payload)
    {
        bool committed;
        try { committed = Engine.CommitSavedLeg(leg, payload, ActiveRecord); }
        catch (Exception) { committed = false; }
        if (!committed)
        {
            RememberUnrecorded(leg, payload);
            return false;
        }
        ForgetUnrecordedOfLeg(leg);
        Kick();
        return true;
    }

    /// <summary>
    /// Only for the open run that belongs to both the leg's owner and the signed-in account. An
    /// already recorded leg just kicks and returns true.
    /// </summary>
    public static async Task<bool> CompleteLegAsync(TbasLegContext leg)
    {
        var record = ActiveRecord;
        if (!IsOpenFor(record, leg)) return false;
        try
        {
            if (IsRecorded(leg))
            {
                Kick();
                return true;
            }
            // A kept, quarantined or unreadable attempt returns false here rather than being
            // committed twice; sweeps handle those.
            if (IsUnrecorded(leg.OwnerUid, leg.AttemptId)) return false;
            var payload = await TbasLegPayloadBuilder.BuildFromSavedRowAsync(leg.Kind, leg.AttemptId).ConfigureAwait(false);
            if (payload is null) return false;
            // Checked again after the await, for the same reason as in BeginLegAsync.
            if (!IsOpenFor(record, leg) || !ReferenceEquals(ActiveRecord, record)) return false;
            return RecordLeg(leg, payload);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// True only when the stored record's slot for this kind is completed, has a payload and the
    /// same attempt id. A missing record or slot is false, and store exceptions propagate.
    /// </summary>
    internal static bool IsRecorded(TbasLegContext leg)
    {
        var recorded = Store.LoadRecord(leg.OwnerUid, leg.RunId)?.Legs.ElementAtOrDefault((int)leg.Kind);
        return recorded is not null && recorded.IsCompleted && recorded.Payload is not null
            && TbasRunContract.SameId(recorded.AttemptId, leg.AttemptId);
    }

    /// <summary>
    /// Active state is cleared first, so later calls see no open run even if the engine close
    /// throws. The close may use only this run's kept rows. The background step sweeps only if the
    /// same account is still signed in, and it always kicks.
    /// </summary>
    public static void CloseActiveRun()
    {
        var record = ActiveRecord;
        ActiveRecord = null;
        ActiveMtsProfile = null;
        if (record is null) return;
        try { Engine.CloseRun(record, null, CloseSavedRowLookup(record.OwnerUid, record.RunId)); }
        catch (Exception) { }
        var owner = record.OwnerUid;
        _ = Task.Run(async () =>
        {
            try
            {
                if (string.Equals(SignedInOwner, owner, StringComparison.Ordinal))
                    await SweepAsync(owner).ConfigureAwait(false);
            }
            catch (Exception) { }
            Kick();
        });
    }

    /// <summary>
    /// Clears active state without closing the run. It returns the engine's released record, or the
    /// record that was active when the engine returns null or throws.
    /// </summary>
    public static TbasRunRecord? ReleaseActiveRun()
    {
        var record = ActiveRecord;
        ActiveRecord = null;
        ActiveMtsProfile = null;
        try { return Engine.ReleaseOpenRun() ?? record; }
        catch (Exception) { return record; }
    }

    /// <summary>
    /// Lists local paused and completed runs, plus inProgress runs that are not the open one and
    /// have at least one completed leg. Remote paused and completed runs are added only when no
    /// local record has the same id. A remote failure returns local runs only; a local failure
    /// returns an empty list.
    /// </summary>
    public static List<TbasRunRecord> LoadVisibleRuns()
    {
        var owner = SignedInOwner;
        if (owner is null) return new List<TbasRunRecord>();
        try
        {
            var local = Store.LoadRecords(owner).Where(r => r.State is "paused" or "completed"
                || (r.State == "inProgress" && r.RunId != ActiveRecord?.RunId && r.CompletedLegCount > 0)).ToList();
            List<TbasRunRecord> remote;
            try
            {
                remote = Engine.RemoteRuns(owner).Where(r => r.State is "paused" or "completed"
                    && !local.Any(l => l.RunId == r.RunId)).ToList();
            }
            catch (Exception) { remote = new List<TbasRunRecord>(); }
            return local.Concat(remote).ToList();
        }
        catch (Exception) { return new List<TbasRunRecord>(); }
    }

    /// <summary>
    /// The run id is upper-cased invariantly before the store lookup.
    /// </summary>
    public static TbasRunRecord? LoadOwnRecord(string runId)
    {
        var owner = SignedInOwner;
        if (owner is null || string.IsNullOrWhiteSpace(runId)) return null;
        try { return Store.LoadRecord(owner, runId.ToUpperInvariant()); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Subscribes to auth changes, then prepares the signed-in owner in the background. lastOwner
    /// is set under SyncGate, so the next auth event is compared against it.
    /// </summary>
    public static void OnLaunch()
    {
        AuthService.Instance.AuthStateChanged += OnAuthStateChanged;
        _ = Task.Run(async () =>
        {
            try
            {
                lock (SyncGate) lastOwner = SignedInOwner;
                var owner = lastOwner;
                if (owner is not null) await PrepareOwnerAsync(owner, false).ConfigureAwait(false);
            }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// Refreshes sender config and kicks both hosts' drains. It retries the session pull only when
    /// a pull is owed to this owner, and that retry still honours backoff.
    /// </summary>
    public static void OnForeground()
    {
        var owner = SignedInOwner;
        if (owner is null) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await Sender.RefreshConfigAsync(default).ConfigureAwait(false);
                Kick();
                FullAfoqtRunHost.Kick();
                if (string.Equals(Volatile.Read(ref pullOwedFor), owner, StringComparison.Ordinal))
                    await PullSessionsForOwnerAsync(owner).ConfigureAwait(false);
            }
            catch (Exception) { }
        });
    }

    public static Task<bool> OnRemoteRunsChangedAsync(string owner) => PullSessionsForOwnerAsync(owner);

    /// <summary>
    /// Asks ProgressSyncManager for a remote pull tagged "full_run_rows". Failures are swallowed.
    /// </summary>
    public static void RequestWinnerRows() => RequestRowPull();

    private static void RequestRowPull()
    {
        try { ProgressSyncManager.Instance.RequestRemotePull("full_run_rows"); }
        catch (Exception) { }
    }

    /// <summary>
    /// On a real owner change, including sign-out, it swaps the drain token source, clears owed or
    /// stopped pull state and drops the pull timer under SyncGate. The old source is cancelled
    /// outside the lock, which stops drains running for the previous account. Only a newly
    /// signed-in account is then prepared.
    /// </summary>
    private static void OnAuthStateChanged()
    {
        var owner = SignedInOwner;
        string? previous;
        CancellationTokenSource? cancel = null;
        lock (SyncGate)
        {
            previous = lastOwner;
            lastOwner = owner;
            if (!string.Equals(previous, owner, StringComparison.Ordinal))
            {
                cancel = drainCancel;
                drainCancel = new CancellationTokenSource();
                pullOwedFor = null;
                pullStoppedFor = null;
                pullRetryTimer?.Dispose();
                pullRetryTimer = null;
            }
        }
        try { cancel?.Cancel(); }
        catch (ObjectDisposedException) { }
        if (owner is null || string.Equals(previous, owner, StringComparison.Ordinal)) return;
        _ = Task.Run(() => PrepareOwnerAsync(owner, true));
    }

    /// <summary>
    /// The order is import legacy runs, sweep, unblock the sender, refresh config, kick, notify
    /// FullAfoqtRunHost, then pull. An exception skips every remaining step silently.
    /// </summary>
    private static async Task PrepareOwnerAsync(string owner, bool afterSignIn)
    {
        try
        {
            ImportLegacyRunsOnce(owner);
            await SweepAsync(owner).ConfigureAwait(false);
            Sender.ClearBlockedForRetry(owner, afterSignIn);
            await Sender.RefreshConfigAsync(default).ConfigureAwait(false);
            Kick();
            FullAfoqtRunHost.OnOwnerPrepared(owner, afterSignIn);
            await PullSessionsForOwnerAsync(owner).ConfigureAwait(false);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The engine's open stamp is taken before rows are read. In-flight attempt ids are gathered
    /// both before and after the read, so a save that starts during the read is also treated as
    /// unknown.
    /// </summary>
    internal static async Task SweepAsync(string owner, TimeSpan? saveWait = null)
    {
        await WaitForLegSavesAsync(owner, saveWait ?? TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        var stamp = Engine.OpenStamp;
        var saving = InFlightAttemptIds(owner);
        var rows = await ReadSweepRowsAsync(Engine.PendingReservations(owner), TbasLegPayloadBuilder.SavedRowIdsAsync,
            TbasLegPayloadBuilder.BuildFromSavedRowAsync).ConfigureAwait(false);
        saving.UnionWith(InFlightAttemptIds(owner));
        // Lookup layers, innermost first: rows read by this sweep; a kept row when the read gave
        // null or threw; and a throw instead of null for an attempt still saving.
        Engine.LaunchSweep(owner, UnknownWhileSaving(saving, WithUnrecordedRows(owner, rows)), stamp);
        PruneRecordedUnrecorded(owner);
    }

    /// <summary>A missing row whose save is still in flight is unknown, not absent.</summary>
    internal static Func<TbasRunLegKind, string, JsonObject?> UnknownWhileSaving(
        IReadOnlySet<string> saving, Func<TbasRunLegKind, string, JsonObject?> lookup)
        => (kind, attemptId) =>
        {
            var row = lookup(kind, attemptId);
            if (row is not null) return row;
            // Null becomes an exception only for an attempt whose save is in flight, so the lookup
            // reports it as unknown instead of absent.
            if (!saving.Contains(attemptId)) return null;
            throw new System.IO.IOException("the save of " + attemptId + " is still landing");
        };

    internal static Func<TbasRunLegKind, string, JsonObject?> WithUnrecordedRows(
        string owner, Func<TbasRunLegKind, string, JsonObject?> read)
        => (kind, attemptId) =>
        {
            JsonObject? row;
            // A failed read falls back to this account's kept row. With no kept row it throws an
            // IOException, so the row stays unknown rather than missing.
            try { row = read(kind, attemptId); }
            catch (Exception)
            {
                return UnrecordedRowOfOwner(owner, kind, attemptId)
                    ?? throw new System.IO.IOException("saved row of " + attemptId + " unreadable or not read");
            }
            // No saved row still checks the kept rows. UnrecordedRowOfOwner itself throws when the
            // kept legs cannot be read.
            return row ?? UnrecordedRowOfOwner(owner, kind, attemptId);
        };

    /// <summary>Reads the saved rows of every pending reservation up front; the returned lookup throws for a
    /// row that could not be read or was not part of this sweep.</summary>
    internal static async Task<Func<TbasRunLegKind, string, JsonObject?>> ReadSweepRowsAsync(
        IEnumerable<(TbasRunLegKind Kind, string AttemptId)> pending,
        Func<TbasRunLegKind, Task<HashSet<Guid>>> savedRowIds,
        Func<TbasRunLegKind, string, Task<JsonObject?>> buildPayload)
    {
        // rows maps a key to a payload, or to null for no saved row. unreadable holds keys whose
        // read failed. savedIds caches each kind's id set, with null when reading it failed.
        var rows = new Dictionary<string, JsonObject?>(StringComparer.Ordinal);
        var unreadable = new HashSet<string>(StringComparer.Ordinal);
        var savedIds = new Dictionary<TbasRunLegKind, HashSet<Guid>?>();
        foreach (var (kind, attemptId) in pending)
        {
            var key = SweepRowKey(kind, attemptId);
            try
            {
                if (!savedIds.TryGetValue(kind, out var ids))
                {
                    // A failed id read is cached as null, so every pending attempt of that kind is
                    // marked unreadable without another read.
                    try { ids = await savedRowIds(kind).ConfigureAwait(false); }
                    catch (Exception) { ids = null; }
                    savedIds[kind] = ids;
                }
                if (ids is null) throw new System.IO.IOException($"saved {kind} rows unreadable");
                // An attempt id that does not parse as a Guid, or is absent from the set, is
                // stored as null for no row. A payload build that throws marks the key unreadable.
                rows[key] = Guid.TryParse(attemptId, out var rowId) && ids.Contains(rowId)
                    ? await buildPayload(kind, attemptId).ConfigureAwait(false)
                    : null;
            }
            catch (Exception) { unreadable.Add(key); }
        }
        // Keys are built by SweepRowKey, which upper-cases the attempt id. Example: kind value 2
        // with "ab-1" gives "2:AB-1", so lookups match regardless of case.
        return (kind, attemptId) =>
        {
            var key = SweepRowKey(kind, attemptId);
            if (unreadable.Contains(key)) throw new System.IO.IOException("saved row unreadable");
            if (!rows.TryGetValue(key, out var row))
                throw new System.IO.IOException($"saved {kind} row of {attemptId} was not read by this sweep");
            return row;
        };
    }

    /// <summary>
    /// Returns true at once when signed out. It waits 3 s for leg saves, sweeps without waiting
    /// again and builds a saved-row check. It then waits for both senders' acknowledgements with
    /// the rest of the budget. Example: timeout 10 s with 4 s spent leaves 6 s, and 9.5 s spent is
    /// raised to 1 s.
    /// </summary>
    public static async Task<bool> WaitForRunOpsAsync(TimeSpan timeout)
    {
        var owner = SignedInOwner;
        if (owner is null) return true;
        try
        {
            var started = DateTime.UtcNow;
            var savesLanded = await WaitForLegSavesAsync(owner, TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            // A failing sweep does not stop the wait for acknowledgements.
            try { await SweepAsync(owner, TimeSpan.Zero).ConfigureAwait(false); }
            catch (Exception) { }
            var savedRowCheck = await SavedRowCheckAsync(owner).ConfigureAwait(false);
            var remaining = timeout - (DateTime.UtcNow - started);
            if (remaining < TimeSpan.FromSeconds(1)) remaining = TimeSpan.FromSeconds(1);
            var tbasWait = Sender.WaitForAcknowledgedAsync(owner, remaining, null, default, savedRowCheck);
            var fullWait = FullAfoqtRunHost.WaitForAcknowledgedAsync(owner, remaining);
            await Task.WhenAll(tbasWait, fullWait).ConfigureAwait(false);
            // True only when both senders acknowledged and the leg saves finished within their 3
            // s.
            return tbasWait.Result && fullWait.Result && savesLanded;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Whether an attempt id has a saved or kept row; answers yes to everything when either set
    /// cannot be read.</summary>
    internal static async Task<Func<string, bool>> SavedRowCheckAsync(string owner)
    {
        HashSet<string> unrecorded;
        // Kept ids are matched case-insensitively. Any read failure makes the check answer yes for
        // every id.
        try { unrecorded = new HashSet<string>(UnrecordedIds(owner), StringComparer.OrdinalIgnoreCase); }
        catch (Exception) { return _ => true; }
        var saved = new HashSet<Guid>();
        try
        {
            foreach (var kind in new[] { TbasRunLegKind.Uav, TbasRunLegKind.Mts, TbasRunLegKind.Rc })
                saved.UnionWith(await TbasLegPayloadBuilder.SavedRowIdsAsync(kind).ConfigureAwait(false));
        }
        catch (Exception) { return _ => true; }
        // Saved rows are compared as parsed Guids, so differences in case or formatting do not
        // matter.
        return id => unrecorded.Contains(id) || (Guid.TryParse(id, out var rowId) && saved.Contains(rowId));
    }

    /// <summary>
    /// Memory is dropped before the store deletes the account's data; a store failure is swallowed.
    /// </summary>
    public static void DeleteOwner(string ownerUid)
    {
        DiscardUnrecordedOfOwner(ownerUid);
        try { Store.DeleteOwner(ownerUid); }
        catch (Exception) { }
    }

    /// <summary>
    /// Token of the current drain source. It is replaced on every account change, so older tokens
    /// end up cancelled.
    /// </summary>
    internal static CancellationToken DrainToken
    {
        get
        {
            lock (SyncGate) return drainCancel.Token;
        }
    }

    /// <summary>
    /// Owner and token are captured now, so a drain begun before an account switch is cancelled by
    /// it. A RetryLater result schedules a retry after the sender's delay. Any other exception
    /// retries after 30 s, and cancellation schedules nothing.
    /// </summary>
    public static void Kick()
    {
        var owner = SignedInOwner;
        if (owner is null) return;
        CancellationToken token;
        lock (SyncGate) token = drainCancel.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                if (await Sender.DrainAsync(owner, token).ConfigureAwait(false) == TbasDrainResult.RetryLater)
                    ScheduleRetry(Sender.RetryDelayRemaining);
            }
            catch (OperationCanceledException) { }
            catch (Exception) { ScheduleRetry(TimeSpan.FromSeconds(30)); }
        });
    }

    /// <summary>
    /// Each call replaces the previous timer. The delay is floored at 1 s; for example 200 ms
    /// becomes 1 s.
    /// </summary>
    private static void ScheduleRetry(TimeSpan delay)
    {
        lock (SyncGate)
        {
            retryTimer?.Dispose();
            retryTimer = new Timer(_ => Kick(), null,
                delay < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Returns status 0 with no body when the network is disabled by the environment variable or
    /// the origin is not allowed. It does the same when the captured session uid, the signed-in
    /// owner or the token's account differs from ownerUid, so no request goes out under another
    /// account. A 408 reply is also reported as 0.
    /// </summary>
    internal static async Task<TbasHttpReply> PostAsync(string body, string idToken, string ownerUid, CancellationToken cancellationToken)
    {
        if (FunctionsOriginPolicy.IsFunctionsNetworkDisabled(Environment.GetEnvironmentVariable("AFOQT_TEST_DISABLE_FIREBASE_FUNCTIONS_NETWORK")))
            return new TbasHttpReply(0, null, null);
        if (!FunctionsOriginPolicy.TryNormalizeAllowedOrigin(FirebaseInitializer.FunctionsBaseUrl, false, out var origin))
            return new TbasHttpReply(0, null, null);
        var session = AuthService.Instance.Sessions.Capture();
        if (!string.Equals(session.Uid, ownerUid, StringComparison.Ordinal)
            || !string.Equals(SignedInOwner, ownerUid, StringComparison.Ordinal)
            || !AccountSessionTracker.TokenMatchesAccount(idToken, ownerUid))
            return new TbasHttpReply(0, null, null);
        var response = await WindowsFunctionsGatewayService.Instance
            .SendJsonAsync(origin.TrimEnd('/') + "/" + FunctionName, body, idToken, cancellationToken).ConfigureAwait(false);
        return new TbasHttpReply(response.StatusCode == 408 ? 0 : response.StatusCode, response.RawJson, response.RetryAfter);
    }

    /// <summary>
    /// Public entry point. It honours backoff, unlike the timer's call.
    /// </summary>
    public static Task<bool> PullSessionsForOwnerAsync(string owner) => PullSessionsForOwnerAsync(owner, false);

    internal static bool HasPullTimer
    {
        get
        {
            lock (SyncGate) return pullRetryTimer is not null;
        }
    }

    /// <summary>
    /// Clears the timer and the owed pull. The stopped flag and the backoff state stay.
    /// </summary>
    internal static void StopPullTimer()
    {
        lock (SyncGate)
        {
            pullRetryTimer?.Dispose();
            pullRetryTimer = null;
            pullOwedFor = null;
        }
    }

    /// <summary>
    /// Three outcomes: success clears the timer, the debt and the backoff; a final status marks the
    /// owner stopped and clears backoff; anything else schedules a backed-off retry.
    /// </summary>
    private static async Task<bool> PullSessionsForOwnerAsync(string owner, bool fromBackoffTimer)
    {
        if (!fromBackoffTimer)
        {
            // During backoff the pull is only owed. An existing timer keeps its due time, because
            // a new one is created only when none exists.
            var wait = PullBackoff.Remaining(owner);
            if (wait > TimeSpan.Zero)
            {
                lock (SyncGate)
                {
                    pullOwedFor = owner;
                    pullRetryTimer ??= NewPullTimer(owner, wait);
                }
                return false;
            }
        }
        lock (SyncGate)
        {
            if (string.Equals(pullStoppedFor, owner, StringComparison.Ordinal)) pullStoppedFor = null;
        }
        Interlocked.Increment(ref PullsStarted);
        var status = 0;
        bool ok;
        try { (ok, status) = await PullAllPagesAsync(owner).ConfigureAwait(false); }
        catch (Exception) { ok = false; }
        // After an account switch the result is dropped without touching pull state, which
        // OnAuthStateChanged has already reset.
        if (!string.Equals(SignedInOwner, owner, StringComparison.Ordinal)) return false;
        // A walk counts as successful only once membership is confirmed as well.
        if (ok) ok = await ConfirmMembershipAfterPullAsync(Store, owner, AllSavedRowIdsAsync).ConfigureAwait(false);
        if (!string.Equals(SignedInOwner, owner, StringComparison.Ordinal)) return false;
        if (ok)
        {
            lock (SyncGate)
            {
                pullOwedFor = null;
                pullRetryTimer?.Dispose();
                pullRetryTimer = null;
            }
            PullBackoff.Clear(owner);
            return true;
        }
        if (IsFinalPullStatus(status))
        {
            lock (SyncGate)
            {
                pullOwedFor = null;
                pullStoppedFor = owner;
                pullRetryTimer?.Dispose();
                pullRetryTimer = null;
            }
            PullBackoff.Clear(owner);
            return false;
        }
        // The Retry-After is consumed and zeroed, and passed to backoff only when positive. Zero
        // lets the backoff choose its own delay.
        var retryAfter = TimeSpan.FromTicks(Interlocked.Exchange(ref pullRetryAfterTicks, 0));
        var delay = PullBackoff.Failed(owner, retryAfter > TimeSpan.Zero ? retryAfter : (TimeSpan?)null);
        lock (SyncGate)
        {
            pullOwedFor = owner;
            pullRetryTimer?.Dispose();
            pullRetryTimer = NewPullTimer(owner, delay);
        }
        return false;
    }

    /// <summary>
    /// The timer is created disarmed and armed afterwards, so the callback always sees the variable
    /// assigned. The callback clears the field only while it still refers to this timer, so a
    /// replacement survives. It pulls with the backoff check bypassed, and only for the same
    /// signed-in owner.
    /// </summary>
    private static Timer NewPullTimer(string owner, TimeSpan due)
    {
        Timer? timer = null;
        timer = new Timer(_ =>
        {
            lock (SyncGate)
            {
                if (ReferenceEquals(pullRetryTimer, timer)) pullRetryTimer = null;
            }
            timer?.Dispose();
            if (string.Equals(SignedInOwner, owner, StringComparison.Ordinal))
                _ = PullSessionsForOwnerAsync(owner, true);
        }, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        timer.Change(due, Timeout.InfiniteTimeSpan);
        return timer;
    }

    /// <summary>
    /// Saved rows are reconciled first when the store has a row scan pending, then membership is
    /// confirmed. True only when membership is no longer pending; any exception returns false.
    /// </summary>
    internal static async Task<bool> ConfirmMembershipAfterPullAsync(TbasRunStore store, string owner, Func<Task<List<string>>> savedRowIds)
    {
        try
        {
            if (store.IsRowScanPending(owner))
                store.ReconcileSavedRows(owner, await savedRowIds().ConfigureAwait(false));
            store.ConfirmMembership(owner);
            return !store.IsMembershipPending(owner);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Only 400, 401 and 403 stop retrying. Other statuses, including 0, lead to backoff.
    /// </summary>
    internal static bool IsFinalPullStatus(int status) => status is 400 or 401 or 403;

    public static bool IsSessionPullStopped(string owner)
    {
        lock (SyncGate) return string.Equals(pullStoppedFor, owner, StringComparison.Ordinal);
    }

    /// <summary>
    /// Ids of the Uav, Mts and Rc kinds, formatted as hyphenated "D" strings. Read failures
    /// propagate to the caller's catch.
    /// </summary>
    private static async Task<List<string>> AllSavedRowIdsAsync()
    {
        var ids = new List<string>();
        foreach (var kind in new[] { TbasRunLegKind.Uav, TbasRunLegKind.Mts, TbasRunLegKind.Rc })
        {
            var saved = await TbasLegPayloadBuilder.SavedRowIdsAsync(kind).ConfigureAwait(false);
            ids.AddRange(saved.Select(g => g.ToString("D")));
        }
        return ids;
    }

    internal static string? StoredPullCursor(string owner)
    {
        lock (PullCursors) return PullCursors.TryGetValue(owner, out var saved) ? saved.Cursor : null;
    }

    /// <summary>
    /// Clears the stored cursor of every owner.
    /// </summary>
    internal static void ForgetPullCursors()
    {
        lock (PullCursors) PullCursors.Clear();
    }

    /// <summary>
    /// Example: the walk succeeds but one session handed to FullAfoqtRunHost threw, so the result
    /// becomes (false, 0) and the pull is retried with backoff.
    /// </summary>
    private static async Task<(bool Ok, int Status)> PullAllPagesAsync(string owner)
    {
        Interlocked.Exchange(ref afoqtMergeFailed, 0);
        var result = await PullAllPagesCoreAsync(owner).ConfigureAwait(false);
        return result.Ok && Interlocked.Exchange(ref afoqtMergeFailed, 0) != 0 ? (false, 0) : result;
    }

    /// <summary>
    /// The stored cursor text is deserialized back into a dictionary for the request. A failed
    /// response reports its status code with no body.
    /// </summary>
    private static Task<(bool Ok, int Status)> PullAllPagesCoreAsync(string owner)
        => PullPagesAsync(owner,
            async cursor =>
            {
                var request = new Dictionary<string, object?>
                {
                    ["includeFullSessions"] = true,
                    ["fullTestSessionsCursor"] = cursor is null ? null : JsonSerializer.Deserialize<Dictionary<string, object>>(cursor),
                };
                var response = await WindowsFunctionsGatewayService.Instance
                    .PostAsync("windowsGetProgressSnapshot", request, true, CancellationToken.None, owner, false, true).ConfigureAwait(false);
                return new TbasSessionPage(response.IsSuccess ? 200 : response.StatusCode,
                    response.IsSuccess ? response.Payload : null, response.RetryAfter);
            },
            () => string.Equals(SignedInOwner, owner, StringComparison.Ordinal),
            map => MergeByExam(owner, map),
            () => Store.IsMembershipPending(owner));

    /// <summary>
    /// Sessions whose exam is "AFOQT" go to FullAfoqtRunHost. Their failures are flagged rather
    /// than thrown, so the walk goes on. Other sessions go to the engine, where an exception ends
    /// the walk.
    /// </summary>
    private static void MergeByExam(string owner, JsonObject map)
    {
        if (map["exam"] is JsonValue exam && exam.TryGetValue<string>(out var examName) && examName == "AFOQT")
        {
            try { FullAfoqtRunHost.MergeSession(owner, map); }
            catch (Exception) { Interlocked.Exchange(ref afoqtMergeFailed, 1); }
            return;
        }
        Engine.MergeSession(owner, map);
    }

    public static void ImportLegacyRunsOnce(string owner)
    {
        try { ImportLegacyRunsFrom(DatabaseService.Instance.DatabasePath, owner); }
        catch (Exception) { }
    }

    /// <summary>Moves completed runs from the old local table into the run store, backs up the ones that
    /// cannot be imported, and deletes the handled rows. Returns the number of rows deleted.</summary>
    internal static int ImportLegacyRunsFrom(string path, string owner)
    {
        // Returns 0 when the path is blank or missing, or when the legacy table does not exist.
        if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return 0;
        // Initializes the SQLite provider before the connection is opened.
        SQLitePCL.Batteries_V2.Init();
        using var db = new SQLiteConnection(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache, true);
        // Waits up to 3 s on a locked database before a command fails.
        db.BusyTimeout = TimeSpan.FromSeconds(3);
        if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = ?", "FullTbasCompletedRuns") == 0)
            return 0;
        var handled = new List<string>();
        var notImportable = new List<LegacyFullTbasRunRow>();
        // A row whose import throws is left in the table, so a later import tries it again.
        foreach (var row in db.Query<LegacyFullTbasRunRow>("SELECT * FROM FullTbasCompletedRuns"))
        {
            try
            {
                var outcome = Engine.ImportLegacyRunWithOutcome(owner, row.RunSessionId, row.Status,
                    new[] { row.UavSessionId, row.MtsSessionId, row.RcsSessionId }, LegacyMtsSnapshot()).Item1;
                if (outcome == TbasLegacyImportOutcome.NotImportable) notImportable.Add(row);
                else handled.Add(row.RunSessionId);
            }
            catch (Exception) { }
        }
        // Rows that cannot be imported are deleted only after their backup was written. If the
        // backup fails, they stay in the table.
        if (notImportable.Count > 0)
        {
            try
            {
                var backup = new JsonArray(notImportable.Select(r => JsonSerializer.SerializeToNode(r)).ToArray());
                Store.WriteLegacyBackup(backup);
                handled.AddRange(notImportable.Select(r => r.RunSessionId));
            }
            catch (Exception) { }
        }
        var deleted = 0;
        // Returns the total rows deleted across every handled run session id.
        foreach (var runSessionId in handled)
            deleted += db.Execute("DELETE FROM FullTbasCompletedRuns WHERE RunSessionId = ?", runSessionId);
        return deleted;
    }

    /// <summary>
    /// Legacy imports get a snapshot of the built-in MTS profile on the live channel, captured at
    /// import time.
    /// </summary>
    private static JsonObject LegacyMtsSnapshot()
        => TbasMtsSnapshotAdapter.Capture(MTSEffectiveProfile.BuiltIn, "live", DateTime.UtcNow);

    private static bool IsTestChannel() => false;

    /// <summary>The per-install device id, or a fixed fallback when it cannot be read.</summary>
    internal static string SafeDeviceId()
    {
        // Any failure to read or create the install id falls back to "windows".
        try { return UserDocumentService.Instance.GetOrCreateInstallDeviceId(); }
        catch (Exception) { return "windows"; }
    }

    /// <summary>
    /// Guards lastOwner, pullOwedFor, pullStoppedFor, both timers and drainCancel.
    /// </summary>
    private static readonly object SyncGate = new();
    private static readonly Lazy<TbasRunStore> LazyStore = new(() =>
    {
        // The store requires a saved-row scan, and its log messages go to Diag.
        var store = new TbasRunStore(DataRoot) { RequireSavedRowScan = true };
        store.Log += message => Diag.Log(message);
        return store;
    });
    private static readonly Lazy<TbasRunEngine> LazyEngine = new(() =>
    {
        // The engine reads AppVersion through a delegate on each use, while the sender receives
        // the value once at construction.
        var engine = new TbasRunEngine(Store, () => AppVersion);
        engine.Log += message => Diag.Log(message);
        return engine;
    });
    private static readonly Lazy<TbasSessionSender> LazySender = new(() =>
    {
        // The sender posts through PostAsync, gets tokens from AuthService and merges received
        // sessions into the engine. Its last callback reconciles the engine's components for an
        // owner.
        var sender = new TbasSessionSender(Store, PostAsync, force => AuthService.Instance.GetValidIdTokenAsync(force),
            () => SignedInOwner, AppVersion, SafeDeviceId(), (owner, session) => Engine.MergeSession(owner, session),
            null, owner => Engine.ReconcileComponents(owner));
        sender.Log += message => Diag.Log(message);
        // A sent leg's winning session arrived without its rows: ask for a remote row pull.
        sender.WinnerRowsNeeded += _ => RequestRowPull();
        return sender;
    });
    /// <summary>
    /// Replaced on every account change; Kick and DrainToken read it under SyncGate.
    /// </summary>
    private static CancellationTokenSource drainCancel = new();

    /// <summary>
    /// Must be set before Store is first used, since LazyStore reads it only once.
    /// </summary>
    public static string DataRoot { get; internal set; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AFOQTTBASPrep");

    // Saved leg rows the engine has not recorded yet, by attempt id, with whether each also reached disk.
    private static readonly Dictionary<string, (TbasLegContext Leg, JsonObject Row, bool KeptOnDisk)> Unrecorded =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Owners whose kept leg files have been loaded into memory, guarded by the Unrecorded lock.
    /// </summary>
    private static readonly HashSet<string> UnrecordedLoadedOwners = new(StringComparer.Ordinal);

    // Legs whose row was saved but whose hand-off to the engine failed, by attempt id.
    private static readonly Dictionary<string, TbasLegContext> HandOffMissing = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shared backoff state, keyed by owner.
    /// </summary>
    internal static readonly TbasPullBackoff PullBackoff = new(null);

    /// <summary>Loads one owner's readable kept leg files into memory, once per owner per process. False when
    /// they cannot be read.</summary>
    private static bool EnsureUnrecordedLoaded(string ownerUid)
    {
        // The loaded check and the file read are separate steps, so two callers may both load.
        // Entries already in memory are never overwritten.
        lock (Unrecorded)
        {
            if (UnrecordedLoadedOwners.Contains(ownerUid)) return true;
        }
        List<(string RunId, TbasRunLegKind Kind, string AttemptId, JsonObject Row)> loaded;
        try { loaded = Store.LoadReadableUnrecordedLegs(ownerUid); }
        catch (Exception) { return false; }
        lock (Unrecorded)
        {
            foreach (var (runId, kind, attemptId, row) in loaded)
            {
                // A memory entry wins over its file. One written by RememberUnrecorded keeps its
                // own KeptOnDisk value.
                if (!Unrecorded.ContainsKey(attemptId))
                    Unrecorded[attemptId] = (new TbasLegContext(ownerUid, runId, kind, attemptId), row, true);
            }
            UnrecordedLoadedOwners.Add(ownerUid);
        }
        return true;
    }

    /// <summary>
    /// Writes to disk first, then stores a deep clone in memory, so later changes to the caller's
    /// payload do not alter the kept row. The failed hand-off note is cleared because the row now
    /// covers it.
    /// </summary>
    private static void RememberUnrecorded(TbasLegContext leg, JsonObject payload)
    {
        var keptOnDisk = KeepUnrecordedOnDisk(leg, payload);
        lock (Unrecorded)
        {
            Unrecorded[leg.AttemptId] = (leg, payload.DeepClone().AsObject(), keptOnDisk);
            HandOffMissing.Remove(leg.AttemptId);
        }
    }

    private static bool KeepUnrecordedOnDisk(TbasLegContext leg, JsonObject payload)
    {
        try
        {
            Store.SaveUnrecordedLeg(leg.OwnerUid, leg.RunId, leg.Kind, leg.AttemptId, payload);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Memory first, then the file; a file delete failure is ignored.
    /// </summary>
    private static void ForgetUnrecorded(string ownerUid, string attemptId)
    {
        lock (Unrecorded)
        {
            Unrecorded.Remove(attemptId);
            HandOffMissing.Remove(attemptId);
        }
        DropUnrecordedFile(ownerUid, attemptId);
    }

    /// <summary>Deletes the kept file whether or not memory still held the row; failures are ignored.</summary>
    private static void DropUnrecordedFile(string ownerUid, string attemptId)
    {
        try { Store.RemoveUnrecordedLeg(ownerUid, attemptId); }
        catch (Exception) { }
    }

    private static void ForgetUnrecordedOfLeg(TbasLegContext leg)
    {
        // Drop every kept row for this run's leg slot, memory entries and files.
        EnsureUnrecordedLoaded(leg.OwnerUid);
        List<string> dropped;
        lock (Unrecorded)
        {
            dropped = Unrecorded.Where(p => p.Value.Leg.Kind == leg.Kind
                && string.Equals(p.Value.Leg.OwnerUid, leg.OwnerUid, StringComparison.Ordinal)
                && string.Equals(p.Value.Leg.RunId, leg.RunId, StringComparison.Ordinal))
                .Select(p => p.Key).ToList();
            // The exact save-named path drops even if an earlier file-free clear removed its memory row.
            dropped.Add(leg.AttemptId);
        }
        foreach (var id in dropped.Distinct(StringComparer.OrdinalIgnoreCase)) ForgetUnrecorded(leg.OwnerUid, id);
    }

    /// <summary>Attempt ids of quarantined kept leg files, or null when that set cannot be read.</summary>
    private static HashSet<string>? HeldBackIds(string ownerUid)
    {
        try { return Store.QuarantinedUnrecordedAttemptIds(ownerUid); }
        catch (Exception) { return null; }
    }

    private static bool IsUnrecorded(string ownerUid, string attemptId)
    {
        // When the kept legs cannot be fully read, or this one is quarantined, treat it as unrecorded.
        if (!EnsureUnrecordedLoaded(ownerUid)) return true;
        // Matches the attempt id case-insensitively against memory once loading and quarantine
        // checks pass.
        var held = HeldBackIds(ownerUid);
        if (held is null || held.Contains(attemptId)) return true;
        lock (Unrecorded) return Unrecorded.ContainsKey(attemptId);
    }

    /// <summary>The kept row for one attempt of this kind under one account, or null. Throws when the kept
    /// legs cannot be fully read.</summary>
    private static JsonObject? UnrecordedRowOfOwner(string ownerUid, TbasRunLegKind kind, string attemptId)
    {
        // Returns a deep clone, so callers cannot change the kept row.
        RequireUnrecordedLoaded(ownerUid, attemptId);
        lock (Unrecorded)
        {
            return Unrecorded.TryGetValue(attemptId, out var held) && held.Leg.Kind == kind
                && string.Equals(held.Leg.OwnerUid, ownerUid, StringComparison.Ordinal)
                ? held.Row.DeepClone().AsObject() : null;
        }
    }

    /// <summary>Saved-row lookup for closing a run: only this owner's kept rows of that run count, and
    /// anything else throws rather than guess.</summary>
    internal static Func<TbasRunLegKind, string, JsonObject?> CloseSavedRowLookup(string ownerUid, string runId)
        => (kind, attemptId) => UnrecordedRow(ownerUid, runId, kind, attemptId)
            ?? throw new System.IO.IOException("saved row of " + attemptId + " not checked yet");

    /// <summary>Run-scoped form of UnrecordedRowOfOwner: the kept row only when it also belongs to the
    /// given run.</summary>
    private static JsonObject? UnrecordedRow(string ownerUid, string runId, TbasRunLegKind kind, string attemptId)
    {
        RequireUnrecordedLoaded(ownerUid, attemptId);
        lock (Unrecorded)
        {
            return Unrecorded.TryGetValue(attemptId, out var held) && held.Leg.Kind == kind
                && string.Equals(held.Leg.OwnerUid, ownerUid, StringComparison.Ordinal)
                && string.Equals(held.Leg.RunId, runId, StringComparison.Ordinal)
                ? held.Row.DeepClone().AsObject() : null;
        }
    }

    /// <summary>Throws when the kept legs cannot be fully loaded or this attempt's file is quarantined.</summary>
    private static void RequireUnrecordedLoaded(string ownerUid, string attemptId)
    {
        if (!EnsureUnrecordedLoaded(ownerUid))
            throw new System.IO.IOException("kept unrecorded legs unreadable or damaged; saved row of " + attemptId + " unknown");
        var held = HeldBackIds(ownerUid);
        if (held is null || held.Contains(attemptId))
            throw new System.IO.IOException("a kept unrecorded leg named " + attemptId + " is damaged; its saved row is unknown");
    }

    /// <summary>Every attempt id one account keeps unrecorded: memory rows, legs whose hand-off failed, and
    /// quarantined files. Throws when that set cannot be read.</summary>
    private static List<string> UnrecordedIds(string ownerUid)
    {
        // The result may repeat ids across the three sources; SavedRowCheckAsync folds it into a
        // set.
        if (!EnsureUnrecordedLoaded(ownerUid))
            throw new System.IO.IOException("kept unrecorded legs unreadable or damaged");
        var held = HeldBackIds(ownerUid) ?? throw new System.IO.IOException("quarantined kept legs unreadable");
        lock (Unrecorded)
            return Unrecorded.Where(p => string.Equals(p.Value.Leg.OwnerUid, ownerUid, StringComparison.Ordinal))
                .Select(p => p.Key)
                .Concat(HandOffMissing.Where(p => string.Equals(p.Value.OwnerUid, ownerUid, StringComparison.Ordinal)).Select(p => p.Key))
                .Concat(held).ToList();
    }

    /// <summary>Drops kept rows whose leg the run record now holds as completed with the same attempt id.</summary>
    internal static void PruneRecordedUnrecorded(string ownerUid)
    {
        // When the kept legs cannot be read, nothing is pruned.
        if (!EnsureUnrecordedLoaded(ownerUid)) return;
        List<TbasLegContext> candidates;
        lock (Unrecorded)
            candidates = Unrecorded.Values.Where(v => string.Equals(v.Leg.OwnerUid, ownerUid, StringComparison.Ordinal))
                .Select(v => v.Leg).ToList();
        foreach (var leg in candidates)
        {
            // A record that cannot be read leaves the kept row in place.
            try { if (IsRecorded(leg)) ForgetUnrecorded(leg.OwnerUid, leg.AttemptId); }
            catch (Exception) { }
        }
    }

    /// <summary>Before a clear: keeps each leg whose hand-off to the engine failed and that is still not
    /// recorded, and writes memory-only rows to disk. True when every such row is now kept on disk.</summary>
    internal static async Task<bool> SecureUnrecordedLegsBeforeClearAsync(
        Func<TbasRunLegKind, string, Task<JsonObject?>>? buildPayload = null)
    {
        // When no builder is given, the saved-row builder is used.
        buildPayload ??= TbasLegPayloadBuilder.BuildFromSavedRowAsync;
        List<TbasLegContext> handedOff;
        List<(TbasLegContext Leg, JsonObject Payload)> memoryOnly;
        lock (Unrecorded)
        {
            handedOff = HandOffMissing.Values.ToList();
            memoryOnly = Unrecorded.Values.Where(v => !v.KeptOnDisk).Select(v => (v.Leg, v.Row)).ToList();
        }
        var secure = true;
        foreach (var leg in handedOff)
        {
            // A leg already recorded needs nothing kept, so only its note is dropped.
            if (IsRecordedSafely(leg))
            {
                lock (Unrecorded) HandOffMissing.Remove(leg.AttemptId);
                continue;
            }
            JsonObject? payload;
            try { payload = await buildPayload(leg.Kind, leg.AttemptId).ConfigureAwait(false); }
            catch (Exception) { secure = false; continue; }
            // No saved row means there is nothing to keep, so the note is dropped without
            // affecting the result.
            if (payload is null) { lock (Unrecorded) HandOffMissing.Remove(leg.AttemptId); continue; }
            RememberUnrecorded(leg, payload);
            // Secure only if RememberUnrecorded also reached disk.
            lock (Unrecorded) secure &= Unrecorded.TryGetValue(leg.AttemptId, out var held) && held.KeptOnDisk;
        }
        foreach (var (leg, payload) in memoryOnly)
        {
            // A row is marked kept only if it is still in memory, so a row forgotten in the
            // meantime is not brought back.
            if (KeepUnrecordedOnDisk(leg, payload))
            {
                lock (Unrecorded)
                    if (Unrecorded.TryGetValue(leg.AttemptId, out var held))
                        Unrecorded[leg.AttemptId] = (held.Leg, held.Row, true);
                continue;
            }
            secure = false;
        }
        return secure;
    }

    /// <summary>
    /// A read failure counts as not recorded, so the leg is kept rather than dropped.
    /// </summary>
    private static bool IsRecordedSafely(TbasLegContext leg)
    {
        try { return IsRecorded(leg); }
        catch (Exception) { return false; }
    }

    /// <summary>Drops one account's unrecorded rows and failed hand-offs from memory; its kept files are
    /// loaded again on next use.</summary>
    public static void DiscardUnrecordedOfOwner(string ownerUid)
    {
        // Kept files stay on disk. Removing the loaded mark makes the next use read them again.
        lock (Unrecorded)
        {
            foreach (var id in Unrecorded.Where(p => string.Equals(p.Value.Leg.OwnerUid, ownerUid, StringComparison.Ordinal))
                .Select(p => p.Key).ToList()) Unrecorded.Remove(id);
            foreach (var id in HandOffMissing.Where(p => string.Equals(p.Value.OwnerUid, ownerUid, StringComparison.Ordinal))
                .Select(p => p.Key).ToList()) HandOffMissing.Remove(id);
            UnrecordedLoadedOwners.Remove(ownerUid);
        }
    }

    internal static void ForgetUnrecordedMemoryForTests()
    {
        lock (Unrecorded)
        {
            Unrecorded.Clear();
            UnrecordedLoadedOwners.Clear();
            HandOffMissing.Clear();
        }
    }

    /// <summary>Attempt ids of this account's leg saves still in flight.</summary>
    internal static HashSet<string> InFlightAttemptIds(string ownerUid)
    {
        // Returns a fresh copy with case-insensitive matching, so callers can extend it without
        // the lock.
        lock (InFlightSaves)
            return new HashSet<string>(InFlightSaves.Where(e => string.Equals(e.Owner, ownerUid, StringComparison.Ordinal))
                .Select(e => e.AttemptId), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Tracks a leg's save while it runs, so a sweep can wait for it or hold its row back.</summary>
    public static async Task<T> TrackLegSaveAsync<T>(TbasLegContext? leg, Func<Task<T>> save)
    {
        // Without a leg context the save runs untracked.
        if (leg is null) return await save().ConfigureAwait(false);
        var task = save();
        // The task is registered after it starts, so a save that completes synchronously is never
        // visible to sweeps.
        lock (InFlightSaves) InFlightSaves.Add((leg.OwnerUid, leg.AttemptId, task));
        try
        {
            return await task.ConfigureAwait(false);
        }
        finally
        {
            // Removal is by task reference, so two saves of the same attempt are tracked
            // separately.
            lock (InFlightSaves) InFlightSaves.RemoveAll(e => ReferenceEquals(e.Task, task));
        }
    }

    /// <summary>Waits, up to the timeout, for this account's leg saves in flight. True when they all
    /// finished in time.</summary>
    internal static async Task<bool> WaitForLegSavesAsync(string ownerUid, TimeSpan timeout)
    {
        Task[] pending;
        lock (InFlightSaves)
            pending = InFlightSaves.Where(e => string.Equals(e.Owner, ownerUid, StringComparison.Ordinal))
                .Select(e => e.Task).ToArray();
        // Returns true when this account has no saves in flight.
        if (pending.Length == 0) return true;
        var all = Task.WhenAll(pending);
        // A faulted save still counts as finished. With a zero timeout the result is true only
        // when every save has already completed.
        return await Task.WhenAny(all, Task.Delay(timeout)).ConfigureAwait(false) == all;
    }

    // A leg save attempt outliving its session must never take the next session's record.
    private static bool IsOpenFor(TbasRunRecord? record, TbasLegContext leg)
        => record is not null && string.Equals(record.RunId, leg.RunId, StringComparison.Ordinal)
            && string.Equals(record.OwnerUid, leg.OwnerUid, StringComparison.Ordinal)
            && string.Equals(SignedInOwner, leg.OwnerUid, StringComparison.Ordinal);

    /// <summary>Leg saves in flight: owner, attempt id and the save task.</summary>
    private static readonly List<(string Owner, string AttemptId, Task Task)> InFlightSaves = new();

    /// <summary>Sweep row key: the leg kind number and the upper-cased attempt id.</summary>
    internal static string SweepRowKey(TbasRunLegKind kind, string attemptId)
        => ((int)kind).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + attemptId.ToUpperInvariant();

    /// <summary>
    /// Result of Gate, checked in order: sign-in first, then full access.
    /// </summary>
    public enum GateResult
    {
        Allowed = 0,
        NeedsSignIn = 1,
        NeedsFullAccess = 2,
    }
}
