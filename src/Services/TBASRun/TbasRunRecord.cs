/*
 * Defines the persisted shapes of full TBAS runs and a guard that decides which row ids belong to
 * a run. TbasRunRecord and TbasOutbox round-trip through JSON with ToJson and FromJson, and
 * FromJson rejects any version other than 1. TbasRunLeakGuard checks an in-memory map of pulled
 * rows first, then TbasRunHost.Store, and treats any store failure as "is a run leg".
 * NotePulledRow writes to that store. When the write throws, it keeps the row in memory and sets a
 * per-owner pull-again flag, which ConsumePullAgain clears once.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SQLite;

namespace AFOQTTBASPrep.Services.TBASRun;

/// <summary>The SQLite ledger row for completed full runs; the table name is fixed.</summary>
[SQLite.Table("FullTbasCompletedRuns")]
public sealed class LegacyFullTbasRunRow
{
    /// <summary>
    /// Must stay equal to the name in the Table attribute above; the two change together.
    /// </summary>
    public const string TableName = "FullTbasCompletedRuns";

    /// <summary>
    /// One ledger row per run session id.
    /// </summary>
    [PrimaryKey]
    public string RunSessionId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string StartedAtUtc { get; set; } = string.Empty;
    public string CompletedAtUtc { get; set; } = string.Empty;
    public string UavSessionId { get; set; } = string.Empty;
    public string MtsSessionId { get; set; } = string.Empty;
    public string RcsSessionId { get; set; } = string.Empty;
    public bool UavPassed { get; set; }
    public bool MtsPassed { get; set; }
    public bool CockpitPassed { get; set; }
    public int NextLegIndex { get; set; }
}

/// <summary>
/// The shared owner-scoped run-leg guard: decides which row ids belong to a run, and records pulled
/// rows that carry a fullRunId.
/// </summary>
public static class TbasRunLeakGuard
{
    // Pulled rows that could not be banked in the store, keyed by owner and row id; the value is the run key.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string>
        UnlistedPulledRows = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A set of owner uids; the byte value is unused. Unlike UnlistedPulledRows, owners here
    /// compare case-sensitively.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte>
        PullAgainOwners = new(StringComparer.Ordinal);

    /// <summary>
    /// RunLegFilter relies on this "owner|id" form when it strips the owner prefix; for example,
    /// owner "u1" and id "X" give "u1|X".
    /// </summary>
    private static string Key(string owner, string id) => owner + "|" + id;

    /// <summary>
    /// When set and it returns non-null, this replaces AuthService's current uid as the owner for
    /// every guard call.
    /// </summary>
    internal static Func<string>? OwnerOverride { get; set; }

    // Returns whether the owner had a pending pull-again flag, and clears it.
    public static bool ConsumePullAgain(string owner) =>
        !string.IsNullOrWhiteSpace(owner) && PullAgainOwners.TryRemove(owner, out _);

    /// <summary>
    /// "D" gives a lowercase hyphenated string; the string overload normalizes it only for the
    /// in-memory lookup.
    /// </summary>
    public static bool IsRunLeg(Guid id) => IsRunLeg(id.ToString("D"));

    private static string Owner =>
        OwnerOverride?.Invoke() ?? AuthService.Instance.CurrentUid;

    /// <summary>
    /// Checks in order: pulled rows held in memory (only with an owner), the owner's rows in the
    /// store, then other owners' rows.
    /// </summary>
    public static bool IsRunLeg(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return false;
        var owner = Owner;
        if (!string.IsNullOrWhiteSpace(owner) &&
            UnlistedPulledRows.ContainsKey(Key(owner, Normalize(id)))) return true;
        try
        {
            if (!string.IsNullOrWhiteSpace(owner) && TbasRunHost.Store.IsRunLeg(owner, id)) return true;
            // Also reached with a blank owner, so the other-owner check alone decides then.
            return TbasRunHost.Store.IsRunLegOfOtherOwner(owner, id);
        }
        catch (Exception)
        {
            // Fail closed: an evaluation failure classifies the row as a run leg.
            return true;
        }
    }

    /// <summary>
    /// Holds only the store's ids; RunLegFilter adds the in-memory rows to this set.
    /// </summary>
    public static HashSet<string> RunLegIds() => TbasRunHost.Store.RunLegFilterIds(Owner);

    /// <summary>
    /// The ids are collected once, so rows noted after this call are not seen by the returned
    /// predicate.
    /// </summary>
    public static Func<string, bool> RunLegFilter()
    {
        try
        {
            var ids = RunLegIds();
            var owner = Owner;
            if (!string.IsNullOrWhiteSpace(owner))
                foreach (var key in UnlistedPulledRows.Keys)
                    if (key.StartsWith(owner + "|", StringComparison.Ordinal)) ids.Add(key[(owner.Length + 1)..]);
            // The raw id is tried first, then its normalized form, because in-memory ids are
            // upper-case hyphenated while callers may pass other formats.
            return id => ids.Contains(id) || ids.Contains(Normalize(id));
        }
        catch (Exception)
        {
            // Fail closed, as in IsRunLeg.
            return _ => true;
        }
    }

    /// <summary>
    /// Docs that are not objects or lack fullRunId are ignored. A fullRunId that is non-string or
    /// blank files the row under "unknown".
    /// </summary>
    public static void NotePulledRow(JsonElement doc, Guid rowId)
    {
        if (doc.ValueKind != JsonValueKind.Object || !doc.TryGetProperty("fullRunId", out var r)) return;
        var owner = Owner;
        if (string.IsNullOrWhiteSpace(owner)) return;
        var runId = r.ValueKind == JsonValueKind.String ? r.GetString() : null;
        // The same upper-case hyphenated form that Normalize produces.
        var id = rowId.ToString("D").ToUpperInvariant();
        var key = string.IsNullOrWhiteSpace(runId) ? "unknown" : runId!.ToUpperInvariant();
        try
        {
            TbasRunHost.Store.AddRunLeg(owner, key, id, null);
            // After a successful store write, any earlier in-memory entry for this row is dropped,
            // so a retried pull moves it from memory into the store.
            UnlistedPulledRows.TryRemove(Key(owner, id), out _);
        }
        catch (Exception)
        {
            // Keep the row known as a run leg in memory and ask the owner's next hydration to pull again.
            UnlistedPulledRows[Key(owner, id)] = key;
            PullAgainOwners[owner] = 0;
            // The exception reaches the caller, but the memory entry and flag are already set, so
            // IsRunLeg answers true for this row meanwhile.
            throw;
        }
    }

    private static string Normalize(string id)
    {
        // Ids that do not parse as Guids pass through unchanged.
        return Guid.TryParse(id, out var g) ? g.ToString("D").ToUpperInvariant() : id;
    }
}

/// <summary>One leg of a run: its catalog code, status, attempt id and retained payload.</summary>
public sealed class TbasRunLeg
{
    public int Index { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Status { get; set; } = "pending";
    public string? AttemptId { get; set; }
    /// <summary>Retained leg payload once completed.</summary>
    public JsonObject? Payload { get; set; }
    /// <summary>
    /// An exact, case-sensitive match with "completed"; the default "pending" and any other status
    /// count as not done.
    /// </summary>
    public bool IsCompleted => Status == "completed";
}

/// <summary>
/// The durable run record: anchors, the MTS profile snapshot, the ordered legs and the mirror pointer.
/// </summary>
public sealed class TbasRunRecord
{
    /// <summary>
    /// FromJson accepts only version 1.
    /// </summary>
    public int RecordVersion { get; set; } = 1;
    public string OwnerUid { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public string Snapshot { get; set; } = string.Empty;
    public string LockHash { get; set; } = string.Empty;
    public JsonObject MtsProfileSnapshot { get; set; } = new();
    public string Origin { get; set; } = "tests";
    public string State { get; set; } = "inProgress";
    public List<TbasRunLeg> Legs { get; set; } = new();
    public int NextIndex { get; set; }
    public bool TelemetryCompletedSent { get; set; }
    public int MirroredRevision { get; set; }
    /// <summary>
    /// UpdatedAtUtc and IsRemote are neither written by ToJson nor read by FromJson, so they do not
    /// survive a round trip.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; }
    public bool IsRemote { get; set; }

    /// <summary>
    /// Counts legs by status, regardless of NextIndex.
    /// </summary>
    public int CompletedLegCount => Legs.Count(l => l.IsCompleted);

    /// <summary>
    /// Creates one pending leg per component, with Index 0 to ComponentCount-1 and a code from
    /// KindFromIndex. The ! assumes every index in that range maps to a kind.
    /// </summary>
    public static TbasRunRecord New(string ownerUid, string runId, JsonObject mtsProfileSnapshot, string origin) => new()
    {
        OwnerUid = ownerUid,
        RunId = runId,
        Snapshot = TbasRunContract.SnapshotJson,
        LockHash = "261462cb2f998888ae28ec9ebbe09eb56c5c847727b9d2662bf08533ec3f7633",
        MtsProfileSnapshot = mtsProfileSnapshot,
        Origin = origin,
        State = "inProgress",
        NextIndex = 0,
        Legs = Enumerable.Range(0, TbasRunContract.ComponentCount)
            .Select(i => new TbasRunLeg
            {
                Index = i,
                Code = TbasRunContract.Code(TbasRunContract.KindFromIndex(i)!.Value),
            })
            .ToList(),
    };

    /// <summary>
    /// JSON sub-objects are deep-cloned because a System.Text.Json node can have only one parent.
    /// Legs are written sorted by Index, and attemptId or payload is omitted when empty or null.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["recordVersion"] = RecordVersion,
        ["ownerUid"] = OwnerUid,
        ["runId"] = RunId,
        ["snapshot"] = Snapshot,
        ["lockHash"] = LockHash,
        ["mtsProfileSnapshot"] = MtsProfileSnapshot.DeepClone(),
        ["origin"] = Origin,
        ["state"] = State,
        ["nextIndex"] = NextIndex,
        ["legs"] = new JsonArray(Legs.OrderBy(l => l.Index).Select(l =>
        {
            var o = new JsonObject { ["index"] = l.Index, ["code"] = l.Code, ["status"] = l.Status };
            if (!string.IsNullOrEmpty(l.AttemptId)) o["attemptId"] = l.AttemptId;
            if (l.Payload is not null) o["payload"] = l.Payload.DeepClone();
            return (JsonNode)o;
        }).ToArray()),
        ["telemetry"] = new JsonObject { ["completedSent"] = TelemetryCompletedSent },
        ["mirroredRevision"] = MirroredRevision,
    };

    /// <summary>
    /// Required fields are read with !, so a missing field throws a NullReferenceException and a
    /// wrongly typed field throws from GetValue. Objects are cloned so the record shares no nodes
    /// with o.
    /// </summary>
    public static TbasRunRecord FromJson(JsonObject o)
    {
        var r = new TbasRunRecord
        {
            RecordVersion = o["recordVersion"]!.GetValue<int>(),
            OwnerUid = o["ownerUid"]!.GetValue<string>(),
            RunId = o["runId"]!.GetValue<string>(),
            Snapshot = o["snapshot"]!.GetValue<string>(),
            LockHash = o["lockHash"]!.GetValue<string>(),
            MtsProfileSnapshot = o["mtsProfileSnapshot"]!.AsObject().DeepClone().AsObject(),
            Origin = o["origin"]!.GetValue<string>(),
            State = o["state"]!.GetValue<string>(),
            NextIndex = o["nextIndex"]!.GetValue<int>(),
            TelemetryCompletedSent = o["telemetry"]!["completedSent"]!.GetValue<bool>(),
            MirroredRevision = o["mirroredRevision"]!.GetValue<int>(),
        };
        // Runs after every field has been read, so a record that is malformed and has a bad
        // version fails on the malformed field first.
        if (r.RecordVersion != 1 || !TbasRunContract.IsUpperUuid(r.RunId)) throw new FormatException("unsupported run record");
        foreach (var n in o["legs"]!.AsArray())
        {
            var lo = n!.AsObject();
            r.Legs.Add(new TbasRunLeg
            {
                Index = lo["index"]!.GetValue<int>(),
                Code = lo["code"]!.GetValue<string>(),
                Status = lo["status"]!.GetValue<string>(),
                AttemptId = lo["attemptId"]?.GetValue<string>(),
                Payload = lo["payload"]?.AsObject().DeepClone().AsObject(),
            });
        }
        // Only the count is checked; leg indices and codes are taken as stored, duplicates
        // included.
        if (r.Legs.Count != TbasRunContract.ComponentCount) throw new FormatException("run record legs");
        return r;
    }
}

/// <summary>Durable outbox entry: the stored operation and its acknowledgement state.</summary>
public sealed class TbasOutboxEntry
{
    /// <summary>
    /// The raw op object; OpName and OpId read its "op" and "opId" fields and give empty when a
    /// field is absent.
    /// </summary>
    public JsonObject Op { get; set; } = new();
    public bool Acknowledged { get; set; }
    public string? Outcome { get; set; }
    public int? Revision { get; set; }
    public bool TelemetrySent { get; set; }
    public string OpName => Op["op"]?.GetValue<string>() ?? string.Empty;
    public string OpId => Op["opId"]?.GetValue<string>() ?? string.Empty;
}

/// <summary>
/// Keeps an owner's ops for one run. ToJson writes Ops in list order, without sorting, unlike run
/// legs.
/// </summary>
public sealed class TbasOutbox
{
    public int Version { get; set; } = 1;
    public string OwnerUid { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public List<TbasOutboxEntry> Ops { get; set; } = new();

    public JsonObject ToJson() => new()
    {
        ["version"] = Version,
        ["ownerUid"] = OwnerUid,
        ["runId"] = RunId,
        ["ops"] = new JsonArray(Ops.Select(e =>
        {
            var o = new JsonObject
            {
                ["op"] = e.Op.DeepClone(),
                ["acknowledged"] = e.Acknowledged,
                ["telemetrySent"] = e.TelemetrySent,
            };
            // An empty Outcome is not written, so FromJson reads it back as null.
            if (!string.IsNullOrEmpty(e.Outcome)) o["outcome"] = e.Outcome;
            // A revision of 0 is still written; only null is omitted.
            if (e.Revision is not null) o["revision"] = e.Revision.Value;
            return (JsonNode)o;
        }).ToArray()),
    };

    public static TbasOutbox FromJson(JsonObject o)
    {
        var r = new TbasOutbox
        {
            Version = o["version"]!.GetValue<int>(),
            OwnerUid = o["ownerUid"]!.GetValue<string>(),
            RunId = o["runId"]!.GetValue<string>(),
        };
        // Only the version is validated; owner and run id are accepted as stored, unlike
        // TbasRunRecord's run id check.
        if (r.Version != 1) throw new FormatException("unsupported outbox");
        foreach (var n in o["ops"]!.AsArray())
        {
            var lo = n!.AsObject();
            r.Ops.Add(new TbasOutboxEntry
            {
                Op = lo["op"]!.AsObject().DeepClone().AsObject(),
                Acknowledged = lo["acknowledged"]!.GetValue<bool>(),
                Outcome = lo["outcome"]?.GetValue<string>(),
                Revision = lo["revision"]?.GetValue<int>(),
                TelemetrySent = lo["telemetrySent"]!.GetValue<bool>(),
            });
        }
        return r;
    }
}

/// <summary>Membership proof unavailable.</summary>
public sealed class TbasMembershipUnavailableException(string message) : Exception(message);

/// <summary>A run record whose unrecorded legs are damaged.</summary>
public sealed class TbasUnrecordedLegsDamagedException(string message) : IOException(message);

/// <summary>A newer committed record won; the older caller must stand down without committing.</summary>
public sealed class TbasStaleRecordException(string message) : Exception(message);
