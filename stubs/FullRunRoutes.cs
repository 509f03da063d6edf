// Stands in for the fullTestSessionSync function: the envelope {clientInfo, ops:[op]} the program builds
// (src/Services/TBASRun/TbasOps.cs, TbasSenderContract.cs, FullAfoqtRun/FullAfoqtRunOps.cs) is answered
// with {results:[{opId, outcome, reason?, revision?}], sessions:[...]}. Sessions are kept per uid in
// fullRuns.json; the start-entry switches (paused, entryHidden) in fullRunConfig.json.
using System.Text.Json.Nodes;

namespace AFOQTTBASPrep.Stubs;

public static class FullRunRoutes
{
    public static void Map(WebApplication app, StubStore store)
    {
        // Test-only: sets the config op's switches.
        app.MapPost("/test/fullRunConfig", (JsonObject body) => store.Update("fullRunConfig", config =>
        {
            foreach (var key in new[] { "paused", "entryHidden" })
            {
                if (body[key] is JsonNode value) config[key] = value.DeepClone();
            }
            return Results.Ok();
        }));
    }

    public static IResult Sync(StubStore store, string uid, JsonObject envelope)
    {
        var results = new JsonArray();
        var sessions = new JsonArray();
        var changed = false;
        foreach (var op in (envelope["ops"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var result = store.Update("fullRuns", all => Apply(store, StubStore.Child(all, uid), op, sessions, ref changed));
            result["opId"] = SignInRoutes.Str(op, "opId");
            results.Add(result);
        }

        if (changed)
        {
            store.Update("progress", all => StubStore.Child(StubStore.Child(all, uid), "metadata")["fullRunsChangedAt"] = DateTimeOffset.UtcNow.ToString("O"));
        }
        return FunctionRoutes.Ok(new JsonObject { ["results"] = results, ["sessions"] = sessions });
    }

    public static JsonArray AllSessions(StubStore store, string uid)
        => store.Read("fullRuns", all =>
            new JsonArray(((all[uid] as JsonObject)?["sessions"] as JsonObject ?? new JsonObject())
                .Select(s => s.Value!.DeepClone()).ToArray()));

    private static JsonObject Apply(StubStore store, JsonObject runs, JsonObject op, JsonArray sessionsOut, ref bool changed)
    {
        var opId = SignInRoutes.Str(op, "opId") ?? "";
        var seen = StubStore.Child(runs, "opIds");
        if (seen[opId] is JsonObject earlier)
        {
            var duplicate = (JsonObject)earlier.DeepClone();
            duplicate["outcome"] = "duplicate";
            return duplicate;
        }

        var kind = SignInRoutes.Str(op, "op");
        var sessions = StubStore.Child(runs, "sessions");
        var sessionId = SignInRoutes.Str(op, "sessionId") ?? "";
        var session = sessions[sessionId] as JsonObject;
        var now = DateTimeOffset.UtcNow.ToString("O");
        JsonObject result;
        switch (kind)
        {
            case "config":
            {
                var config = store.Read("fullRunConfig", c => c.DeepClone());
                return new JsonObject
                {
                    ["outcome"] = "applied",
                    ["paused"] = config["paused"]?.DeepClone() ?? false,
                    ["entryHidden"] = config["entryHidden"]?.DeepClone() ?? false
                };
            }
            case "list":
            {
                var since = SignInRoutes.Str(op, "changedSince");
                foreach (var stored in sessions.Select(s => s.Value).OfType<JsonObject>())
                {
                    if (since is null || string.CompareOrdinal(SignInRoutes.Str(stored, "updatedAt"), since) > 0)
                    {
                        sessionsOut.Add(stored.DeepClone());
                    }
                }
                return new JsonObject { ["outcome"] = "applied" };
            }
            case "start":
                if (store.Read("fullRunConfig", c => c["paused"]?.GetValue<bool>() == true))
                {
                    return new JsonObject { ["outcome"] = "paused" };
                }
                if (session is not null)
                {
                    result = SignInRoutes.Str(session, "status") == "abandoned"
                        ? Rejected("abandoned_start")
                        : new JsonObject { ["outcome"] = "conflict", ["reason"] = "session_exists", ["revision"] = session["revision"]?.DeepClone() };
                    break;
                }
                session = new JsonObject
                {
                    ["sessionId"] = sessionId,
                    ["writer"] = "fullTestSessionSync@1",
                    ["revision"] = 0,
                    ["status"] = "inProgress",
                    ["createdAt"] = now,
                    ["updatedAt"] = now,
                    ["components"] = new JsonArray()
                };
                foreach (var key in new[] { "exam", "preset", "planVersion", "snapshot", "lockHash", "mtsProfileSnapshot", "qaShortened", "componentsExpected", "platform", "appVersion", "clientAt" })
                {
                    session[key] = op[key]?.DeepClone();
                }
                sessions[sessionId] = session;
                result = Applied(session);
                break;
            case "component":
                if (session is null)
                {
                    result = Rejected("no_session");
                    break;
                }
                if (SignInRoutes.Str(session, "status") is "abandoned" or "completed")
                {
                    result = new JsonObject { ["outcome"] = "late", ["reason"] = SignInRoutes.Str(session, "status") };
                    break;
                }
                if (SignInRoutes.Str(session, "lockHash") != SignInRoutes.Str(op, "lockHash"))
                {
                    result = new JsonObject { ["outcome"] = "conflict", ["reason"] = "lock_mismatch" };
                    break;
                }
                var components = StubStore.List(session, "components");
                var index = op["index"]?.GetValue<int>() ?? -1;
                if (components.OfType<JsonObject>().FirstOrDefault(c => c["index"]?.GetValue<int>() == index) is { } existing)
                {
                    result = SignInRoutes.Str(existing, "attemptId") == SignInRoutes.Str(op, "attemptId")
                        ? new JsonObject { ["outcome"] = "duplicate", ["revision"] = session["revision"]?.DeepClone() }
                        : new JsonObject { ["outcome"] = "conflict", ["reason"] = "component_exists" };
                    break;
                }
                components.Add(new JsonObject
                {
                    ["index"] = index,
                    ["code"] = op["code"]?.DeepClone(),
                    ["kind"] = op["kind"]?.DeepClone(),
                    ["attemptId"] = op["attemptId"]?.DeepClone(),
                    ["status"] = "completed",
                    ["result"] = op["result"]?.DeepClone()
                });
                if (components.Count >= (session["componentsExpected"]?.GetValue<int>() ?? int.MaxValue))
                {
                    session["status"] = "completed";
                }
                result = Applied(session);
                break;
            case "abandon":
                if (session is null)
                {
                    result = Rejected("no_session");
                    break;
                }
                if (SignInRoutes.Str(session, "status") == "completed")
                {
                    result = Rejected("completed");
                    break;
                }
                session["status"] = "abandoned";
                result = Applied(session);
                break;
            default:
                return Rejected("unknown_op");
        }

        if (result["outcome"]?.GetValue<string>() == "applied")
        {
            changed = true;
            sessionsOut.Add(session!.DeepClone());
        }
        seen[opId] = result.DeepClone();
        return result;
    }

    /// <summary>Every applied op raises the session's revision by one (a new session reaches 1).</summary>
    private static JsonObject Applied(JsonObject session)
    {
        var revision = (session["revision"]?.GetValue<int>() ?? 0) + 1;
        session["revision"] = revision;
        session["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
        return new JsonObject { ["outcome"] = "applied", ["revision"] = revision };
    }

    private static JsonObject Rejected(string reason) => new() { ["outcome"] = "rejected", ["reason"] = reason };
}
