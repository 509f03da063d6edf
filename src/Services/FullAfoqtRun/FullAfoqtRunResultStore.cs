/*
 * Models the saved results of a full AFOQT run as JSON. A store holds an owner, an upper-case UUID
 * run id, a recovery object and rows keyed by UUID; each row wraps one component's payload with
 * its source, status and optional metadata. The store's ToJson writes everything by calling each
 * row's ToJson. The static TryFromJson methods read it back, checking every required field and
 * returning false with an empty object instead of throwing, so one bad row or recovery field
 * rejects the whole store.
 */
using System.Text.Json.Nodes;
using AFOQTTBASPrep.Services.TBASRun;

namespace AFOQTTBASPrep.Services.FullAfoqtRun;

public sealed class FullAfoqtRunResultRow
{
    public string Code { get; set; } = string.Empty; public int Index { get; set; }
    public string Source { get; set; } = "local";
    public string Status { get; set; } = "saved";
    public string CompletedAtClient { get; set; } = string.Empty;
    public string? ComponentOpId { get; set; }
    public bool? QaShortened { get; set; }
    public string? Platform { get; set; }
    public string? AppVersion { get; set; }
    public JsonObject Row { get; set; } = [];
    /// <summary>
    /// Required fields are always written, and the four optional ones only when set, so a null or
    /// empty value is left out rather than written as null. Row is cloned because a JsonNode can
    /// belong to only one parent.
    /// </summary>
    public JsonObject ToJson() { var j = new JsonObject { ["code"] = Code, ["index"] = Index, ["source"] = Source, ["status"] = Status, ["completedAtClient"] = CompletedAtClient, ["row"] = Row.DeepClone() };
        if (!string.IsNullOrEmpty(ComponentOpId)) j["componentOpId"] = ComponentOpId;
        if (QaShortened is bool q) j["qaShortened"] = q;
        if (!string.IsNullOrEmpty(Platform)) j["platform"] = Platform;
        if (!string.IsNullOrEmpty(AppVersion)) j["appVersion"] = AppVersion;
        return j; }
    /// <summary>
    /// GetValue throws when a field has the wrong JSON type, such as an index stored as a string.
    /// The catch turns that into false with a fresh row.
    /// </summary>
    public static bool TryFromJson(JsonObject? map, out FullAfoqtRunResultRow row) { row = new(); try { return TryReadJson(map, out row); } catch (Exception) { row = new(); return false; } }
    private static bool TryReadJson(JsonObject? map, out FullAfoqtRunResultRow row) { row = new();
        // completedAtClient may be an empty string, but an empty code or a negative index fails.
        var code = map?["code"]?.GetValue<string>(); if (string.IsNullOrEmpty(code)) return false;
        var index = map?["index"]?.GetValue<int>(); if (index is null || index < 0) return false;
        var source = map?["source"]?.GetValue<string>(); if (source is not "local" and not "cloud") return false;
        var status = map?["status"]?.GetValue<string>(); if (status is not ("saved" or "exited" or "pulled")) return false;
        var completed = map?["completedAtClient"]?.GetValue<string>(); if (completed is null) return false;
        // The payload must pass FullAfoqtRunOps.TryRowFromPayload; its parsed result is discarded
        // and only the raw object is kept.
        if (map?["row"] is not JsonObject payload || !FullAfoqtRunOps.TryRowFromPayload(payload, out _)) return false;
        // Optional fields are read only after the required ones pass; a mistyped optional field
        // still throws into the catch.
        row = new() { Code = code, Index = index.Value, Source = source, Status = status, CompletedAtClient = completed, ComponentOpId = map["componentOpId"]?.GetValue<string>(), QaShortened = map["qaShortened"]?.GetValue<bool>(), Platform = map["platform"]?.GetValue<string>(), AppVersion = map["appVersion"]?.GetValue<string>(), Row = (JsonObject)payload.DeepClone() };
        return true; }
}

public sealed class FullAfoqtRunResultStore
{
    public const int VersionValue = 1;
    public string OwnerUid { get; set; } = string.Empty; public string RunId { get; set; } = string.Empty;
    public JsonObject Recovery { get; set; } = [];
    /// <summary>
    /// Keys compare case-insensitively, so a lower-case UUID finds an upper-case entry.
    /// </summary>
    public Dictionary<string, FullAfoqtRunResultRow> Rows { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are sorted ordinally before upper-casing, so keys "B" and "a" come out as "B" then "A".
    /// Reading back accepts only upper-case UUID keys.
    /// </summary>
    public JsonObject ToJson() { var rows = new JsonObject(); foreach (var p in Rows.OrderBy(p => p.Key, StringComparer.Ordinal)) rows[p.Key.ToUpperInvariant()] = p.Value.ToJson(); return new JsonObject { ["version"] = VersionValue, ["ownerUid"] = OwnerUid, ["runId"] = RunId, ["recovery"] = Recovery.DeepClone(), ["rows"] = rows }; }
    public static bool TryFromJson(JsonObject? map, out FullAfoqtRunResultStore store) { store = new(); try { return TryReadJson(map, out store); } catch (Exception) { store = new(); return false; } }
    private static bool TryReadJson(JsonObject? map, out FullAfoqtRunResultStore store) { store = new();
        // If map is null, the comparison is null != 1 and returns false, so the lines below can
        // index map directly.
        if (map?["version"]?.GetValue<int>() != VersionValue) return false;
        // ownerUid must be a string but may be empty.
        if (map["ownerUid"]?.GetValue<string>() is not string owner) return false;
        if (map["runId"]?.GetValue<string>() is not string run || !TbasRunContract.IsUpperUuid(run)) return false;
        if (map["recovery"] is not JsonObject recovery) return false;
        if (map["rows"] is not JsonObject rowsJson) return false;
        if (!IsReadableRecovery(recovery)) return false;
        var rows = new Dictionary<string, FullAfoqtRunResultRow>(StringComparer.OrdinalIgnoreCase);
        // Any key that is not an upper-case UUID, or any unreadable row, rejects the whole store.
        foreach (var p in rowsJson) { if (!TbasRunContract.IsUpperUuid(p.Key) || p.Value is not JsonObject rowJson || !FullAfoqtRunResultRow.TryFromJson(rowJson, out var row)) return false; rows[p.Key] = row; }
        store = new() { OwnerUid = owner, RunId = run, Recovery = (JsonObject)recovery.DeepClone(), Rows = rows }; return true; }

    /// <summary>
    /// Only the listed fields are checked; any extra keys survive because the store keeps a deep
    /// clone of the whole object.
    /// </summary>
    private static bool IsReadableRecovery(JsonObject recovery)
    {
        if (recovery["state"]?.GetValue<string>() is not ("active" or "discarded" or "imported"))
            return false;
        if (recovery["preset"]?.GetValue<string>() is not string preset || !FullAfoqtRunContract.IsKnownPreset(preset))
            return false;
        if (recovery["lockHash"]?.GetValue<string>() is not { Length: > 0 }) return false;
        if (recovery["origin"]?.GetValue<string>() is not { Length: > 0 }) return false;
        if (recovery["createdAtClient"]?.GetValue<string>() is not { Length: > 0 }) return false;
        // qaShortened must be present as a bool, and either value passes.
        if (recovery["qaShortened"]?.GetValue<bool>() is null) return false;
        if (recovery["startOpId"]?.GetValue<string>() is not string start || !TbasRunContract.IsUpperUuid(start)) return false;
        if (recovery["platform"]?.GetValue<string>() is not { Length: > 0 }) return false;
        if (recovery["appVersion"]?.GetValue<string>() is not { Length: > 0 }) return false;
        return true;
    }
}

/// <summary>
/// Holder pairing a leg index and attempt id with its completed test data, all set once at
/// construction.
/// </summary>
public sealed class FullAfoqtLegacyLeg { public int Index { get; init; } public string AttemptId { get; init; } = string.Empty; public Models.CompletedTestData Row { get; init; } = new(); }
