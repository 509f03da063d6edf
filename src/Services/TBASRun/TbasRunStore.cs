using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AFOQTTBASPrep.Services.TBASRun;

/// <summary>One app-data directory, reached through <see cref="TbasRunStore"/> instances. Two stores over the same root (the
/// submit taps, the sync pass, the startup rescue) share one lock; stores over different roots (tests) get separate locks.</summary>
public sealed class TbasRunStore : ITbasSenderStore
{
    /// <summary>
    /// These names are the on-disk layout, so renaming one leaves files already written unread.
    /// </summary>
    public const string RunsFolder = "FullTBASRuns";
    public const string SyncFolder = "FullTBASSync";
    public const string RunLegsFile = "run-legs.json";
    public const string BlockedFile = "blocked.json";
    public const string RemoteSessionsFile = "remote-sessions.json";
    public const string SentStartsFile = "sent-starts.json";
    /// <summary>
    /// The two pending markers are empty files; only their presence matters.
    /// </summary>
    public const string MembershipPendingFile = "run-legs.rebuilt";
    public const string RowScanPendingFile = "run-legs.rows-pending";
    public const string AttemptLogFile = "run-attempts.log";
    public const string UnrecordedLegsFolder = "unrecorded-legs";
    public const string LegacyFolder = "FullTBASLegacy";

    private const string UuidPattern = "[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}";

    /// <summary>The lock shared by every store over this root.</summary>
    private readonly object gate;

    private static readonly ConcurrentDictionary<string, object> Gates = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by full path, so "data" and "./data" resolve to one lock. The lock object lives for
    /// the rest of the process.
    /// </summary>
    internal static object GateFor(string root) => Gates.GetOrAdd(Path.GetFullPath(root), _ => new object());

    /// <summary>Record file → the attempt ids found in it, keyed by its write time and length so an unchanged file
    /// is not read again.</summary>
    private readonly Dictionary<string, (DateTime Modified, long Length, HashSet<string> AttemptIds)> recordIdCache = new(StringComparer.Ordinal);

    public TbasRunStore(string root)
    {
        Root = root;
        // Every store over this root shares this lock. Monitor lets nested calls on the same
        // thread re-enter it.
        gate = GateFor(root);
    }

    /// <summary>The sync directory's own state files, which are never outboxes.</summary>
    private static bool IsSyncSideFile(string name) => name == RunLegsFile || name == BlockedFile
        || name == RemoteSessionsFile || name == SentStartsFile;

    public string Root { get; }

    public event Action<string>? Log;

    /// <summary>
    /// This allows 1 to 128 letters, digits, underscores or hyphens, so such an id holds no path
    /// separator or "..".
    /// </summary>
    private static readonly Regex SafeOwner = new("^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant);

    /// <summary>A folder name for one owner.  A safe owner id is used as is; anything else is hashed, so a
    /// client-supplied value can never escape or clobber another account's directory.</summary>
    public static string OwnerFolderName(string ownerUid) => SafeOwner.IsMatch(ownerUid)
        ? ownerUid
        : "u_" + TbasCanonicalJson.Sha256Hex(ownerUid)[..32];

    public string RunsDir(string ownerUid) => Path.Combine(Root, RunsFolder, OwnerFolderName(ownerUid));
    public string SyncDir(string ownerUid) => Path.Combine(Root, SyncFolder, OwnerFolderName(ownerUid));
    public string RecordPath(string ownerUid, string runId) => Path.Combine(RunsDir(ownerUid), runId + ".json");
    public string OutboxPath(string ownerUid, string runId) => Path.Combine(SyncDir(ownerUid), runId + ".json");
    public string RunLegsPath(string ownerUid) => Path.Combine(SyncDir(ownerUid), RunLegsFile);

    /// <summary>Runs <paramref name="work"/> under the one process-wide store lock.  Every store instance on this root —
    /// the submit taps, the sync pass, the startup rescue — shares it, so the hot and background path cannot interleave.</summary>
    public T Locked<T>(Func<T> work) { lock (gate) { return work(); } }
    public void Locked(Action work) { lock (gate) { work(); } }

    /// <summary>A store read or write that failed in a way the sender backs off from.</summary>
    public sealed class TbasDataException(string message) : Exception(message);

    /// <summary>Per owner, for this process: the op ids last sent, the highest client class and the version the server
    /// reported.</summary>
    private readonly Dictionary<string, (List<string> Intended, int ClientClass, string? Reported)> sendState = new(StringComparer.Ordinal);

    public IReadOnlyList<string> IntendOps(string ownerUid, IEnumerable<string> opIds)
    {
        lock (gate)
        {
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
            sendState[ownerUid] = (state.Intended ?? new List<string>(), Math.Max(state.ClientClass, clientClass), state.Reported);
        }
    }

    public void MarkReportedVersion(string ownerUid, string version)
    {
        lock (gate)
        {
            var state = sendState.GetValueOrDefault(ownerUid);
            sendState[ownerUid] = (state.Intended ?? new List<string>(), state.ClientClass, version);
        }
    }

    public void SaveRecord(TbasRunRecord record)
    {
        lock (gate)
        {
            var path = RecordPath(record.OwnerUid, record.RunId);
            // Stale-save guard: refuses any save that would move the revision backwards.
            if (File.Exists(path))
            {
                var onDisk = ReadRevisionQuietly(path);
                // An unreadable or missing revision on disk does not block the save, and an equal
                // revision overwrites. With 5 on disk, revision 4 throws while 5 or 6 writes.
                if (onDisk is int disk && record.MirroredRevision < disk)
                    throw new TbasStaleRecordException($"stale run record {record.RunId}: revision {record.MirroredRevision} under {disk} on disk");
            }
            WriteCanonical(path, record.ToJson());
        }
    }

    private static int? ReadRevisionQuietly(string path)
    {
        try
        {
            // A missing field, a non-integer value or a parse failure all come back as null.
            return JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))?["mirroredRevision"]?.GetValue<int>();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The record, or null when it is absent or cannot be read.</summary>
    public TbasRunRecord? LoadRecord(string ownerUid, string runId)
    {
        lock (gate)
        {
            var path = RecordPath(ownerUid, runId);
            return File.Exists(path) ? ReadRecord(path, ownerUid) : null;
        }
    }

    public List<TbasRunRecord> LoadRecords(string ownerUid) => LoadRecords(ownerUid, out _);

    /// <summary>Every record plus whether the directory listing was trustworthy.  An unreadable or <c>.bad</c> file
    /// sets the flag false, so a caller that intends to delete "records absent from the server" can refuse to act on
    /// a partial view.</summary>
    public List<TbasRunRecord> LoadRecords(string ownerUid, out bool allReadable)
    {
        lock (gate)
        {
            allReadable = true;
            var dir = RunsDir(ownerUid);
            var records = new List<TbasRunRecord>();
            if (!Directory.Exists(dir))
                return records;
            foreach (var path in Directory.GetFiles(dir, "*.json"))
            {
                var record = ReadRecord(path, ownerUid);
                if (record != null)
                    records.Add(record);
                else
                    allReadable = false;
            }
            // A set-aside .bad record is invisible to *.json, so its run id is missing from the listing entirely.
            if (Directory.GetFiles(dir, "*.bad").Length > 0)
                allReadable = false;
            return records;
        }
    }

    /// <summary>Completed legs with a payload and an attempt id whose run outbox holds no component operation for them.</summary>
    public List<(string RunId, int LegIndex, string AttemptId)> MissingComponents(string ownerUid, out bool allReadable)
    {
        lock (gate)
        {
            var missing = new List<(string, int, string)>();
            foreach (var record in LoadRecords(ownerUid, out allReadable))
            {
                if (record.Origin == "legacy")
                    continue;
                var logged = record.Legs.Where(l => l.IsCompleted && l.Payload != null && !string.IsNullOrEmpty(l.AttemptId)).ToList();
                if (logged.Count == 0)
                    continue;
                var outbox = ReadOutbox(OutboxPath(ownerUid, record.RunId), ownerUid, out var unreadableOutbox);
                if (unreadableOutbox)
                    allReadable = false; // markers may live in an outbox we could not read just now
                foreach (var leg in logged)
                {
                    // An absent outbox holds no markers, so every logged leg of that run is
                    // reported missing.
                    var hasMarker = outbox?.Ops.Any(e => e.OpName == "component"
                        && TbasRunContract.SameId(e.Op["attemptId"]?.GetValue<string>(), leg.AttemptId)) ?? false;
                    if (!hasMarker)
                        missing.Add((record.RunId, leg.Index, leg.AttemptId!));
                }
            }
            return missing;
        }
    }

    /// <summary>True when an abandoned record may be recreated and begun again: without an outbox only when nothing was
    /// ever mirrored, otherwise its abandon operation must be present, unacknowledged and not possibly sent already.</summary>
    public bool IsRevivableAbandon(TbasRunRecord record)
    {
        // This is checked before taking the lock, since it reads only the record in hand.
        if (record.State != "abandoned" || record.Origin == "legacy")
            return false;
        lock (gate)
        {
            var path = OutboxPath(record.OwnerUid, record.RunId);
            var box = ReadOutbox(path, record.OwnerUid, out var unreadable);
            // A busy or damaged outbox throws instead of answering false, so "cannot tell" is
            // never read as "not revivable".
            if (unreadable)
                throw new IOException("outbox " + record.RunId + " cannot be read now");
            if (box == null)
                return record.MirroredRevision == 0; // nothing ever reached this device's sync path
            var abandon = box.Ops.FirstOrDefault(e => e.OpName == "abandon");
            // Only the first abandon operation counts. It must be unacknowledged and carry no
            // maybe-sent marker.
            return abandon != null && !abandon.Acknowledged && !ReadSentStarts(record.OwnerUid).Contains(abandon.OpId);
        }
    }

    public List<(string RunId, string LegId)> UnrecordedSavedRows(string ownerUid, Func<string, bool> rowSaved)
    {
        lock (gate)
        {
            var found = new List<(string, string)>();
            foreach (var record in LoadRecords(ownerUid))
            {
                if (record.Origin == "legacy" || record.State == "completed")
                    continue;
                // A record is skipped once every leg is complete, even while its state is not yet
                // "completed".
                if (record.Legs.All(leg => leg.IsCompleted))
                    continue;
                var named = record.Legs
                    .Where(leg => !string.IsNullOrEmpty(leg.AttemptId))
                    .Select(leg => leg.AttemptId!).ToList();
                var candidates = record.Legs
                    .Where(leg => !leg.IsCompleted && !string.IsNullOrEmpty(leg.AttemptId))
                    .Select(leg => leg.AttemptId!)
                    .Concat(AttemptsOfRun(ownerUid, record.RunId)
                        .Where(t => t.Kind == null || !record.Legs[(int)t.Kind.Value].IsCompleted)
                        .Select(t => t.Id)
                        .Where(id => !named.Any(n => TbasRunContract.SameId(n, id))))
                    .Where(id => !TbasRunContract.SameId(id, record.RunId))
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                foreach (var legId in candidates)
                    if (rowSaved(legId))
                        found.Add((record.RunId, legId.ToUpperInvariant()));
            }
            return found;
        }
    }

    private TbasRunRecord ReadRecordOrThrowLocked(string path, string ownerUid)
    {
        var record = ReadRecord(path, ownerUid, out var locked);
        if (locked)
            throw new IOException("could not read " + Path.GetFileName(path) + " now");
        // This is null when the file was damaged and set aside. Only a file still in place that
        // could not be read throws.
        return record!;
    }

    private TbasRunRecord? ReadRecord(string path, string ownerUid) => ReadRecord(path, ownerUid, out _);

    private TbasRunRecord? ReadRecord(string path, string ownerUid, out bool locked)
    {
        locked = false;
        try
        {
            var record = TbasRunRecord.FromJson(JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))!.AsObject());
            // A record whose owner or file name disagrees, compared ordinally and
            // case-sensitively, is treated as damage and set aside, not returned.
            if (!string.Equals(record.OwnerUid, ownerUid, StringComparison.Ordinal) ||
                !string.Equals(Path.GetFileNameWithoutExtension(path), record.RunId, StringComparison.Ordinal))
                throw new FormatException("record owner or name mismatch");
            // The JSON's own update time is replaced by the file's write time, so it reflects the
            // last save on this device.
            record.UpdatedAtUtc = File.GetLastWriteTimeUtc(path);
            return record;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The file counts as busy only when it is still there. A file that vanished between
            // listing and reading reports not busy.
            locked = File.Exists(path);
            // Transient read problems leave the file untouched: the next attempt (or a reboot) will read it fine,
            // and moving it out of place would hide a recoverable run behind the "damaged" path.
            Log?.Invoke("could not read " + Path.GetFileName(path) + ": " + e.Message);
            return null;
        }
        catch (Exception e)
        {
            if (!Quarantine(path, e))
                locked = File.Exists(path); // a file still at path could not be set aside
            return null;
        }
    }

    // --- The run-leg list: which saved-screening ids belong to a FULL TBAS run, beyond the one carried by
    // the run's own record/outbox.  Kept in its own small file and rebuilt locally whenever a file says a
    // run exists while the list itself is missing or cannot be read.

    public Dictionary<string, List<string>> LoadRunLegs(string ownerUid)
    {
        lock (gate) { return ReadRunLegs(ownerUid); }
    }

    /// <summary>Makes the run-legs list exist before anything else is written under this owner.  Cheap when the file
    /// is already there; rebuilds once when it is not.</summary>
    public void EnsureRunLegsList(string ownerUid)
    {
        lock (gate)
        {
            // An existing list, even a damaged one, is left for the next ReadRunLegs to judge.
            if (File.Exists(RunLegsPath(ownerUid)))
                return;
            var rebuilt = ReadRunLegs(ownerUid);
            // ReadRunLegs writes the list itself when it rebuilds. Otherwise an empty list is
            // written here so the file exists.
            if (!File.Exists(RunLegsPath(ownerUid)))
                WriteRunLegs(ownerUid, rebuilt);
        }
    }

    public void AddRunLeg(string ownerUid, string runId, string attemptId, TbasRunLegKind? kind = null)
    {
        lock (gate)
        {
            var runs = ReadRunLegs(ownerUid);
            if (!runs.TryGetValue(runId, out var ids))
                runs[runId] = ids = new List<string>();
            // The attempt log gets a line only for a newly added id, so adding the same id again
            // does not grow it.
            if (!ids.Any(id => TbasRunContract.SameId(id, attemptId)))
            {
                ids.Add(attemptId.ToUpperInvariant());
                // The log line goes out before the list is written. A failed append is only logged
                // and never stops the add.
                AppendAttemptLog(ownerUid, runId, attemptId, kind);
            }
            // The list is written even when nothing changed, which also creates a missing list.
            WriteRunLegs(ownerUid, runs);
        }
    }

    private void AppendAttemptLog(string ownerUid, string runId, string attemptId, TbasRunLegKind? kind)
    {
        try
        {
            Directory.CreateDirectory(SyncDir(ownerUid));
            // There is one line per id: "runId ATTEMPTID", plus the kind's index when known, e.g.
            // "<run> <ATTEMPT> 2".
            var line = runId + " " + attemptId.ToUpperInvariant() + (kind is { } k ? " " + ((int)k).ToString(CultureInfo.InvariantCulture) : string.Empty);
            // The text is UTF-8 without a byte-order mark, with "\n" endings, and is appended so
            // earlier lines are not rewritten here.
            File.AppendAllText(Path.Combine(SyncDir(ownerUid), AttemptLogFile), line + "\n", new UTF8Encoding(false));
        }
        catch (Exception e)
        {
            Log?.Invoke("attempt log not written: " + e.Message);
        }
    }

    /// <summary>Every line of the attempt log: run id, attempt id and, where one was logged, the leg's kind.</summary>
    private List<(string RunId, string AttemptId, TbasRunLegKind? Kind)> ReadAttemptLogWithKinds(string ownerUid)
    {
        var legs = new List<(string, string, TbasRunLegKind?)>();
        var path = AttemptLogPath(ownerUid);
        if (!File.Exists(path))
            return legs;
        foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only lines of two or three fields whose second field is a UUID are used. The run id
            // field is not checked.
            if (parts.Length is < 2 or > 3 || !TbasRunContract.IsUpperUuid(parts[1].ToUpperInvariant()))
                continue;
            TbasRunLegKind? kind = null;
            if (parts.Length == 3)
            {
                // A signed or non-ASCII-digit number is not a kind.
                if (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                    continue;
                // A third field that is not a known kind index drops the whole line, not just the
                // kind.
                if (TbasRunContract.KindFromIndex(number) is not { } resolved)
                    continue;
                kind = resolved;
            }
            legs.Add((parts[0], parts[1].ToUpperInvariant(), kind));
        }
        return legs;
    }

    private List<(string RunId, string AttemptId)> ReadAttemptLog(string ownerUid)
        => ReadAttemptLogWithKinds(ownerUid).Select(e => (e.RunId, e.AttemptId)).ToList();

    /// <summary>Every attempt id this device logged for a run.</summary>
    public List<string> AttemptIdsOfRun(string ownerUid, string runId)
        => AttemptsOfRun(ownerUid, runId).Select(a => a.Id).ToList();

    /// <summary>Every attempt this device logged for a run WITH its slot, where the log remembered one.</summary>
    public List<(string Id, TbasRunLegKind? Kind)> AttemptsOfRun(string ownerUid, string runId)
    {
        lock (gate)
        {
            var ids = new List<(string, TbasRunLegKind?)>();
            foreach (var (logRunId, id, kind) in ReadAttemptLogWithKinds(ownerUid))
                if (string.Equals(logRunId, runId, StringComparison.OrdinalIgnoreCase))
                    MergeAttempt(id, kind);
            if (ReadRunLegs(ownerUid).TryGetValue(runId, out var named))
                foreach (var id in named)
                    MergeAttempt(id, null);
            return ids;

            // The first source to name an id fixes its place. A later kind fills a missing one but
            // never replaces a known one, so log kinds, read first, win.
            void MergeAttempt(string id, TbasRunLegKind? kind)
            {
                var index = ids.FindIndex(x => TbasRunContract.SameId(x.Item1, id));
                if (index < 0)
                    ids.Add((id.ToUpperInvariant(), kind));
                else if (ids[index].Item2 == null && kind != null)
                    ids[index] = (ids[index].Item1, kind);
            }
        }
    }

    /// <summary>Stops remembering reservations that now have durable recorded rows: drops the ids from the run-legs
    /// list and the attempt log, and removes both files once nothing is left and no rebuild is pending.</summary>
    public void ForgetRecordedReservations(string ownerUid, string runId, IEnumerable<string> recordIds)
    {
        lock (gate)
        {
            var named = recordIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
            // With nothing to forget and no list, no file is touched. An empty id set with a list
            // present still runs and may remove both files.
            if (named.Count == 0 && !File.Exists(RunLegsPath(ownerUid)))
                return;
            var runs = ReadRunLegs(ownerUid);
            if (runs.TryGetValue(runId, out var ids))
            {
                ids.RemoveAll(id => named.Any(n => TbasRunContract.SameId(n, id)));
                if (ids.Count == 0)
                    runs.Remove(runId);
            }
            var attemptLog = AttemptLogPath(ownerUid);
            var lines = File.Exists(attemptLog) ? File.ReadAllLines(attemptLog, Encoding.UTF8).ToList() : new List<string>();
            var keptLines = lines.Where(line =>
            {
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than two fields are kept as they are.
                return parts.Length < 2
                    || !string.Equals(parts[0], runId, StringComparison.OrdinalIgnoreCase)
                    || !named.Any(n => TbasRunContract.SameId(n, parts[1]));
            }).ToList();
            // Both files are removed only when no rebuild is pending. While one is, the empty list
            // stays, because a missing list with the marker present would be rebuilt from local
            // files again.
            if (runs.Count == 0 && keptLines.Count == 0 && !IsPendingLocked(ownerUid))
            {
                if (File.Exists(attemptLog))
                    File.Delete(attemptLog);
                if (File.Exists(RunLegsPath(ownerUid)))
                    File.Delete(RunLegsPath(ownerUid));
                return;
            }
            WriteRunLegs(ownerUid, runs);
            // The log is rewritten only when a line was dropped, while the list is always written.
            if (keptLines.Count != lines.Count)
                WriteAttemptLog(ownerUid, keptLines);
        }
    }

    /// <summary>Rewrites an attempt log with the given lines.  A failed write must fail loudly: a caller's
    /// success path runs only after this returns.</summary>
    private void WriteAttemptLog(string ownerUid, List<string> lines)
    {
        var path = AttemptLogPath(ownerUid);
        // The same WriteFault test seam as WriteCanonical applies here.
        if (WriteFault?.Invoke(path) ?? false)
            throw new IOException("injected write fault: " + Path.GetFileName(path));
        var tmp = Path.Combine(SyncDir(ownerUid), "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(tmp, string.Concat(lines.Select(l => l + "\n")), new UTF8Encoding(false));
        try
        {
            if (File.Exists(path))
                File.Replace(tmp, path, null, ignoreMetadataErrors: true);
            else
                File.Move(tmp, path);
        }
        finally
        {
            if (File.Exists(tmp))
                File.Delete(tmp);
        }
    }

    public void RemoveRunLeg(string ownerUid, string runId, string attemptId)
    {
        lock (gate)
        {
            var runs = ReadRunLegs(ownerUid);
            if (!runs.TryGetValue(runId, out var ids))
                return;
            ids.RemoveAll(id => TbasRunContract.SameId(id, attemptId));
            if (ids.Count == 0)
                runs.Remove(runId);
            WriteRunLegs(ownerUid, runs);
        }
    }

    public bool IsRunLeg(string ownerUid, string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return false;
        lock (gate)
        {
            // ReadRunLegs comes first because it may rebuild the list and create the pending
            // marker that the next check reads.
            var runs = ReadRunLegs(ownerUid); // throws when the list cannot be trusted
            if (IsPendingLocked(ownerUid))
                throw new TbasMembershipUnavailableException("run-legs list rebuilt locally; waiting for a session pull");
            // A leg counts when the list, any record or set-aside record, or any quarantined
            // unrecorded leg names it.
            return runs.Values.Any(ids => ids.Any(x => TbasRunContract.SameId(x, id)))
                || RecordAttemptIds(RunsDir(ownerUid)).Contains(id)
                || QuarantinedUnrecordedIds(SyncDir(ownerUid)).Contains(id);
        }
    }

    /// <summary>
    /// Reads every .bad copy in the owner's unrecorded-legs folder. A busy file throws.
    /// </summary>
    private static HashSet<string> QuarantinedUnrecordedIds(string syncDir)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var quarantine = Path.Combine(syncDir, UnrecordedLegsFolder);
        if (!Directory.Exists(quarantine))
            return ids;
        foreach (var bad in Directory.GetFiles(quarantine, "*.bad"))
        {
            var name = Path.GetFileName(bad);
            var found = AttemptIdsInText(File.ReadAllText(bad, Encoding.UTF8), name);
            // AttemptIdsInText drops a file name's leading id as a run id, but an unrecorded leg
            // is named by its own attempt id, so that id is put back here.
            var readId = UuidText.Match(name);
            if (readId.Success)
                found.Add(readId.Value.ToUpperInvariant());
            // A set-aside leg that names no id cannot be ruled out, so the whole membership answer
            // is withheld.
            if (found.Count == 0)
                throw new TbasMembershipUnavailableException(
                    "a quarantined unrecorded leg (" + name + ") names no attempt id");
            ids.UnionWith(found);
        }
        return ids;
    }

    /// <summary>The attempt ids named by the run records (.json or set-aside .bad) in one runs directory.  A file is
    /// read again only when its write time or length has changed since the cached entry.</summary>
    private HashSet<string> RecordAttemptIds(string runsDir)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(runsDir))
            return ids;
        foreach (var path in Directory.GetFiles(runsDir))
        {
            var name = Path.GetFileName(path);
            // Dot-prefixed temp files and anything but .json or .bad are skipped. Set-aside .bad
            // records still count.
            if (name.StartsWith('.') || (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                && !name.EndsWith(".bad", StringComparison.OrdinalIgnoreCase)))
                continue;
            var info = new FileInfo(path);
            // Cache entries belong to this store instance and are keyed by full path. A change in
            // write time or length forces a re-read.
            if (!recordIdCache.TryGetValue(path, out var cached) || cached.Modified != info.LastWriteTimeUtc
                || cached.Length != info.Length)
            {
                cached = (info.LastWriteTimeUtc, info.Length, AttemptIdsInText(File.ReadAllText(path, Encoding.UTF8), name));
                recordIdCache[path] = cached;
            }
            ids.UnionWith(cached.AttemptIds);
        }
        return ids;
    }

    /// <summary>True when a DIFFERENT local owner's run records or run-leg list name this id.</summary>
    public bool IsRunLegOfOtherOwner(string currentOwnerUid, string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return false;
        lock (gate)
            return OtherOwnersRunLegIds(currentOwnerUid).Contains(id);
    }

    /// <summary>Run-leg ids of sibling owners on this device.  Fail-closed: a sibling list that is pending, missing while
    /// run evidence exists, unreadable or damaged throws instead of answering.</summary>
    private HashSet<string> OtherOwnersRunLegIds(string? currentOwnerUid)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With no current owner, every owner's folder counts as "other".
        var currentFolder = string.IsNullOrWhiteSpace(currentOwnerUid) ? null : OwnerFolderName(currentOwnerUid);
        var runsRoot = Path.Combine(Root, RunsFolder);
        if (Directory.Exists(runsRoot))
            foreach (var dir in Directory.GetDirectories(runsRoot))
                if (currentFolder == null || !string.Equals(Path.GetFileName(dir), currentFolder, StringComparison.Ordinal))
                    ids.UnionWith(RecordAttemptIds(dir));
        var syncRoot = Path.Combine(Root, SyncFolder);
        if (!Directory.Exists(syncRoot))
            return ids;
        foreach (var dir in Directory.GetDirectories(syncRoot))
        {
            var folder = Path.GetFileName(dir);
            if (currentFolder != null && string.Equals(folder, currentFolder, StringComparison.Ordinal))
                continue;
            // These ids are added before the pending check, but any later throw discards the whole
            // set.
            ids.UnionWith(QuarantinedUnrecordedIds(dir)); // damaged copies still carry their own attempt ids
            if (File.Exists(Path.Combine(dir, MembershipPendingFile)) || File.Exists(Path.Combine(dir, RowScanPendingFile)))
                throw new TbasMembershipUnavailableException(
                    "the run-legs list of another account (" + folder + ") waits for its rebuild");
            var file = Path.Combine(dir, RunLegsFile);
            if (!File.Exists(file))
            {
                // An owner with no list and no local evidence simply has no run legs.
                if (NamesRunLegsWithoutList(dir))
                    throw new TbasMembershipUnavailableException(
                        "the run-legs list of another account (" + folder + ") is missing");
                continue;
            }
            JsonObject? runs;
            try
            {
                // Another owner's files are only read here, never set aside. Damage anywhere in
                // them throws TbasMembershipUnavailableException instead.
                runs = JsonNode.Parse(File.ReadAllText(file, Encoding.UTF8))!["runs"]!.AsObject();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log?.Invoke("another owner's run-legs list is unreadable, holding uploads: " + e.Message);
                throw new TbasMembershipUnavailableException("the run-legs list of another account (" + folder + ") is unreadable");
            }
            foreach (var entry in runs)
            {
                // Every value must be an array of strings. One bad element withholds the whole
                // answer.
                if (entry.Value is not JsonArray array)
                    throw new TbasMembershipUnavailableException("the run-legs list of another account (" + folder + ") is damaged");
                foreach (var item in array)
                {
                    if (item is not JsonValue value || !value.TryGetValue<string>(out var text))
                        throw new TbasMembershipUnavailableException("the run-legs list of another account (" + folder + ") is damaged");
                    ids.Add(text);
                }
            }
        }
        return ids;
    }

    /// <summary>Membership as the run scanner reads it — ONE snapshot including the rebuild barrier, judged under the
    /// same gate the union is read under.  Throws while unreadable.</summary>
    public HashSet<string> RunLegFilterIds(string? ownerUid)
    {
        lock (gate)
        {
            // Without an owner, the union covers every owner's folder, each under the same
            // fail-closed checks.
            if (string.IsNullOrWhiteSpace(ownerUid))
                return OtherOwnersRunLegIds(null);
            var current = ReadRunLegs(ownerUid);
            if (IsPendingLocked(ownerUid))
                throw new TbasMembershipUnavailableException("run-legs list rebuilt locally; waiting for a session pull");
            // Other owners come first, then this owner's list, records and quarantined legs.
            var ids = OtherOwnersRunLegIds(ownerUid);
            foreach (var runIds in current.Values)
                foreach (var id in runIds)
                    ids.Add(id);
            ids.UnionWith(RecordAttemptIds(RunsDir(ownerUid)));
            ids.UnionWith(QuarantinedUnrecordedIds(SyncDir(ownerUid)));
            return ids;
        }
    }

    /// <summary>True while the run-legs list was rebuilt locally and has not yet been confirmed by a server session
    /// pull (or a pending saved-row scan).</summary>
    public bool IsMembershipPending(string ownerUid)
    {
        lock (gate)
        {
            ReadRunLegs(ownerUid); // may rebuild and mark pending
            return IsPendingLocked(ownerUid);
        }
    }

    /// <summary>
    /// Either marker holds membership: a local rebuild waits for ConfirmMembership, and a row scan
    /// waits for ReconcileSavedRows.
    /// </summary>
    private bool IsPendingLocked(string ownerUid)
        => File.Exists(MembershipPendingPath(ownerUid)) || File.Exists(RowScanPendingPath(ownerUid));

    /// <summary>When set, a local rebuild of the run-legs list also marks a saved-row scan as pending.</summary>
    public bool RequireSavedRowScan { get; set; }

    public bool IsRowScanPending(string ownerUid)
    {
        lock (gate)
        {
            ReadRunLegs(ownerUid);
            return File.Exists(RowScanPendingPath(ownerUid));
        }
    }

    /// <summary>
    /// Scans raw text instead of parsing JSON, so damaged, truncated or set-aside files still give
    /// up their ids. Every id comes back upper-case.
    /// </summary>
    internal static HashSet<string> AttemptIdsInText(string text, string fileName)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in AttemptFieldText.Matches(text))
            ids.Add(match.Groups[1].Value.ToUpperInvariant());
        foreach (Match match in AttemptLogLineText.Matches(text))
            ids.Add(match.Groups[2].Value.ToUpperInvariant());
        // Run-leg lists keep attempt ids as BARE array elements.
        if (fileName.StartsWith(RunLegsFile, StringComparison.OrdinalIgnoreCase))
            foreach (Match array in ArrayText.Matches(text))
                foreach (Match ident in UuidText.Matches(array.Groups[1].Value))
                    ids.Add(ident.Value.ToUpperInvariant());
        // Run ids, map keys and a file name's leading id are never attempt ids.
        var runIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in RunFieldText.Matches(text))
            runIds.Add(match.Groups[1].Value);
        foreach (Match match in AttemptLogLineText.Matches(text))
            runIds.Add(match.Groups[1].Value);
        foreach (Match match in MapKeyText.Matches(text))
            runIds.Add(match.Groups[1].Value);
        // Only an id at the very start of the name counts, so a record "R.json" or "R.json.bad"
        // keeps its own run id R out of the attempt ids.
        var earlyId = UuidText.Match(fileName);
        if (earlyId.Success && earlyId.Index == 0)
            runIds.Add(earlyId.Value);
        // An id seen both as an attempt and as a run field, a log line's first field or a map key
        // is dropped, so a run id written into an attemptId field never passes as an attempt.
        ids.ExceptWith(runIds);
        return ids;
    }

    private static readonly Regex UuidText = new(UuidPattern, RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "attemptId", any letter-prefixed "...AttemptId" field, testUUID and sessionUUID. The
    /// value must be a quoted UUID in either letter case.
    /// </summary>
    private static readonly Regex AttemptFieldText = new(
        "\"(?:[A-Za-z]*[Aa]ttemptId|testUUID|sessionUUID)\"\\s*:\\s*\"([0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})\"",
        RegexOptions.CultureInvariant);
    private static readonly Regex RunFieldText = new(
        "\"(?:runId|sessionId|fullRunId)\"\\s*:\\s*\"([0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})\"",
        RegexOptions.CultureInvariant);
    private static readonly Regex AttemptLogLineText = new(
        "^([0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})[ \\t]+([0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})",
        RegexOptions.Multiline | RegexOptions.CultureInvariant);
    private static readonly Regex MapKeyText = new(
        "\"([0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12})\"\\s*:",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Without Multiline, $ is the end of the text, so an array cut off by a truncated write still
    /// yields the ids written before the cut.
    /// </summary>
    private static readonly Regex ArrayText = new("\\[([^\\[\\]]*)(?:\\]|$)", RegexOptions.CultureInvariant);

    /// <summary>Adopts saved rows that the owner's local files name as attempt ids but the run-legs list does not,
    /// filing them under "unknown", then clears the pending saved-row scan.  Malformed identifiers are ignored.
    /// Returns how many ids were newly adopted.</summary>
    public int ReconcileSavedRows(string ownerUid, IEnumerable<string> savedRowIds)
    {
        lock (gate)
        {
            var runs = ReadRunLegs(ownerUid);
            var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only the top level of each directory is scanned, including .bad copies and the
            // attempt log. The unrecorded-legs folder itself is not read.
            var roots = new[] { RunsDir(ownerUid), SyncDir(ownerUid) };
            for (var root = 0; root < roots.Length; root++)
            {
                var dir = roots[root];
                if (!Directory.Exists(dir))
                    continue;
                foreach (var path in Directory.GetFiles(dir))
                    named.UnionWith(AttemptIdsInText(File.ReadAllText(path, Encoding.UTF8), Path.GetFileName(path)));
            }
            var adopted = 0;
            foreach (var saved in savedRowIds)
            {
                // Anything Guid.TryParse accepts is normalized to the upper-case hyphenated form.
                // Other strings are skipped.
                if (!Guid.TryParse(saved, out var parsed))
                    continue;
                var id = parsed.ToString("D").ToUpperInvariant();
                // An id is adopted only when a local file names it and no run, "unknown" included,
                // lists it yet, so the same id is never adopted twice.
                if (!named.Contains(id)
                    || runs.Values.Any(ids => ids.Any(x => TbasRunContract.SameId(x, id))))
                    continue;
                // A saved row does not say which run it came from, so adopted ids share the
                // "unknown" bucket.
                if (!runs.TryGetValue("unknown", out var list))
                    runs["unknown"] = list = new List<string>();
                list.Add(id);
                adopted++;
            }
            if (adopted > 0)
            {
                WriteRunLegs(ownerUid, runs);
                Log?.Invoke($"saved-row scan listed {adopted} run rows the rebuilt list did not name");
            }
            // The row-scan marker is cleared even when nothing was adopted, but only after the
            // list write. The membership marker waits for ConfirmMembership.
            var pending = RowScanPendingPath(ownerUid);
            if (File.Exists(pending))
                File.Delete(pending);
            return adopted;
        }
    }

    /// <summary>Clears the local-rebuild marker once the owner's own session pull has succeeded.</summary>
    public void ConfirmMembership(string ownerUid)
    {
        lock (gate)
        {
            // Only the membership marker is cleared. A pending row scan still keeps membership
            // pending.
            var path = MembershipPendingPath(ownerUid);
            if (File.Exists(path))
            {
                File.Delete(path);
                Log?.Invoke("run-legs membership confirmed by a session pull");
            }
        }
    }

    private string MembershipPendingPath(string ownerUid) => Path.Combine(SyncDir(ownerUid), MembershipPendingFile);
    private string RowScanPendingPath(string ownerUid) => Path.Combine(SyncDir(ownerUid), RowScanPendingFile);

    private string AttemptLogPath(string ownerUid) => Path.Combine(SyncDir(ownerUid), AttemptLogFile);

    /// <summary>The run-leg list of this owner.  A missing list is rebuilt (and marked pending) when a rebuild is
    /// already pending or local files name run legs; a damaged list is set aside and rebuilt.</summary>
    private Dictionary<string, List<string>> ReadRunLegs(string ownerUid)
    {
        var path = RunLegsPath(ownerUid);
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (!File.Exists(path))
        {
            // The membership marker alone forces a rebuild, which covers a rebuild whose list
            // write never landed. A row-scan marker alone does not. With no marker and no
            // evidence, an empty map is returned and nothing is written.
            if (File.Exists(MembershipPendingPath(ownerUid)) || NamesRunLegsWithoutList(SyncDir(ownerUid)))
                return RebuildAndMarkPending(ownerUid);
            return result;
        }

        try
        {
            var node = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))!.AsObject();
            // The version must be exactly 1 and the owner must match exactly. Anything else counts
            // as damage, which leads to quarantine and rebuild.
            if (node["version"]!.GetValue<int>() != 1 || node["ownerUid"]!.GetValue<string>() != ownerUid)
                throw new FormatException("run-legs header");
            foreach (var entry in node["runs"]!.AsObject())
                result[entry.Key] = entry.Value!.AsArray().Select(v => v!.GetValue<string>()).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw; // transient: never quarantine a file that may read fine on the next try
        }
        catch (Exception e)
        {
            // The damaged list must be moved aside before the rebuild writes a fresh file at the
            // same path. If the move fails, this throws and the damaged file stays.
            QuarantineOrThrow(path, e);
            result = RebuildAndMarkPending(ownerUid);
        }
        return result;
    }

    /// <summary>True when the sync directory names run legs while the list file is absent: an attempt log, a kept or
    /// quarantined unrecorded leg, a set-aside <c>.bad</c> file, or a JSON file (other than the side files) that carries
    /// an <c>"attemptId"</c>.</summary>
    private static bool NamesRunLegsWithoutList(string syncDir)
    {
        if (!Directory.Exists(syncDir))
            return false;
        // The attempt log alone is evidence, even if every line in it is malformed.
        if (File.Exists(Path.Combine(syncDir, AttemptLogFile)))
            return true;
        var unrecorded = Path.Combine(syncDir, UnrecordedLegsFolder);
        if (Directory.Exists(unrecorded)
            && (Directory.GetFiles(unrecorded, "*.json").Length > 0 || Directory.GetFiles(unrecorded, "*.bad").Length > 0))
            return true;
        foreach (var path in Directory.GetFiles(syncDir))
        {
            var name = Path.GetFileName(path);
            if (name.StartsWith('.'))
                continue;
            // Any set-aside file counts, including a .bad copy of blocked.json or
            // sent-starts.json.
            if (name.EndsWith(".bad", StringComparison.OrdinalIgnoreCase))
                return true;
            // remote-sessions.json is not skipped, so cached server markers carrying "attemptId"
            // also count as evidence.
            if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || name == RunLegsFile || name == BlockedFile || name == SentStartsFile)
                continue;
            if (File.ReadAllText(path, Encoding.UTF8).Contains("\"attemptId\"", StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private Dictionary<string, List<string>> RebuildAndMarkPending(string ownerUid)
    {
        // The markers are written before the rebuild and its write. If either fails, the marker
        // stays while the list is absent, and the next ReadRunLegs rebuilds again.
        Directory.CreateDirectory(SyncDir(ownerUid));
        File.WriteAllText(MembershipPendingPath(ownerUid), string.Empty);
        if (RequireSavedRowScan)
            File.WriteAllText(RowScanPendingPath(ownerUid), string.Empty);
        var rebuilt = RebuildRunLegs(ownerUid);
        WriteRunLegs(ownerUid, rebuilt);
        return rebuilt;
    }

    /// <summary>Reconstructs which run-leg ids this owner has from every local file that names one: run records,
    /// pending outboxes, the attempt log, the unrecorded legs and the cached server sessions.  A record or outbox that
    /// is present but cannot be read now fails the whole rebuild.</summary>
    private Dictionary<string, List<string>> RebuildRunLegs(string ownerUid)
    {
        var runs = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var runsDir = RunsDir(ownerUid);
        if (Directory.Exists(runsDir))
            foreach (var path in Directory.GetFiles(runsDir, "*.json"))
            {
                // A busy record fails the whole rebuild. A damaged one is set aside and
                // contributes nothing.
                var record = ReadRecordOrThrowLocked(path, ownerUid);
                if (record != null)
                    foreach (var leg in record.Legs)
                        AddRunLegId(record.RunId, leg.AttemptId);
            }
        var syncDir = SyncDir(ownerUid);
        if (Directory.Exists(syncDir))
            foreach (var path in Directory.GetFiles(syncDir, "*.json"))
            {
                if (IsSyncSideFile(Path.GetFileName(path)))
                    continue; // includes run-legs.json
                var box = ReadOutbox(path, ownerUid, out var unreadableOutbox);
                // Unreadable and still present means busy, which fails the rebuild. An outbox that
                // was set aside is skipped.
                if (unreadableOutbox && File.Exists(path))
                    throw new IOException("could not read " + Path.GetFileName(path) + " now");
                if (box != null)
                    foreach (var entry in box.Ops.Where(e => e.OpName == "component"))
                        AddRunLegId(box.RunId, entry.Op["attemptId"] is JsonValue value && value.TryGetValue<string>(out var id) ? id : null);
            }
        foreach (var (runId, attemptId) in ReadAttemptLog(ownerUid))
            AddRunLegId(runId, attemptId);
        // Passing false means a damaged unrecorded leg is set aside rather than failing the
        // rebuild. The lock is re-entered on the same thread.
        foreach (var (runId, _, attemptId, _) in LoadUnrecordedLegs(ownerUid, false))
            AddRunLegId(runId, attemptId);
        // Both components and conflicts markers count, filed under the session's run-id key.
        foreach (var entry in ReadRemote(ownerUid))
            if (entry.Value is JsonObject session)
                foreach (var key in new[] { "components", "conflicts" })
                    foreach (var marker in (session[key] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        AddRunLegId(entry.Key, marker["attemptId"] is JsonValue idValue && idValue.TryGetValue<string>(out var id) ? id : null);
        Log?.Invoke($"run-legs rebuilt from local files: {runs.Sum(r => r.Value.Count)} ids");
        return runs;

        void AddRunLegId(string runId, string? attemptId)
        {
            // Blank run ids, blank attempt ids and non-string attemptId values are ignored. Ids
            // are stored upper-case, once per run.
            if (string.IsNullOrWhiteSpace(runId) || string.IsNullOrWhiteSpace(attemptId))
                return;
            if (!runs.TryGetValue(runId, out var ids))
                runs[runId] = ids = new List<string>();
            if (!ids.Any(id => TbasRunContract.SameId(id, attemptId)))
                ids.Add(attemptId.ToUpperInvariant());
        }
    }

    /// <summary>
    /// An empty map is still written, so the file's presence records that the list exists.
    /// </summary>
    private void WriteRunLegs(string ownerUid, Dictionary<string, List<string>> runs)
    {
        var value = new JsonObject
        {
            ["version"] = 1,
            ["ownerUid"] = ownerUid,
            ["runs"] = new JsonObject(runs.Select(r => new KeyValuePair<string, JsonNode?>(
                r.Key, new JsonArray(r.Value.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()))))
        };
        WriteCanonical(RunLegsPath(ownerUid), value);
    }

    // --- Sending: outbox replication and the local blocked list ---

    public TbasOutbox? LoadOutbox(string ownerUid, string runId)
    {
        lock (gate)
            return ReadOutbox(OutboxPath(ownerUid, runId), ownerUid);
    }

    /// <summary>Like <see cref="LoadOutbox"/>, but an outbox that exists and cannot be read throws instead of
    /// returning null — null means "absent".</summary>
    public TbasOutbox LoadOutboxStrict(string ownerUid, string runId)
    {
        lock (gate)
        {
            var outbox = ReadOutbox(OutboxPath(ownerUid, runId), ownerUid, out var unreadable);
            if (unreadable)
                throw new IOException("outbox " + runId + " cannot be read now");
            // Null here means the outbox is absent.
            return outbox!;
        }
    }

    /// <summary>Replaces the whole outbox file atomically.  For read-modify-write edits prefer <see cref="UpdateOutbox"/>.</summary>
    public void SaveOutbox(TbasOutbox outbox)
    {
        lock (gate)
            WriteCanonical(OutboxPath(outbox.OwnerUid, outbox.RunId), outbox.ToJson());
    }

    /// <summary>Read-modify-write of one outbox under the store lock, so concurrent submit/sync callers cannot interleave
    /// their edits or clobber a concurrent lift.  A damaged file still throws (quarantine/surface rather than overwrite).</summary>
    public TbasOutbox? UpdateOutbox(string ownerUid, string runId, Func<TbasOutbox, TbasOutboxChange> change, bool createIfMissing = false)
    {
        lock (gate)
        {
            var path = OutboxPath(ownerUid, runId);
            // A damaged outbox must SURFACE: silently nulling it would let the creating paths proceed.
            var box = ReadOutbox(path, ownerUid, out var unreadable);
            if (unreadable)
                throw new IOException("outbox " + runId + " exists but cannot be read now");
            if (box == null)
            {
                if (!createIfMissing)
                    return null;
                // A new outbox exists only in memory until change returns Save.
                box = new TbasOutbox { OwnerUid = ownerUid, RunId = runId };
            }
            switch (change(box))
            {
                case TbasOutboxChange.Save:
                    WriteCanonical(path, box.ToJson());
                    return box;
                case TbasOutboxChange.Delete:
                    if (File.Exists(path)) File.Delete(path);
                    return null;
                // Any other result writes nothing, so a created box that was not saved leaves no
                // file.
                default:
                    return box;
            }
        }
    }

    /// <summary>Records that start or abandon operation <paramref name="opId"/> might already have reached the server,
    /// only while it is still present and unacknowledged in the run's outbox.  Returns whether the marker was written.</summary>
    public bool MarkStartMaybeSent(string ownerUid, string runId, string opId)
    {
        lock (gate)
        {
            var box = ReadOutbox(OutboxPath(ownerUid, runId), ownerUid);
            // Only an unacknowledged start or abandon with exactly this op id qualifies.
            if (box == null || !box.Ops.Any(e => (e.OpName == "start" || e.OpName == "abandon")
                && e.OpId == opId && !e.Acknowledged))
                return false;
            var sent = ReadSentStarts(ownerUid);
            // The file is rewritten even when the id was already present.
            if (!sent.Contains(opId))
                sent.Add(opId);
            WriteSentStarts(ownerUid, sent);
            return true;
        }
    }

    public bool IsStartMaybeSent(string ownerUid, string opId)
    {
        lock (gate)
            return ReadSentStarts(ownerUid).Contains(opId);
    }

    /// <summary>Clears a marker whose run is gone (the run was conflicted away or blocked for other reasons).</summary>
    public void ForgetStartMaybeSent(string ownerUid, string opId)
    {
        lock (gate)
        {
            var current = ReadSentStarts(ownerUid);
            if (current.Remove(opId))
                WriteSentStarts(ownerUid, current);
        }
    }

    private List<string> ReadSentStarts(string ownerUid)
    {
        var path = Path.Combine(SyncDir(ownerUid), SentStartsFile);
        if (!File.Exists(path))
            return new List<string>();
        try
        {
            var node = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))!.AsObject();
            // A file written for another owner counts as damage.
            if (node["ownerUid"]?.GetValue<string>() != ownerUid)
                throw new FormatException("sent starts owner");
            return node["opIds"]!.AsArray().Select(v => v!.GetValue<string>()).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw; // a marker that could not be read must still HOLD its rescue, not be destroyed
        }
        catch (Exception e)
        {
            QuarantineOrThrow(path, e);
            // Rebuilt conservatively: every unacknowledged start or abandon counts as possibly sent.
            var rebuilt = new List<string>();
            // Collects every readable outbox's unacknowledged start and abandon ops. Outboxes that
            // cannot be read are set aside or skipped.
            foreach (var outboxPath in Directory.GetFiles(SyncDir(ownerUid), "*.json"))
                if (!IsSyncSideFile(Path.GetFileName(outboxPath)))
                {
                    var box = ReadOutbox(outboxPath, ownerUid);
                    if (box != null)
                        rebuilt.AddRange(box.Ops.Where(e => e.OpName == "start"
                            || e.OpName == "abandon")
                            .Where(e => !e.Acknowledged).Select(e => e.OpId));
                }
            WriteSentStarts(ownerUid, rebuilt);
            return rebuilt;
        }
    }

    private void WriteSentStarts(string ownerUid, List<string> ids)
    {
        var path = Path.Combine(SyncDir(ownerUid), SentStartsFile);
        // No ids means no file, and an absent file reads as an empty list.
        if (ids.Count == 0)
        {
            if (File.Exists(path))
                File.Delete(path);
            return;
        }
        WriteCanonical(path, new JsonObject
        {
            ["version"] = 1,
            ["ownerUid"] = ownerUid,
            ["opIds"] = new JsonArray(ids.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray())
        });
    }

    public void DeleteOutbox(string ownerUid, string runId)
    {
        lock (gate)
        {
            var path = OutboxPath(ownerUid, runId);
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    /// <summary>Every readable outbox; unreadable ones are quarantined (or skipped on a transient error) and reported via the log.</summary>
    public List<TbasOutbox> LoadOutboxes(string ownerUid) => LoadOutboxes(ownerUid, out _);

    /// <summary>Like <see cref="LoadOutboxes(string)"/> plus whether the whole directory was consulted: an outbox that
    /// could not be read at all means "could not check", which callers that intend to delete runs or withhold old
    /// answers must be able to tell apart from "nothing there".</summary>
    public List<TbasOutbox> LoadOutboxes(string ownerUid, out bool allReadable) => LoadOutboxes(ownerUid, out allReadable, out _);

    /// <summary>Like <see cref="LoadOutboxes(string, out bool)"/> plus whether an unreadable outbox is still in place
    /// (busy now rather than set aside).</summary>
    public List<TbasOutbox> LoadOutboxes(string ownerUid, out bool allReadable, out bool lockedNow)
    {
        lock (gate)
        {
            allReadable = true;
            lockedNow = false;
            var dir = SyncDir(ownerUid);
            var boxes = new List<TbasOutbox>();
            if (!Directory.Exists(dir))
                return boxes;
            // Ordinal order keeps the listing the same from call to call.
            foreach (var path in Directory.GetFiles(dir, "*.json").OrderBy(p => p, StringComparer.Ordinal))
                if (!IsSyncSideFile(Path.GetFileName(path)))
                {
                    var box = ReadOutbox(path, ownerUid, out var unreadable);
                    if (box != null)
                        boxes.Add(box);
                    if (unreadable)
                        allReadable = false;
                    if (unreadable && File.Exists(path))
                        lockedNow = true; // present but busy now
                }
            foreach (var path in Directory.GetFiles(dir, "*.bad"))
            {
                // A *.json.xxx.bad that IS an outbox hides work from this listing.
                var original = Path.GetFileName(path);
                // A set-aside name keeps ".json" after the run id, e.g. "R.json.bad". The part up
                // to it tells an outbox from a side file, and only outbox copies make the listing
                // incomplete.
                var jsonAt = original.IndexOf(".json", StringComparison.Ordinal);
                if (jsonAt > 0 && !IsSyncSideFile(original[..(jsonAt + ".json".Length)]))
                    allReadable = false;
            }
            return boxes;
        }
    }

    private TbasOutbox? ReadOutbox(string path, string ownerUid) => ReadOutbox(path, ownerUid, out _);

    private TbasOutbox? ReadOutbox(string path, string ownerUid, out bool unreadable)
    {
        unreadable = false;
        if (!File.Exists(path))
            return null;
        try
        {
            var box = TbasOutbox.FromJson(JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))!.AsObject());
            // The owner and file name must agree with the content. A mismatch is handled as
            // damage.
            if (box.OwnerUid != ownerUid || Path.GetFileNameWithoutExtension(path) != box.RunId)
                throw new FormatException("outbox owner or name mismatch");
            return box;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A transient lock is not damage: leave the file in place.
            unreadable = true;
            Log?.Invoke("could not read " + Path.GetFileName(path) + ": " + e.Message);
            return null;
        }
        catch (Exception e)
        {
            unreadable = true;
            // The file counts as unreadable whether or not the move succeeded. Callers tell a
            // failed move from a moved file by File.Exists.
            Quarantine(path, e);
            return null;
        }
    }

    // --- The blocked list: runs that must not be sent, with why ---

    public JsonObject LoadBlocked(string ownerUid)
    {
        lock (gate)
        {
            var path = Path.Combine(SyncDir(ownerUid), BlockedFile);
            if (!File.Exists(path))
                return new JsonObject();
            try
            {
                // The map is deep-cloned so it is detached from the parsed document and can be
                // edited or attached elsewhere.
                var runs = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))!.AsObject()["runs"]!.AsObject().DeepClone().AsObject();
                foreach (var entry in runs)
                    if (entry.Value is not JsonObject)
                        throw new FormatException("blocked entry");
                return runs;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw; // a transient lock is not corruption; rebuilding now would wipe entries a retry keeps
            }
            catch (Exception e)
            {
                QuarantineOrThrow(path, e);
                // The lost list is rebuilt from the outbox marks and saved at once, with retry
                // flags and app versions starting fresh.
                var rebuilt = BlockedFromMarks(ownerUid);
                SaveBlocked(ownerUid, rebuilt);
                Log?.Invoke($"blocked runs rebuilt from the outbox marks: {rebuilt.Count}");
                return rebuilt;
            }
        }
    }

    /// <summary>The outcome of an outbox's first unacknowledged operation, or null when there is none.  The outbox
    /// file IS the block mark, so a lost blocked list file cannot revive it.</summary>
    public static string? BlockMark(TbasOutbox box) => box.Ops.FirstOrDefault(e => !e.Acknowledged)?.Outcome;

    /// <summary>
    /// Every outbox whose first unacknowledged op has an outcome becomes a block.
    /// </summary>
    private JsonObject BlockedFromMarks(string ownerUid)
    {
        var blocked = new JsonObject();
        var dir = SyncDir(ownerUid);
        if (!Directory.Exists(dir))
            return blocked;
        foreach (var path in Directory.GetFiles(dir, "*.json"))
            if (!IsSyncSideFile(Path.GetFileName(path)))
            {
                var box = ReadOutbox(path, ownerUid);
                if (box != null && BlockMark(box) is { } reason)
                    blocked[box.RunId] = new JsonObject
                    {
                        ["reason"] = reason,
                        ["kind"] = reason.StartsWith("http_", StringComparison.Ordinal) ? "http" : "rejected",
                        ["appVersion"] = string.Empty,
                        ["retried"] = false,
                        // Nothing is in flight across a rebuild.
                        ["retrying"] = false
                    };
            }
        return blocked;
    }

    /// <summary>Changes and persists the blocked list in one read–modify–write under the store lock, so the sync pass
    /// and a submit tap cannot lose each other's change.</summary>
    /// <param name="change">Receives the current map; returns whether to write it back.  The returned copy is safe to read.</param>
    public JsonObject UpdateBlocked(string ownerUid, Func<JsonObject, bool> change)
    {
        lock (gate)
        {
            // LoadBlocked may itself rebuild and save the list before change sees it.
            var current = LoadBlocked(ownerUid);
            if (change(current))
                SaveBlocked(ownerUid, current);
            return current.DeepClone().AsObject();
        }
    }

    public void SaveBlocked(string ownerUid, JsonObject runs)
    {
        lock (gate)
        {
            var path = Path.Combine(SyncDir(ownerUid), BlockedFile);
            // An empty map removes the file rather than writing an empty one.
            if (runs.Count == 0)
            {
                if (File.Exists(path))
                    File.Delete(path);
                return;
            }
            WriteCanonical(path, new JsonObject { ["version"] = 1, ["ownerUid"] = ownerUid, ["runs"] = runs.DeepClone() });
        }
    }

    /// <summary>The server's session state for each of this owner's runs, as returned by the last pull: runId →
    /// session object.</summary>
    public JsonObject LoadRemoteSessions(string ownerUid)
    {
        lock (gate) { return ReadRemote(ownerUid); }
    }

    /// <summary>Revision-fenced under the store lock, like <see cref="SaveRecord"/>: a pull that merged at an older
    /// revision cannot overwrite a newer reply.  Returns whether the session was written; an equal or newer revision
    /// on disk wins.</summary>
    public bool SaveRemoteSession(string ownerUid, string runId, int revision, JsonObject session)
    {
        lock (gate)
        {
            var sessions = ReadRemote(ownerUid);
            var onDisk = sessions[runId]?["revision"] as JsonValue;
            // A missing or non-integer revision counts as -1, so any revision of 0 or higher
            // writes. With 7 on disk, 7 returns false and 8 writes.
            if ((onDisk != null && onDisk.TryGetValue<int>(out var existing) ? existing : -1) >= revision)
                return false;
            sessions[runId] = session.DeepClone();
            WriteRemote(ownerUid, sessions);
            return true;
        }
    }

    /// <summary>Forgets a run's cached server state — called when the run is deleted locally.</summary>
    public void RemoveRemoteSession(string ownerUid, string runId)
    {
        lock (gate)
        {
            var sessions = ReadRemote(ownerUid);
            // The file is written only when a session was removed, and an emptied map deletes it.
            if (sessions.Remove(runId))
                WriteRemote(ownerUid, sessions);
        }
    }

    private JsonObject ReadRemote(string ownerUid)
    {
        var path = Path.Combine(SyncDir(ownerUid), RemoteSessionsFile);
        if (!File.Exists(path))
            return new JsonObject();
        try
        {
            var node = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))!.AsObject();
            // A file written for another owner counts as damage.
            if (node["ownerUid"]?.GetValue<string>() != ownerUid)
                throw new FormatException("remote sessions owner");
            return node["sessions"]!.AsObject().DeepClone().AsObject();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Never quarantine on a transient access/lock error.
            Log?.Invoke("could not read remote-sessions.json: " + e.Message);
            throw;
        }
        catch (Exception e)
        {
            // Once the damaged file is set aside, the caller sees no sessions, and the next write
            // creates a fresh file.
            QuarantineOrThrow(path, e);
            return new JsonObject();
        }
    }

    private void WriteRemote(string ownerUid, JsonObject sessions)
    {
        var path = Path.Combine(SyncDir(ownerUid), RemoteSessionsFile);
        if (sessions.Count == 0)
        {
            if (File.Exists(path))
                File.Delete(path);
            return;
        }
        WriteCanonical(path, new JsonObject { ["version"] = 1, ["ownerUid"] = ownerUid, ["sessions"] = sessions.DeepClone() });
    }

    /// <summary>A fresh, never-existing name for the raw old rows, so nothing already collected is ever overwritten.
    /// Unique per backup, not per second.</summary>
    public string WriteLegacyBackup(JsonArray rows)
    {
        lock (gate)
        {
            var dir = Path.Combine(Root, LegacyFolder);
            // Milliseconds plus eight hex digits of a fresh GUID keep two backups in the same
            // millisecond apart.
            var name = "full-tbas-runs-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N")[..8] + ".json";
            var path = Path.Combine(dir, name);
            if (File.Exists(path))
                throw new IOException("legacy backup name taken");
            WriteCanonical(path, new JsonObject { ["version"] = 1, ["table"] = "FullTbasCompletedRuns", ["rows"] = rows.DeepClone() });
            return path;
        }
    }

    public string UnrecordedLegsDir(string ownerUid) => Path.Combine(SyncDir(ownerUid), UnrecordedLegsFolder);

    public void SaveUnrecordedLeg(string ownerUid, string runId, TbasRunLegKind kind, string attemptId, JsonObject payload)
    {
        lock (gate)
        {
            // The file is named by the upper-cased attempt id, so saving the same attempt again
            // replaces it.
            var path = Path.Combine(UnrecordedLegsDir(ownerUid), attemptId.ToUpperInvariant() + ".json");
            WriteCanonical(path, new JsonObject
            {
                ["version"] = 1,
                ["ownerUid"] = ownerUid,
                ["runId"] = runId,
                ["kind"] = (int)kind,
                ["attemptId"] = attemptId.ToUpperInvariant(),
                ["payload"] = payload.DeepClone()
            });
        }
    }

    /// <summary>Every unrecorded leg this owner still owes an upload.  A damaged file is set aside and reported rather
    /// than swallowed: a leg that cannot be sent is still locally authoritative.</summary>
    public List<(string RunId, TbasRunLegKind Kind, string AttemptId, JsonObject Payload)> LoadUnrecordedLegs(string ownerUid) => LoadUnrecordedLegs(ownerUid, true);

    private List<(string RunId, TbasRunLegKind Kind, string AttemptId, JsonObject Payload)> LoadUnrecordedLegs(string ownerUid, bool failOnDamaged)
    {
        lock (gate)
        {
        var legs = new List<(string, TbasRunLegKind, string, JsonObject)>();
        var dir = UnrecordedLegsDir(ownerUid);
        if (!Directory.Exists(dir))
            return legs;
        var damaged = 0;
        foreach (var path in Directory.GetFiles(dir, "*.json"))
        {
            if (Path.GetFileName(path).StartsWith('.'))
                continue; // our own in-flight temp file, not a leg
            // The file is read outside the try, so a busy file throws to the caller instead of
            // being set aside.
            var text = File.ReadAllText(path, Encoding.UTF8);
            try
            {
                var node = JsonNode.Parse(text)!.AsObject();
                if (node["version"]!.GetValue<int>() != 1 || node["ownerUid"]!.GetValue<string>() != ownerUid)
                    throw new FormatException("unrecorded leg");
                var kind = TbasRunContract.KindFromIndex(node["kind"]!.GetValue<int>()) ?? throw new FormatException("unrecorded leg kind");
                var attemptId = node["attemptId"]!.GetValue<string>();
                // Only an upper-case UUID is accepted as the attempt id; anything else is damage.
                if (!TbasRunContract.IsUpperUuid(attemptId))
                    throw new FormatException("unrecorded leg id");
                legs.Add((node["runId"]!.GetValue<string>(), kind, attemptId, node["payload"]!.AsObject().DeepClone().AsObject()));
            }
            catch (Exception e) when (e is not IOException and not UnauthorizedAccessException)
            {
                damaged++;
                // A unique name keeps every damaged copy of the same attempt.
                if (!Quarantine(path, e, uniqueName: true))
                    // A damaged file that could not be set aside must hold.
                    throw new TbasUnrecordedLegsDamagedException("unrecorded leg " + Path.GetFileName(path) + " is damaged and could not be set aside");
            }
        }
        // Damage set aside by earlier calls also fails this call, since its .bad copy is still in
        // the folder.
        if (failOnDamaged && (damaged > 0 || Directory.GetFiles(dir, "*.bad").Length > 0))
            throw new TbasUnrecordedLegsDamagedException($"a kept unrecorded leg of this owner is damaged ({damaged} now)");
        return legs;
        }
    }

    /// <summary>The readable unrecorded legs only; damaged ones are set aside without failing the call.</summary>
    public List<(string RunId, TbasRunLegKind Kind, string AttemptId, JsonObject Payload)> LoadReadableUnrecordedLegs(string ownerUid)
        => LoadUnrecordedLegs(ownerUid, false);

    /// <summary>Attempt ids named by this owner's quarantined unrecorded legs.</summary>
    public HashSet<string> QuarantinedUnrecordedAttemptIds(string ownerUid)
    {
        lock (gate)
            return QuarantinedUnrecordedIds(SyncDir(ownerUid));
    }

    public void RemoveUnrecordedLeg(string ownerUid, string attemptId)
    {
        lock (gate)
        {
            var path = Path.Combine(UnrecordedLegsDir(ownerUid), attemptId.ToUpperInvariant() + ".json");
            if (File.Exists(path))
                File.Delete(path);
        }
    }

    /// <summary>Removes an owner's run and sync folders.</summary>
    public void DeleteOwner(string ownerUid)
    {
        lock (gate)
        {
            // Only this owner's two folders are removed; the legacy backups under the root stay.
            foreach (var dir in new[] { RunsDir(ownerUid), SyncDir(ownerUid) })
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>Test seam: called with the destination path before every canonical write; returning true makes the
    /// write fail as if the process had died there.</summary>
    internal Func<string, bool>? WriteFault { get; set; }

    private void WriteCanonical(string path, JsonObject value)
    {
        // The test seam is consulted before the directory or temp file exists, so a simulated
        // failure leaves the disk exactly as it was.
        if (WriteFault?.Invoke(path) ?? false)
            throw new IOException("injected write fault: " + Path.GetFileName(path));
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        var json = TbasCanonicalJson.Canonicalize(value);
        // The temp file sits in the target's own directory, so the replace or move is a rename on
        // one volume. Its leading dot and .tmp ending keep it out of the *.json and record scans.
        var tmp = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllBytes(tmp, new UTF8Encoding(false).GetBytes(json));
        try
        {
            // File.Replace needs an existing destination, so a first write uses Move instead.
            // Either way, readers see the old file or the new one, never a partial one.
            if (File.Exists(path))
                File.Replace(tmp, path, null, ignoreMetadataErrors: true);
            else
                File.Move(tmp, path);
        }
        finally
        {
            // This only removes anything when the replace or move threw and left the temp file
            // behind.
            if (File.Exists(tmp))
                File.Delete(tmp);
        }
    }

    /// <summary>Test seam for the quarantine move: called with the bad file's path; returning true simulates
    /// a failed move.</summary>
    internal Func<string, bool>? QuarantineFault { get; set; }

    /// <summary>Moves a file that cannot be parsed out of the way.  <paramref name="uniqueName"/> gives the set-aside
    /// copy a time-stamped unique name, so repeated damage never overwrites an earlier copy.</summary>
    private bool Quarantine(string path, Exception reason, bool uniqueName = false)
    {
        try
        {
            if (QuarantineFault?.Invoke(path) ?? false)
                throw new IOException("injected quarantine fault: " + Path.GetFileName(path));
            // The first damage goes to "name.bad". A later one, or any uniqueName call, gets
            // "name.<17-digit UTC time>.<8 hex>.bad", so no earlier copy is replaced.
            var bad = path + ".bad";
            if (uniqueName || File.Exists(bad))
                bad = path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture) + "." + Guid.NewGuid().ToString("N")[..8] + ".bad";
            // overwrite:false makes a name clash fail the move rather than destroy an earlier
            // copy. The failure is logged and reported as false.
            File.Move(path, bad, overwrite: false);
            Log?.Invoke("quarantined " + Path.GetFileName(path) + ": " + reason.Message);
            return true;
        }
        catch (Exception e)
        {
            Log?.Invoke("could not quarantine " + Path.GetFileName(path) + ": " + e.Message);
            return false;
        }
    }

    /// <summary>Sidelines a damaged state file — failing to sideline it must STOP the caller: returning with the file
    /// still in place would let the caller rewrite over the evidence.</summary>
    private void QuarantineOrThrow(string path, Exception reason)
    {
        if (!Quarantine(path, reason))
            throw new IOException(Path.GetFileName(path) + " is damaged and could not be set aside");
    }
}
