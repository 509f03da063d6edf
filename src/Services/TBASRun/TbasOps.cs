/*
 * Builds the JSON op objects for the run endpoint and wraps them into one request body. Each
 * builder stamps a fresh opId from TbasRunContract.NewId and fixes platform to Windows;
 * session-bound ops take the run id as sessionId and format clientAt through TbasRunContract.Iso.
 * Callers build ops first, then hand any sequence to Envelope, which deep-clones each op into a
 * new array beside clientInfo and serializes the whole to a string. Caller-supplied JSON is always
 * cloned, because a System.Text.Json node can belong to only one parent.
 */
using System.Text.Json.Nodes;

namespace AFOQTTBASPrep.Services.TBASRun;

/// <summary>The five ops of POST /start/run: start, component, abandon, list, config — and only those five.</summary>
public static class TbasOps
{
    /// <summary>The start op carries mtsProfileSnapshot, qaShortened and componentsExpected.</summary>
    public static JsonObject Start(string runId, JsonObject mtsProfileSnapshot, string appVersion, DateTime clientAt) => new()
    {
        ["opId"] = TbasRunContract.NewId(),
        ["op"] = "start",
        ["sessionId"] = runId,
        ["exam"] = "TBAS",
        ["preset"] = "tbas",
        ["planVersion"] = TbasRunContract.PlanVersion,
        ["snapshot"] = TbasRunContract.SnapshotJson,
        ["lockHash"] = "261462cb2f998888ae28ec9ebbe09eb56c5c847727b9d2662bf08533ec3f7633",
        ["mtsProfileSnapshot"] = mtsProfileSnapshot.DeepClone(),
        ["qaShortened"] = false,
        ["componentsExpected"] = TbasRunContract.ComponentCount,
        ["platform"] = "Windows",
        ["appVersion"] = appVersion,
        ["clientAt"] = TbasRunContract.Iso(clientAt),
    };

    /// <summary>One leg sealed into a results row.</summary>
    public static JsonObject Component(string runId, TbasRunLegKind kind, string attemptId,
        JsonObject payload, string appVersion, DateTime clientAt) => new()
        {
            ["opId"] = TbasRunContract.NewId(),
            ["op"] = "component",
            ["sessionId"] = runId,
            ["lockHash"] = "261462cb2f998888ae28ec9ebbe09eb56c5c847727b9d2662bf08533ec3f7633",
            ["index"] = (int)kind,
            ["code"] = TbasRunContract.Code(kind),
            ["kind"] = "simulator",
            ["attemptId"] = attemptId,
            ["platform"] = "Windows",
            ["appVersion"] = appVersion,
            ["clientAt"] = TbasRunContract.Iso(clientAt),
            ["qaShortened"] = false,
            ["result"] = new JsonObject
            {
                ["category"] = TbasRunContract.Category(kind),
                ["data"] = payload.DeepClone(),
            },
        };

    /// <summary>
    /// Abandon carries no lockHash or result, only session and client fields; each call draws a new
    /// opId, so two calls yield two ops with different ids.
    /// </summary>
    public static JsonObject Abandon(string runId, string appVersion, DateTime clientAt) => new()
    {
        ["opId"] = TbasRunContract.NewId(),
        ["op"] = "abandon",
        ["sessionId"] = runId,
        ["platform"] = "Windows",
        ["appVersion"] = appVersion,
        ["clientAt"] = TbasRunContract.Iso(clientAt),
    };

    /// <summary>
    /// Both filters may be null; the keys are still written and serialize as JSON null rather than
    /// being omitted. The cursor is cloned so the caller can keep or resend its own object.
    /// </summary>
    public static JsonObject List(string? changedSince, JsonObject? cursor) => new()
    {
        ["opId"] = TbasRunContract.NewId(),
        ["op"] = "list",
        ["changedSince"] = changedSince,
        ["cursor"] = cursor?.DeepClone(),
    };

    /// <summary>
    /// The smallest op: only an opId and the op name, with no session, client or time fields.
    /// </summary>
    public static JsonObject Config() => new()
    {
        ["opId"] = TbasRunContract.NewId(),
        ["op"] = "config",
    };

    /// <summary>The request envelope: clientInfo + ops, nothing else.</summary>
    public static string Envelope(IEnumerable<JsonObject> ops, string appVersion, string deviceId) => new JsonObject
    {
        ["clientInfo"] = new JsonObject
        {
            ["platform"] = "Windows",
            ["appVersion"] = appVersion,
            ["deviceId"] = deviceId,
        },
        ["ops"] = new JsonArray(ops.Select(o => (JsonNode?)o.DeepClone()).ToArray()),
    }.ToJsonString();
}
