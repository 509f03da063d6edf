/*
 * Keeps each owner's full-AFOQT runs as JSON files on disk: a run record with its legs, a results
 * file of row objects keyed by upper-cased attempt id, and a per-run outbox of start, component
 * and abandon ops waiting to be sent. Play goes through StartRun, then ReserveAttempt and SaveLeg
 * for each leg, then Complete. MarkRunLive and MarkRunEnded keep an in-memory set of the runs on
 * screen. Reconcile and MergeSession bring the disk back in line after a screen goes away or a
 * server session arrives. Every public step takes the root's shared lock, rereads files instead of
 * caching them, and writes through a temp-file replace.
 */
using System.Text;
using System.Text.Json.Nodes;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services.TBASRun;

namespace AFOQTTBASPrep.Services.FullAfoqtRun;

/// <summary>The full-AFOQT run store under the shared data root, laid out like the TBAS store:
/// FullAFOQTRuns/&lt;owner&gt;/&lt;run&gt;.json (records), FullAFOQTResults/&lt;owner&gt;/&lt;run&gt;.json (row objects per run) and
/// FullAFOQTSync/&lt;owner&gt;/ (one outbox per run, blocked.json, sent-starts.json). Every store over one root shares one lock.</summary>
public sealed class FullAfoqtRunStore : ITbasSenderStore
{
    public const string RunsFolder = "FullAFOQTRuns";
    public const string ResultsFolder = "FullAFOQTResults";
    public const string SyncFolder = "FullAFOQTSync";
    public const string BlockedFile = "blocked.json";
    public const string SentStartsFile = "sent-starts.json";
    /// <summary>
    /// A marker with no .json extension, so the outbox listing never picks it up. Reconcile only
    /// checks whether it exists.
    /// </summary>
    public const string PendingWipeFile = "pending-wipe";

    /// <summary>
    /// Obtained from TbasRunStore.GateFor in the constructor. C# locks are re-entrant, so methods
    /// here can call each other while holding it, as Reconcile does when it calls LeaveWithZeroLegs
    /// and DeleteOwner.
    /// </summary>
    private readonly object gate;
    private readonly string appVersion;
    /// <summary>Runs on screen now; Reconcile never pauses these.</summary>
    private readonly HashSet<string> liveRuns = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-owner send bookkeeping held only in memory: the op ids last given to IntendOps, the
    /// highest client class seen, and the last reported version. A missing entry reads as the
    /// default tuple (null list, 0, null), and the setters turn the null list into an empty one.
    /// </summary>
    private readonly Dictionary<string, (IReadOnlyList<string> Intended, int ClientClass, string? Reported)> sendState = new(StringComparer.Ordinal);

    public FullAfoqtRunStore(string root, string appVersion)
    {
        Root = root;
        this.appVersion = appVersion;
        gate = TbasRunStore.GateFor(root);
    }

    public string Root { get; }

    public event Action<string>? Log;

    /// <summary>
    /// Gates every outbox write in StartRun and QueueComponent. LeaveWithZeroLegs only changes an
    /// outbox that already exists, so it needs no check.
    /// </summary>
    public bool CloudEnabled => FullAfoqtRunContract.CloudEnabled;

    private string RunsDir(string owner) => Path.Combine(Root, RunsFolder, TbasRunStore.OwnerFolderName(owner));
    private string ResultsDir(string owner) => Path.Combine(Root, ResultsFolder, TbasRunStore.OwnerFolderName(owner));
    private string SyncDir(string owner) => Path.Combine(Root, SyncFolder, TbasRunStore.OwnerFolderName(owner));
    private string RecordPath(string owner, string runId) => Path.Combine(RunsDir(owner), runId + ".json");
    private string ResultsPath(string owner, string runId) => Path.Combine(ResultsDir(owner), runId + ".json");
    private string OutboxPath(string owner, string runId) => Path.Combine(SyncDir(owner), runId + ".json");
    /// <summary>
    /// Only the two JSON side files need naming here. pending-wipe and temp files never match the
    /// *.json listing.
    /// </summary>
    private static bool IsSyncSideFile(string name) => name is BlockedFile or SentStartsFile;

    /// <summary>
    /// Lets a caller run several store calls as one step under the shared gate. Because the lock is
    /// re-entrant, store methods called inside work is fine.
    /// </summary>
    public T Locked<T>(Func<T> work) { lock (gate) return work(); }

    // --- runs ---

    /// <summary>Opens a run in progress and marks it live; with <paramref name="queueStart"/> its start op is queued.</summary>
    public FullAfoqtRunRecord StartRun(string ownerUid, string presetId, string origin, bool queueStart)
    {
        lock (gate)
        {
            var now = DateTime.UtcNow;
            var record = FullAfoqtRunRecord.New(ownerUid, TbasRunContract.NewId(), presetId, origin, now);
            // One start op id is shared by the results file's recovery data and the queued start
            // op, so both name the same op.
            var startOpId = TbasRunContract.NewId();
            SaveRecord(record);
            WriteResults(NewResults(record, startOpId, "active"));
            if (CloudEnabled && queueStart)
                UpdateOutbox(ownerUid, record.RunId, box =>
                {
                    // The start goes to the front of the outbox so it is sent ahead of any
                    // component queued later. When cloud is off or queueStart is false, no outbox
                    // is created; QueueComponent adds a start later if the run is still
                    // unmirrored.
                    box.Ops.Insert(0, new TbasOutboxEntry { Op = FullAfoqtRunOps.Start(record, now, appVersion, startOpId) });
                    return TbasOutboxChange.Save;
                }, true);
            // The new run counts as on screen at once, so PausedRuns hides it and Reconcile leaves
            // it in progress.
            liveRuns.Add(record.RunId);
            return record;
        }
    }

    /// <summary>The leg's attempt id, reserved once and kept until the leg is saved.</summary>
    public string ReserveAttempt(string ownerUid, string runId, int index)
    {
        lock (gate)
        {
            var record = LoadRecord(ownerUid, runId) ?? throw new InvalidOperationException("run " + runId + " not found");
            // Only completed or abandoned runs are refused. A paused run is resumed to inProgress
            // below.
            if (record.State is "completed" or "abandoned")
                throw new InvalidOperationException("the run is no longer open to play");
            var leg = record.Legs[index];
            if (leg.IsCompleted)
                throw new InvalidOperationException("leg already completed");
            // The ??= keeps an attempt already reserved for this leg. Asking again after a restart
            // returns the same id, which SaveLeg will still accept.
            leg.AttemptId ??= TbasRunContract.NewId();
            record.State = "inProgress";
            // NextIndex follows the slot being played, not the lowest unfinished slot.
            record.NextIndex = index;
            Touch(record);
            SaveRecord(record);
            return leg.AttemptId;
        }
    }

    /// <summary>Saves the row at its slot and queues its component. Only the reserved attempt may save the leg;
    /// saving the same attempt again is a success that changes nothing.</summary>
    public bool SaveLeg(string ownerUid, string runId, int index, string attemptId, CompletedTestData row)
    {
        lock (gate)
        {
            var record = LoadRecord(ownerUid, runId);
            // An unknown run or an out-of-range slot fails quietly with false instead of throwing.
            if (record is null || index < 0 || index >= record.Legs.Count) return false;
            var leg = record.Legs[index];
            // An attempt other than the reserved one is refused, so a stale screen cannot
            // overwrite the leg. SameId decides whether the ids match.
            if (!TbasRunContract.SameId(leg.AttemptId, attemptId)) return false;
            // Checked only after the attempt matches: saving the same attempt again returns true
            // and rewrites nothing.
            if (leg.IsCompleted) return true;
            // The stored row carries the attempt id as its TestUUID. Guid.Parse throws if that id
            // is not a GUID.
            row.TestUUID = Guid.Parse(attemptId);
            var payload = FullAfoqtRunOps.PayloadForRow(row, attemptId);
            // If the results file is missing or unreadable, a fresh one is created with state
            // active and a new start op id.
            var results = LoadRunResults(ownerUid, runId) ?? NewResults(record, TbasRunContract.NewId(), "active");
            var componentOpId = TbasRunContract.NewId();
            // Rows are keyed by the upper-cased attempt id, so a repeat under different casing
            // lands on the same entry.
            results.Rows[attemptId.ToUpperInvariant()] = new FullAfoqtRunResultRow
            {
                Code = leg.Code, Index = index, Source = "local", Status = "saved",
                CompletedAtClient = TbasRunContract.Iso(DateTime.UtcNow), ComponentOpId = componentOpId,
                QaShortened = false, Platform = FullAfoqtRunContract.Platform, AppVersion = appVersion, Row = payload,
            };
            // Results are written first, then the record marking the leg completed, and the
            // component is queued last.
            WriteResults(results);
            leg.Status = "completed";
            leg.Payload = payload;
            // NextIndex moves to the lowest unfinished slot, which can lie before the slot just
            // saved.
            record.NextIndex = FirstUnfinished(record);
            Touch(record);
            SaveRecord(record);
            QueueComponent(record, leg, componentOpId);
            return true;
        }
    }

    /// <summary>
    /// Closes a run only when the record reports IsFinished and is not already completed; otherwise
    /// it does nothing. NextIndex becomes the leg count, one past the last slot.
    /// </summary>
    public void Complete(string ownerUid, string runId)
    {
        lock (gate)
        {
            var record = LoadRecord(ownerUid, runId);
            if (record is null || !record.IsFinished || record.State == "completed") return;
            record.State = "completed";
            record.NextIndex = record.Legs.Count;
            Touch(record);
            SaveRecord(record);
        }
    }

    public void MarkRunLive(string ownerUid, string runId)
    {
        // Adds the upper-cased id without reading any record, so an unknown id is still added.
        // ownerUid is not used.
        lock (gate) liveRuns.Add(runId.ToUpperInvariant());
    }

    /// <summary>The run leaves the screen: an unfinished run in progress is paused.</summary>
    public void MarkRunEnded(string ownerUid, string runId)
    {
        lock (gate)
        {
            // The run is removed from the live set before the record check, so it stops counting
            // as live even if its record is gone. Only an inProgress run becomes paused; other
            // states stay as they are.
            liveRuns.Remove(runId.ToUpperInvariant());
            var record = LoadRecord(ownerUid, runId);
            if (record is null || record.State != "inProgress") return;
            record.State = "paused";
            Touch(record);
            SaveRecord(record);
        }
    }

    /// <summary>A run left with no saved leg ends abandoned: an abandon is queued when its start may have reached the
    /// server, otherwise its unsent outbox is dropped.</summary>
    public void LeaveWithZeroLegs(string ownerUid, string runId, bool playStarted)
    {
        lock (gate)
        {
            var record = LoadRecord(ownerUid, runId);
            // A run with any saved leg, or one already completed or abandoned, is left alone, so
            // repeated calls change nothing.
            if (record is null || record.CompletedLegCount > 0 || record.State is "completed" or "abandoned") return;
            record.State = "abandoned";
            Touch(record);
            SaveRecord(record);
            var results = LoadRunResults(ownerUid, runId);
            if (results is not null)
            {
                // The results file is kept, but its recovery state is set to discarded.
                results.Recovery["state"] = "discarded";
                WriteResults(results);
            }
            // No createIfMissing here: a run with no outbox file skips the callback entirely, and
            // nothing is queued for it.
            UpdateOutbox(ownerUid, runId, box =>
            {
                var start = box.Ops.FirstOrDefault(e => e.OpName == "start");
                // The start counts as possibly received when the server has mirrored the run, when
                // no start op is queued, when it was acknowledged, or when MarkStartMaybeSent
                // recorded its op id. Only when none of these holds is the whole outbox deleted,
                // dropping the unsent start.
                var reached = record.MirroredRevision > 0 || start is null || start.Acknowledged
                    || ReadSentStarts(ownerUid).Contains(start.OpId);
                if (!reached) return TbasOutboxChange.Delete;
                // At most one abandon op is ever queued per outbox.
                if (box.Ops.Any(e => e.OpName == "abandon")) return TbasOutboxChange.None;
                box.Ops.Add(new TbasOutboxEntry { Op = TbasOps.Abandon(runId, appVersion, DateTime.UtcNow) });
                return TbasOutboxChange.Save;
            });
            // playStarted is used only in this log line.
            Log?.Invoke($"{runId}: left with no saved leg (play started: {playStarted})");
        }
    }

    public FullAfoqtRunRecord? LoadRecord(string ownerUid, string runId)
    {
        lock (gate)
        {
            // The id is upper-cased for the path, so any casing of the same id finds the same
            // file.
            var path = RecordPath(ownerUid, runId.ToUpperInvariant());
            if (!File.Exists(path)) return null;
            try
            {
                // A record owned by someone other than the caller reads as absent, the same as a
                // missing or unparsable file.
                if (JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) is JsonObject map
                    && FullAfoqtRunRecord.TryFromJson(map, out var record) && record.OwnerUid == ownerUid)
                    return record;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                Log?.Invoke("could not read " + Path.GetFileName(path) + ": " + e.Message);
            }
            return null;
        }
    }

    private List<FullAfoqtRunRecord> LoadRecords(string ownerUid)
    {
        lock (gate)
        {
            var dir = RunsDir(ownerUid);
            if (!Directory.Exists(dir)) return new();
            // Files are visited in ordinal path order, and each goes through LoadRecord, so
            // unreadable or foreign-owned files drop out silently.
            return Directory.GetFiles(dir, "*.json").OrderBy(p => p, StringComparer.Ordinal)
                .Select(p => LoadRecord(ownerUid, Path.GetFileNameWithoutExtension(p)))
                .OfType<FullAfoqtRunRecord>().ToList();
        }
    }

    /// <summary>Unfinished runs that are not on screen, newest first.</summary>
    public List<FullAfoqtRunRecord> PausedRuns(string ownerUid)
    {
        // The is-pattern with or binds tighter than &&, so this keeps paused or inProgress runs
        // that are not live. Ordering compares the UpdatedAtClient strings ordinally.
        lock (gate)
            return LoadRecords(ownerUid).Where(r => r.State is "paused" or "inProgress" && !liveRuns.Contains(r.RunId))
                .OrderByDescending(r => r.UpdatedAtClient, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Takes no lock itself. LoadRecords takes it, and the filtering runs on the loaded copies.
    /// </summary>
    public List<FullAfoqtRunRecord> CompletedRuns(string ownerUid) =>
        LoadRecords(ownerUid).Where(r => r.State == "completed")
            .OrderByDescending(r => r.UpdatedAtClient, StringComparer.Ordinal).ToList();

    /// <summary>The run's row objects keyed by leg slot.</summary>
    public IReadOnlyDictionary<int, CompletedTestData> LoadResults(string ownerUid, string runId)
    {
        var results = new Dictionary<int, CompletedTestData>();
        var store = LoadRunResults(ownerUid, runId);
        if (store is null) return results;
        // Rows whose payload does not convert are skipped. When two rows share a slot, the one
        // enumerated later wins.
        foreach (var row in store.Rows.Values)
            if (FullAfoqtRunOps.TryRowFromPayload(row.Row, out var data))
            {
                // The payload's own testUUID is used when it parses; otherwise the value
                // TryRowFromPayload set is kept.
                data.TestUUID = Guid.TryParse(row.Row["testUUID"]?.GetValue<string>(), out var id) ? id : data.TestUUID;
                results[row.Index] = data;
            }
        return results;
    }

    /// <summary>The attempt of every completed leg that has its row, and the slot to play next.</summary>
    public static (IReadOnlyDictionary<int, Guid> Attempts, int NextIndex) CardProgress(
        FullAfoqtRunRecord record, IReadOnlyDictionary<int, CompletedTestData> results)
    {
        var attempts = new Dictionary<int, Guid>();
        // A completed leg with no row in results is treated as unplayed.
        foreach (var leg in record.Legs.Where(l => l.IsCompleted && results.ContainsKey(l.Index)))
            if (Guid.TryParse(leg.AttemptId, out var id)) attempts[leg.Index] = id;
        // Walks Legs in list order, unlike FirstUnfinished, which sorts by Index. Example: with
        // legs 0..3 and legs 0 and 2 completed with rows, attempts holds 0 and 2 and next is 1.
        // With all four done, next is 4.
        var next = record.Legs.FirstOrDefault(l => !attempts.ContainsKey(l.Index))?.Index ?? record.Legs.Count;
        return (attempts, next);
    }

    /// <summary>Runs of this owner no screen holds are paused (or abandoned with no leg); saved legs whose component
    /// is not queued are queued again. A scheduled wipe runs first.</summary>
    public void Reconcile(string ownerUid)
    {
        lock (gate)
        {
            // A scheduled wipe that succeeds ends the call, since the marker went away with the
            // sync folder. If the delete fails, the marker stays and normal reconciling continues,
            // so the wipe is tried again next time.
            if (File.Exists(Path.Combine(SyncDir(ownerUid), PendingWipeFile)) && DeleteOwner(ownerUid))
                return;
            foreach (var record in LoadRecords(ownerUid))
            {
                // Only inProgress runs that are not on screen are touched. Paused, completed and
                // abandoned runs stay as they are.
                if (record.State == "inProgress" && !liveRuns.Contains(record.RunId))
                {
                    if (record.CompletedLegCount == 0)
                    {
                        // A run with no saved leg is abandoned rather than paused, through the
                        // same path a screen uses when it is left empty.
                        LeaveWithZeroLegs(ownerUid, record.RunId, false);
                        continue;
                    }
                    record.State = "paused";
                    Touch(record);
                    SaveRecord(record);
                }
            }
            // Each missing component gets a new op id. QueueComponent also puts back a missing
            // start for a run never mirrored.
            foreach (var (runId, index, _) in MissingComponents(ownerUid, out _))
                if (LoadRecord(ownerUid, runId) is { } record)
                    QueueComponent(record, record.Legs[index], TbasRunContract.NewId());
        }
    }

    /// <summary>Applies a listed AFOQT session newer than the local mirror: its completed components become completed
    /// legs (with their pulled rows), and a run not on screen takes the session's status. True when anything changed.</summary>
    public bool MergeSession(string ownerUid, JsonObject session)
    {
        // Validation happens before the lock is taken. The id must be an upper-case UUID, the
        // preset must be known and the revision positive; otherwise the result is false.
        var runId = session["sessionId"]?.GetValue<string>() ?? string.Empty;
        var preset = session["preset"]?.GetValue<string>() ?? string.Empty;
        var revision = session["revision"] is JsonValue rv && rv.TryGetValue<int>(out var r) ? r : 0;
        if (!TbasRunContract.IsUpperUuid(runId) || !FullAfoqtRunContract.IsKnownPreset(preset) || revision <= 0)
            return false;
        lock (gate)
        {
            var record = LoadRecord(ownerUid, runId);
            // A revision no newer than the last mirrored one is ignored, so replaying the same
            // listing changes nothing.
            if (record is not null && revision <= record.MirroredRevision) return false;
            if (record is null)
            {
                // A session unknown on this device becomes a new paused record with the tests
                // origin.
                record = FullAfoqtRunRecord.New(ownerUid, runId, preset, FullAfoqtRunContract.OriginTests, DateTime.UtcNow);
                record.State = "paused";
            }
            var results = LoadRunResults(ownerUid, runId) ?? NewResults(record, TbasRunContract.NewId(), "imported");
            foreach (var component in (session["components"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var index = component["index"] is JsonValue iv && iv.TryGetValue<int>(out var i) ? i : -1;
                var attemptId = component["attemptId"]?.GetValue<string>();
                // Components without a valid slot, without an attempt id, or without completed
                // status are skipped.
                if (index < 0 || index >= record.Legs.Count || attemptId is null
                    || component["status"]?.GetValue<string>() != "completed") continue;
                var leg = record.Legs[index];
                // A leg already completed under the same attempt is kept as is. A completed leg
                // under a different attempt is replaced by the server's component.
                if (leg.IsCompleted && TbasRunContract.SameId(leg.AttemptId, attemptId)) continue;
                leg.AttemptId = attemptId.ToUpperInvariant();
                leg.Status = "completed";
                // The payload is a clone of result.data, or null when that is absent. A row enters
                // the results only when the payload converts to a row.
                leg.Payload = component["result"]?["data"] is JsonObject data ? data.DeepClone().AsObject() : null;
                if (leg.Payload is not null && FullAfoqtRunOps.TryRowFromPayload(leg.Payload, out _))
                    results.Rows[leg.AttemptId] = new FullAfoqtRunResultRow
                    {
                        Code = leg.Code, Index = index, Source = "cloud", Status = "pulled",
                        CompletedAtClient = TbasRunContract.Iso(DateTime.UtcNow), Row = leg.Payload.DeepClone().AsObject(),
                    };
            }
            // A run on screen keeps its local state. Otherwise a server status of completed or
            // abandoned wins. Any other status gives completed when every leg is finished, paused
            // when at least one leg is, and the old state when none is. Example: status active
            // with 2 of 4 legs done gives paused.
            if (!liveRuns.Contains(record.RunId))
                record.State = session["status"]?.GetValue<string>() switch
                {
                    "completed" => "completed",
                    "abandoned" => "abandoned",
                    _ when record.IsFinished => "completed",
                    _ => record.CompletedLegCount > 0 ? "paused" : record.State,
                };
            record.NextIndex = FirstUnfinished(record);
            // Once MirroredRevision is above zero, MissingComponents skips this run and
            // QueueComponent adds no start for it.
            record.MirroredRevision = revision;
            Touch(record);
            SaveRecord(record);
            WriteResults(results);
            // Returns true whenever the revision was newer, even if no component changed.
            return true;
        }
    }

    /// <summary>Writes one row object into a run's results at its slot, creating the results file from the given
    /// recovery fields when it is absent.</summary>
    public void SaveResultRow(string ownerUid, string runId, string presetId, string lockHash, string origin,
        string createdAtClient, string code, int index, string attemptId, string completedAtClient, CompletedTestData row,
        string startOpId, string? componentOpId, string status, string source, bool? qaShortened, string? platform,
        string? rowAppVersion, string recoveryState)
    {
        lock (gate)
        {
            // The recovery arguments are used only when no results file exists; an existing file
            // keeps its recovery data. The run record is not touched.
            var results = LoadRunResults(ownerUid, runId) ?? new FullAfoqtRunResultStore
            {
                OwnerUid = ownerUid,
                RunId = runId,
                Recovery = Recovery(presetId, lockHash, origin, createdAtClient, startOpId, recoveryState),
            };
            results.Rows[attemptId.ToUpperInvariant()] = new FullAfoqtRunResultRow
            {
                Code = code, Index = index, Source = source, Status = status, CompletedAtClient = completedAtClient,
                ComponentOpId = componentOpId, QaShortened = qaShortened, Platform = platform, AppVersion = rowAppVersion,
                Row = FullAfoqtRunOps.PayloadForRow(row, attemptId),
            };
            WriteResults(results);
        }
    }

    public FullAfoqtRunResultStore? LoadRunResults(string ownerUid, string runId)
    {
        lock (gate)
        {
            var path = ResultsPath(ownerUid, runId.ToUpperInvariant());
            if (!File.Exists(path)) return null;
            try
            {
                // Returns null for a missing or unparsable file or one owned by someone else. Only
                // I/O, access and JSON errors are caught and logged.
                return FullAfoqtRunResultStore.TryFromJson(JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject, out var store)
                    && store.OwnerUid == ownerUid ? store : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                Log?.Invoke("could not read " + Path.GetFileName(path) + ": " + e.Message);
                return null;
            }
        }
    }

    /// <summary>Removes every run, result and outbox of the owner. False when some of it could not be removed.</summary>
    public bool DeleteOwner(string ownerUid)
    {
        lock (gate)
        {
            try
            {
                // The directories are removed one after another, so a failure can leave the
                // earlier ones already deleted.
                foreach (var dir in new[] { RunsDir(ownerUid), ResultsDir(ownerUid), SyncDir(ownerUid) })
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                // Clears live runs for every owner, because the set is not keyed by owner.
                liveRuns.Clear();
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log?.Invoke("owner delete failed: " + e.Message);
                return false;
            }
        }
    }

    /// <summary>Marks the owner's data for deletion at the next reconcile.</summary>
    public void SchedulePendingWipe(string ownerUid)
    {
        lock (gate)
        {
            Directory.CreateDirectory(SyncDir(ownerUid));
            // Reconcile only checks that the marker exists, so its content is left empty.
            File.WriteAllText(Path.Combine(SyncDir(ownerUid), PendingWipeFile), string.Empty);
        }
    }

    /// <summary>A run from the old local table: kept on this device only, never sent.</summary>
    public void ImportLegacy(string ownerUid, string runId, string presetId, string origin, DateTime createdAt,
        IEnumerable<FullAfoqtLegacyLeg> legs)
    {
        lock (gate)
        {
            var record = FullAfoqtRunRecord.New(ownerUid, runId, presetId, origin, createdAt);
            var results = NewResults(record, TbasRunContract.NewId(), "imported");
            // Legs whose slot falls outside the preset's leg list are dropped. A later entry for
            // the same slot overwrites an earlier one.
            foreach (var legacy in legs.Where(l => l.Index >= 0 && l.Index < record.Legs.Count))
            {
                var leg = record.Legs[legacy.Index];
                leg.AttemptId = legacy.AttemptId.ToUpperInvariant();
                leg.Status = "completed";
                leg.Payload = FullAfoqtRunOps.PayloadForRow(legacy.Row, leg.AttemptId);
                // CompletedAtClient comes from the row's DateTaken, not from the time of import.
                results.Rows[leg.AttemptId] = new FullAfoqtRunResultRow
                {
                    Code = leg.Code, Index = leg.Index, Source = "local", Status = "saved",
                    CompletedAtClient = TbasRunContract.Iso(legacy.Row.DateTaken), Row = leg.Payload.DeepClone().AsObject(),
                };
            }
            // Nothing is queued here. Sending paths skip a record only when its Origin is
            // OriginLegacy, so the caller's origin decides whether it is skipped. Any record and
            // results already stored for this run id are replaced.
            record.State = record.IsFinished ? "completed" : "paused";
            record.NextIndex = FirstUnfinished(record);
            SaveRecord(record);
            WriteResults(results);
        }
    }

    // --- sending (ITbasSenderStore) ---

    public TbasOutbox? LoadOutbox(string ownerUid, string runId)
    {
        // An unreadable outbox reads as null, the same as a missing one. LoadOutboxStrict tells
        // the two apart.
        lock (gate) return ReadOutbox(OutboxPath(ownerUid, runId), ownerUid, out _);
    }

    public TbasOutbox LoadOutboxStrict(string ownerUid, string runId)
    {
        lock (gate)
        {
            var box = ReadOutbox(OutboxPath(ownerUid, runId), ownerUid, out var unreadable);
            // Only an unreadable file throws. A missing file still returns null.
            if (unreadable) throw new IOException("outbox " + runId + " cannot be read now");
            return box!;
        }
    }

    public List<TbasOutbox> LoadOutboxes(string ownerUid) => LoadOutboxes(ownerUid, out _);

    public List<TbasOutbox> LoadOutboxes(string ownerUid, out bool allReadable)
    {
        lock (gate)
        {
            allReadable = true;
            var boxes = new List<TbasOutbox>();
            var dir = SyncDir(ownerUid);
            if (!Directory.Exists(dir)) return boxes;
            // Files are listed in ordinal order. The *.json pattern already leaves out
            // pending-wipe and temp files, and IsSyncSideFile drops blocked.json and
            // sent-starts.json.
            foreach (var path in Directory.GetFiles(dir, "*.json").OrderBy(p => p, StringComparer.Ordinal))
                if (!IsSyncSideFile(Path.GetFileName(path)))
                {
                    var box = ReadOutbox(path, ownerUid, out var unreadable);
                    if (box is not null) boxes.Add(box);
                    // A bad file is skipped but reported through allReadable.
                    if (unreadable) allReadable = false;
                }
            return boxes;
        }
    }

    public TbasOutbox? UpdateOutbox(string ownerUid, string runId, Func<TbasOutbox, TbasOutboxChange> change, bool createIfMissing = false)
    {
        lock (gate)
        {
            var path = OutboxPath(ownerUid, runId);
            var box = ReadOutbox(path, ownerUid, out var unreadable);
            // Refusing an unreadable file keeps a fresh empty outbox from overwriting it.
            if (unreadable) throw new IOException("outbox " + runId + " exists but cannot be read now");
            if (box is null)
            {
                // Without createIfMissing, the callback never runs for a run that has no outbox.
                if (!createIfMissing) return null;
                box = new TbasOutbox { OwnerUid = ownerUid, RunId = runId };
            }
            // Save writes the changed box. Delete removes the file and returns null. None returns
            // the box with any in-memory changes left unsaved.
            switch (change(box))
            {
                case TbasOutboxChange.Save:
                    Write(path, box.ToJson());
                    return box;
                case TbasOutboxChange.Delete:
                    if (File.Exists(path)) File.Delete(path);
                    return null;
                default:
                    return box;
            }
        }
    }

    /// <summary>Completed legs with a payload whose outbox holds no component op for their attempt.</summary>
    public List<(string RunId, int LegIndex, string AttemptId)> MissingComponents(string ownerUid, out bool allReadable)
    {
        lock (gate)
        {
            allReadable = true;
            var missing = new List<(string, int, string)>();
            // Records with the legacy origin are never listed.
            foreach (var record in LoadRecords(ownerUid).Where(r => r.Origin != FullAfoqtRunContract.OriginLegacy))
            {
                // An unreadable outbox counts as holding nothing, so all its run's completed legs
                // are listed and allReadable becomes false.
                var box = ReadOutbox(OutboxPath(ownerUid, record.RunId), ownerUid, out var unreadable);
                if (unreadable) allReadable = false;
                // A leg qualifies only with a payload and an attempt id, and only while its
                // record's MirroredRevision is zero. Legs of a mirrored run are never listed.
                foreach (var leg in record.Legs.Where(l => l.IsCompleted && l.Payload is not null && l.AttemptId is not null))
                    if (!(box?.Ops.Any(e => e.OpName == "component"
                            && TbasRunContract.SameId(e.Op["attemptId"]?.GetValue<string>(), leg.AttemptId)) ?? false)
                        && record.MirroredRevision == 0)
                        missing.Add((record.RunId, leg.Index, leg.AttemptId!));
            }
            return missing;
        }
    }

    /// <summary>AFOQT legs are saved into this store itself, so no saved row is ever outside it.</summary>
    public List<(string RunId, string LegId)> UnrecordedSavedRows(string ownerUid, Func<string, bool> rowSaved) => new();

    public JsonObject UpdateBlocked(string ownerUid, Func<JsonObject, bool> change)
    {
        lock (gate)
        {
            var path = Path.Combine(SyncDir(ownerUid), BlockedFile);
            JsonObject blocked;
            // Malformed JSON starts over with an empty object. I/O errors are not caught here.
            try { blocked = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) as JsonObject ?? new() : new(); }
            catch (System.Text.Json.JsonException) { blocked = new(); }
            // The callback returns true to persist its change. An object left empty deletes the
            // file instead of writing an empty one.
            if (change(blocked))
            {
                if (blocked.Count == 0) { if (File.Exists(path)) File.Delete(path); }
                else Write(path, blocked);
            }
            // Returned whether or not it was saved.
            return blocked;
        }
    }

    public bool MarkStartMaybeSent(string ownerUid, string runId, string opId)
    {
        lock (gate)
        {
            var box = ReadOutbox(OutboxPath(ownerUid, runId), ownerUid, out _);
            // The op id must match, by exact string, an unacknowledged start or abandon op in this
            // run's outbox; otherwise nothing is recorded and the result is false.
            // LeaveWithZeroLegs reads this list when deciding whether a start may have reached the
            // server.
            if (box is null || !box.Ops.Any(e => e.OpName is "start" or "abandon" && e.OpId == opId && !e.Acknowledged))
                return false;
            var sent = ReadSentStarts(ownerUid);
            if (!sent.Contains(opId)) sent.Add(opId);
            // The list is rewritten even when the id was already present.
            WriteSentStarts(ownerUid, sent);
            return true;
        }
    }

    public void ForgetStartMaybeSent(string ownerUid, string opId)
    {
        lock (gate)
        {
            var sent = ReadSentStarts(ownerUid);
            // Writes only when the id was present. An emptied list removes the file.
            if (sent.Remove(opId)) WriteSentStarts(ownerUid, sent);
        }
    }

    public IReadOnlyList<string> IntendOps(string ownerUid, IEnumerable<string> opIds)
    {
        lock (gate)
        {
            // The sequence is enumerated once. The list replaces the owner's intended ops and is
            // returned unchanged.
            var ids = opIds.ToList();
            var state = sendState.GetValueOrDefault(ownerUid);
            sendState[ownerUid] = (ids, state.ClientClass, state.Reported);
            return ids;
        }
    }

    public void MarkClientClassHighest(string ownerUid, int clientClass)
    {
        lock (gate)
        {
            var state = sendState.GetValueOrDefault(ownerUid);
            // The class only rises: with 3 stored, a call with 2 keeps 3 and a call with 5 stores
            // 5.
            sendState[ownerUid] = (state.Intended ?? Array.Empty<string>(), Math.Max(state.ClientClass, clientClass), state.Reported);
        }
    }

    public void MarkReportedVersion(string ownerUid, string version)
    {
        lock (gate)
        {
            var state = sendState.GetValueOrDefault(ownerUid);
            // Replaces the reported version and keeps the other two fields.
            sendState[ownerUid] = (state.Intended ?? Array.Empty<string>(), state.ClientClass, version);
        }
    }

    // --- plumbing ---

    private void QueueComponent(FullAfoqtRunRecord record, FullAfoqtRunLeg leg, string opId)
    {
        // Returns quietly when cloud is off, the record has the legacy origin, or the leg lacks a
        // payload or an attempt id.
        if (!CloudEnabled || record.Origin == FullAfoqtRunContract.OriginLegacy || leg.Payload is null || leg.AttemptId is null)
            return;
        var component = FullAfoqtRunOps.Component(record, leg.Index, leg.Code, leg.AttemptId, leg.Payload, DateTime.UtcNow, appVersion, opId);
        UpdateOutbox(record.OwnerUid, record.RunId, box =>
        {
            // Duplicates are detected by attempt id, so requeueing from Reconcile never adds a
            // second component for the same leg.
            if (box.Ops.Any(e => e.OpName == "component"
                    && TbasRunContract.SameId(e.Op["attemptId"]?.GetValue<string>(), leg.AttemptId)))
                return TbasOutboxChange.None;
            // A run never mirrored gets its start ahead of the component when none is queued.
            if (record.MirroredRevision == 0 && !box.Ops.Any(e => e.OpName == "start"))
                box.Ops.Insert(0, new TbasOutboxEntry
                {
                    Op = FullAfoqtRunOps.Start(record, DateTime.UtcNow, appVersion, TbasRunContract.NewId()),
                });
            // Components go to the end, behind any start at the front.
            box.Ops.Add(new TbasOutboxEntry { Op = component });
            return TbasOutboxChange.Save;
        }, true);
    }

    /// <summary>
    /// Legs are sorted by Index first. Example: legs 0..3 with 0 and 2 done gives 1; with all done
    /// it gives Legs.Count, one past the last slot.
    /// </summary>
    private static int FirstUnfinished(FullAfoqtRunRecord record) =>
        record.Legs.OrderBy(l => l.Index).FirstOrDefault(l => !l.IsCompleted)?.Index ?? record.Legs.Count;

    private static void Touch(FullAfoqtRunRecord record) => record.UpdatedAtClient = TbasRunContract.Iso(DateTime.UtcNow);

    private void SaveRecord(FullAfoqtRunRecord record) => Write(RecordPath(record.OwnerUid, record.RunId), record.ToJson());

    private FullAfoqtRunResultStore NewResults(FullAfoqtRunRecord record, string startOpId, string state) => new()
    {
        OwnerUid = record.OwnerUid,
        RunId = record.RunId,
        Recovery = Recovery(record.PresetId, record.LockHash, record.Origin, record.CreatedAtClient, startOpId, state),
    };

    /// <summary>
    /// An empty appVersion is stored as "0", and the start op id is upper-cased.
    /// </summary>
    private JsonObject Recovery(string presetId, string lockHash, string origin, string createdAtClient, string startOpId, string state) => new()
    {
        ["state"] = state,
        ["preset"] = presetId,
        ["lockHash"] = lockHash,
        ["origin"] = origin,
        ["createdAtClient"] = createdAtClient,
        ["qaShortened"] = false,
        ["startOpId"] = startOpId.ToUpperInvariant(),
        ["platform"] = FullAfoqtRunContract.Platform,
        ["appVersion"] = string.IsNullOrEmpty(appVersion) ? "0" : appVersion,
    };

    private void WriteResults(FullAfoqtRunResultStore results) => Write(ResultsPath(results.OwnerUid, results.RunId), results.ToJson());

    private TbasOutbox? ReadOutbox(string path, string ownerUid, out bool unreadable)
    {
        // Every caller holds the lock already, so this method takes none.
        unreadable = false;
        if (!File.Exists(path)) return null;
        try
        {
            // Any exception, including one from a null or non-object root, marks the file
            // unreadable rather than absent.
            var box = TbasOutbox.FromJson(JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))!.AsObject());
            // The owner must match, and the file name must equal the box's RunId exactly,
            // including case; otherwise the file counts as unreadable.
            if (box.OwnerUid != ownerUid || Path.GetFileNameWithoutExtension(path) != box.RunId)
                throw new FormatException("outbox owner or name mismatch");
            return box;
        }
        catch (Exception e)
        {
            unreadable = true;
            Log?.Invoke("could not read " + Path.GetFileName(path) + ": " + e.Message);
            return null;
        }
    }

    private List<string> ReadSentStarts(string ownerUid)
    {
        var path = Path.Combine(SyncDir(ownerUid), SentStartsFile);
        try
        {
            // A missing file, or one without an opIds array, gives an empty list. Only JSON errors
            // are caught, and every caller holds the lock.
            return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))?["opIds"] is JsonArray ids
                ? ids.Select(v => v!.GetValue<string>()).ToList()
                : new List<string>();
        }
        catch (System.Text.Json.JsonException) { return new List<string>(); }
    }

    private void WriteSentStarts(string ownerUid, List<string> ids)
    {
        var path = Path.Combine(SyncDir(ownerUid), SentStartsFile);
        // An empty list removes the file instead of writing an empty array.
        if (ids.Count == 0) { if (File.Exists(path)) File.Delete(path); return; }
        Write(path, new JsonObject
        {
            ["version"] = 1,
            ["ownerUid"] = ownerUid,
            ["opIds"] = new JsonArray(ids.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()),
        });
    }

    /// <summary>Atomic replace through a temp file in the same directory.</summary>
    private static void Write(string path, JsonObject value)
    {
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // The temp name starts with a dot and ends in .tmp, so the *.json listings never see a
        // half-written file.
        var tmp = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        // Text goes through TbasCanonicalJson and is written as UTF-8 without a byte-order mark.
        File.WriteAllText(tmp, TbasCanonicalJson.Canonicalize(value), new UTF8Encoding(false));
        // The overwrite flag lets the finished temp file replace an existing file at the target
        // path.
        File.Move(tmp, path, true);
    }
}
