/*
 * Gathers the completed UAV, MTS and RCS results of one TBAS run into a snapshot, keyed by the
 * legs' attempt ids. LoadAsync first searches each test's local result store. When a run record is
 * given, ApplyStoredPayloads then decodes the JSON payloads stored on its legs to fill whatever
 * stayed empty. Blank ids skip a leg, and every lookup or decode failure becomes null, so a
 * snapshot may come back partly or wholly empty.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services.TBASRun;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Canonical completed TBAS leg attempt ids for a run. A <c>null</c> value means that leg is not
/// complete yet.
/// </summary>
public readonly record struct FullTbasResultLegIds(string? UavSessionId, string? MtsSessionId, string? RcsSessionId)
{
    /// <summary>
    /// True only when all three ids are non-blank; a whitespace-only id counts as missing.
    /// </summary>
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(UavSessionId)
        && !string.IsNullOrWhiteSpace(MtsSessionId)
        && !string.IsNullOrWhiteSpace(RcsSessionId);

    public bool HasAny =>
        !string.IsNullOrWhiteSpace(UavSessionId)
        || !string.IsNullOrWhiteSpace(MtsSessionId)
        || !string.IsNullOrWhiteSpace(RcsSessionId);

    public static FullTbasResultLegIds From(TbasRunRecord record)
    {
        // Positions 0, 1 and 2 give the UAV, MTS and RCS ids. An unfinished leg yields null even
        // if it has an attempt id, and fewer than three legs makes the indexing throw.
        string? Id(int index) => record.Legs[index].IsCompleted ? record.Legs[index].AttemptId : null;
        return new FullTbasResultLegIds(Id(0), Id(1), Id(2));
    }
}

/// <summary>
/// The three completed TBAS attempts a run's results card renders, keyed by the run's own
/// leg attempt ids (see <see cref="FullTbasResultLegIds"/>).
/// </summary>
public sealed class FullTbasResultSnapshot
{
    public UAVTestData? Uav { get; set; }
    public UAVFullModeData? UavFullMode { get; set; }
    public MTSTestData? Mts { get; set; }
    public RCSGameData? Rcs { get; set; }
}

public static class FullTbasResultLoader
{
    public static async Task<FullTbasResultSnapshot> LoadAsync(
        FullTbasResultLegIds legIds,
        TbasRunRecord? record)
    {
        // Local stores are searched first; the record's payloads only fill what that search left
        // null.
        var snapshot = await LoadAsync(legIds);
        return record is null ? snapshot : ApplyStoredPayloads(snapshot, legIds, record);
    }

    internal static FullTbasResultSnapshot ApplyStoredPayloads(
        FullTbasResultSnapshot snapshot,
        FullTbasResultLegIds legIds,
        TbasRunRecord record)
    {
        // A UAV leg is redecoded when either half is missing, and a successful decode replaces
        // both halves together.
        if (snapshot.Uav is null || snapshot.UavFullMode is null)
        {
            var uavPayload = StoredPayload(record, TbasRunLegKind.Uav, legIds.UavSessionId);
            // StoredPayload returns null for a blank id, so the id is non-blank whenever a payload
            // exists.
            if (uavPayload is not null && UavFromPayload(uavPayload, legIds.UavSessionId!) is var uav and not null)
            {
                snapshot.Uav = uav.Value.summary;
                snapshot.UavFullMode = uav.Value.fullMode;
            }
        }

        // MTS is retried when the entry is absent or lacks full-mode data, and the ?? keeps the
        // locally loaded entry when decoding fails.
        if (snapshot.Mts?.FullModeData is null)
        {
            var mtsPayload = StoredPayload(record, TbasRunLegKind.Mts, legIds.MtsSessionId);
            if (mtsPayload is not null)
            {
                snapshot.Mts = Decode(
                    mtsPayload,
                    legIds.MtsSessionId!,
                    (element, id) => MTSTestData.FromSessionResult(ProgressSyncManager.FromRemoteMts(element, id))) ?? snapshot.Mts;
            }
        }

        if (snapshot.Rcs is null)
        {
            var rcsPayload = StoredPayload(record, TbasRunLegKind.Rc, legIds.RcsSessionId);
            if (rcsPayload is not null)
            {
                snapshot.Rcs = Decode(rcsPayload, legIds.RcsSessionId!, ProgressSyncManager.FromRemoteRc);
            }
        }

        return snapshot;
    }

    private static JsonObject? StoredPayload(TbasRunRecord record, TbasRunLegKind kind, string? attemptId)
    {
        if (string.IsNullOrWhiteSpace(attemptId))
            return null;

        // Legs is indexed by the kind's numeric value, and ElementAtOrDefault yields null instead
        // of throwing when that index is past the end.
        var leg = record.Legs.ElementAtOrDefault((int)kind);
        // The leg must be completed, carry a payload, and have an attempt id matching the
        // requested one under TbasRunContract.SameId.
        if (leg is null || !leg.IsCompleted || leg.Payload is null
            || !TbasRunContract.SameId(leg.AttemptId, attemptId)) return null;

        return leg.Payload;
    }

    private static T? Decode<T>(
        JsonObject payload,
        string attemptId,
        Func<JsonElement, Guid, T?> decode)
        where T : class
    {
        try
        {
            // Decoders take a Guid, so an id that does not parse gives null before any JSON work.
            if (!Guid.TryParse(attemptId, out var id)) return null;
            // The JsonObject is serialized and reparsed to get a JsonElement, and Clone detaches
            // the root from the document disposed at the end of this block.
            using var document = JsonDocument.Parse(payload.ToJsonString());
            return decode(document.RootElement.Clone(), id);
        }
        catch (Exception)
        {
            // A decoder exception and a parse failure both become null, so the caller keeps its
            // previous value.
            return null;
        }
    }

    /// <summary>
    /// Decode requires a reference type, so the pair travels as a Tuple and is turned back into a
    /// value tuple at the end.
    /// </summary>
    private static (UAVTestData summary, UAVFullModeData? fullMode)? UavFromPayload(JsonObject payload, string attemptId)
    {
        var decoded = Decode(payload, attemptId, (element, id) =>
        {
            var result = ProgressSyncManager.FromRemoteUav(element, id);
            if (result is null) return null;
            var (sessionResult, _, fullMode) = result.Value;
            return new Tuple<UAVTestData, UAVFullModeData?>(new UAVTestData
            {
                TestSessionId = id.ToString(),
                DateTaken = sessionResult.CompletedAt,
                CorrectTargets = sessionResult.CorrectAnswers,
                TotalTargets = sessionResult.TotalQuestions,
                AverageTimePerCorrectTarget = sessionResult.AverageReactionTime,
                IsFullRun = fullMode is not null
            }, fullMode);
        });

        return decoded is null ? null : (decoded.Item1, decoded.Item2);
    }


    /// <summary>
    /// Legs are loaded one after another, and each loader catches its own errors, so one failing
    /// store does not stop the others.
    /// </summary>
    public static async Task<FullTbasResultSnapshot> LoadAsync(FullTbasResultLegIds legIds)
    {
        var snapshot = new FullTbasResultSnapshot();
        if (!string.IsNullOrWhiteSpace(legIds.UavSessionId))
        {
            var (uav, fullMode) = await LoadUavAsync(legIds.UavSessionId);
            snapshot.Uav = uav;
            snapshot.UavFullMode = fullMode;
        }

        if (!string.IsNullOrWhiteSpace(legIds.MtsSessionId))
        {
            snapshot.Mts = await LoadMtsAsync(legIds.MtsSessionId);
        }

        if (!string.IsNullOrWhiteSpace(legIds.RcsSessionId))
        {
            snapshot.Rcs = await LoadRcsAsync(legIds.RcsSessionId);
        }

        return snapshot;
    }

    private static async Task<(UAVTestData? summary, UAVFullModeData? fullMode)> LoadUavAsync(string sessionId)
    {
        try
        {
            using var service = new UAVDataService();
            var results = await service.GetAllTestResultsAsync();
            // Every stored UAV result is read and matched case-insensitively on its session id;
            // the first match wins.
            var match = results.FirstOrDefault(e => string.Equals(e.TestSessionId, sessionId, StringComparison.OrdinalIgnoreCase));
            if (match is null) return (null, null);
            var fullMode = UAVFullModeData.FromJson(match.FullModeDataJson);
            return (new UAVTestData
            {
                TestSessionId = match.TestSessionId,
                DateTaken = match.CompletedAt,
                CorrectTargets = match.CorrectAnswers,
                TotalTargets = match.TotalQuestions,
                AverageTimePerCorrectTarget = match.AverageReactionTime,
                IsFullRun = fullMode is not null
            }, fullMode);
        }
        catch (Exception)
        {
            return (null, null);
        }
    }

    private static async Task<MTSTestData?> LoadMtsAsync(string sessionId)
    {
        try
        {
            var service = new MTSDataService();
            var results = await service.LoadResultsAsync();
            // Matching compares the Guid's string form ignoring case, so an upper-case id still
            // finds the lowercase TestUuid text.
            var match = results.FirstOrDefault(r => string.Equals(r.TestUuid.ToString(), sessionId, StringComparison.OrdinalIgnoreCase));
            return match is null ? null : MTSTestData.FromSessionResult(match);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static async Task<RCSGameData?> LoadRcsAsync(string sessionId)
    {
        try
        {
            var service = new RCSDataService();
            var results = await service.LoadResultsAsync();
            // The stored RCS record itself is returned with no conversion, unlike the UAV and MTS
            // loaders.
            return results.FirstOrDefault(r => string.Equals(r.TestUuid.ToString(), sessionId, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return null;
        }
    }
}
