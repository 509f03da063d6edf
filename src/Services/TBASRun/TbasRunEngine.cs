/*
 * Keeps TBAS runs, each a record with one leg per component, in a TbasRunStore and queues outbox
 * ops (a start op, then one component op per finished leg) that describe them. BeginRun saves a
 * record and its start op, ReserveLeg and BeginLeg hand out attempt ids, and CompleteLeg writes a
 * leg's payload and queues its component. CloseRun and LaunchSweep fold in rows saved outside the
 * normal flow, and MergeSession and AdoptRemote fold in remote sessions. OpenRunId, openOwnerUid
 * and the openedAt stamps mark the run on screen. Most writes run under store.Locked, reload the
 * stored record before changing it, then copy the result back into the caller's object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Services.TBASRun;

public sealed partial class TbasRunEngine
{
    /// <summary>
    /// Origin given to records made by ImportLegacyRun. Such runs cannot be reserved or continued,
    /// never get component ops, and are skipped by sweeps, PendingReservations and
    /// ReconcileSavedRows.
    /// </summary>
    public const string LegacyOrigin = "legacy";
    private readonly TbasRunStore store;
    /// <summary>
    /// Read again for every op built, so each op carries the version current when it is queued.
    /// </summary>
    private readonly Func<string> appVersion;
    /// <summary>
    /// The clock and the id source are injectable; when omitted they default to DateTime.UtcNow and
    /// TbasRunContract.NewId.
    /// </summary>
    private readonly Func<DateTime> utcNow;
    private readonly Func<string> newId;

    public TbasRunEngine(TbasRunStore store, Func<string> appVersion, Func<DateTime>? utcNow = null, Func<string>? newId = null)
    {
        this.store = store;
        this.appVersion = appVersion;
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        this.newId = newId ?? TbasRunContract.NewId;
    }

    public TbasRunStore Store => store;

    /// <summary>
    /// Id of the run on screen, or null. It is written only through SetOpen under the store lock.
    /// Sweeps and PendingReservations skip this run, and CompleteLeg pauses an in-progress run that
    /// is not this one.
    /// </summary>
    public string? OpenRunId { get; private set; }

    /// <summary>
    /// Refuses to start when the contract snapshot does not match its lock. The record and the
    /// start op are built before the lock is taken; the record, the run-legs list and the outbox
    /// are then written under one lock, and only after that is the run marked open.
    /// </summary>
    public TbasRunRecord BeginRun(string ownerUid, System.Text.Json.Nodes.JsonObject mtsProfileSnapshot,
        string origin = "tests")
    {
        if (!TbasRunContract.SnapshotMatchesLock())
        {
            throw new InvalidOperationException("snapshot does not match the lock hash");
        }
        string runId = newId();
        TbasRunRecord record = TbasRunRecord.New(ownerUid, runId, mtsProfileSnapshot, origin);
        TbasOutboxEntry start = new()
        {
            Op = TbasOps.Start(runId, mtsProfileSnapshot, appVersion(), utcNow())
        };
        store.Locked(() =>
        {
            store.EnsureRunLegsList(ownerUid);
            store.SaveRecord(record);
            store.UpdateOutbox(ownerUid, runId, box =>
            {
                // Put at the front so the start op comes ahead of any component op already in or
                // later added to this outbox.
                box.Ops.Insert(0, start);
                return TbasOutboxChange.Save;
            }, true);
        });
        SetOpen(record);
        return record;
    }

    public string ReserveAttempt(TbasRunRecord record, TbasRunLegKind kind, Func<string, bool> rowExists) =>
        ReserveLeg(record, kind, rowExists).AttemptId;

    /// <summary>
    /// Reserves the attempt id under which a leg's result will be saved. Inside Mutate the stored
    /// record is reloaded; a throw from the checks below leaves the record unsaved and the caller's
    /// object unchanged. On success the run becomes inProgress, NextIndex points at this leg, and
    /// the id is recorded under the run in the store.
    /// </summary>
    public TbasLegContext ReserveLeg(TbasRunRecord record, TbasRunLegKind kind, Func<string, bool> rowExists)
    {
        // Captured out of the Mutate lambda so the context returned below carries the id chosen
        // under the lock.
        string attemptId = string.Empty;
        Mutate(record, fresh =>
        {
            if (fresh.Origin == LegacyOrigin)
            {
                throw new InvalidOperationException("an imported local-only run cannot be continued");
            }
            if (fresh.State is "abandoned" or "completed")
            {
                throw new InvalidOperationException("the run is no longer open to play");
            }
            TbasRunLeg leg = fresh.Legs[(int)kind];
            if (leg.IsCompleted)
            {
                throw new InvalidOperationException("leg already completed");
            }
            attemptId = leg.AttemptId ?? string.Empty;
            // A fresh id is drawn when the leg holds none, when a row already exists under the
            // held id, or when the held id equals the run id. For example, if the leg holds A and
            // rowExists(A) is true, a new id is used, so the new attempt cannot overwrite the row
            // already saved under A.
            if (string.IsNullOrEmpty(attemptId) || rowExists(attemptId) || TbasRunContract.SameId(attemptId, fresh.RunId))
            {
                attemptId = newId();
            }
            leg.AttemptId = attemptId;
            fresh.State = "inProgress";
            fresh.NextIndex = (int)kind;
            store.AddRunLeg(fresh.OwnerUid, fresh.RunId, attemptId, kind);
            return true;
        });
        // Runs after Mutate has copied the saved state into record, so the open marker refers to
        // the updated run.
        SetOpen(record);
        return new TbasLegContext(record.OwnerUid, record.RunId, kind, attemptId);
    }

    /// <summary>
    /// With takeSavedRow, a leg whose reserved attempt already has a saved, readable row is
    /// completed from that row instead of starting a new attempt, and the result reports Taken as
    /// true. Whenever any condition fails, the lock is released and the call falls back to
    /// ReserveLeg, which applies its own checks and may throw.
    /// </summary>
    public TbasLegStart BeginLeg(TbasRunRecord record, TbasRunLegKind kind, Func<string, bool> rowExists,
        Func<string, JsonObject?> savedPayload, bool takeSavedRow = true)
    {
        if (!takeSavedRow)
        {
            return new TbasLegStart(ReserveLeg(record, kind, rowExists), false);
        }
        string? takenId = store.Locked(() =>
        {
            TbasRunRecord fresh = Fresh(record);
            TbasRunLeg leg = fresh.Legs[(int)kind];
            if (leg.IsCompleted || fresh.Origin == LegacyOrigin || string.IsNullOrEmpty(leg.AttemptId))
            {
                return null;
            }
            if (fresh.State is "abandoned" or "completed" || !rowExists(leg.AttemptId)
                || savedPayload?.Invoke(leg.AttemptId) is not { } saved)
            {
                return null;
            }
            string attemptId = leg.AttemptId!;
            leg.Status = "completed";
            // Deep-cloned so the record owns its payload and shares no node with the caller's
            // object.
            leg.Payload = saved.DeepClone().AsObject();
            // NextIndex moves to the lowest unfinished leg; once every leg is finished the run is
            // completed.
            fresh.NextIndex = FirstUnfinished(fresh);
            if (fresh.CompletedLegCount == TbasRunContract.ComponentCount)
            {
                fresh.State = "completed";
            }
            store.AddRunLeg(fresh.OwnerUid, fresh.RunId, attemptId, kind);
            store.SaveRecord(fresh);
            // Brings the caller's object up to date only after the save succeeded.
            CopyInto(fresh, record);
            // Queued after the save, so a queue failure is only logged and never undoes the
            // completion.
            QueueComponentQuietly(fresh, kind, fresh.Legs[(int)kind]);
            Log?.Invoke($"{fresh.RunId}: the row saved under {attemptId} was taken into the run instead of a new attempt");
            return attemptId;
        });
        if (takenId != null)
        {
            SetOpen(record);
            return new TbasLegStart(new TbasLegContext(record.OwnerUid, record.RunId, kind, takenId), true);
        }
        return new TbasLegStart(ReserveLeg(record, kind, rowExists), false);
    }

    public void MarkContinued(TbasRunRecord record)
    {
        Mutate(record, fresh =>
        {
            if (fresh.Origin == "userProgress")
            {
                return false;
            }
            fresh.Origin = "userProgress";
            return true;
        });
    }

    /// <summary>
    /// Completes a leg under the lock and returns whether its result stands. It returns false when
    /// the record cannot be read, when attemptId is not the id the leg holds (a stale attempt),
    /// when the run is abandoned, or when the save fails. A leg already completed with a payload
    /// keeps the payload it has, ignores the new one and returns true, so repeating a call has no
    /// further effect.
    /// </summary>
    public bool CompleteLeg(TbasRunRecord record, TbasRunLegKind kind, string attemptId, JsonObject payload) =>
        store.Locked(() =>
        {
            TbasRunRecord fresh;
            try
            {
                fresh = Fresh(record);
            }
            catch (Exception error)
            {
                Log?.Invoke($"leg completion could not read {record.RunId}: {error.Message}");
                return false;
            }
            TbasRunLeg leg = fresh.Legs[(int)kind];
            if (!TbasRunContract.SameId(leg.AttemptId, attemptId))
            {
                return false;
            }
            if (fresh.State == "abandoned")
            {
                return false;
            }
            if (leg.IsCompleted && leg.Payload != null)
            {
                CopyInto(fresh, record);
                // The component is queued again; QueueComponent skips it when an op for this
                // attempt id is already queued.
                QueueComponentQuietly(fresh, kind, leg);
                return true;
            }
            leg.Status = "completed";
            leg.Payload = payload.DeepClone().AsObject();
            fresh.NextIndex = FirstUnfinished(fresh);
            if (fresh.CompletedLegCount == TbasRunContract.ComponentCount)
            {
                fresh.State = "completed";
            }
            else if (fresh.State == "inProgress" && !TbasRunContract.SameId(fresh.RunId, OpenRunId))
            {
                fresh.State = "paused";
            }
            try
            {
                store.SaveRecord(fresh);
            }
            catch (Exception error)
            {
                // On a failed save the caller's object is not updated and no component op is
                // queued.
                Log?.Invoke($"leg completion not saved for {record.RunId}: {error.Message}");
                return false;
            }
            CopyInto(fresh, record);
            QueueComponentQuietly(fresh, kind, fresh.Legs[(int)kind]);
            return true;
        });

    /// <summary>
    /// Wraps QueueComponent for paths where the record is already saved, so a failing outbox write
    /// is logged rather than thrown.
    /// </summary>
    private void QueueComponentQuietly(TbasRunRecord record, TbasRunLegKind kind, TbasRunLeg leg)
    {
        try
        {
            QueueComponent(record, kind, leg);
        }
        catch (Exception error)
        {
            Log?.Invoke($"component op not queued yet for {record.RunId}: {error.Message}");
        }
    }

    /// Components whose append failed stay queued; each repair pass queues them again
    /// until the store holds the row.
    public int ReconcileComponents(string ownerUid)
    {
        // Counts the legs handed to QueueComponent. Runs whose record cannot be loaded are
        // skipped, and only legs that are completed with a payload and an attempt id are queued.
        int queued = 0;
        store.Locked(() =>
        {
            foreach ((string runId, int index, string _) in store.MissingComponents(ownerUid, out _))
            {
                TbasRunRecord? record = store.LoadRecord(ownerUid, runId);
                if (record == null)
                {
                    continue;
                }
                TbasRunLeg leg = record.Legs[index];
                if (leg is { IsCompleted: true, Payload: not null } && leg.AttemptId != null)
                {
                    QueueComponent(record, TbasRunContract.KindFromIndex(index)!.Value, leg);
                    queued++;
                    Log?.Invoke($"{runId}: component of {leg.AttemptId} queued again (its append had failed)");
                }
            }
        });
        return queued;
    }

    /// <summary>
    /// Extra guard for completions coming from the screen. The context must match the open run and
    /// its owner, and it must also match the record passed in; otherwise nothing is written.
    /// </summary>
    public bool CompleteLeg(TbasRunRecord record, TbasLegContext context, JsonObject payload)
    {
        if (!string.Equals(OpenRunId, context.RunId, StringComparison.Ordinal)
            || !string.Equals(openOwnerUid, context.OwnerUid, StringComparison.Ordinal)
            || !string.Equals(record.RunId, context.RunId, StringComparison.Ordinal)
            || !string.Equals(record.OwnerUid, context.OwnerUid, StringComparison.Ordinal))
        {
            Log?.Invoke($"leg completion ignored: {context.RunId} is not the run open on screen");
            return false;
        }
        return CompleteLeg(record, context.Kind, context.AttemptId, payload);
    }

    public bool CommitSavedLeg(TbasLegContext context, JsonObject payload, TbasRunRecord? onScreen = null)
    {
        // Completes a leg without the on-screen check. The on-screen object is reused when it is
        // the same run and owner, so it gets the saved state; otherwise a bare record with just
        // the two ids is enough, because CompleteLeg reloads the record by OwnerUid and RunId.
        TbasRunRecord proxy = onScreen is not null && string.Equals(onScreen.RunId, context.RunId, StringComparison.Ordinal)
            && string.Equals(onScreen.OwnerUid, context.OwnerUid, StringComparison.Ordinal)
            ? onScreen
            : new TbasRunRecord { OwnerUid = context.OwnerUid, RunId = context.RunId };
        return CompleteLeg(proxy, context.Kind, context.AttemptId, payload);
    }

    public event Action<string>? Log;
    /// <summary>
    /// Owner of the open run, kept beside OpenRunId and set and cleared with it.
    /// </summary>
    private string? openOwnerUid;
    /// <summary>
    /// Increases by one each time SetOpen opens a run; read through OpenStamp.
    /// </summary>
    private long openStamp;
    /// <summary>
    /// Latest openStamp value per run, keyed by the run id upper-cased so case differences map to
    /// one entry.
    /// </summary>
    private readonly Dictionary<string, long> openedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Adds a component op for a finished leg unless the outbox already holds one for the same
    /// attempt id. Legacy runs and legs without payload or attempt id get nothing. The op's date is
    /// the payload's dateTaken when readable, otherwise the clock.
    /// </summary>
    private void QueueComponent(TbasRunRecord record, TbasRunLegKind kind, TbasRunLeg leg)
    {
        if (record.Origin == LegacyOrigin || leg.Payload == null || leg.AttemptId == null)
        {
            return;
        }
        DateTime local = DateOfPayload(leg.Payload) ?? utcNow();
        System.Text.Json.Nodes.JsonObject component =
            TbasOps.Component(record.RunId, kind, leg.AttemptId, leg.Payload!, appVersion(), local);

        store.UpdateOutbox(record.OwnerUid, record.RunId, box =>
        {
            if (box.Ops.Any(e => e.OpName == "component" &&
                    TbasRunContract.SameId(e.Op["attemptId"]?.GetValue<string>(), leg.AttemptId)))
            {
                return TbasOutboxChange.None;
            }
            // A run never mirrored (MirroredRevision 0) whose outbox lost its start op gets one
            // rebuilt from its MTS snapshot and put first, so the component is not queued without
            // a start op ahead of it.
            if (record.MirroredRevision == 0 && !box.Ops.Any(e => e.OpName == "start"))
            {
                box.Ops.Insert(0, new TbasOutboxEntry
                {
                    Op = TbasOps.Start(record.RunId, record.MtsProfileSnapshot!, appVersion(), utcNow())
                });
            }
            box.Ops.Add(new TbasOutboxEntry { Op = component });
            return TbasOutboxChange.Save;
        }, true);
    }
    /// <summary>
    /// The open marker is dropped first when this run is open. The record is then reloaded under
    /// the lock, falling back to the caller's object when none is stored, handed to CloseLocked
    /// with the optional callbacks, and the result is copied back.
    /// </summary>
    public void CloseRun(TbasRunRecord record, Func<string, bool>? startMayHaveReachedServer = null,
        Func<TbasRunLegKind, string, JsonObject?>? savedRow = null)
    {
        if (OpenRunId == record.RunId)
        {
            SetOpen(null);
        }
        store.Locked(() =>
        {
            TbasRunRecord fresh = store.LoadRecord(record.OwnerUid, record.RunId) ?? record;
            CloseLocked(fresh, startMayHaveReachedServer, savedRow);
            CopyInto(fresh, record);
        });
    }

    /// <summary>
    /// Asks the store to drop every non-empty attempt id the run's legs hold. A failure is only
    /// logged, so the ids stay listed.
    /// </summary>
    private void ForgetRecordedReservations(TbasRunRecord record)
    {
        try
        {
            store.ForgetRecordedReservations(record.OwnerUid, record.RunId,
                record.Legs.Where(l => !string.IsNullOrEmpty(l.AttemptId)).Select(l => l.AttemptId!));
        }
        catch (Exception error)
        {
            Log?.Invoke($"{record.RunId}: reserved ids stay listed after the zero-leg leave: {error.Message}");
        }
    }

    /// <summary>
    /// Clears the open run, then applies any kept remote session to it and returns the reloaded
    /// record. It returns null when nothing was open or its record is gone. Clearing must come
    /// first, because ApplyPendingSession does nothing for the run still marked open.
    /// </summary>
    public TbasRunRecord? ReleaseOpenRun()
    {
        string? runId = OpenRunId;
        string? owner = openOwnerUid;
        SetOpen(null);
        if (runId is null || owner is null)
        {
            return null;
        }
        return store.Locked(() =>
        {
            TbasRunRecord? record = store.LoadRecord(owner, runId);
            if (record is null)
            {
                return null;
            }
            ApplyPendingSession(record);
            return store.LoadRecord(owner, runId) ?? record;
        });
    }

    public void MarkOpen(TbasRunRecord record) => SetOpen(record);

    /// <summary>
    /// The check and the clear happen under one lock, so a run opened meanwhile by another call is
    /// not cleared by a stale id.
    /// </summary>
    public void ClearOpen(string runId) => store.Locked(() =>
    {
        if (OpenRunId == runId)
        {
            SetOpen(null);
        }
    });

    /// <summary>
    /// Null clears both id and owner. A record also bumps the stamp and stores it for that run:
    /// with openStamp at 4, opening run X stores openedAt["X"] = 5.
    /// </summary>
    private void SetOpen(TbasRunRecord? record)
        => store.Locked(() => { OpenRunId = record?.RunId; openOwnerUid = record?.OwnerUid;
            if (record is not null) openedAt[record.RunId.ToUpperInvariant()] = ++openStamp; });

    /// <summary>Current mark on the run timeline. A sweep captures it before it reads the
    /// run's saved rows; <see cref="OpenedSince"/> then reports any run the user opened
    /// after that read, so a sweep can never fold a run into history the user is one
    /// click away from.</summary>
    public long OpenStamp => store.Locked(() => openStamp);

    /// <summary>
    /// A run that was never opened is never reported. With a captured stamp of 5 and the run opened
    /// at 6, this is true; opened at 5 or earlier, it is false.
    /// </summary>
    private bool OpenedSince(string runId, long stamp) =>
        openedAt.TryGetValue(runId.ToUpperInvariant(), out long opened) && opened > stamp;

    /// <summary>A kept session waiting for its owner replaces the local record exactly
    /// like any session applied while another run is open. Best effort: a failure is
    /// reported and the kept session stays for the next application.</summary>
    private void ApplyPendingSession(TbasRunRecord record)
    {
        // The open run keeps its waiting session; ReleaseOpenRun or a later sweep applies it once
        // the run is no longer open.
        if (record.RunId == OpenRunId)
        {
            return;
        }
        try
        {
            ApplyPendingSessionLocked(record);
        }
        catch (Exception error)
        {
            Log?.Invoke($"{record.RunId}: kept session not applied yet: {error.Message}");
        }
    }

    /// <summary>
    /// Applies a kept session only when it passes IsListedTbasSession and its revision is above the
    /// record's MirroredRevision. Components the session replaces are queued before the overwrite.
    /// The kept session is removed whether it was applied or not, so a stale or unlisted one is
    /// dropped. This is also reached inside the outer Locked of ReleaseOpenRun and SweepLocked.
    /// </summary>
    private void ApplyPendingSessionLocked(TbasRunRecord record)
    {
        store.Locked(() =>
        {
            if (store.LoadRemoteSessions(record.OwnerUid)[record.RunId] is not JsonObject kept)
            {
                return;
            }
            // Prefers the stored record to the caller's object, so the session lands on the latest
            // saved state.
            TbasRunRecord target = store.LoadRecord(record.OwnerUid, record.RunId) ?? record;
            if (IsListedTbasSession(kept, out string heldRunId, out int heldRevision)
                && heldRevision > target.MirroredRevision)
            {
                QueueReplacedLegs(target, kept, heldRevision);
                ApplySession(target, kept, heldRevision);
                store.SaveRecord(target);
            }
            store.RemoveRemoteSession(record.OwnerUid, record.RunId);
            CopyInto(target, record);
        });
    }

    /// <summary>Attempt ids of runs not open on screen that may still name a saved row:
    /// the ids each unfinished leg lists, plus the run's unlisted attempts.</summary>
    public List<(TbasRunLegKind Kind, string AttemptId)> PendingReservations(string ownerUid)
    {
        List<(TbasRunLegKind Kind, string AttemptId)> pending = [];
        foreach (TbasRunRecord record in store.LoadRecords(ownerUid))
        {
            // Abandoned runs are kept here, since a row may still be saved under their ids;
            // completed, legacy and open runs are not.
            if (record.Origin == LegacyOrigin || record.RunId == OpenRunId
                || record.State is not ("inProgress" or "paused" or "abandoned"))
            {
                continue;
            }
            foreach ((TbasRunLeg leg, List<string> ids) in Candidates(record, out _))
            {
                TbasRunLegKind kind = TbasRunContract.KindFromIndex(leg.Index)!.Value;
                foreach (string id in ids)
                {
                    // Each (kind, id) pair is listed once, even when several runs or legs name it.
                    if (!pending.Contains((kind, id)))
                    {
                        pending.Add((kind, id));
                    }
                }
            }
        }
        return pending;
    }

    /// <summary>True when the store marks this run adoptable again. A marker it cannot
    /// read is not revivable — revival is the unusual thing, not the safe default.</summary>
    private bool IsRevivable(TbasRunRecord record)
    {
        try
        {
            // An exception from the store counts as not revivable, and the error is logged.
            return store.IsRevivableAbandon(record);
        }
        catch (Exception error)
        {
            Log?.Invoke($"{record.RunId}: abandon state unreadable now: {error.Message}");
            return false;
        }
    }

    /// <summary>Listed ids first, then the run's other attempts. An unlisted attempt that
    /// names a leg is offered only to that leg; when the store cannot list them, they are
    /// left out and <paramref name="orphansUnknown"/> is set.</summary>
    private List<(TbasRunLeg Leg, List<string> AttemptIds)> Candidates(
        TbasRunRecord record, out bool orphansUnknown)
    {
        // Named ids are those of every leg, finished or not; orphans are ids the store lists for
        // the run that no leg names and that are not the run id. For each unfinished leg, in index
        // order, the leg's own id comes first, then orphans with no kind or with this leg's kind.
        // For example, orphans (C, no kind) and (D, kind 0) give leg 0 its own id plus C and D,
        // and give leg 1 its own id plus C only. A kindless orphan is thus offered to every
        // unfinished leg.
        orphansUnknown = false;
        List<string> named = record.Legs.Where(l => !string.IsNullOrEmpty(l.AttemptId))
            .Select(l => l.AttemptId!).ToList();
        List<(string AttemptId, TbasRunLegKind? Kind)> orphans;
        try
        {
            orphans = store.AttemptsOfRun(record.OwnerUid, record.RunId)
                .Where(a => !named.Any(n => TbasRunContract.SameId(n, a.Item1))
                    && !TbasRunContract.SameId(a.Item1, record.RunId)).ToList();
        }
        catch (Exception error)
        {
            orphansUnknown = true;
            orphans = [];
            Log?.Invoke($"attempt ids of {record.RunId} unreadable: {error.Message}");
        }
        return record.Legs.Where(l => !l.IsCompleted).OrderBy(l => l.Index)
            .Select(l => (Leg: l, AttemptIds: (!string.IsNullOrEmpty(l.AttemptId)
                    ? new List<string> { l.AttemptId! } : new List<string>())
                .Concat(orphans.Where(o => o.Kind is null || (int)o.Kind.Value == l.Index).Select(o => o.AttemptId))
                .ToList()))
            .Where(c => c.AttemptIds.Count > 0).ToList();
    }

    /// <summary>
    /// Looks up candidate ids through savedRow; the first id of a leg that has a row completes that
    /// leg. It returns true only when at least one leg was taken in. unknown is set when orphans
    /// could not be listed, when a lookup throws, or when there is no lookup while some candidate
    /// is not the leg's own id.
    /// </summary>
    private bool ReconcileSavedRows(TbasRunRecord record,
        Func<TbasRunLegKind, string, JsonObject?>? savedRow, out bool unknown, bool revive = false)
    {
        unknown = false;
        if (record.Origin == LegacyOrigin)
        {
            return false;
        }
        var candidates = Candidates(record, out bool orphansUnknown);
        if (orphansUnknown)
        {
            unknown = true;
        }
        if (savedRow == null)
        {
            // Without a lookup, only orphan ids make the outcome unknown; a leg's own id does not.
            unknown |= candidates.Any(c => c.AttemptIds.Any(id => !TbasRunContract.SameId(id, c.Leg.AttemptId)));
            return false;
        }
        HashSet<string> found = new(StringComparer.OrdinalIgnoreCase);
        List<TbasRunLeg> taken = [];
        foreach ((TbasRunLeg leg, List<string> ids) in candidates)
        {
            TbasRunLegKind kind = TbasRunContract.KindFromIndex(leg.Index)!.Value;
            foreach (string id in ids)
            {
                // The set ignores case, so a row taken by one leg is never given to a later leg
                // under the same id written in other case.
                if (found.Contains(id))
                {
                    continue;
                }
                JsonObject? payload;
                try
                {
                    payload = savedRow(kind, id);
                }
                catch (Exception error)
                {
                    unknown = true;
                    Log?.Invoke($"saved row of {id} not readable: {error.Message}");
                    continue;
                }
                if (payload != null)
                {
                    // The id is stored upper-cased whatever case the candidate list gave it.
                    leg.AttemptId = id.ToUpperInvariant();
                    leg.Status = "completed";
                    leg.Payload = payload.DeepClone().AsObject();
                    found.Add(id);
                    taken.Add(leg);
                    // Only one row per leg is taken, and the leg's own id is tried before any
                    // orphan.
                    break;
                }
            }
        }
        if (taken.Count == 0)
        {
            return false;
        }
        record.NextIndex = FirstUnfinished(record);
        if (revive)
        {
            // The store marked this abandon as revivable, so the run comes back paused.
            record.State = "paused";
        }
        // Without revive, an abandoned run stays abandoned even when every leg is now finished.
        // With revive, the state was just set to paused, so a run with every leg done becomes
        // completed.
        if (record.State != "abandoned" && record.CompletedLegCount == TbasRunContract.ComponentCount)
        {
            record.State = "completed";
        }
        foreach (TbasRunLeg leg in taken)
        {
            store.AddRunLeg(record.OwnerUid, record.RunId, leg.AttemptId!,
                TbasRunContract.KindFromIndex(leg.Index));
        }
        // The legs are listed and the record saved before components are queued, so a queue
        // failure cannot lose the taken legs.
        store.SaveRecord(record);
        foreach (TbasRunLeg leg in taken)
        {
            QueueComponentQuietly(record, TbasRunContract.KindFromIndex(leg.Index)!.Value, leg);
        }
        Log?.Invoke($"{record.RunId}: {taken.Count} leg(s) saved before a kill or a failed record write taken into the run");
        return true;
    }

    /// <summary>
    /// Sweeps every stored run of the owner except the open one and legacy runs. A null savedRow
    /// becomes a lookup that finds nothing. Each run gets its own lock, and an error on one run is
    /// logged without stopping the others.
    /// </summary>
    public void LaunchSweep(string ownerUid, Func<TbasRunLegKind, string, JsonObject?>? savedRow = null,
        long? capturedAtStamp = null)
    {
        Func<TbasRunLegKind, string, JsonObject?> lookup = savedRow ?? ((_, _) => null);
        foreach (TbasRunRecord listed in store.LoadRecords(ownerUid))
        {
            if (listed.RunId == OpenRunId || listed.Origin == LegacyOrigin)
            {
                continue;
            }
            try
            {
                // The lock is taken per run, and the record is read again under it.
                store.Locked(() =>
                {
                    // A run the user opened after the caller read the saved rows is on
                    // screen now; the open run's own close reconciles it, so this sweep
                    // could only fold it into History out from under its owner.
                    if (capturedAtStamp is { } capturedAt && OpenedSince(listed.RunId, capturedAt))
                    {
                        Log?.Invoke($"{listed.RunId}: opened after this sweep read the saved rows, left for its own sweep");
                        return;
                    }
                    SweepLocked(ownerUid, listed.RunId, lookup);
                });
            }
            catch (Exception error)
            {
                Log?.Invoke($"{listed.RunId}: sweep not finished: {error.Message}");
            }
        }
    }

    /// <summary>
    /// Reloads the run and does nothing if it is gone or now open. It then acts by state. An
    /// inProgress run is closed through CloseLocked with no start-reached callback. Paused and
    /// abandoned runs take in saved rows and their kept session; a completed run only takes its
    /// kept session. Every finished leg's component is then queued again, and QueueComponent skips
    /// ones already queued; a queue failure here reaches LaunchSweep's catch.
    /// </summary>
    private void SweepLocked(string ownerUid, string runId,
        Func<TbasRunLegKind, string, JsonObject?> savedRow)
    {
        TbasRunRecord? record = store.LoadRecord(ownerUid, runId);
        if (record == null)
        {
            return;
        }
        if (record.RunId == OpenRunId)
        {
            return;
        }
        if (record.State == "inProgress")
        {
            CloseLocked(record, null, savedRow);
        }
        else if (record.State == "paused")
        {
            ReconcileSavedRows(record, savedRow, out _);
            // ApplyPendingSession copies the applied state back into record, so the state checks
            // below see it.
            ApplyPendingSession(record);
        }
        else if (record.State == "abandoned" && IsRevivable(record) && HasSavedRow(record, savedRow))
        {
            // A row was saved for this run after it was closed with no legs; retract the
            // abandon still waiting to be sent and take the row in.
            store.UpdateOutbox(ownerUid, runId, box =>
                box.Ops.RemoveAll(e => e.OpName == "abandon" && !e.Acknowledged) > 0
                    ? TbasOutboxChange.Save : TbasOutboxChange.None, false);
            ReconcileSavedRows(record, savedRow, out _, revive: true);
            Log?.Invoke($"{runId}: a row saved as the run closed was taken in; the zero-leg abandon is undone");
        }
        else if (record.State == "abandoned")
        {
            // The abandon stands: saved rows are taken in without reviving the run, and
            // a kept remote session is applied.
            ReconcileSavedRows(record, savedRow, out _);
            ApplyPendingSession(record);
        }
        else
        {
            ApplyPendingSession(record);
        }
        if (record.State is "paused" or "completed" or "abandoned")
        {
            foreach (TbasRunLeg leg in record.Legs.Where(l =>
                l.IsCompleted && l.Payload != null && l.AttemptId != null))
            {
                QueueComponent(record, TbasRunContract.KindFromIndex(leg.Index)!.Value, leg);
            }
        }
    }

    /// <summary>True when the saved rows hold at least one attempt this run named,
    /// without assigning anything; used to decide whether a zero-leg abandon would have
    /// stranded progress. A row that cannot be read does not pick.</summary>
    private bool HasSavedRow(TbasRunRecord record, Func<TbasRunLegKind, string, JsonObject?> savedRow)
    {
        // The orphansUnknown flag is ignored here. Lookups stop at the first row found, and a
        // lookup that throws is logged and treated as no row.
        foreach ((TbasRunLeg leg, List<string> ids) in Candidates(record, out _))
        {
            TbasRunLegKind kind = TbasRunContract.KindFromIndex(leg.Index)!.Value;
            foreach (string id in ids)
            {
                try
                {
                    if (savedRow(kind, id) != null)
                    {
                        return true;
                    }
                }
                catch (Exception error)
                {
                    Log?.Invoke($"saved row of {id} not readable: {error.Message}");
                }
            }
        }
        return false;
    }

    /// <summary>Merges a listed remote session into the local record when it is newer;
    /// for the open run or a run not known here, the session is kept for later.</summary>
    public bool MergeSession(string ownerUid, JsonObject session)
    {
        // A session that fails IsListedTbasSession is ignored and yields false.
        if (!IsListedTbasSession(session, out string runId, out int revision))
        {
            return false;
        }
        return store.Locked(() =>
        {
            // The session's completed and conflicting attempt ids are recorded under the run in
            // every case, before any branch below.
            ListLegs(ownerUid, runId, session);
            // For the open run a newer session is only kept, and it applies when the run is
            // released. The result is false even when the session was kept, and also when the run
            // has no stored record.
            if (runId == OpenRunId)
            {
                TbasRunRecord? open = store.LoadRecord(ownerUid, runId);
                if (open != null && revision <= open.MirroredRevision)
                {
                    return false;
                }
                store.SaveRemoteSession(ownerUid, runId, revision, session);
                return false;
            }
            TbasRunRecord? existing = store.LoadRecord(ownerUid, runId);
            if (existing == null)
            {
                return store.SaveRemoteSession(ownerUid, runId, revision, session);
            }
            // An equal or older revision never replaces local data.
            if (revision <= existing.MirroredRevision)
            {
                return false;
            }
            QueueReplacedLegs(existing, session, revision);
            ApplySession(existing, session, revision);
            store.SaveRecord(existing);
            store.RemoveRemoteSession(ownerUid, runId);
            return true;
        });
    }

    public List<TbasRunRecord> RemoteRuns(string ownerUid) =>
        store.Locked(() => RemoteRunsLocked(ownerUid));

    /// <summary>
    /// Builds in-memory records from kept sessions for which no local record exists, marks them
    /// IsRemote and does not save them. Entries that are not listed TBAS sessions are skipped.
    /// </summary>
    private List<TbasRunRecord> RemoteRunsLocked(string ownerUid)
    {
        List<TbasRunRecord> list = [];
        foreach (var pair in store.LoadRemoteSessions(ownerUid))
        {
            if (pair.Value is JsonObject session && IsListedTbasSession(session, out string runId, out int revision)
                && store.LoadRecord(ownerUid, runId) == null)
            {
                TbasRunRecord record = NewRecordFromSession(ownerUid, session);
                ApplySession(record, session, revision);
                record.IsRemote = true;
                list.Add(record);
            }
        }
        return list;
    }

    /// <summary>
    /// Refused while any run is open. A run that already has a local record is returned as it
    /// stands.
    /// </summary>
    public TbasRunRecord? AdoptRemote(string ownerUid, string runId)
    {
        if (OpenRunId is not null)
        {
            return null;
        }
        return store.Locked(() => AdoptRemoteLocked(ownerUid, runId));
    }

    private TbasRunRecord? AdoptRemoteLocked(string ownerUid, string runId)
    {
        TbasRunRecord? existing = store.LoadRecord(ownerUid, runId);
        if (existing != null)
        {
            return existing;
        }
        if (store.LoadRemoteSessions(ownerUid)[runId] is not JsonObject session
            || !IsListedTbasSession(session, out _, out int revision))
        {
            return null;
        }
        TbasRunRecord record = NewRecordFromSession(ownerUid, session);
        ApplySession(record, session, revision);
        // Only a session that comes out paused is adopted, that is saved locally with its kept
        // copy removed. A completed or abandoned one returns null and stays kept.
        if (record.State != "paused")
        {
            return null;
        }
        store.SaveRecord(record);
        store.RemoveRemoteSession(ownerUid, runId);
        return record;
    }

    /// <summary>
    /// A session counts only when its sessionId is an upper-case UUID per the contract, its writer
    /// is "fullTestSessionSync@" followed by at least one digit, and its preset is "tbas". Thus
    /// "fullTestSessionSync@12" passes and "fullTestSessionSync@" fails. revision falls back to 0
    /// when absent or not an int, and both outputs are set even when the result is false.
    /// </summary>
    private static bool IsListedTbasSession(JsonObject session, out string runId, out int revision)
    {
        runId = session["sessionId"] is System.Text.Json.Nodes.JsonValue idValue
            && idValue.TryGetValue<string>(out string value) ? value : string.Empty;
        revision = session["revision"] is System.Text.Json.Nodes.JsonValue revValue
            && revValue.TryGetValue<int>(out int rev) ? rev : 0;
        if (!TbasRunContract.IsUpperUuid(runId))
        {
            return false;
        }
        if (session["writer"] is not System.Text.Json.Nodes.JsonValue writerValue
            || !writerValue.TryGetValue<string>(out string writer)
            || !Regex.IsMatch(writer, "^fullTestSessionSync@[0-9]+$"))
        {
            return false;
        }
        return session["preset"] is System.Text.Json.Nodes.JsonValue presetValue
            && presetValue.TryGetValue<string>(out string preset) && preset == "tbas";
    }

    private void ListLegs(string ownerUid, string runId, JsonObject session)
    {
        // A missing components array is read as empty. Only components with status "completed" are
        // listed.
        foreach (JsonObject node in (session["components"] as System.Text.Json.Nodes.JsonArray
                 ?? new System.Text.Json.Nodes.JsonArray()).OfType<JsonObject>())
        {
            if (node["status"]?.GetValue<string>() != "completed")
            {
                continue;
            }
            string? attemptId = node["attemptId"]?.GetValue<string>();
            if (attemptId != null)
            {
                store.AddRunLeg(ownerUid, runId, attemptId, KindOf(node));
            }
        }
        // Every conflict entry that has an attempt id is listed, whatever its status.
        foreach (JsonObject node in (session["conflicts"] as System.Text.Json.Nodes.JsonArray
                 ?? new System.Text.Json.Nodes.JsonArray()).OfType<JsonObject>())
        {
            string? attemptId = node["attemptId"]?.GetValue<string>();
            if (attemptId != null)
            {
                store.AddRunLeg(ownerUid, runId, attemptId, KindOf(node));
            }
        }
    }

    /// <summary>
    /// The index wins when it is an int: with index 1 and code "RC", the kind comes from
    /// KindFromIndex(1). Without an index, the codes UAV, MTS and RC map to kinds, and anything
    /// else gives null.
    /// </summary>
    private static TbasRunLegKind? KindOf(JsonObject node)
    {
        if (node["index"] is System.Text.Json.Nodes.JsonValue indexValue
            && indexValue.TryGetValue<int>(out int index))
        {
            return TbasRunContract.KindFromIndex(index);
        }
        string? code = node["code"] is System.Text.Json.Nodes.JsonValue codeValue
            && codeValue.TryGetValue<string>(out string found) ? found : null;
        return code switch
        {
            "UAV" => TbasRunLegKind.Uav,
            "MTS" => TbasRunLegKind.Mts,
            "RC" => TbasRunLegKind.Rc,
            _ => null
        };
    }

    /// <summary>
    /// Creates an empty record with one unfinished leg per component, origin userProgress, and a
    /// deep copy of the session's MTS profile (an empty object when there is none). Callers fill
    /// the legs with ApplySession. The updated time falls back from updatedAt to completedAt to
    /// createdAt, then DateTime.MinValue. sessionId is read unchecked because callers pass only
    /// listed sessions.
    /// </summary>
    private static TbasRunRecord NewRecordFromSession(string ownerUid, JsonObject session)
    {
        TbasRunRecord record = new()
        {
            OwnerUid = ownerUid,
            RunId = session["sessionId"]!.GetValue<string>(),
            Snapshot = session["snapshot"]?.GetValue<string>() ?? string.Empty,
            LockHash = session["lockHash"]?.GetValue<string>() ?? string.Empty,
            MtsProfileSnapshot = session["mtsProfileSnapshot"] is JsonObject mts
                ? mts.DeepClone().AsObject() : new JsonObject(),
            Origin = "userProgress",
            UpdatedAtUtc = SessionDate(session["updatedAt"]) ?? SessionDate(session["completedAt"])
                ?? SessionDate(session["createdAt"]) ?? DateTime.MinValue,
            Legs = Enumerable.Range(0, TbasRunContract.ComponentCount)
                .Select(i => new TbasRunLeg { Index = i, Code = TbasRunContract.Code(TbasRunContract.KindFromIndex(i)!.Value) })
                .ToList()
        };
        return record;
    }

    /// <summary>Decodes a session timestamp: an ISO string, a Unix epoch number in seconds
    /// or milliseconds, or an object keyed "seconds" or "_seconds". A value that cannot be
    /// read or lies outside the range DateTime can hold yields no date.</summary>
    public static DateTime? SessionDate(JsonNode? node)
    {
        try
        {
            // A string value takes the first case; a numeric value fails TryGetValue<string> and
            // takes the second case.
            switch (node)
            {
                case System.Text.Json.Nodes.JsonValue value when value.TryGetValue<string>(out string text):
                    // A string with no offset is read as UTC.
                    return DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset dated)
                        ? dated.UtcDateTime : null;
                case System.Text.Json.Nodes.JsonValue number when number.TryGetValue<double>(out double since):
                    return EpochToUtc(since);
                case JsonObject keyed:
                    // When both keys are present, "seconds" is used. Values below 1e9 in magnitude
                    // are rejected here before EpochToUtc is reached.
                    if ((keyed["seconds"] ?? keyed["_seconds"]) is System.Text.Json.Nodes.JsonValue secondsValue
                        && secondsValue.TryGetValue<double>(out double reference) && Math.Abs(reference) >= 1.0e9)
                    {
                        return EpochToUtc(reference);
                    }
                    return null;
                default:
                    return null;
            }
        }
        catch (Exception)
        {
            // Any failure while reading yields no date rather than an exception.
            return null;
        }
    }

    /// <summary>
    /// Chooses the unit by magnitude: 1e11 or more is milliseconds, from 1e9 up to 1e11 is seconds,
    /// and below 1e9 gives null. So 1.5e12 is read as milliseconds, 5e10 as seconds, and 5e8 yields
    /// no date.
    /// </summary>
    private static DateTime? EpochToUtc(double epoch)
    {
        if (double.IsNaN(epoch) || double.IsInfinity(epoch))
        {
            return null;
        }
        double magnitude = Math.Abs(epoch);
        bool milliseconds = magnitude >= 1.0e11;
        if (!milliseconds && magnitude < 1.0e9)
        {
            return null;
        }
        double min = milliseconds ? (double)DateTimeOffset.MinValue.ToUnixTimeMilliseconds()
                                  : (double)DateTimeOffset.MinValue.ToUnixTimeSeconds();
        double max = milliseconds ? (double)DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
                                  : (double)DateTimeOffset.MaxValue.ToUnixTimeSeconds();
        // The bounds are in the chosen unit, so FromUnixTime* is never given a value it would
        // throw on. The fraction is then truncated toward zero.
        if (epoch < min || epoch > max)
        {
            return null;
        }
        return milliseconds
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Truncate(epoch)).UtcDateTime
            : DateTimeOffset.FromUnixTimeSeconds((long)Math.Truncate(epoch)).UtcDateTime;
    }

    /// <summary>A remote session corrects a leg the local record holds: any leg whose
    /// attempt id the session names differently gets its old component queued before
    /// the merge overwrites the id.</summary>
    private void QueueReplacedLegs(TbasRunRecord record, JsonObject session, int revision)
    {
        // Legacy records never queue ops.
        if (record.Origin == LegacyOrigin)
        {
            return;
        }
        TbasRunRecord? proxy = null;
        foreach (JsonObject node in (session["components"] as System.Text.Json.Nodes.JsonArray
                 ?? new System.Text.Json.Nodes.JsonArray()).OfType<JsonObject>())
        {
            int index = node["index"] is System.Text.Json.Nodes.JsonValue indexValue
                && indexValue.TryGetValue<int>(out int value) ? value : -1;
            if (index < 0 || index >= record.Legs.Count)
            {
                continue;
            }
            if (node["status"]?.GetValue<string>() != "completed")
            {
                continue;
            }
            string? attemptId = node["attemptId"]?.GetValue<string>();
            if (attemptId == null)
            {
                continue;
            }
            TbasRunLeg leg = record.Legs[index];
            // Only a leg that holds a payload under a different id is queued, since ApplySession
            // will clear that payload.
            if (leg.Payload != null && leg.AttemptId != null && !TbasRunContract.SameId(leg.AttemptId, attemptId))
            {
                if (proxy == null)
                {
                    proxy = new TbasRunRecord { OwnerUid = record.OwnerUid, RunId = record.RunId };
                    CopyInto(record, proxy);
                    // The proxy's revision is the local revision, the session revision or 1,
                    // whichever is largest; local 0 and session 3 give 3, and both 0 give 1. Being
                    // nonzero, it keeps QueueComponent from inserting a start op.
                    proxy.MirroredRevision = Math.Max(Math.Max(record.MirroredRevision, revision), 1);
                }
                // The proxy is built once per call and queues the old leg from its own copy of the
                // pre-merge legs.
                QueueComponent(proxy, TbasRunContract.KindFromIndex(index)!.Value, proxy.Legs[index]);
                Log?.Invoke($"{record.RunId}: component of {leg.AttemptId} queued before the session names {attemptId}");
            }
        }
    }

    /// <summary>
    /// For each completed component with a valid index and an attempt id, the leg takes that id and
    /// becomes completed. Its payload is kept only when the id is the same. Components that are not
    /// completed leave local legs as they are.
    /// </summary>
    private static void ApplySession(TbasRunRecord record, JsonObject session, int revision)
    {
        foreach (JsonObject node in (session["components"] as System.Text.Json.Nodes.JsonArray
                 ?? new System.Text.Json.Nodes.JsonArray()).OfType<JsonObject>())
        {
            int index = node["index"] is System.Text.Json.Nodes.JsonValue indexValue
                && indexValue.TryGetValue<int>(out int value) ? value : -1;
            if (index < 0 || index >= record.Legs.Count)
            {
                continue;
            }
            if (node["status"]?.GetValue<string>() != "completed")
            {
                continue;
            }
            string? attemptId = node["attemptId"]?.GetValue<string>();
            if (attemptId == null)
            {
                continue;
            }
            TbasRunLeg leg = record.Legs[index];
            if (!TbasRunContract.SameId(leg.AttemptId, attemptId))
            {
                leg.Payload = null;
            }
            leg.AttemptId = attemptId;
            leg.Status = "completed";
        }
        string status = session["status"]?.GetValue<string>() ?? string.Empty;
        // Completed and abandoned statuses are taken as they are. Any other status derives the
        // state from the legs: all done gives completed, some done gives paused, none done gives
        // abandoned.
        record.State = status switch
        {
            "completed" => "completed",
            "abandoned" => "abandoned",
            _ when record.CompletedLegCount == TbasRunContract.ComponentCount => "completed",
            _ when record.CompletedLegCount > 0 => "paused",
            _ => "abandoned"
        };
        record.NextIndex = FirstUnfinished(record);
        // Later sessions with this revision or lower are ignored by MergeSession and
        // ApplyPendingSessionLocked.
        record.MirroredRevision = revision;
    }

    public TbasRunRecord? ImportLegacyRun(string ownerUid, string legacyRunId, string legacyStatus,
        IReadOnlyList<string> legIds, JsonObject mtsProfileSnapshot)
    {
        (TbasLegacyImportOutcome outcome, TbasRunRecord? record) =
            ImportLegacyRunWithOutcome(ownerUid, legacyRunId, legacyStatus, legIds, mtsProfileSnapshot);
        // Both AlreadyImported and NotImportable come back as null.
        return outcome == TbasLegacyImportOutcome.Imported ? record : null;
    }

    public (TbasLegacyImportOutcome Outcome, TbasRunRecord? Record) ImportLegacyRunWithOutcome(
        string ownerUid, string legacyRunId, string legacyStatus,
        IReadOnlyList<string> legIds, JsonObject mtsProfileSnapshot)
    {
        // Only a completed legacy run whose id parses as a GUID is imported. The id is normalised
        // to upper-case "D" form, so the same GUID written in any case or format maps to one
        // record.
        if (legacyStatus != "completed" || !Guid.TryParse(legacyRunId, out Guid parsedLegacy))
        {
            return (TbasLegacyImportOutcome.NotImportable, null);
        }
        string runId = parsedLegacy.ToString("D").ToUpperInvariant();
        return store.Locked(() => ImportLegacyRunLocked(ownerUid, runId, legIds, mtsProfileSnapshot));
    }

    private (TbasLegacyImportOutcome Outcome, TbasRunRecord? Record) ImportLegacyRunLocked(
        string ownerUid, string runId, IReadOnlyList<string> legIds, JsonObject mtsProfileSnapshot)
    {
        // When a record file exists, a legacy record is returned as AlreadyImported. Any other
        // record, or one that cannot be loaded, makes the import throw rather than overwrite it.
        if (File.Exists(store.RecordPath(ownerUid, runId)))
        {
            TbasRunRecord? existing = store.LoadRecord(ownerUid, runId);
            if (existing is { Origin: LegacyOrigin })
            {
                return (TbasLegacyImportOutcome.AlreadyImported, existing);
            }
            throw new IOException($"a record {runId} exists and is not this legacy run");
        }
        TbasRunRecord record = TbasRunRecord.New(ownerUid, runId, mtsProfileSnapshot, LegacyOrigin);
        // Leg ids are taken in order, one per leg, and extra ids are ignored. Any id that is not a
        // GUID stops the import before anything is saved.
        for (int i = 0; i < Math.Min(legIds.Count, record.Legs.Count); i++)
        {
            if (!Guid.TryParse(legIds[i], out Guid leg))
            {
                return (TbasLegacyImportOutcome.NotImportable, null);
            }
            record.Legs[i].AttemptId = leg.ToString("D").ToUpperInvariant();
            record.Legs[i].Status = "completed";
        }
        // When the ids did not complete every leg, the run is not imported.
        if (record.CompletedLegCount != TbasRunContract.ComponentCount)
        {
            return (TbasLegacyImportOutcome.NotImportable, null);
        }
        record.State = "completed";
        record.NextIndex = TbasRunContract.ComponentCount;
        // Legs are listed with no payload, and no outbox op is queued; QueueComponent skips legacy
        // records anyway.
        foreach (TbasRunLeg leg in record.Legs)
        {
            store.AddRunLeg(ownerUid, runId, leg.AttemptId!, TbasRunContract.KindFromIndex(leg.Index));
        }
        store.SaveRecord(record);
        return (TbasLegacyImportOutcome.Imported, record);
    }

    /// <summary>Why a saved run cannot be continued or replayed by this build, or null
    /// when it can: a legacy import, an unreadable snapshot, a hash or lock mismatch, a
    /// newer schema, a different component set, or an MTS profile this build rejects.</summary>
    public static string? IncompatibilityReason(TbasRunRecord record, Func<JsonObject?, bool> mtsProfileAccepted)
    {
        // Checks run in a fixed order and the first failure names the reason code, so a record
        // with a bad hash reports "hash" even if its schema is also newer.
        if (record.Origin == LegacyOrigin)
        {
            return LegacyOrigin;
        }
        JsonObject snapshot;
        try
        {
            // Text that does not parse, or is not a JSON object, gives "snapshot".
            snapshot = System.Text.Json.Nodes.JsonNode.Parse(record.Snapshot)!.AsObject();
        }
        catch (Exception)
        {
            return "snapshot";
        }
        // The stored hash must match the SHA-256 of the stored snapshot text.
        if (TbasCanonicalJson.Sha256Hex(record.Snapshot) != record.LockHash)
        {
            return "hash";
        }
        // The hash must also be one of the lock hashes this build accepts.
        if (!TbasRunContract.ProductionLockHashes.Contains(record.LockHash)
            && record.LockHash != "261462cb2f998888ae28ec9ebbe09eb56c5c847727b9d2662bf08533ec3f7633")
        {
            return "lock";
        }
        // A missing schemaVersion or snapshotVersion counts as int.MaxValue, so it reports
        // "schema".
        if ((snapshot["schemaVersion"]?.GetValue<int>() ?? int.MaxValue) > TbasRunContract.SchemaVersion)
        {
            return "schema";
        }
        if ((snapshot["snapshotVersion"]?.GetValue<int>() ?? int.MaxValue) > TbasRunContract.SnapshotVersion)
        {
            return "schema";
        }
        // The snapshot text must equal this build's snapshot exactly.
        if (record.Snapshot != TbasRunContract.SnapshotJson)
        {
            return "components";
        }
        JsonObject mts = record.MtsProfileSnapshot;
        // A missing or non-int clientLevel, or one above this build's level, gives "mts_level";
        // the profile, possibly null, is judged last by the delegate.
        if (mts["clientLevel"] is not System.Text.Json.Nodes.JsonValue clientValue
            || !clientValue.TryGetValue<int>(out int clientLevel)
            || clientLevel > TbasRunContract.MtsClientLevel)
        {
            return "mts_level";
        }
        return mtsProfileAccepted(mts["profile"] as JsonObject) ? null : "mts_profile";
    }

    /// <summary>
    /// Builds the MTS snapshot stored with a run. Its clientLevel is the value
    /// IncompatibilityReason later compares. The profile is deep-cloned so the caller's node is not
    /// attached to this object, and a null profile is stored as JSON null.
    /// </summary>
    public static JsonObject MtsSnapshot(string revision, int generation, string source, string channel,
        DateTime capturedAt, int passThreshold, int roundSeconds, int scoredRounds, JsonObject? profile) =>
        new()
        {
            ["snapshotVersion"] = 1,
            ["revision"] = revision,
            ["generation"] = generation,
            ["source"] = source,
            ["channel"] = channel,
            ["clientLevel"] = TbasRunContract.MtsClientLevel,
            ["platform"] = "Windows",
            ["capturedAt"] = TbasRunContract.Iso(capturedAt),
            ["effective"] = new JsonObject
            {
                ["passThreshold"] = passThreshold,
                ["roundSeconds"] = roundSeconds,
                ["scoredRounds"] = scoredRounds
            },
            ["profile"] = profile?.DeepClone()
        };

    /// <summary>
    /// Returns the lowest index of an unfinished leg, or ComponentCount when every leg is finished.
    /// </summary>
    public static int FirstUnfinished(TbasRunRecord record) =>
        record.Legs.OrderBy(l => l.Index).FirstOrDefault(l => !l.IsCompleted)?.Index ?? TbasRunContract.ComponentCount;

    /// <summary>
    /// A dateTaken without an offset is read as UTC, one with an offset is converted to UTC, and
    /// the kind is forced to Utc. An unreadable value gives null, and QueueComponent then uses the
    /// clock.
    /// </summary>
    private static DateTime? DateOfPayload(JsonObject? payload) =>
        payload?["dateTaken"] is System.Text.Json.Nodes.JsonValue value
        && value.TryGetValue<string>(out string text)
        && DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal
            | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime attemptDate)
            ? DateTime.SpecifyKind(attemptDate, DateTimeKind.Utc)
            : null;

    /// <summary>
    /// Loads the stored copy so changes start from the latest saved state; a null load throws.
    /// </summary>
    private TbasRunRecord Fresh(TbasRunRecord record) =>
        store.LoadRecord(record.OwnerUid, record.RunId)
        ?? throw new InvalidOperationException($"run record {record.RunId} could not be read");

    /// <summary>
    /// Performs read, change and save under one lock. The change returns whether to save; the
    /// caller's object is refreshed either way, unless the change throws.
    /// </summary>
    private void Mutate(TbasRunRecord target, Func<TbasRunRecord, bool> change)
    {
        store.Locked(() =>
        {
            TbasRunRecord fresh = Fresh(target);
            if (change(fresh))
            {
                store.SaveRecord(fresh);
            }
            CopyInto(fresh, target);
        });
    }

    /// <summary>
    /// Copies state field by field, deep-cloning the MTS snapshot, the legs and their payloads so
    /// the target shares no node with the source. OwnerUid, RunId and IsRemote are not copied, and
    /// copying an object onto itself does nothing.
    /// </summary>
    private static void CopyInto(TbasRunRecord from, TbasRunRecord to)
    {
        if (ReferenceEquals(from, to))
        {
            return;
        }
        to.RecordVersion = from.RecordVersion;
        to.Snapshot = from.Snapshot;
        to.LockHash = from.LockHash;
        to.MtsProfileSnapshot = from.MtsProfileSnapshot.DeepClone().AsObject();
        to.Origin = from.Origin;
        to.State = from.State;
        to.NextIndex = from.NextIndex;
        to.TelemetryCompletedSent = from.TelemetryCompletedSent;
        to.MirroredRevision = from.MirroredRevision;
        to.UpdatedAtUtc = from.UpdatedAtUtc;
        to.Legs = from.Legs.Select(l => new TbasRunLeg
        {
            Index = l.Index, Code = l.Code, AttemptId = l.AttemptId, Status = l.Status,
            Payload = l.Payload?.DeepClone().AsObject()
        }).ToList();
    }
}
