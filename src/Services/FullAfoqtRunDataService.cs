using AFOQTTBASPrep.Services.FullAfoqtRun;
using AFOQTTBASPrep.Services.TBASRun;
using SQLitePCL;
using System.Globalization;
using System.Text.Json;
using SQLite;
using CompletedTestData = AFOQTTBASPrep.Models.CompletedTestData;
using FullAfoqtResultSnapshot = AFOQTTBASPrep.Models.FullAfoqtResultSnapshot;

namespace AFOQTTBASPrep.Services
{
    /// <summary>One FULL-AFOQT run as the views and navigation layers see it.</summary>
    public sealed class FullAfoqtRunRecordData
    {
        public string RunSessionId { get; init; } = string.Empty;
        public string PresetKey { get; init; } = "all";
        public string Status { get; init; } = "completed";
        public DateTime StartedAt { get; init; }
        public DateTime? CompletedAt { get; init; }
        public string SavedAttemptsJson { get; init; } = "{}";
        public int NextComponentIndex { get; init; }
    }

    /// <summary>Public run-data API over the shared run store.</summary>
    public sealed class FullAfoqtRunDataService
    {
        public const string StatusInProgress = "in_progress";
        public const string StatusCompleted = "completed";
        public const string StatusDiscarded = "discarded";

        public static FullAfoqtRunDataService Instance { get; } = new();

        private readonly object gate = new();
        private readonly HashSet<string> preparedOwners = new(StringComparer.Ordinal);
        private readonly HashSet<string> rowsRequestedFor = new(StringComparer.OrdinalIgnoreCase);
        private FullAfoqtRunStore? store;

        /// <summary>The visible signed-in owner, or null for a guest who does not persist.</summary>
        public string? SignedInOwner => AuthService.Instance.IsSignedInWithEmail && !string.IsNullOrWhiteSpace(AuthService.Instance.CurrentUid) ? AuthService.Instance.CurrentUid : null;

        public static string DataRoot => TbasRunHost.DataRoot;

        /// <summary>
        /// The store is created lazily under the gate, so concurrent first reads share one
        /// instance. A store set by UseStoreForTests is never replaced.
        /// </summary>
        public FullAfoqtRunStore Store { get { lock (gate) return store ??= CreateStore(); } }

        /// <summary>Creates the store for the data root, stamped with the app version.</summary>
        private static FullAfoqtRunStore CreateStore()
        {
            var created = new FullAfoqtRunStore(DataRoot, AppVersion());
            created.Log += message => { System.Diagnostics.Debug.WriteLine(message); };
            return created;
        }

        private static string AppVersion()
        {
            // A failing version lookup must not stop the store from being created. "0" stands in
            // as the version.
            try { return AppVersionService.Instance.GetCurrentAppVersion(); }
            catch (Exception) { return "0"; }
        }

        internal void UseStoreForTests(FullAfoqtRunStore testStore)
        {
            // Preparation state is cleared with the store, so every owner is prepared again
            // against the new store.
            lock (gate) { store = testStore; preparedOwners.Clear(); }
        }

        /// <summary>Opens the run. Signed-out play returns null: there is nothing to attribute and nothing to persist.</summary>
        public FullAfoqtRunRecord? StartRun(string? ownerUid, string presetId, string origin = "tests")
        {
            if (string.IsNullOrWhiteSpace(ownerUid))
                return null;
            try { return Store.StartRun(ownerUid, presetId, origin, true); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] start failed: {ex.Message}"); return null; }
        }

        /// <summary>Persisted before the data load begins; only this attempt id may save the leg later. Guests keep a private throwaway id.</summary>
        public Guid? ReserveAttempt(string? ownerUid, string runId, int index)
        {
            if (string.IsNullOrWhiteSpace(ownerUid))
                return Guid.NewGuid();
            try
            {
                // A store id that does not parse as a GUID yields null, the same as a failed
                // reserve.
                return Guid.TryParse(Store.ReserveAttempt(ownerUid, runId, index), out var attemptId) ? attemptId : null;
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] reserve failed: {ex.Message}"); return null; }
        }

        /// <summary>Saves the leg at its slot, retrying once. Returns false when the leg could not be made durable; the tests flow must not continue to the next phase on false.</summary>
        public bool SaveLeg(string? ownerUid, string runId, int index, Guid attemptId, CompletedTestData row)
        {
            // Guests report success so the flow can continue; nothing is written.
            if (string.IsNullOrWhiteSpace(ownerUid))
                return true;
            // The attempt id goes in uppercase "D" form, the same form this file uses for attempt
            // ids and row keys. Exceptions from the store are not caught here and reach the
            // caller.
            var saved = Store.SaveLeg(ownerUid, runId, index, attemptId.ToString("D").ToUpperInvariant(), row);
            // The retry is one more call with identical arguments. The host is kicked only after a
            // save that returned true.
            if (!saved)
                saved = Store.SaveLeg(ownerUid, runId, index, attemptId.ToString("D").ToUpperInvariant(), row);
            if (saved)
                FullAfoqtRunHost.Kick();
            return saved;
        }

        public void Complete(string? ownerUid, string runId)
        {
            if (string.IsNullOrWhiteSpace(ownerUid))
                return;
            try
            {
                // If Complete throws, MarkRunEnded and the kick are both skipped.
                Store.Complete(ownerUid, runId);
                // Completion is an attempt end too.
                Store.MarkRunEnded(ownerUid, runId);
                FullAfoqtRunHost.Kick();
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] complete failed: {ex.Message}"); }
        }

        /// <summary>The player leaves the run screen. A run with zero legs ends discarded, locally.</summary>
        public void Leave(string? ownerUid, string runId, bool hasFinishedLeg, bool playStarted = false)
        {
            if (string.IsNullOrWhiteSpace(ownerUid))
                return;
            try
            {
                Store.LeaveWithZeroLegs(ownerUid, runId, playStarted);
                FullAfoqtRunHost.Kick();
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] leave failed: {ex.Message}"); }
            finally
            {
                // This runs in the finally block, so the run is marked ended even when the
                // zero-leg leave throws.
                try { Store.MarkRunEnded(ownerUid, runId); }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] mark-ended failed: {ex.Message}"); }
            }
        }

        public void MarkRunLive(string? ownerUid, string runId)
        {
            if (string.IsNullOrWhiteSpace(ownerUid) || string.IsNullOrWhiteSpace(runId))
                return;
            try { Store.MarkRunLive(ownerUid, runId); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] mark-live failed: {ex.Message}"); }
        }

        /// <summary>Reads a run's row objects keyed by slot. An empty result (no rows yet, or a failed read) is not an error for the caller.</summary>
        public IReadOnlyDictionary<int, CompletedTestData> LoadResults(string? ownerUid, string runId)
        {
            if (string.IsNullOrWhiteSpace(ownerUid) || string.IsNullOrWhiteSpace(runId))
                return new Dictionary<int, CompletedTestData>();
            try { return Store.LoadResults(ownerUid, runId); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] load results failed: {ex.Message}"); return new Dictionary<int, CompletedTestData>(); }
        }

        /// <summary>A single run's header, not its rows. Null while a completed leg still awaits its pulled row; a row pull is requested then.</summary>
        public FullAfoqtRunRecord? LoadRecord(string? ownerUid, string runId)
        {
            if (string.IsNullOrWhiteSpace(ownerUid) || string.IsNullOrWhiteSpace(runId))
                return null;
            try
            {
                var record = Store.LoadRecord(ownerUid, runId);
                // A run still waiting on its pull reads as absent until the rows arrive.
                if (record != null && WaitsForPulledRows(record, Store.LoadResults(ownerUid, record.RunId)))
                {
                    FullAfoqtRunHost.RequestRowPull();
                    return null;
                }
                return record;
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] load record failed: {ex.Message}"); return null; }
        }

        /// <summary>The owner's runs read straight from the store: in-progress first, then completed.</summary>
        public async Task<IReadOnlyList<FullAfoqtRunRecordData>> LoadVisibleRunsAsync()
        {
            var owner = SignedInOwner;
            if (owner == null)
                return Array.Empty<FullAfoqtRunRecordData>();

            // Preparation and every store read run on the thread pool, off the caller's thread.
            return await Task.Run(async () =>
            {
                // Preparation runs before the reads, so legacy runs imported now are already in
                // the lists below.
                await EnsureOwnerPreparedAsync(owner).ConfigureAwait(false);
                try
                {
                    var rows = new List<FullAfoqtRunRecordData>();
                    var waiting = new List<string>();
                    foreach (var record in Store.PausedRuns(owner))
                    {
                        // Zero-leg in-progress runs are hidden unless the mirror carries a revision.
                        if (record.CompletedLegCount == 0 && record.MirroredRevision == 0)
                            continue;
                        var results = Store.LoadResults(owner, record.RunId);
                        if (WaitsForPulledRows(record, results))
                            waiting.Add(record.RunId);
                        rows.Add(ToData(record, StatusInProgress, results));
                    }
                    foreach (var record in Store.CompletedRuns(owner))
                    {
                        var results = Store.LoadResults(owner, record.RunId);
                        if (WaitsForPulledRows(record, results))
                            waiting.Add(record.RunId);
                        rows.Add(ToData(record, StatusCompleted, results));
                    }
                    // Waiting runs are still listed. The pull is requested only for runs not
                    // requested before.
                    if (ShouldRequestRows(owner, waiting))
                        FullAfoqtRunHost.RequestRowPull();
                    return (IReadOnlyList<FullAfoqtRunRecordData>)rows;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] load failed: {ex.Message}");
                    return Array.Empty<FullAfoqtRunRecordData>();
                }
            }).ConfigureAwait(false);
        }

        /// <summary>Any waiting run pokes the pull, but only once per run for this owner.</summary>
        internal bool ShouldRequestRows(string owner, IEnumerable<string> waitingRunIds)
        {
            var requested = false;
            lock (rowsRequestedFor)
                foreach (var runId in waitingRunIds)
                    requested |= rowsRequestedFor.Add($"{owner}|{runId}");
            return requested;
        }

        /// <summary>True when any completed leg has no row object yet: the record is awaiting its pull.</summary>
        internal static bool WaitsForPulledRows(FullAfoqtRunRecord record, IReadOnlyDictionary<int, CompletedTestData> results)
        {
            // Example: legs 0 and 1 are completed but results hold only slot 0, so this returns
            // true. A run with no completed legs never waits.
            return record.Legs.Any(leg => leg.IsCompleted && !results.ContainsKey(leg.Index));
        }

        /// <summary>One tile's snapshot.</summary>
        public FullAfoqtResultSnapshot? LoadCompletedSnapshot(FullAfoqtRunRecordData data)
        {
            var owner = SignedInOwner;
            // A guest gets an empty result map, and the loader decides what that shows.
            var results = owner == null ? new Dictionary<int, CompletedTestData>() : Store.LoadResults(owner, data.RunSessionId);
            return FullAfoqtResultLoader.Load(data.PresetKey, results, data.RunSessionId);
        }

        /// <summary>Maps a run record plus its row objects (keyed by slot) to the view DTO.</summary>
        private static FullAfoqtRunRecordData ToData(FullAfoqtRunRecord record, string status, IReadOnlyDictionary<int, CompletedTestData> results)
        {
            var (attempts, nextIndex) = FullAfoqtRunStore.CardProgress(record, results);
            return new FullAfoqtRunRecordData
            {
                RunSessionId = record.RunId,
                PresetKey = record.PresetId,
                Status = status,
                // UTC in, local on read.
                StartedAt = ParseIso(record.CreatedAtClient)?.ToLocalTime() ?? DateTime.Now,
                CompletedAt = status == StatusCompleted ? ParseIso(record.UpdatedAtClient)?.ToLocalTime() : null,
                SavedAttemptsJson = FullAfoqtRunAttemptMap.Serialize(attempts),
                NextComponentIndex = nextIndex
            };
        }

        #region Preparation

        /// <summary>Imports the legacy indexes once and reconciles the owner's runs. A failed import is retried on the next call.</summary>
        public async Task EnsureOwnerPreparedAsync(string owner)
        {
            lock (gate)
            {
                // The owner is marked before the import, so a concurrent call for the same owner
                // returns at once without waiting for this one.
                if (!preparedOwners.Add(owner))
                    return;
            }
            try
            {
                await ImportLegacyOnceAsync(owner).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] legacy import failed: {ex.Message}");
                // Un-marking the owner lets the next call retry the import.
                lock (gate) preparedOwners.Remove(owner);
            }
            try
            {
                // Reconcile runs even when the import failed.
                Store.Reconcile(owner);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] reconcile failed: {ex.Message}");
            }
        }

        /// <summary>Writes a pulled history row that belongs to a run into the store at its leg's slot. Returns false for a row without a run id, which the caller keeps. <c>stored</c> tells whether the row is now actually in the store.</summary>
        public bool TryDivertPulledRunRow(JsonElement doc, CompletedTestData row) => TryDivertPulledRunRow(doc, row, SignedInOwner, out _);
        public bool TryDivertPulledRunRow(JsonElement doc, CompletedTestData row, out bool stored) => TryDivertPulledRunRow(doc, row, SignedInOwner, out stored);

        internal bool TryDivertPulledRunRow(JsonElement doc, CompletedTestData row, string? owner) => TryDivertPulledRunRow(doc, row, owner, out _);

        internal bool TryDivertPulledRunRow(JsonElement doc, CompletedTestData row, string? owner, out bool stored)
        {
            stored = false;
            // False only when there is no string fullRunId. The caller then keeps the row as an
            // ordinary history row.
            if (doc.ValueKind != JsonValueKind.Object || !doc.TryGetProperty("fullRunId", out var idProp) || idProp.ValueKind != JsonValueKind.String)
                return false;
            var originalRunId = idProp.GetString();
            // From here on the row counts as a run row, so true is returned even when nothing is
            // stored.
            if (owner == null || string.IsNullOrWhiteSpace(originalRunId))
                return true;
            if (!Store.CloudEnabled)
                return true;
            // Run ids are looked up in uppercase, the form this file gives them.
            var runId = originalRunId.ToUpperInvariant();
            try
            {
                var record = Store.LoadRecord(owner, runId);
                if (record == null)
                    return true;
                if (!FullAfoqtRunContract.TryWireCode(row.Subject, out var code))
                    return true;
                // The slot is the first leg whose wire code matches the row's subject. A subject
                // with no leg in this run is not stored.
                var slot = record.Legs.FirstOrDefault(leg => leg.Code == code)?.Index;
                if (slot == null)
                    return true;
                var outbox = Store.LoadOutbox(owner, runId);
                // The run's "start" op id is reused when the outbox has one; otherwise a fresh id
                // is made.
                var opId = outbox?.Ops.FirstOrDefault(op => op.OpName == "start")?.OpId ?? TbasRunContract.NewId();
                // A row without a DateTaken is stamped with the current UTC time.
                Store.SaveResultRow(owner, runId, record.PresetId, record.LockHash, record.Origin, record.CreatedAtClient, code, slot.Value, row.TestUUID.ToString("D").ToUpperInvariant(), TbasRunContract.Iso(row.DateTaken == default ? DateTime.UtcNow : row.DateTaken), row, opId, null, "pulled", "cloud", null, null, null, "active");
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] pulled diversion failed: {ex.Message}"); }
            // Storage is checked by reading the row back under its uppercase TestUUID. This runs
            // whether or not the save threw, so `stored` reflects the store, not the save call.
            try { stored = Store.LoadRunResults(owner, runId)?.Rows.ContainsKey(row.TestUUID.ToString("D").ToUpperInvariant()) ?? false; }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] pulled store verify failed: {ex.Message}"); stored = false; }
            return true;
        }

        /// <summary>Deletes every run for an owner. A guest has no store. A delete that does not go through schedules a wipe instead.</summary>
        public bool DeleteOwner(string? ownerUid)
        {
            if (string.IsNullOrWhiteSpace(ownerUid))
                return true;
            try
            {
                // A failed or throwing delete falls back to scheduling a wipe, and false is
                // returned either way.
                if (Store.DeleteOwner(ownerUid))
                    return true;
                Store.SchedulePendingWipe(ownerUid);
                return false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] owner delete failed: {ex.Message}");
                try { Store.SchedulePendingWipe(ownerUid); } catch (Exception wipeEx) { System.Diagnostics.Debug.WriteLine($"[FullAfoqtRunStore] wipe schedule failed: {wipeEx.Message}"); }
                return false;
            }
        }

        /// <summary>Imports the legacy FullAfoqtCompletedRuns indexes into the store. Each attempt's row is loaded through the standard service.</summary>
        private async Task ImportLegacyOnceAsync(string owner)
        {
            if (!File.Exists(DatabaseService.Instance.DatabasePath))
                return;
            // The SQLitePCL provider must be initialised before a connection is opened.
            Batteries_V2.Init();
            var db = new SQLiteAsyncConnection(DatabaseService.Instance.DatabasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache);
            try
            {
                // Waits up to 3 seconds on a locked database before failing, instead of failing at
                // once.
                await db.SetBusyTimeoutAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                // No legacy table, nothing to import.
                if (await db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'FullAfoqtCompletedRuns'").ConfigureAwait(false) == 0)
                    return;
                var legacyRows = await db.QueryAsync<LegacyAfoqtRunIndexRow>(
                    "SELECT RunSessionId, PresetKey, Status, StartedAtUtc, CompletedAtUtc, SavedAttemptsJson, NextComponentIndex FROM FullAfoqtCompletedRuns").ConfigureAwait(false);
                var service = new StandardTestDataService();
                // The plan layer decides every legacy-run case; the service only looks rows up.
                foreach (var legacy in legacyRows)
                {
                    var attempts = FullAfoqtRunAttemptMap.Deserialize(legacy.SavedAttemptsJson);
                    var rowsById = new Dictionary<Guid, CompletedTestData>();
                    // Empty ids are skipped and duplicates removed, so each row is loaded once
                    // even when several slots share an attempt.
                    foreach (var attempt in attempts.Values.Where(id => id != Guid.Empty).Distinct())
                    {
                        var row = await service.LoadCompletedTestByUuidAsync(attempt).ConfigureAwait(false);
                        if (row != null)
                            rowsById[attempt] = row;
                    }
                    // An unparseable legacy start time is replaced with the current UTC time.
                    var plan = FullAfoqtLegacyImport.Plan(legacy.RunSessionId, legacy.PresetKey, legacy.Status, ParseIso(legacy.StartedAtUtc) ?? DateTime.UtcNow, attempts, id => rowsById.GetValueOrDefault(id));
                    // An existing record with this id is left as it is, so a rerun after a partial
                    // import does not overwrite it.
                    if (plan != null && Store.LoadRecord(owner, plan.RunId) == null)
                        Store.ImportLegacy(owner, plan.RunId, plan.PresetId, "legacy", plan.CreatedAt, plan.Legs);
                    // Imported or unimportable: the index is consumed either way.
                    await db.ExecuteAsync("DELETE FROM FullAfoqtCompletedRuns WHERE RunSessionId = ?", legacy.RunSessionId).ConfigureAwait(false);
                }
            }
            finally
            {
                // The connection is closed on every path, including early return and failure.
                await db.CloseAsync().ConfigureAwait(false);
            }
        }

        /// <summary>Mirrors the legacy FullAfoqtCompletedRuns table: read here for the import, deleted once consumed.</summary>
        public sealed class LegacyAfoqtRunIndexRow
        {
            public string RunSessionId { get; set; } = string.Empty;
            public string PresetKey { get; set; } = "all";
            public string Status { get; set; } = "completed";
            public string StartedAtUtc { get; set; } = string.Empty;
            public string CompletedAtUtc { get; set; } = string.Empty;
            public string SavedAttemptsJson { get; set; } = "{}";
            public int NextComponentIndex { get; set; }
        }

        private static DateTime? ParseIso(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            // A value without an offset is read as UTC, and one with an offset is converted, so
            // the result always has Kind Utc. Example: 10:00+02:00 becomes 08:00 UTC.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed) ? parsed : null;
        }

        #endregion
    }
}
