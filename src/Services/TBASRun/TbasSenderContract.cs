using System.Text.Json;
using System.Text.Json.Nodes;

namespace AFOQTTBASPrep.Services.TBASRun;

/// <summary>The three legs of a full TBAS run; the value is the leg's slot and its wire index.</summary>
public enum TbasRunLegKind
{
    Uav = 0,
    Mts = 1,
    Rc = 2,
}

public enum TbasDrainResult
{
    Idle,
    RetryLater,
    NotOwner,
}

/// <summary>What an <see cref="ITbasSenderStore.UpdateOutbox"/> edit asks the store to do with the box.</summary>
public enum TbasOutboxChange
{
    None,
    Save,
    Delete,
}

public enum TbasLegacyImportOutcome
{
    Imported,
    AlreadyImported,
    NotImportable,
}

/// <summary>Everything the sender persists goes through this store: the TBAS store and the full-AFOQT store both serve it.</summary>
public interface ITbasSenderStore
{
    List<TbasOutbox> LoadOutboxes(string ownerUid);
    List<TbasOutbox> LoadOutboxes(string ownerUid, out bool allReadable);
    T Locked<T>(Func<T> work);
    List<(string RunId, int LegIndex, string AttemptId)> MissingComponents(string ownerUid, out bool allReadable);
    List<(string RunId, string LegId)> UnrecordedSavedRows(string ownerUid, Func<string, bool> rowSaved);
    TbasOutbox LoadOutboxStrict(string ownerUid, string runId);
    TbasOutbox? UpdateOutbox(string ownerUid, string runId, Func<TbasOutbox, TbasOutboxChange> change, bool createIfMissing = false);
    JsonObject UpdateBlocked(string ownerUid, Func<JsonObject, bool> change);
    bool MarkStartMaybeSent(string ownerUid, string runId, string opId);
    void ForgetStartMaybeSent(string ownerUid, string opId);
    /// <summary>Notes the op ids about to be sent and returns them, in order.</summary>
    IReadOnlyList<string> IntendOps(string ownerUid, IEnumerable<string> opIds);
    void MarkClientClassHighest(string ownerUid, int clientClass);
    void MarkReportedVersion(string ownerUid, string version);
}

public enum TbasEnvelopeKind
{
    Ok,
    RetryText,
    GraceText,
    ReplayText,
    Unparsable,
}

/// <summary>One decoded reply: the whole envelope and the result of the (single) op sent.</summary>
public sealed record TbasEnvelopeParse(TbasEnvelopeKind Kind, JsonObject? Envelope, JsonObject? Reply);

/// <summary>
/// The fullTestSessionSync wire envelope.
/// Request:  {"clientInfo":{"platform","appVersion","deviceId"},"ops":[op]}  (TbasOps.Envelope).
/// Reply:    {"results":[{"opId","outcome","reason"?,"detail"?,"revision"?,...}],"sessions":[...]?,"reportedVersion"?}
///           or one of the plain-text bodies RETRY, GRACE, REPLAY_REQUIRED.
/// </summary>
public static class TbasEnvelope
{
    public const string RetryText = "RETRY", GraceText = "GRACE", ReplayText = "REPLAY_REQUIRED";

    /// <summary>The intended ids are recorded by the store; the body itself stays clientInfo + ops.</summary>
    public static string EncodeRequest(string appVersion, string deviceId, IEnumerable<JsonObject> ops, IReadOnlyList<string> intended)
        => TbasOps.Envelope(ops, appVersion, deviceId);

    /// <summary>No body (a failed transport call or any non-200 status) is retried later. A 200 body that is
    /// no envelope is unparsable, and so is a second replay-required reply, which is final.</summary>
    public static TbasEnvelopeParse DecodeResponse(string? body, int replay)
    {
        if (string.IsNullOrWhiteSpace(body)) return new(TbasEnvelopeKind.RetryText, null, null);
        switch (body.Trim().Trim('"'))
        {
            case RetryText: return new(TbasEnvelopeKind.RetryText, null, null);
            case GraceText: return new(TbasEnvelopeKind.GraceText, null, null);
            case ReplayText:
                return new(replay > 0 ? TbasEnvelopeKind.Unparsable : TbasEnvelopeKind.ReplayText, null, null);
        }
        try
        {
            if (JsonNode.Parse(body) is JsonObject envelope
                && envelope["results"] is JsonArray { Count: > 0 } results
                && results[0] is JsonObject reply)
                return new(TbasEnvelopeKind.Ok, envelope, reply);
        }
        catch (JsonException) { }
        return new(TbasEnvelopeKind.Unparsable, null, null);
    }
}

/// <summary>Reads the version the server reports for this client.</summary>
public static class TbasVersionGate
{
    /// <summary>The server's reportedVersion when it names a readable version, else this app's version.</summary>
    public static string Downgrade(JsonObject envelope, string appVersion) =>
        envelope["reportedVersion"] is JsonValue v && v.TryGetValue<string>(out var reported)
            && TbasSessionSender.ParseVersion(reported) is not null
            ? reported
            : appVersion;

    /// <summary>The major version number; 0 for a version that does not parse.</summary>
    public static int ClientClass(string appVersion) =>
        TbasSessionSender.ParseVersion(appVersion) is { Length: > 0 } parts ? parts[0] : 0;
}

/// <summary>Accounts generated on this device while offline. This build creates none, so no reply is ever
/// acknowledged as an exact replay.</summary>
public static class TbasDeviceOfflineOwner
{
    static readonly HashSet<string> Owners = new(StringComparer.Ordinal);

    public static bool Contains(string ownerUid)
    {
        lock (Owners) return Owners.Contains(ownerUid);
    }

    /// <summary>True only for an offline owner whose every op id is still in one of its outboxes.</summary>
    public static bool AcknowledgeExactReplayed(ITbasSenderStore store, string ownerUid, IReadOnlyList<string> opIds)
    {
        if (!Contains(ownerUid) || opIds.Count == 0) return false;
        var known = store.LoadOutboxes(ownerUid).SelectMany(b => b.Ops).Select(e => e.OpId).ToHashSet(StringComparer.Ordinal);
        return opIds.All(known.Contains);
    }
}

public sealed partial class TbasSessionSender
{
    /// <summary>True when some run of the owner holds an unacknowledged op and is not blocked.</summary>
    public bool HasSendableOps(string ownerUid)
    {
        var blocked = store.UpdateBlocked(ownerUid, _ => false);
        return store.LoadOutboxes(ownerUid)
            .Any(box => box.Ops.Any(e => !e.Acknowledged) && !IsBlocked(blocked, box, box.RunId));
    }
}
