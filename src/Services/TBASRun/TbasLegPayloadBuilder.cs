/*
 * Builds the JSON payload for one test leg (MTS, RC or UAV) from a result row saved on the device.
 * Each builder first checks that the row's own id matches the attempt id. It then converts the
 * row's unified record dictionary into a JsonObject, removes the server-owned keys and stamps the
 * upper-case attempt id. BuildFromSavedRowAsync finds the saved row by attempt id and returns null
 * when the id is not a Guid, no row matches, or a UAV save is incomplete. SavedRowIdsAsync
 * collects the ids of every saved row of one kind. Any kind other than Mts or Rc is handled as
 * UAV.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;

namespace AFOQTTBASPrep.Services.TBASRun;

public static class TbasLegPayloadBuilder
{
    public static JsonObject ForMts(MTSSessionResult result, string attemptId)
    {
        // Throws unless attemptId parses to the same Guid the row was saved under, so a payload is
        // never built for a row stored under a different id.
        RequireIdentity(result.TestUuid, attemptId);
        var payload = Clean(ProgressSyncManager.ToUnifiedMts(result, new SyncMetadata()).ToFirestoreDictionary());
        // Replaces whatever testUUID the unified record produced with the attempt id, with any
        // lower-case hex letters made upper-case.
        payload["testUUID"] = attemptId.ToUpperInvariant();
        return payload;
    }

    public static JsonObject ForRc(RCSGameData result, string attemptId)
    {
        RequireIdentity(result.TestUuid, attemptId);
        var payload = Clean(ProgressSyncManager.ToUnifiedRc(result, new SyncMetadata()).ToFirestoreDictionary());
        payload["testUUID"] = attemptId.ToUpperInvariant();
        return payload;
    }

    public static JsonObject ForUav(
        UAVTestResultEntity session,
        IReadOnlyList<UAVTargetDataEntity> targets,
        string attemptId)
    {
        // UAV sessions keep their id as a string, so a non-Guid id throws here, before the
        // identity check.
        if (!Guid.TryParse(session.TestSessionId, out var saved))
        {
            throw new InvalidOperationException("UAV session id");
        }

        RequireIdentity(saved, attemptId);
        var payload = Clean(ProgressSyncManager.ToUnifiedUav(session, saved, targets, new SyncMetadata()).ToFirestoreDictionary());
        var id = attemptId.ToUpperInvariant();
        // UAV carries the id as sessionUUID at the top level, and each target row gets it as
        // testUUID below.
        payload["sessionUUID"] = id;

        // If targets is missing or not an array, nothing is stamped, and any element that is not
        // an object is skipped.
        if (payload["targets"] is JsonArray rows)
        {
            foreach (var row in rows.OfType<JsonObject>())
            {
                row["testUUID"] = id;
            }
        }

        return payload;
    }

    private static void RequireIdentity(Guid saved, string attemptId)
    {
        // A malformed attempt id and a mismatched id raise the same exception.
        if (!Guid.TryParse(attemptId, out var id) || id != saved)
        {
            throw new InvalidOperationException("the leg row is not saved under its attempt id");
        }
    }

    public static JsonObject Clean(IDictionary<string, object> map)
    {
        // If the map does not convert to a JSON object, the result is an empty object instead of
        // null.
        var obj = ToNode(map) as JsonObject ?? new JsonObject();
        // Removing a key that is not present does nothing, so every server-owned key is absent
        // from the result.
        foreach (var key in TbasRunContract.ServerOwnedKeys)
        {
            obj.Remove(key);
        }

        return obj;
    }

    /// <summary>
    /// Case order matters. String comes before IEnumerable so text does not become an array of
    /// characters. IDictionary comes before IEnumerable so maps become objects rather than arrays
    /// of entries.
    /// </summary>
    private static JsonNode? ToNode(object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case JsonNode node:
                // Cloned because a JsonNode can have only one parent, and attaching the caller's
                // node to this tree would fail.
                return node.DeepClone();
            case JsonElement element:
                // JSON null or undefined elements return null, which the object and array cases
                // below then drop.
                return element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
                    ? null
                    : JsonNode.Parse(element.GetRawText());
            case string text:
                return JsonValue.Create(text);
            case bool flag:
                return JsonValue.Create(flag);
            case int number:
                return JsonValue.Create(number);
            case long number:
                return JsonValue.Create(number);
            case short number:
                // Short is widened to int, while float and decimal are stored as double numbers.
                return JsonValue.Create((int)number);
            case double number:
                return JsonValue.Create(number);
            case float number:
                return JsonValue.Create((double)number);
            case decimal number:
                return JsonValue.Create((double)number);
            case DateTime date:
                // DateTime values are first normalised to UTC by the helper, so both date types
                // are written as UTC ISO text.
                return JsonValue.Create(TbasRunContract.Iso(ProgressSyncModelHelpers.ToUtcDateTime(date)));
            case DateTimeOffset date:
                return JsonValue.Create(TbasRunContract.Iso(date.UtcDateTime));
            case Guid id:
                return JsonValue.Create(id.ToString());
            case Enum flag:
                // Enums are written as their integer value, not their name.
                return JsonValue.Create(Convert.ToInt32(flag, CultureInfo.InvariantCulture));
            case System.Collections.IDictionary map:
            {
                var obj = new JsonObject();
                foreach (System.Collections.DictionaryEntry item in map)
                {
                    // Entries whose value converts to null are left out, not written as JSON null.
                    if (ToNode(item.Value) is { } child)
                    {
                        // Keys become invariant-culture strings. If two keys give the same string,
                        // the later entry overwrites the earlier one.
                        obj[Convert.ToString(item.Key, CultureInfo.InvariantCulture)!] = child;
                    }
                }

                return obj;
            }
            case System.Collections.IEnumerable list:
            {
                var array = new JsonArray();
                foreach (var item in list)
                {
                    // Null elements are dropped, so the array can be shorter than the source
                    // sequence.
                    if (ToNode(item) is { } child)
                    {
                        array.Add(child);
                    }
                }

                return array;
            }
            default:
                // Any other type goes through the default System.Text.Json serializer.
                return JsonSerializer.SerializeToNode(value);
        }
    }

    public static async Task<JsonObject?> BuildFromSavedRowAsync(TbasRunLegKind kind, string attemptId)
    {
        if (!Guid.TryParse(attemptId, out var id))
        {
            return null;
        }

        switch (kind)
        {
            case TbasRunLegKind.Mts:
            {
                var results = await new MTSDataService().LoadResultsAsync().ConfigureAwait(false);
                // Takes the first row with a matching id and ignores any later duplicates.
                var row = results.FirstOrDefault(item => item.TestUuid == id);
                return row is null ? null : ForMts(row, attemptId);
            }
            case TbasRunLegKind.Rc:
            {
                var results = await new RCSDataService().LoadResultsAsync().ConfigureAwait(false);
                var row = results.FirstOrDefault(item => item.TestUuid == id);
                return row is null ? null : ForRc(row, attemptId);
            }
            default:
            {
                // The UAV service is disposed when this case returns, after the awaited build
                // completes.
                using var service = new UAVDataService();
                return await BuildUavFromSavedRowAsync(service, attemptId).ConfigureAwait(false);
            }
        }
    }

    internal static async Task<JsonObject?> BuildUavFromSavedRowAsync(UAVDataService service, string attemptId)
    {
        if (!Guid.TryParse(attemptId, out var id))
        {
            return null;
        }

        var results = await service.GetAllTestResultsOrThrowAsync().ConfigureAwait(false);
        // Ids are compared as parsed Guids, so differences in the stored string's case or format
        // still match.
        var session = results.FirstOrDefault(item =>
            Guid.TryParse(item.TestSessionId, out var saved) && saved == id);
        if (session is null)
        {
            return null;
        }

        // Errors from these service calls are not caught here, while a missing session returns
        // null above.
        var targets = await service.GetTargetDataForSessionOrThrowAsync(session.TestSessionId).ConfigureAwait(false);
        // An incomplete save gives null rather than a partial payload.
        return IsCompleteUavSave(session, targets) ? ForUav(session, targets, attemptId) : null;
    }

    public static bool IsCompleteUavSave(UAVTestResultEntity session, IReadOnlyCollection<UAVTargetDataEntity> targets)
    {
        // A session with 10 questions and 10 target rows is complete. With 9 rows it is not. A
        // session with 0 questions is never complete.
        return session.TotalQuestions > 0 && targets.Count == session.TotalQuestions;
    }

    internal static async Task<HashSet<Guid>> SavedUavRowIdsAsync(UAVDataService service)
    {
        var ids = new HashSet<Guid>();
        var results = await service.GetAllTestResultsOrThrowAsync().ConfigureAwait(false);
        foreach (var item in results)
        {
            // Session ids that do not parse as Guids are left out of the set.
            if (Guid.TryParse(item.TestSessionId, out var id))
            {
                ids.Add(id);
            }
        }

        return ids;
    }

    public static async Task<HashSet<Guid>> SavedRowIdsAsync(TbasRunLegKind kind)
    {
        // Ids that occur more than once collapse into one set entry.
        var ids = new HashSet<Guid>();
        switch (kind)
        {
            case TbasRunLegKind.Mts:
            {
                var results = await new MTSDataService().LoadResultsAsync().ConfigureAwait(false);
                foreach (var item in results)
                {
                    ids.Add(item.TestUuid);
                }

                break;
            }
            case TbasRunLegKind.Rc:
            {
                var results = await new RCSDataService().LoadResultsAsync().ConfigureAwait(false);
                foreach (var item in results)
                {
                    ids.Add(item.TestUuid);
                }

                break;
            }
            default:
            {
                using var service = new UAVDataService();
                ids.UnionWith(await SavedUavRowIdsAsync(service).ConfigureAwait(false));
                break;
            }
        }

        return ids;
    }
}
