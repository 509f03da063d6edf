/*
 * Stores MTS session results in a SQLite table inside the app's shared database file and reads
 * them back. Each save inserts one row with a few scalar score columns plus the whole result
 * serialized as JSON. The two update methods rewrite only that JSON column, matched by TestUuid,
 * and loading rebuilds results from the JSON rather than from the columns. All public methods get
 * their connection from GetConnectionAsync, which opens the connection, creates the table and
 * indexes on first use, and caches the connection for later calls.
 */
using System;
using System.Collections.Generic;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using SQLite;
using SQLitePCL;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services
{
    public sealed class MTSDataService
    {
        private const string TableName = "MTS_Results";

        /// <summary>
        /// A single-slot semaphore makes first-time setup run once, so concurrent first callers
        /// cannot open two connections or race each other creating the table.
        /// </summary>
        private readonly SemaphoreSlim initializationLock = new(1, 1);
        private SQLiteAsyncConnection? connection;
        /// <summary>
        /// Set only after the table and both indexes exist; it is read without the lock as the fast
        /// path.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// The Indexed attributes use the same index names that GetConnectionAsync also creates
        /// with IF NOT EXISTS, so either route yields one index per column.
        /// </summary>
        [Table(TableName)]
        private sealed class MTSResultRecord
        {
            [PrimaryKey, AutoIncrement]
            public int Id { get; set; }

            [Indexed(Name = "idx_MTS_Results_TestUuid")]
            public string TestUuid { get; set; } = string.Empty;

            /// <summary>
            /// Holds round-trip "O" text of a UTC time, which has a fixed width, so the text
            /// ordering in LoadResultsAsync matches time order.
            /// </summary>
            [Indexed(Name = "idx_MTS_Results_DateTakenUtc")]
            public string DateTakenUtc { get; set; } = string.Empty;

            public int MemorizationScore { get; set; }
            public int GaugeScore { get; set; }
            public int CalculationScore { get; set; }
            public int RadioScore { get; set; }
            public int TotalSimulatorTime { get; set; }
            public string SelectedSubtestsJson { get; set; } = string.Empty;
            /// <summary>
            /// The full serialized result; LoadResultsAsync and UpdateFullModeAsync read this
            /// column, not the score columns.
            /// </summary>
            public string JsonPayload { get; set; } = string.Empty;
        }

        public async Task SaveResultAsync(MTSSessionResult result)
        {
            // A null result is ignored: no row is written and nothing is thrown.
            if (result == null)
            {
                return;
            }

            var db = await GetConnectionAsync().ConfigureAwait(false);
            var record = new MTSResultRecord
            {
                TestUuid = result.TestUuid.ToString(),
                DateTakenUtc = result.DateTaken.ToUniversalTime().ToString("O"),
                MemorizationScore = result.MemorizationScore,
                GaugeScore = result.GaugeScore,
                CalculationScore = result.CalculationScore,
                RadioScore = result.RadioScore,
                TotalSimulatorTime = result.TotalSimulatorTime,
                SelectedSubtestsJson = JsonSerializer.Serialize(result.SelectedSubtests),
                JsonPayload = JsonSerializer.Serialize(result)
            };

            // Always inserts a new row, since TestUuid is indexed but not unique; saving the same
            // run twice gives two rows.
            await db.InsertAsync(record).ConfigureAwait(false);
        }

        /// <summary>
        /// Rewrites a saved run's JSON payload with the updated result. Column scores are
        /// deliberately left untouched. A no-op when the run is unknown.
        /// </summary>
        public async Task UpdateGradingAsync(MTSSessionResult updated)
        {
            if (updated is null)
            {
                return;
            }

            var db = await GetConnectionAsync().ConfigureAwait(false);
            // Touches every row with this TestUuid; when none match, nothing changes.
            await db.ExecuteAsync(
                    "UPDATE MTS_Results SET JsonPayload = ? WHERE TestUuid = ?",
                    JsonSerializer.Serialize(updated),
                    updated.TestUuid.ToString())
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Folds a full-mode breakdown into an existing run's row in place (TestUuid
        /// unchanged) — no second row. Only rows whose payload has no FullModeData yet are
        /// touched (never overwrite an existing breakdown).
        /// </summary>
        public async Task UpdateFullModeAsync(Guid testUuid, MTSFullModeData full)
        {
            if (full is null)
            {
                return;
            }

            var db = await GetConnectionAsync().ConfigureAwait(false);
            var id = testUuid.ToString();
            var rows = await db.Table<MTSResultRecord>()
                               .Where(row => row.TestUuid == id)
                               .ToListAsync()
                               .ConfigureAwait(false);
            if (rows.Count == 0)
            {
                return;
            }

            MTSSessionResult? record = null;
            // Only the first matching row's payload is read; a parse failure leaves record null.
            try { record = JsonSerializer.Deserialize<MTSSessionResult>(rows[0].JsonPayload); }
            catch (Exception) { /* unreadable payload: a no-op */ }

            // A payload that already carries FullModeData is left as is.
            if (record == null || record.FullModeData != null)
            {
                return;
            }

            record.TrainingMode = "full";
            record.FullModeData = full;
            // Writes to all rows with this TestUuid, so duplicate rows all receive the first row's
            // updated payload.
            await db.ExecuteAsync(
                    "UPDATE MTS_Results SET JsonPayload = ? WHERE TestUuid = ?",
                    JsonSerializer.Serialize(record),
                    testUuid.ToString())
                .ConfigureAwait(false);
        }

        /// <summary>
        /// All saved MTS runs, newest first, deserialized from the JsonPayload column
        /// (the full MTSSessionResult — including any FullModeData window breakdown).
        /// Rows that fail deserialization are skipped. Read-only; never throws for a bad row.
        /// </summary>
        public async Task<IReadOnlyList<MTSSessionResult>> LoadResultsAsync()
        {
            var db = await GetConnectionAsync().ConfigureAwait(false);
            var rows = await db.Table<MTSResultRecord>()
                               .OrderByDescending(row => row.DateTakenUtc)
                               .ToListAsync()
                               .ConfigureAwait(false);

            var results = new List<MTSSessionResult>(rows.Count);
            foreach (var row in rows)
            {
                // Blank payloads are skipped before parsing.
                if (string.IsNullOrWhiteSpace(row.JsonPayload))
                {
                    continue;
                }

                try
                {
                    var result = JsonSerializer.Deserialize<MTSSessionResult>(row.JsonPayload);
                    if (result != null)
                    {
                        results.Add(result);
                    }
                }
                catch (Exception)
                {
                    // A corrupt payload row is skipped; surrounding runs still load.
                }
            }

            return results;
        }

        private async Task<SQLiteAsyncConnection> GetConnectionAsync()
        {
            // Fast path without the lock once setup has finished.
            if (initialized && connection != null)
            {
                return connection;
            }

            await initializationLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again under the lock, because another caller may have finished setup
                // while this one waited.
                if (initialized && connection != null)
                {
                    return connection;
                }

                // Registers the SQLitePCL native provider before any connection is opened.
                Batteries_V2.Init();

                // The table shares the file used by the app-wide DatabaseService.
                var filePath = AFOQTTBASPrep.Services.DatabaseService.Instance.DatabasePath;
                connection = new SQLiteAsyncConnection(
                    filePath,
                    SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache);

                await connection.CreateTableAsync<MTSResultRecord>().ConfigureAwait(false);

                await connection.ExecuteAsync(
                    "CREATE INDEX IF NOT EXISTS idx_MTS_Results_DateTakenUtc ON MTS_Results(DateTakenUtc)").ConfigureAwait(false);
                await connection.ExecuteAsync(
                    "CREATE INDEX IF NOT EXISTS idx_MTS_Results_TestUuid ON MTS_Results(TestUuid)").ConfigureAwait(false);

                // If any step above throws, this stays false, so the next call retries setup; the
                // finally block still releases the lock.
                initialized = true;
                return connection;
            }
            finally
            {
                initializationLock.Release();
            }
        }
    }
}
