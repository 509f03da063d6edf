namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using SQLite;
using System.Text.Json;

/// <summary>
/// SQLite-backed persistence for RCS results. Every saved test is one row in RCS_Results.
///
/// Concurrency: all writes and reads flow through the singleton SQLiteAsyncConnection, so the UI thread
/// is never blocked.
/// </summary>
public sealed class RCSDataService
{
    // Table and index identifiers are centralised so the model and the SQL statements cannot drift apart.
    private const string TableName = "RCS_Results";

    // Promotes the singleton initialisation to an awaited gate so only one caller builds the table and
    // indexes while every concurrent caller waits instead of observing a half-initialised connection.
    private readonly SemaphoreSlim initializationLock = new(1, 1);
    private SQLiteAsyncConnection? connection;
    private bool initialized;

    /// <summary>
    /// Persists one RCS result row and returns once the row is written.
    /// </summary>
    public async Task SaveResultAsync(RCSGameData result)
    {
        // A null result is ignored without error, so nothing is written and the caller is not
        // told.
        if (result == null)
        {
            return;
        }

        var database = await GetConnectionAsync().ConfigureAwait(false);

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

        // A single async insert keeps the test-completion path simple and still returns only after the
        // underlying connection has completed the write.
        await database.InsertAsync(record).ConfigureAwait(false);
    }

    /// <summary>
    /// Rewrites the JSON payload and training mode of an existing row, keyed by the immutable
    /// <see cref="RCSGameData.TestUuid"/>.
    /// </summary>
    public async Task UpdatePayloadAsync(RCSGameData result)
    {
        if (result == null)
        {
            return;
        }

        var database = await GetConnectionAsync().ConfigureAwait(false);
        // No matching TestUuid means no row changes and no error. Other columns keep their
        // originally saved values.
        await database.ExecuteAsync(
            $"UPDATE {TableName} SET JsonPayload = ?, TrainingMode = ? WHERE TestUuid = ?",
            JsonSerializer.Serialize(result),
            result.TrainingMode.ToString(),
            result.TestUuid.ToString()).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads every RCS result newest-first, deserializing rows independently so one corrupt payload cannot
    /// prevent the remaining history from appearing.
    /// </summary>
    public async Task<IReadOnlyList<RCSGameData>> LoadResultsAsync()
    {
        var database = await GetConnectionAsync().ConfigureAwait(false);
        var rows = await database.Table<RCSResultRecord>()
            .OrderByDescending(row => row.DateTakenUtc)
            .ToListAsync()
            .ConfigureAwait(false);

        var results = new List<RCSGameData>(rows.Count);
        foreach (var row in rows)
        {
            // Rows without a payload are dropped rather than rebuilt from the scalar columns.
            if (string.IsNullOrWhiteSpace(row.JsonPayload))
            {
                continue;
            }

            try
            {
                var result = JsonSerializer.Deserialize<RCSGameData>(row.JsonPayload);
                // A payload of JSON null deserializes to null and is skipped like a corrupt row.
                if (result != null)
                {
                    results.Add(result);
                }
            }
            catch (Exception)
            {
                // Skip only the unreadable row.
            }
        }

        return results;
    }

    private async Task<SQLiteAsyncConnection> GetConnectionAsync()
    {
        // Fast path after the table/indexes are known to exist; avoids the lock on every read/write.
        if (this.initialized && this.connection != null)
        {
            return this.connection;
        }

        await this.initializationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (this.initialized && this.connection != null)
            {
                return this.connection;
            }

            // The native SQLite provider is registered before the first connection is created.
            SQLitePCL.Batteries_V2.Init();
            this.connection = new SQLiteAsyncConnection(
                DatabaseService.Instance.DatabasePath,
                SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache);
            // The [Indexed] attributes use the same index names as the statements below, so IF NOT
            // EXISTS makes the repeat harmless.
            await this.connection.CreateTableAsync<RCSResultRecord>().ConfigureAwait(false);

            // Indexes support the newest-first history query and per-test lookups without a full table scan.
            await this.connection.ExecuteAsync(
                $"CREATE INDEX IF NOT EXISTS idx_{TableName}_DateTakenUtc ON {TableName}(DateTakenUtc)")
                .ConfigureAwait(false);
            await this.connection.ExecuteAsync(
                $"CREATE INDEX IF NOT EXISTS idx_{TableName}_TestUuid ON {TableName}(TestUuid)")
                .ConfigureAwait(false);

            // This flag is set last, so the fast path never returns a connection whose table is
            // missing. If setup throws, the flag stays false and the next call retries with a new
            // connection.
            this.initialized = true;
            return this.connection;
        }
        finally
        {
            this.initializationLock.Release();
        }
    }

    // Explicit physical table name for RCS results.
    [Table(TableName)]
    private sealed class RCSResultRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// This name must stay equal to the one in the CREATE INDEX statement for TestUuid.
        /// </summary>
        [Indexed(Name = "idx_" + TableName + "_TestUuid")]
        public string TestUuid { get; set; } = string.Empty;

        [Indexed(Name = "idx_" + TableName + "_DateTakenUtc")]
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
