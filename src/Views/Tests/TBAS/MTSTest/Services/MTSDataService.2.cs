/*
 * Stores MTS session results in a SQLite table inside the database file supplied by
 * DatabaseService.Instance, and reads them back. SaveResultAsync turns a result into a row that
 * keeps the scores as columns and the whole result as a JSON payload. LoadResultsAsync rebuilds
 * results from that payload alone, newest first. Both get their connection from
 * GetConnectionAsync, which opens it and creates the table and its indexes once per instance,
 * behind a semaphore so that concurrent first callers share one setup.
 */
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using SQLite;
using SQLitePCL;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services
{
    public sealed class MTSDataService
    {
        private const string TableName = "MTS_Results";
        /// <summary>
        /// Lets one caller at a time into the setup part of GetConnectionAsync.
        /// </summary>
        private readonly SemaphoreSlim _initializationLock = new(1, 1);
        private bool _initialized;
        private SQLiteAsyncConnection? _connection;

        /// <summary>
        /// Row shape for the table. The score columns repeat values that are also inside
        /// JsonPayload, and loading reads only JsonPayload.
        /// </summary>
        [Table(TableName)]
        private sealed class MTSResultRecord
        {
            [PrimaryKey]
            [AutoIncrement]
            public int Id { get; set; }

            [Indexed(Name = "idx_MTS_Results_TestUuid")]
            public string TestUuid { get; set; } = string.Empty;

            /// <summary>
            /// Held as text. The round-trip "O" format of a UTC time has a fixed width, so sorting
            /// by this string follows time order.
            /// </summary>
            [Indexed(Name = "idx_MTS_Results_DateTakenUtc")]
            public string DateTakenUtc { get; set; } = string.Empty;

            public int MemorizationScore { get; set; }
            public int GaugeScore { get; set; }
            public int CalculationScore { get; set; }
            public int RadioScore { get; set; }
            public int TotalSimulatorTime { get; set; }
            public string SelectedSubtestsJson { get; set; } = string.Empty;
            public string JsonPayload { get; set; } = string.Empty;
        }

        public async Task SaveResultAsync(MTSSessionResult result)
        {
            // A null result is ignored and nothing is written.
            if (result is null)
            {
                return;
            }

            var connection = await GetConnectionAsync();
            // Converting to UTC before formatting puts every stored timestamp in one offset, so
            // sorting the strings stays chronological.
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

            // Id is left at zero and filled by the AutoIncrement key on insert.
            await connection.InsertAsync(record);
        }

        public async Task<IReadOnlyList<MTSSessionResult>> LoadResultsAsync()
        {
            var connection = await GetConnectionAsync();
            // Sorting happens in SQL on the text timestamp, so rows come back newest first.
            var rows = await connection.Table<MTSResultRecord>()
                .OrderByDescending(row => row.DateTakenUtc)
                .ToListAsync();

            var results = new List<MTSSessionResult>(rows.Count);
            foreach (var row in rows)
            {
                // Rows with an empty payload are skipped, so the returned list can be shorter than
                // the row count.
                if (string.IsNullOrWhiteSpace(row.JsonPayload))
                {
                    continue;
                }

                // A payload that fails to deserialize is dropped and the loop moves on to the next
                // row.
                try
                {
                    var result = JsonSerializer.Deserialize<MTSSessionResult>(row.JsonPayload);
                    if (result is not null)
                    {
                        results.Add(result);
                    }
                }
                catch (Exception)
                {
                }
            }

            return results;
        }

        private async Task<SQLiteAsyncConnection> GetConnectionAsync()
        {
            // Fast path once setup has finished: later calls skip the lock entirely.
            if (_initialized && _connection is not null)
            {
                return _connection;
            }

            await _initializationLock.WaitAsync();
            try
            {
                // Checked again inside the lock because another caller may have finished setup
                // while this one waited.
                if (_initialized && _connection is not null)
                {
                    return _connection;
                }

                // The SQLite native provider must be registered before the first connection is
                // created.
                Batteries_V2.Init();

                _connection = new SQLiteAsyncConnection(
                    DatabaseService.Instance.DatabasePath,
                    SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache);

                await _connection.CreateTableAsync<MTSResultRecord>();
                // IF NOT EXISTS makes these statements do nothing when the indexes already exist,
                // so setup also works against an existing database file.
                await _connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_MTS_Results_DateTakenUtc ON MTS_Results(DateTakenUtc)");
                await _connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_MTS_Results_TestUuid ON MTS_Results(TestUuid)");

                // Set only after the table and indexes exist. If any step throws, the flag stays
                // false and the next call retries setup, and the finally block still releases the
                // lock.
                _initialized = true;
                return _connection;
            }
            finally
            {
                _initializationLock.Release();
            }
        }
    }
}
