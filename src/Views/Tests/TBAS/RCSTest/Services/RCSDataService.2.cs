using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using SQLite;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

/// <summary>
/// Provides asynchronous SQLite persistence for RCS results using the same SQLite-net-pcl library
/// configured for the shared question database. Results are stored in a dedicated table so that
/// training progress can be viewed later without altering the canned question content.
/// </summary>
public sealed class RCSDataService
{
    /// <summary>
    /// The literal index statements run in GetConnectionAsync name this table directly, so a rename
    /// has to be made there as well.
    /// </summary>
    private const string TableName = "RCS_Results";

    private readonly SemaphoreSlim _initializationLock = new(1, 1);
    private SQLiteAsyncConnection? _connection;
    private bool _initialized;

    /// <summary>
    /// Persists an RCS game result. The JSON payload preserves the full <see cref="RCSGameData"/> instance
    /// so it can be rehydrated later, while indexed columns provide efficient querying for the data
    /// dashboard.
    /// </summary>
    /// <param name="result">
    /// Result produced by the RCS test. The <see cref="RCSGameData.TestUuid"/> is stored as provided.
    /// Full mode results include nested section data in the JSON payload.
    /// </param>
    public async Task SaveResultAsync(RCSGameData result)
    {
        if (result is null)
        {
            return;
        }

        // The connection is opened and the table and indexes are created lazily on the first save
        // or load.
        var connection = await GetConnectionAsync();
        var record = new RCSResultRecord
        {
            TestUuid = result.TestUuid.ToString(),
            DateTakenUtc = result.DateTaken.ToUniversalTime().ToString("O"),
            TrainingMode = result.TrainingMode.ToString(),
            ControllerType = result.ControllerType.ToString(),
            TimeOnTGTPercentageInteger = result.TimeOnTGTPercentageInteger,
            TimeUsed = result.TimeUsed,
            TargetBiasRudder = result.TargetBiasRudder,
            TargetBiasMain = result.TargetBiasMain,
            TargetBiasDifference = result.TargetBiasDifference,
            JsonPayload = JsonSerializer.Serialize(result)
        };

        await connection.InsertAsync(record);
    }

    /// <summary>
    /// Loads all stored RCS results sorted from most recent to oldest.
    /// </summary>
    public async Task<IReadOnlyList<RCSGameData>> LoadResultsAsync()
    {
        var connection = await GetConnectionAsync();
        // The descending sort runs on the ISO text column, so rows written with another format or
        // offset would fall out of order.
        var records = await connection.Table<RCSResultRecord>()
            .OrderByDescending(row => row.DateTakenUtc)
            .ToListAsync();

        var results = new List<RCSGameData>(records.Count);
        foreach (var record in records)
        {
            // Rows without a payload are skipped, so the returned list can be shorter than the row
            // count.
            if (string.IsNullOrWhiteSpace(record.JsonPayload))
            {
                continue;
            }

            try
            {
                var deserialized = JsonSerializer.Deserialize<RCSGameData>(record.JsonPayload);
                if (deserialized is not null)
                {
                    results.Add(deserialized);
                }
            }
            catch (Exception)
            {
                // Skip corrupted payloads without failing the entire dataset load.
            }
        }

        return results;
    }

    private async Task<SQLiteAsyncConnection> GetConnectionAsync()
    {
        // Fast path without the lock; the lock below only serialises the first initialisation.
        if (_initialized && _connection is not null)
        {
            return _connection;
        }

        await _initializationLock.WaitAsync();
        try
        {
            // Checked again under the lock because another caller may have finished initialising
            // while this one waited.
            if (_initialized && _connection is not null)
            {
                return _connection;
            }

            // The SQLite native provider must be registered before the first connection is opened.
            SQLitePCL.Batteries_V2.Init();

            // Reuse the same database file path as the canned question database so
            // results are kept alongside the test content.
            _connection = new SQLiteAsyncConnection(
                DatabaseService.Instance.DatabasePath,
                SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache,
                true);
            // CreateTableAsync also adds the indexes declared by the attributes, and the IF NOT
            // EXISTS statements below use the same names, so running both does not fail.
            await _connection.CreateTableAsync<RCSResultRecord>();

            await _connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_RCS_Results_DateTakenUtc ON RCS_Results(DateTakenUtc)");
            await _connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_RCS_Results_TestUuid ON RCS_Results(TestUuid)");

            // Set only after the table and indexes exist; if any step throws, the next call
            // retries the whole setup.
            _initialized = true;
            return _connection;
        }
        finally
        {
            _initializationLock.Release();
        }
    }

    /// <summary>
    /// Lightweight record targeted at the SQLite storage engine. Columns mirror a subset of the
    /// RCS result model to enable fast queries (by UUID or date taken) while a JSON payload
    /// retains all fields for lossless rehydration. Nested section data (for FullModeData) is stored
    /// within this JSON payload.
    /// </summary>
    [Table(TableName)]
    private sealed class RCSResultRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed(Name = "idx_RCS_Results_TestUuid")]
        public string TestUuid { get; set; } = string.Empty;

        [Indexed(Name = "idx_RCS_Results_DateTakenUtc")]
        public string DateTakenUtc { get; set; } = string.Empty;

        public string TrainingMode { get; set; } = string.Empty;

        public string ControllerType { get; set; } = string.Empty;

        public int TimeOnTGTPercentageInteger { get; set; }

        public int TimeUsed { get; set; }

        public int? TargetBiasRudder { get; set; }

        public int? TargetBiasMain { get; set; }

        public int? TargetBiasDifference { get; set; }

        public string JsonPayload { get; set; } = string.Empty;
    }
}
