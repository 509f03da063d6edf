using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AFOQTTBASPrep.Services.TBASRun;

/// The top-level TBAS run service: it sends the queued ops of each run in order,
/// rechecks the drain owner after every await, and keeps blocked runs for one ordered retry.
///
/// The store is injected (ITbasSenderStore), so every persisted state goes through it.
public sealed partial class TbasSessionSender
{
    /// Block/rejection kinds. http: every op of a run refuses together (one HTTP request = all ops).
    /// rejected: one op is malformed or mismatched; the HTTP 200 rest of the run stays syncable.
    /// paused: none — the switch is answered and not dropped.
    public const string BlockKindHttp = "http", BlockKindRejected = "rejected";

    static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(15);

    readonly ITbasSenderStore store;
    readonly Func<string, string, string, CancellationToken, Task<TbasHttpReply>> transport;
    readonly Func<bool, Task<string?>> idToken;
    readonly Func<string?> currentOwner;
    readonly Func<string, JsonObject, bool>? applySession;
    readonly Action<string>? reconcileComponents;
    readonly Func<DateTime> utcNow;
    readonly string appVersion, deviceId;
    readonly SemaphoreSlim drainLock = new(1, 1);
    /// <summary>
    /// Guards backoff, configNextAtUtc and configBlockedOwners.
    /// </summary>
    readonly object timing = new();
    /// <summary>
    /// Keys are RunKey values, "uid/runId".
    /// </summary>
    readonly Dictionary<string, (int failures, DateTime untilUtc)> backoff = new(StringComparer.Ordinal);
    DateTime configNextAtUtc = DateTime.MinValue;

    /// Config refusals (HTTP 200 with outcome "refused") are fatal for that account: the request
    /// is not retried until that account signs in again — only ClearBlockedForRetry after a sign-in
    /// clears this set.
    readonly HashSet<string> configBlockedOwners = new(StringComparer.Ordinal);

    /// <summary>
    /// Stays Cold until a config reply is applied.
    /// </summary>
    public TbasSwitchState Switch { get; private set; } = TbasSwitchState.Cold;

    public TbasSessionSender(
        ITbasSenderStore store,
        Func<string, string, string, CancellationToken, Task<TbasHttpReply>> transport,
        Func<bool, Task<string?>> idToken,
        Func<string?> currentOwner,
        string appVersion,
        string deviceId,
        /// Server truth beats pushed truth: responses carry the full session (terms/pending/
        /// choiceBBoost) and this callback merges it into the UID store.
        Func<string, JsonObject, bool>? applySession = null,
        Func<DateTime>? utcNow = null,
        /// The product recomputes the components of a merged run after a server reply applies.
        Action<string>? reconcileComponents = null)
    {
        this.reconcileComponents = reconcileComponents;
        this.store = store;
        this.transport = transport;
        this.idToken = idToken;
        this.currentOwner = currentOwner;
        this.appVersion = appVersion;
        this.deviceId = deviceId;
        this.applySession = applySession;
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public event Action<string>? Log;

    /// Fired with the owner's UID after a drain acknowledged a conflict or late outcome: the server
    /// holds a winner for the run, so the product must rebuild its local answer rows and re-run its
    /// signed-in reconciliation.
    public event Action<string>? WinnerRowsNeeded;

    /// Retry-After of the longest active backoff step, for the caller's next-pass timer.
    public TimeSpan RetryAfter
    {
        get
        {
            // This is the nominal step for the highest failure count across all owners, not the
            // time left.
            lock (timing)
                return backoff.Count == 0
                    ? TimeSpan.Zero
                    : backoff.Values.Select(b => BackoffStep(b.failures)).Max();
        }
    }

    /// Remaining delay before any active retry may run.
    public TimeSpan RetryDelayRemaining => RetryDelayRemainingFor(null);

    /// Remaining delay for one UID's effective repeated-failure backoff.
    public TimeSpan RetryDelayRemainingFor(string? ownerUid)
    {
        lock (timing)
        {
            var now = utcNow();
            // The "/" suffix keeps UID "ab" from matching keys of UID "abc".
            var remaining = backoff
                .Where(p => ownerUid is null || p.Key.StartsWith(ownerUid + "/", StringComparison.Ordinal))
                .Select(p => p.Value.untilUtc - now)
                .Where(left => left > TimeSpan.Zero)
                .ToList();
            // Backoffs that have already expired are dropped, so zero means a retry may run now.
            return remaining.Count == 0 ? TimeSpan.Zero : remaining.Min();
        }
    }

    /// <summary>
    /// Doubles per failure from 2 seconds and stops at the 15-minute cap: 1 failure gives 2 s, 9
    /// give 512 s, and 10 would give 1024 s, so it is held at 900 s. Clamping the exponent at 20
    /// keeps Math.Pow small for very long failure streaks.
    /// </summary>
    static TimeSpan BackoffStep(int failures) => failures <= 0
        ? TimeSpan.Zero
        : TimeSpan.FromSeconds(Math.Min(MaxBackoff.TotalSeconds, Math.Pow(2, Math.Min(failures, 20))));

    static string RunKey(string ownerUid, string runId) => ownerUid + "/" + runId;

    TimeSpan RemainingFor(string ownerUid, string runId)
    {
        lock (timing)
        {
            if (!backoff.TryGetValue(RunKey(ownerUid, runId), out var entry)) return TimeSpan.Zero;
            var left = entry.untilUtc - utcNow();
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }
    }

    void Fail(string ownerUid, string runId, TimeSpan? retryAfter)
    {
        lock (timing)
        {
            var key = RunKey(ownerUid, runId);
            var failures = (backoff.TryGetValue(key, out var entry) ? entry.failures : 0) + 1;
            var step = BackoffStep(failures);
            // A server Retry-After only lengthens the wait, and is itself capped. With 1 failure
            // (2 s), a 60 s hint waits 60 s and a 1 h hint waits 15 min. A 1 s hint is ignored.
            if (retryAfter is { } ra && ra > step)
                step = ra > MaxBackoff ? MaxBackoff : ra;
            backoff[key] = (failures, utcNow() + step);
        }
    }

    void Succeeded(string ownerUid, string runId)
    {
        lock (timing) backoff.Remove(RunKey(ownerUid, runId));
    }

    /// Runs one serialized drain for the current owner. Returns NotOwner when the owner changes
    /// between any two awaits — the drain cannot own a store it no longer owns.
    public async Task<TbasDrainResult> DrainAsync(string ownerUid, CancellationToken cancellationToken = default)
    {
        // The wait is outside the try because a cancelled wait never holds the semaphore, so it
        // must not be released.
        await drainLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Run ids are read once, before the loop. Runs queued during this drain wait for the
            // next one.
            var runIds = store.LoadOutboxes(ownerUid).Select(o => o.RunId).ToList();
            var deferred = false;
            foreach (var runId in runIds)
            {
                if (!IsOwner(ownerUid))
                    return TbasDrainResult.NotOwner;
                try
                {
                    // A run still in backoff waits for its retry, and the pass then asks the
                    // caller to come back.
                    if (RemainingFor(ownerUid, runId) > TimeSpan.Zero) { deferred = true; continue; }
                    // A blocked run is skipped, as HasSendableOps counts it.
                    var blocked = store.UpdateBlocked(ownerUid, _ => false);
                    if (IsBlocked(blocked, store.LoadOutboxStrict(ownerUid, runId), runId)) continue;
                    var result = await DrainRunAsync(ownerUid, runId, cancellationToken).ConfigureAwait(false);
                    // The first non-Idle run ends the whole pass. Blocked and finished runs both
                    // return Idle, so they never stop the other runs.
                    if (result != TbasDrainResult.Idle) return result;
                }
                catch (TbasRunStore.TbasDataException exception)
                {
                    // A store data error backs off only this run, but it still ends the pass.
                    Fail(ownerUid, runId, null);
                    Log?.Invoke($"{runId} drain deferred: {exception.Message}");
                    return TbasDrainResult.RetryLater;
                }
            }
            return deferred ? TbasDrainResult.RetryLater : TbasDrainResult.Idle;
        }
        finally
        {
            drainLock.Release();
        }
    }

    /// Sign-out check (pass 3): true when every op of the UID was acknowledged, no component is
    /// missing and, when asked, every saved row is recorded — the guest store may then be removed.
    /// A store that cannot be read counts as not clean.
    public bool AllAcknowledged(string ownerUid, Func<string, bool>? rowSaved = null)
    {
        try
        {
            return store.Locked(() =>
            {
                var outboxes = store.LoadOutboxes(ownerUid, out var outboxesRead);
                // An unread store counts as not clean. A UID with no outboxes passes this step.
                if (!outboxesRead || !outboxes.All(o => o.Ops.All(e => e.Acknowledged)))
                    return false;
                var missing = store.MissingComponents(ownerUid, out var componentsRead);
                if (!componentsRead || missing.Count > 0)
                    return false;
                return rowSaved is null || store.UnrecordedSavedRows(ownerUid, rowSaved).Count == 0;
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log?.Invoke("sign-out check could not read the stores: " + exception.Message);
            return false;
        }
    }

    /// Sign-out wait (pass 3): drains until every op is acknowledged or the window expires. A
    /// backoff retry is waited out only when it fits the window, and each drain is cancelled at
    /// the deadline. Returns whether everything was acknowledged in time.
    public async Task<bool> WaitForAcknowledgedAsync(
        string ownerUid, TimeSpan timeout, Func<TimeSpan, CancellationToken, Task>? delay = null,
        CancellationToken cancellationToken = default, Func<string, bool>? rowSaved = null)
    {
        delay ??= Task.Delay;
        var deadline = utcNow() + timeout;
        // The 64-pass cap bounds the loop even when each drain keeps returning RetryLater with
        // nothing left to wait.
        for (var pass = 0; pass < 64; pass++)
        {
            if (AllAcknowledged(ownerUid, rowSaved)) return true;
            if (!HasSendableOps(ownerUid) || !IsOwner(ownerUid)) return false;
            var wait = RetryDelayRemainingFor(ownerUid);
            // A backoff that would end at or after the deadline is not waited; the method gives up
            // at once.
            if (utcNow() + wait >= deadline) return false;
            if (wait > TimeSpan.Zero) await delay(wait, cancellationToken).ConfigureAwait(false);
            var left = deadline - utcNow();
            if (left <= TimeSpan.Zero) return AllAcknowledged(ownerUid, rowSaved);
            // The linked source stops the drain on the caller's cancellation or at the deadline,
            // whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(left);
            TbasDrainResult drained;
            try
            {
                drained = await DrainAsync(ownerUid, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return AllAcknowledged(ownerUid, rowSaved);
            }
            // Only NotOwner ends the wait early. RetryLater and Idle go round again, and the next
            // pass rechecks.
            switch (drained)
            {
                case TbasDrainResult.NotOwner:
                    return AllAcknowledged(ownerUid, rowSaved);
            }
        }
        return AllAcknowledged(ownerUid, rowSaved);
    }

    static bool IsBlocked(JsonObject? blocked, TbasOutbox? box, string runId)
    {
        // A map entry marked "retrying" has been requeued once, so it is sendable. A missing flag
        // counts as blocked.
        if (blocked?[runId] is JsonObject mark)
            return !(mark["retrying"]?.GetValue<bool>() ?? false);
        // Reachable when blocked.json was lost with no terminal box flush, or when a second
        // drainer forks the segment without the map: the box carries its own mark.
        return box is not null && TbasRunStore.BlockMark(box) is not null;
    }

    bool IsOwner(string ownerUid) => string.Equals(currentOwner(), ownerUid, StringComparison.Ordinal);

    const string OwnerWork = "*owner*";

    /// Drives one run: sends its next unacknowledged op, acknowledges it as the outcome allows,
    /// and tells the runner what happened.
    async Task<TbasDrainResult> DrainRunAsync(string ownerUid, string runId, CancellationToken cancellationToken)
    {
        while (true)
        {
            if (!IsOwner(ownerUid)) return TbasDrainResult.NotOwner;
            var box = store.LoadOutboxStrict(ownerUid, runId);
            var next = box?.Ops.FirstOrDefault(e => !e.Acknowledged);
            // A missing box or one with every op acknowledged is finished: its block entry and its
            // backoff are both removed.
            if (box is null || next is null)
            {
                store.UpdateBlocked(ownerUid, blocked => blocked.Remove(runId));
                Succeeded(ownerUid, runId);
                return TbasDrainResult.Idle;
            }

            var opId = next.OpId;
            var opName = next.OpName;
            // Ops go out one per request, in queue order. For start and abandon, the maybe-sent
            // mark is written just before transport, and a false return from it turns the send
            // into Dropped.
            var reply = await SendAsync(
                ownerUid,
                new[] { next.Op },
                opName is "start" or "abandon"
                    ? () => store.MarkStartMaybeSent(ownerUid, runId, opId)
                    : null,
                cancellationToken).ConfigureAwait(false);

            if (reply.NotOwner) return TbasDrainResult.NotOwner;
            // The loop reloads the box instead of sending again.
            if (reply.Dropped) continue; // concurrent drag: the next Read returns null
            if (reply.Blocked is { } stopped)
            {
                // An HTTP block marks the sent op and returns Idle, so DrainAsync still goes on to
                // the other runs.
                Block(ownerUid, runId, stopped, BlockKindHttp, opId);
                return TbasDrainResult.Idle;
            }
            var result = reply.Result;
            // No result and no block means a transport failure or retry text, so the run backs
            // off.
            if (result is null)
            {
                Fail(ownerUid, runId, reply.RetryAfter);
                return TbasDrainResult.RetryLater;
            }

            var outcome = Str(result, "outcome");
            var reason = Str(result, "reason");
            // A reply without an envelope has no session to store and counts as safe.
            var sessionSafe = reply.Envelope is null || ApplyReplySession(ownerUid, runId, reply.Envelope);

            // Only outcomes that would acknowledge the op are held back. Other outcomes go on to
            // the switch as usual.
            if (!sessionSafe)
            {
                // The reply session could not be stored: the run stays retryable rather than
                // delivered, and the next drain re-asks with the same op id.
                if (outcome is "applied" or "duplicate" or "conflict" or "late")
                {
                    Fail(ownerUid, runId, reply.RetryAfter);
                    return TbasDrainResult.RetryLater;
                }
            }

            switch (outcome)
            {
                // The op is done and the backoff is cleared. The loop then sends the run's next op
                // right away.
                case "applied" or "duplicate" or "conflict" or "late":
                    Acknowledge(ownerUid, runId, opId, opName, outcome, result);
                    // The local rows need a rebuild; the owning UID's next reconcile does it.
                    if (outcome is "conflict" or "late") WinnerRowsNeeded?.Invoke(ownerUid);
                    Succeeded(ownerUid, runId);
                    continue;
                case "paused":
                    // Not dropped, session unchanged: keep the op queued and wait.
                    Fail(ownerUid, runId, reply.RetryAfter);
                    return TbasDrainResult.RetryLater;
                case BlockKindRejected when reason == "transient":
                    Fail(ownerUid, runId, reply.RetryAfter);
                    return TbasDrainResult.RetryLater;
                // In these two cases the server's state already matches what the op asked for, so
                // the op counts as delivered and the run moves on.
                case BlockKindRejected
                    when (reason == "completed" && opName == "abandon")
                         || (reason == "abandoned_start" && opName == "start"):
                    Acknowledge(ownerUid, runId, opId, opName, outcome, result);
                    continue;
                // Example: ops [start acknowledged, answer] become [start unacknowledged, answer],
                // so the start goes out again before the answer. Without an acknowledged start the
                // run is blocked instead, since there is nothing to resend.
                case BlockKindRejected when reason == "no_session" && opName != "start":
                {
                    // Work the server has no record of: resend the acknowledged start first.
                    var requeued = false;
                    store.UpdateOutbox(ownerUid, runId, b =>
                    {
                        var start = b.Ops.FirstOrDefault(e => e.OpName == "start");
                        if (start is null || !start.Acknowledged) return TbasOutboxChange.None;
                        start.Acknowledged = false;
                        start.Outcome = null;
                        b.Ops.Remove(start);
                        b.Ops.Insert(0, start);
                        requeued = true;
                        return TbasOutboxChange.Save;
                    });
                    if (!requeued) Block(ownerUid, runId, reason, BlockKindRejected, opId);
                    else Fail(ownerUid, runId, reply.RetryAfter);
                    return requeued ? TbasDrainResult.RetryLater : TbasDrainResult.Idle;
                }
                // Any other outcome lands here, including an unknown or empty one (Str gives "").
                // The op keeps that outcome, and the run is blocked as rejected, which
                // ClearBlockedForRetry never requeues. Block gets no opId, so it does not touch
                // the outcome written just above.
                default:
                    store.UpdateOutbox(ownerUid, runId, b =>
                    {
                        var entry = b.Ops.FirstOrDefault(e => e.OpId == opId);
                        if (entry is null) return TbasOutboxChange.None;
                        entry.Outcome = outcome;
                        return TbasOutboxChange.Save;
                    });
                    Block(ownerUid, runId,
                        string.IsNullOrEmpty(reason) ? BlockKindRejected : $"{reason}/{Str(result, "detail")}",
                        BlockKindRejected);
                    return TbasDrainResult.Idle;
            }
        }
    }

    /// Records what the server said about one op.
    void Acknowledge(string ownerUid, string runId, string opId, string opName, string outcome, JsonObject result)
    {
        // A missing or non-integer revision is stored as null.
        var revision = result["revision"] is JsonValue rev && rev.TryGetValue<int>(out var n) ? n : (int?)null;
        store.UpdateOutbox(ownerUid, runId, box =>
        {
            var entry = box.Ops.FirstOrDefault(e => e.OpId == opId);
            // Acknowledging is idempotent: the first recorded outcome and revision stay.
            if (entry is null || entry.Acknowledged) return TbasOutboxChange.None;
            entry.Acknowledged = true;
            entry.Outcome = outcome;
            entry.Revision = revision;
            return TbasOutboxChange.Save;
        });
        // An acknowledged start changed server reality, so its exact flag retires with that
        // acknowledgement.
        if (opName == "start") store.ForgetStartMaybeSent(ownerUid, opId);
        Log?.Invoke($"{runId} {opName} {outcome}");
    }

    /// Applies the session a reply carried (server truth for terms/pending/choiceBBoost).
    /// False only when the UID's store refused this session; the caller then keeps the run
    /// retryable rather than calling it delivered.
    bool ApplyReplySession(string ownerUid, string runId, JsonObject? envelope)
    {
        if (applySession is null || envelope?["sessions"] as JsonArray is not { } sessions) return true;
        var safe = true;
        // Only sessions whose sessionId equals this run are applied. Only an exception marks the
        // reply unsafe, and the loop still applies the other matching sessions.
        foreach (var session in sessions.OfType<JsonObject>())
            if (session["sessionId"] is JsonValue v && v.TryGetValue<string>(out var id) && id == runId)
            {
                try
                {
                    if (applySession(ownerUid, session)) reconcileComponents?.Invoke(ownerUid);
                }
                catch (Exception exception)
                {
                    // The store refused the session: never overwrite its data — the local run
                    // stays a local run.
                    Log?.Invoke(runId + " reply session not applied: " + exception.Message);
                    safe = false;
                }
            }
        return safe;
    }

    void Block(string ownerUid, string runId, string reason, string kind, string? opId = null)
    {
        if (opId is not null)
            store.UpdateOutbox(ownerUid, runId, b =>
            {
                var entry = b.Ops.FirstOrDefault(e => e.OpId == opId);
                // An outcome already recorded on the op wins over this block reason.
                if (entry is null || entry.Acknowledged || entry.Outcome is not null)
                    return TbasOutboxChange.None;
                entry.Outcome = reason;
                return TbasOutboxChange.Save;
            });
        store.UpdateBlocked(ownerUid, blocked =>
        {
            // The retry budget carries across blocks. A run that blocks again while queued for its
            // retry ("retrying") or after it ("retried") is stored as retried, so an unchanged
            // version cannot send it again.
            var retried = blocked[runId] is JsonObject mark && (mark["retried"]?.GetValue<bool>() ?? false)
                || blocked[runId] is JsonObject m && (m["retrying"]?.GetValue<bool>() ?? false);
            blocked[runId] = new JsonObject
            {
                ["reason"] = reason,
                ["kind"] = kind,
                ["appVersion"] = appVersion,
                ["retried"] = retried,
                ["retrying"] = false,
            };
            return true;
        });
        // A blocked run leaves the timer backoff; only ClearBlockedForRetry brings it back.
        Succeeded(ownerUid, runId);
        Log?.Invoke($"{runId} blocked: {reason}");
    }

    /// <summary>
    /// Entries without "kind" are classed by the "http_" prefix, which matches the reason SendAsync
    /// gives unparsable replies.
    /// </summary>
    static string KindOf(JsonObject entry) =>
        entry["kind"] is JsonValue v && v.TryGetValue<string>(out var kind) ? kind
        : (entry["reason"]?.GetValue<string>() ?? string.Empty).StartsWith("http_", StringComparison.Ordinal)
            ? BlockKindHttp : BlockKindRejected;

    /// Supported version change or new sign-in: each blocked HTTP run gets one more ordered
    /// attempt (a newer app version grants it again). Any other kind stays blocked and reports
    /// its reason verbatim. Returns how many runs were queued.
    public int ClearBlockedForRetry(string ownerUid, bool afterSignIn = true)
    {
        // A sign-in is the only thing that lifts a config refusal for that account.
        if (afterSignIn)
            lock (timing) configBlockedOwners.Remove(ownerUid);
        var retry = new List<string>();
        var marked = store.LoadOutboxes(ownerUid)
            .Where(o => TbasRunStore.BlockMark(o) is not null)
            .Select(o => (o.RunId, Reason: TbasRunStore.BlockMark(o)!))
            .ToList();
        store.UpdateBlocked(ownerUid, blocked =>
        {
            // A box can carry the mark without the map: sync the map from boxes so stranded
            // runs still get their one ordered retry.
            var map = false;
            // Entries rebuilt from box marks get an empty appVersion. ParseVersion("") yields
            // null, so IsNewerVersion is false and these runs are retried only after a sign-in.
            foreach (var (runId, reason) in marked)
                if (blocked[runId] is null)
                {
                    blocked[runId] = new JsonObject
                    {
                        ["reason"] = reason,
                        ["kind"] = reason.StartsWith("http_", StringComparison.Ordinal)
                            ? BlockKindHttp : BlockKindRejected,
                        ["appVersion"] = string.Empty,
                        ["retried"] = false,
                        ["retrying"] = false,
                    };
                    map = true;
                }
            foreach (var runId in blocked.Select(p => p.Key).ToList())
            {
                var entry = blocked[runId]!.AsObject();
                if (KindOf(entry) != BlockKindHttp)
                {
                    Log?.Invoke($"{runId} stays blocked (rejected by the server: {entry["reason"]?.GetValue<string>()})");
                    continue;
                }
                var retried = entry["retried"]?.GetValue<bool>() ?? false;
                var blockedVersion = entry["appVersion"]?.GetValue<string>() ?? string.Empty;
                var newerVersion = IsNewerVersion(appVersion, blockedVersion);
                // A newer version always requeues an HTTP-blocked run. With the same version, the
                // run is requeued only after a sign-in and only if it has not already been
                // retried.
                if (!newerVersion && (retried || !afterSignIn))
                {
                    Log?.Invoke($"{runId} stays blocked ({(retried ? "already retried once" : "no new sign-in")})");
                    continue;
                }
                // With "retrying" set, IsBlocked reports false, so the next drain sends the run
                // again.
                entry["retrying"] = true;
                // A newer installed version preempts the one retry consumed by the blocked one;
                // an unchanged version keeps the one-retry invariant.
                if (newerVersion)
                    entry["retried"] = false;
                retry.Add(runId);
            }
            // The map is saved only when it was backfilled or a run was requeued.
            return map || retry.Count > 0;
        });
        // Clearing the outcomes of unacknowledged ops matters because Block only writes an op's
        // outcome while none is set. Without this, the retry's new outcome would not be recorded.
        foreach (var runId in retry)
            store.UpdateOutbox(ownerUid, runId, box =>
            {
                foreach (var entry in box.Ops.Where(o => !o.Acknowledged)) entry.Outcome = null;
                return TbasOutboxChange.Save;
            });
        return retry.Count;
    }

    /// A version is newer when its numeric components compare greater; a version with a
    /// non-numeric component is never newer.
    public static bool IsNewerVersion(string current, string blocked)
    {
        // Missing components count as zero and compare numerically: "1.2" equals "1.2.0", and
        // "1.10" is newer than "1.9".
        var a = ParseVersion(current);
        var b = ParseVersion(blocked);
        if (a is null || b is null)
            return false;
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var left = i < a.Length ? a[i] : 0;
            var right = i < b.Length ? b[i] : 0;
            if (left != right)
                return left > right;
        }
        return false;
    }

    internal static int[]? ParseVersion(string v)
    {
        // Only the whole string is trimmed. NumberStyles.None rejects signs and inner spaces, so
        // "1.2-beta" or "1. 2" yields null.
        var parts = v.Trim().Split('.');
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        return numbers;
    }

    private sealed record SendReply(
        JsonObject? Result, JsonObject? Envelope, string? Blocked,
        bool NotOwner = false, bool Dropped = false, TimeSpan? RetryAfter = null)
    {
        public static SendReply Retry { get; } = new(null, null, null);
        public static SendReply Foreign { get; } = new(null, null, null, NotOwner: true);
        public static SendReply Gone { get; } = new(null, null, null, Dropped: true);
    }

    // ---------------- configuration ----------------

    /// Asks the server for the switch state. Request 0 must succeed before any user-visible change
    /// — the product catches the switch toggles around this and keeps the local free path on any
    /// failure, so no lifecycle method here can abort a local start.
    public async Task<TbasSwitchState> RefreshConfigAsync(CancellationToken cancellationToken = default)
    {
        // With no signed-in owner, the cached switch is returned and nothing is sent.
        if (currentOwner() is not { } owner) return Switch;
        lock (timing)
        {
            // One config timer is shared by every owner.
            if (configNextAtUtc > utcNow()) return Switch;
            if (configBlockedOwners.Contains(owner)) return Switch;
        }
        var send = await SendAsync(owner, new[] { TbasOps.Config() }, null, cancellationToken).ConfigureAwait(false);
        var result = send.Result;
        // All three fields must be present and typed; anything else leaves Switch unchanged.
        if (result is not null && Str(result, "outcome") == "applied"
            && result["paused"] is JsonValue pv && pv.TryGetValue<bool>(out var paused)
            && result["entryHidden"] is JsonValue hv && hv.TryGetValue<bool>(out var hidden))
            Switch = new TbasSwitchState(true, paused, hidden);
        else
        {
            // Config is outside every run, so backoff follows the server's Retry-After hint
            // within the 15-minute cap, with one hard exception: a blocked reply means that
            // account's client cannot send config at all — it is not retried until that
            // account signs in again.
            if (send.RetryAfter is { } ra)
                lock (timing) configNextAtUtc = utcNow() + (ra > MaxBackoff ? MaxBackoff : ra);
            else if (send.Blocked is { } refused)
            {
                lock (timing) configBlockedOwners.Add(owner);
                Log?.Invoke($"config refused ({refused}): not sent again until this account signs in again");
            }
        }
        return Switch;
    }

    public async Task<(JsonObject Result, JsonArray Sessions)?> ListAsync(
        string? changedSince, JsonObject? cursor, CancellationToken cancellationToken = default)
    {
        if (currentOwner() is not { } owner) return null;
        var send = await SendAsync(owner, new[] { TbasOps.List(changedSince, cursor) }, null, cancellationToken).ConfigureAwait(false);
        var result = send.Result;
        // Needs an applied outcome and an envelope. A missing sessions array gives an empty array.
        if (result is null || Str(result, "outcome") != "applied" || send.Envelope is null) return null;
        return (result, send.Envelope["sessions"] as JsonArray ?? new JsonArray());
    }

    // ---------------- plumbing ----------------

    async Task<SendReply> SendAsync(
        string ownerUid, IReadOnlyList<JsonObject> ops, Func<bool>? beforeTransport, CancellationToken cancellationToken)
    {
        var token = await SafeToken(force: false).ConfigureAwait(false);
        // A null token fails the subject check, and the send is reported as Foreign.
        if (!IsOwner(ownerUid)
            || !TokenSubjectIs(token, ownerUid)
            || !IsOwner(ownerUid))
            return SendReply.Foreign;

        if (beforeTransport is not null && !beforeTransport())
            return SendReply.Gone;
        if (!IsOwner(ownerUid)
            && (beforeTransport is null
                || store.LoadOutboxStrict(ownerUid, runId: "*owner*") is null))
            return SendReply.Gone;

        // Ops without an opId send "" here and are left out of IntendOps.
        var opIds = ops.Select(op => op["opId"]?.GetValue<string>() ?? string.Empty).ToArray();
        // The body is encoded once, so every resend below repeats it byte for byte.
        var body = TbasEnvelope.EncodeRequest(appVersion, deviceId, ops,
            store.IntendOps(ownerUid, opIds.Where(id => id.Length > 0)));
        // Bypass 2: one bounded coherent replay of the identical request body, Read before
        // Replay. A stale token force-refreshes; Grace parks unposted work until the owner
        // returns; the second replay-required is final (the server fences its own lease).
        var replay = false;
        var refreshed = false;
        while (true)
        {
            var reply = await SafeSend(body, token!, ownerUid, cancellationToken).ConfigureAwait(false);
            // After a forced refresh the new token's subject is checked again before resending.
            // A send refreshes the token once; a second 401 or 403 leaves it to a later retry.
            if (reply.Status is 401 or 403)
            {
                if (reply.Status == 403 && !IsOwner(ownerUid)) return SendReply.Foreign;
                if (refreshed) return SendReply.Retry;
                refreshed = true;
                token = await SafeToken(force: true).ConfigureAwait(false);
                if (!IsOwner(ownerUid)
                    || !TokenSubjectIs(token, ownerUid)
                    || !IsOwner(ownerUid))
                    return SendReply.Foreign;
                replay = true;
                continue;
            }

            // Non-200 replies are decoded without their body. From the first resend on, the replay
            // count passed is 1.
            var parse = TbasEnvelope.DecodeResponse(reply.Status == 200 ? reply.Body : null, replay ? 1 : 0);
            if (parse.Kind is TbasEnvelopeKind.RetryText or TbasEnvelopeKind.GraceText or TbasEnvelopeKind.ReplayText)
            {
                if (reply.Status == 200 && parse.Kind == TbasEnvelopeKind.ReplayText)
                {
                    // A fresh build resumes the same home-generated offline account only when
                    // every unacknowledged op is exactly addressable. It never
                    // rewrites an identifier and second-generation bodies remain terminal.
                    if (TbasDeviceOfflineOwner.AcknowledgeExactReplayed(store, ownerUid, opIds))
                    {
                        replay = true;
                        continue;
                    }
                    if (TbasDeviceOfflineOwner.Contains(ownerUid))
                        return new SendReply(
                            new JsonObject
                            {
                                ["outcome"] = "rejected",
                                ["reason"] = "replay_unverifiable",
                            },
                            null,
                            null);
                }
                return SendReply.Retry;
            }

            // The "http_{status}" reason classes this as an HTTP block, which gets one retry after
            // a sign-in or a newer version.
            if (parse.Kind == TbasEnvelopeKind.Unparsable)
                return new SendReply(null, null, $"http_{reply.Status}");

            var reportedVersion = TbasVersionGate.Downgrade(parse.Envelope!, appVersion);
            // The gate bumped the highest client class along with the version: a new version
            // must never leave the stamped class behind (an old client could then resend).
            store.MarkClientClassHighest(ownerUid, TbasVersionGate.ClientClass(appVersion));
            // Order is contractual: reported version first, then the session (Bypass 4).
            store.MarkReportedVersion(ownerUid, reportedVersion);
            return new SendReply(parse.Reply, parse.Envelope, null, RetryAfter: reply.RetryAfter);
        }
    }

    async Task<string?> SafeToken(bool force)
    {
        try { return await idToken(force).ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log?.Invoke($"send: token error {exception.GetType().Name}");
            return null;
        }
    }

    async Task<TbasHttpReply> SafeSend(string body, string token, string ownerUid, CancellationToken cancellationToken)
    {
        try { return await transport(body, token, ownerUid, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log?.Invoke($"send: network error {exception.GetType().Name}");
            // Status 0 with no body stands for a failed transport call.
            return new TbasHttpReply(0, null); // transport error: retryable
        }
    }

    /// The ID token is an ASCII JWT whose sub claim must equal the UID the store is bound to
    /// — checked before a token is trusted.
    public static bool TokenSubjectIs(string? token, string uid)
    {
        try
        {
            var parts = token?.Split('.');
            if (parts is not { Length: 3 }) return false;
            // This turns base64url into base64 and pads it: a 10-char payload gets "==", an
            // 11-char one "=", and a 12-char one nothing.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            // Only a string "sub" equal to the UID passes; a number or a missing claim fails.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("sub", out var sub)
                && sub.ValueKind == JsonValueKind.String && sub.GetString() == uid;
        }
        catch (FormatException) { return false; }
        catch (System.Text.Json.JsonException) { return false; }
    }

    /// <summary>
    /// A missing or non-string value reads as "".
    /// </summary>
    static string Str(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : string.Empty;
}
