/*
 * Holds one full run's persisted state: the legs in the preset's order, a NextIndex cursor, a
 * state string and an optional mirrored revision. New builds a fresh record after the preset's
 * lock verifies, and ToJson writes the persisted map. TryFromJson rejects the whole record on any
 * deviation rather than repairing it: wrong version, unknown preset, failed CanPlay, wrong leg
 * count or order, unknown status or state, or an out-of-range cursor. Leg payloads are deep-cloned
 * on both write and read, so a record never shares nodes with a JSON tree.
 */
using System.Text.Json.Nodes;
using AFOQTTBASPrep.Services.TBASRun;

namespace AFOQTTBASPrep.Services.FullAfoqtRun;

/// <summary>One ordered full-run leg as persisted.</summary>
public sealed class FullAfoqtRunLeg
{
    public int Index { get; set; }
    public string Code { get; set; } = string.Empty;
    /// <summary>
    /// Only "pending" and "completed" survive a read, and only "completed" counts in IsCompleted.
    /// </summary>
    public string Status { get; set; } = "pending";
    /// <summary>The authoritative live attempt UUID, portability-copied at
    /// finish.</summary>
    public string? AttemptId { get; set; }
    /// <summary>The durable finish payload (DeepClone'd) — Published
    /// republish renders it verbatim.</summary>
    public JsonObject? Payload { get; set; }

    public bool IsCompleted => Status == "completed";

    /// <summary>
    /// attemptId and payload are omitted when empty or null. The reader treats their absence as
    /// null.
    /// </summary>
    public JsonObject ToJson()
    {
        JsonObject map = new()
        {
            ["index"] = Index,
            ["code"] = Code,
            ["status"] = Status,
        };
        if (!string.IsNullOrEmpty(AttemptId)) map["attemptId"] = AttemptId;
        if (Payload is not null) map["payload"] = Payload.DeepClone();
        return map;
    }
}

/// <summary>
/// Device-private ordered full-AFOQT-run ledger — twin of iOS
/// <c>FullAfoqtRun</c> / web <c>FullAfoqtRun</c>. Additive sibling of the
/// canonical AFOQT <c>TestSession</c>; anchor
/// <c>NorvoNor_FullAfoqtRun_v1_{ownerUid}</c>. Need-driven controller, persisted-commit-first
/// finish, exact-retry cursors, success-only republish.
/// </summary>
public sealed class FullAfoqtRunRecord
{
    /// <summary>
    /// TryReadJson rejects any stored recordVersion other than this, including a missing one.
    /// </summary>
    public const int RecordVersionValue = 1;

    public int RecordVersion { get; set; } = RecordVersionValue;
    public string OwnerUid { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;   // upper UUID
    public string PresetId { get; set; } = string.Empty;
    public string Snapshot { get; set; } = string.Empty;
    public string LockHash { get; set; } = string.Empty;
    public string Origin { get; set; } = "tests";
    /// <summary>
    /// A read accepts only "inProgress", "paused", "completed" or "abandoned".
    /// </summary>
    public string State { get; set; } = "inProgress";
    /// <summary>
    /// On read this must lie from 0 to Legs.Count inclusive.
    /// </summary>
    public int NextIndex { get; set; }
    public List<FullAfoqtRunLeg> Legs { get; set; } = new();
    /// <summary>
    /// Zero means none. It is written only when positive, and a stored value of zero or less is
    /// rejected.
    /// </summary>
    public int MirroredRevision { get; set; }
    public string CreatedAtClient { get; set; } = string.Empty;
    public string UpdatedAtClient { get; set; } = string.Empty;

    public int CompletedLegCount => Legs.Count(l => l.IsCompleted);
    /// <summary>
    /// A record with no legs is never finished.
    /// </summary>
    public bool IsFinished => Legs.Count > 0 && Legs.All(l => l.IsCompleted);

    public static FullAfoqtRunRecord New(
        string ownerUid, string runId, string presetId, string origin, DateTime at)
    {
        // Throws instead of returning, so a record is never created for a preset whose lock fails.
        if (!FullAfoqtRunContract.VerifyLock(presetId))
            throw new InvalidOperationException(
                $"preset {presetId} does not verify its lock");
        // Creates one pending leg per preset code, with Index equal to its position.
        IReadOnlyList<string> codes = FullAfoqtRunContract.CodesForPreset(presetId);
        List<FullAfoqtRunLeg> legs = codes
            .Select((code, index) => new FullAfoqtRunLeg { Index = index, Code = code })
            .ToList();
        // Created and updated timestamps start equal.
        string now = TbasRunContract.Iso(at);
        return new FullAfoqtRunRecord
        {
            OwnerUid = ownerUid,
            RunId = runId.ToUpperInvariant(),
            PresetId = presetId,
            Snapshot = FullAfoqtRunContract.Snapshot(presetId),
            LockHash = FullAfoqtRunContract.LockHashFor(presetId),
            Origin = origin,
            State = "inProgress",
            NextIndex = 0,
            Legs = legs,
            CreatedAtClient = now,
            UpdatedAtClient = now,
        };
    }

    // --- persisted serialization ---

    public JsonObject ToJson()
    {
        JsonArray legs = new();
        // Legs are written in Index order because the reader requires each array position to equal
        // that leg's index.
        foreach (FullAfoqtRunLeg leg in Legs.OrderBy(l => l.Index)) legs.Add(leg.ToJson());
        JsonObject map = new()
        {
            ["recordVersion"] = RecordVersion,
            ["ownerUid"] = OwnerUid,
            ["runId"] = RunId,
            ["presetId"] = PresetId,
            ["snapshot"] = Snapshot,
            ["lockHash"] = LockHash,
            ["origin"] = Origin,
            ["state"] = State,
            ["nextIndex"] = NextIndex,
            ["legs"] = legs,
            ["createdAtClient"] = CreatedAtClient,
            ["updatedAtClient"] = UpdatedAtClient,
        };
        if (MirroredRevision > 0) map["mirroredRevision"] = MirroredRevision;
        return map;
    }

    /// <summary>Corrupt persisted state is rejected rather than played —
    /// never fuzzy-repaired.</summary>
    public static bool TryFromJson(JsonObject map, out FullAfoqtRunRecord record)
    {
        record = new FullAfoqtRunRecord();
        try
        {
            return TryReadJson(map, out record);
        }
        catch (Exception)
        {
            // Resets the out value so a thrown read never hands back a partly filled record.
            record = new FullAfoqtRunRecord();
            return false;   // a foreign type mismatch → rejected, never played
        }
    }

    private static bool TryReadJson(JsonObject map, out FullAfoqtRunRecord record)
    {
        record = new FullAfoqtRunRecord();
        // A missing version compares as null and fails.
        if (map["recordVersion"]?.GetValue<int>() != RecordVersionValue) return false;
        string? owner = map["ownerUid"]?.GetValue<string>();
        if (owner is null || owner.Length == 0) return false;
        string? runId = map["runId"]?.GetValue<string>();
        if (runId is null || !TbasRunContract.IsUpperUuid(runId)) return false;
        string? presetRaw = map["presetId"]?.GetValue<string>();
        if (presetRaw is null || !FullAfoqtRunContract.IsKnownPreset(presetRaw)) return false;
        string? snapshot = map["snapshot"]?.GetValue<string>();
        if (snapshot is null) return false;
        string? lockHash = map["lockHash"]?.GetValue<string>();
        if (lockHash is null) return false;
        // The stored snapshot and lock hash must pass CanPlay for this preset, or the record is
        // rejected instead of played.
        if (!FullAfoqtRunContract.CanPlay(presetRaw, snapshot, lockHash)) return false;
        string? origin = map["origin"]?.GetValue<string>();
        if (origin is null) return false;
        string? state = map["state"]?.GetValue<string>();
        if (state is not ("inProgress" or "paused" or "completed" or "abandoned"))
            return false;
        // nextIndex must be present and an int here; its range is checked after the legs are read.
        if (map["nextIndex"]?.GetValue<int>() is not int rawNextIndex) return false;
        string? createdAt = map["createdAtClient"]?.GetValue<string>();
        if (createdAt is null) return false;
        string? updatedAt = map["updatedAtClient"]?.GetValue<string>();
        if (updatedAt is null) return false;
        if (map["legs"] is not JsonArray jsonLegs) return false;
        IReadOnlyList<string> codes = FullAfoqtRunContract.CodesForPreset(presetRaw);
        // If the stored leg count differs from the preset's code count, the record is rejected;
        // for example, 9 stored legs for a preset with 10 codes.
        if (jsonLegs.Count != codes.Count) return false;
        List<FullAfoqtRunLeg> legs = [];
        for (int index = 0; index < jsonLegs.Count; index++)
        {
            if (jsonLegs[index] is not JsonObject jsonLeg) return false;
            if (jsonLeg["index"]?.GetValue<int>() != index) return false;
            string? code = jsonLeg["code"]?.GetValue<string>();
            if (code is null || code != codes[index]) return false;   // exact preset order
            string? status = jsonLeg["status"]?.GetValue<string>();
            if (status is not ("pending" or "completed")) return false;
            string? attemptId = jsonLeg["attemptId"]?.GetValue<string>();
            // attemptId is optional, but when present it must be an upper-case UUID.
            if (attemptId is not null && !TbasRunContract.IsUpperUuid(attemptId))
                return false;
            JsonObject? payload = null;
            // A JSON null payload yields no node from the indexer, so it is treated as absent; any
            // other non-object value is rejected.
            if (jsonLeg["payload"] is JsonNode jsonPayload)
            {
                if (jsonPayload is not JsonObject payloadObject) return false;
                // Cloned so the record does not share nodes with the source map.
                payload = payloadObject.DeepClone().AsObject();
            }
            legs.Add(new FullAfoqtRunLeg
            {
                Index = index,
                Code = code,
                AttemptId = attemptId,
                Status = status,
                Payload = payload,
            });
        }
        int nextIndex = rawNextIndex;
        // With 10 legs, NextIndex 10 (past the last leg) is accepted and 11 is rejected. The
        // cursor is not checked against leg statuses.
        if (nextIndex < 0 || nextIndex > legs.Count) return false;
        int revision = 0;
        // A present value must be an int above zero.
        if (map["mirroredRevision"] is JsonNode jsonRevision)
        {
            revision = jsonRevision.GetValue<int>();
            if (revision <= 0) return false;
        }
        // RecordVersion keeps its default, which the check above already matched.
        record = new FullAfoqtRunRecord
        {
            OwnerUid = owner,
            RunId = runId,
            PresetId = presetRaw,
            Snapshot = snapshot,
            LockHash = lockHash,
            Origin = origin,
            State = state,
            NextIndex = nextIndex,
            Legs = legs,
            CreatedAtClient = createdAt,
            UpdatedAtClient = updatedAt,
            MirroredRevision = revision,
        };
        return true;
    }
}
