/*
 * Keeps UAV test sessions in SQLite, as one summary row per session in UAVTestResults and one row
 * per answered target in UAVTargetData, with the two linked by the session GUID stored as text.
 * Each public method first awaits InitializeAsync. It sets a busy timeout, creates both tables,
 * and then appends any rows from the older ASTBPrep.db3 file until the UAVDatabaseMovedV1 setting
 * is true. A save turns the model objects into entities and inserts the summary and its targets in
 * one transaction, which is retried on busy or locked errors on a fresh connection. Reads come in
 * two forms: one logs and returns an empty list or zeroed statistics, the other (OrThrow) lets the
 * exception reach the caller.
 */
using SQLite;
using System.Diagnostics;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

// The test project reaches the test hooks below (the database-path constructor and the
// injectable save of UAVRunSaver).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AFOQTTBASPrep.Tests")]

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;

/// <summary>
/// Summary row for one session. Id is a local autoincrement number, so the same session copied from
/// the legacy file gets a new Id here; TestSessionId is the real join key.
/// </summary>
[Table("UAVTestResults")]
public class UAVTestResultEntity
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    /// <summary>
    /// The session Guid's ToString text. Target rows hold the same text, and the legacy copy uses
    /// this value, ignoring case, to detect sessions already present.
    /// </summary>
    public string TestSessionId { get; set; }
    public int TotalQuestions { get; set; }
    public int CorrectAnswers { get; set; }
    public double AccuracyPercent { get; set; }
    public double AverageReactionTime { get; set; }
    public double FastestReactionTime { get; set; }
    public double SlowestReactionTime { get; set; }
    public DateTime CompletedAt { get; set; }
    public double TotalDuration { get; set; }
    public bool WasHardMode { get; set; }
    public bool WasRapidFireMode { get; set; }
    /// <summary>
    /// Set to DateTime.UtcNow when the row is saved, unlike CompletedAt, which comes from the run;
    /// with storeDateTimeAsTicks both are stored as tick counts.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// UAVRunSaver passes "full" or "practice", SaveTestDataAsync leaves it null, and
    /// SetFullModeDataIfMissingAsync can later set "full" together with the JSON.
    /// </summary>
    public string TrainingMode { get; set; }
    public string FullModeDataJson { get; set; }
}

/// <summary>
/// One answered target. Its primary key is the caller's Guid as text, not autoincrement, so
/// inserting a second row with the same Id fails the whole save transaction.
/// </summary>
[Table("UAVTargetData")]
public class UAVTargetDataEntity
{
    [PrimaryKey]
    public string Id { get; set; }
    public string TestSessionId { get; set; }
    public int QuestionNumber { get; set; }
    /// <summary>
    /// Direction, target and offset are stored as the ToString text of the model's values, not as
    /// numbers.
    /// </summary>
    public string AircraftDirection { get; set; }
    public string RequestedTarget { get; set; }
    public string Offset { get; set; }
    public int SelectedIndex { get; set; }
    public int CorrectIndex { get; set; }
    public bool IsCorrect { get; set; }
    public double ReactionTime { get; set; }
    public DateTime Timestamp { get; set; }
    public string UserId { get; set; }
    public string DeviceInfo { get; set; }
    public string AppVersion { get; set; }
    public bool IsPracticeMode { get; set; }
    public bool DifficultyIsHard { get; set; }
}

/// <summary>
/// Not a table: an in-memory aggregate built by GetTestStatisticsAsync, all zero when there are no
/// rows or the query fails.
/// </summary>
public class UAVTestStatistics
{
    public int TotalTests { get; set; }
    public double AverageAccuracy { get; set; }
    public double BestAccuracy { get; set; }
    public double AverageReactionTime { get; set; }
    public int TotalCorrectAnswers { get; set; }
    public int TotalQuestions { get; set; }
}

public class UAVDataService : IDisposable
{
    /// <summary>
    /// Not readonly because RecreateDatabaseConnection swaps in a new connection between save
    /// retries and Dispose clears it.
    /// </summary>
    private SQLiteAsyncConnection database;
    private readonly string databasePath;
    /// <summary>
    /// True only through the test constructor, which keeps a temporary database from pulling in the
    /// legacy rows.
    /// </summary>
    private readonly bool skipLegacyCopy;
    /// <summary>
    /// Set only after tables exist and the legacy step has run, so an init that throws is tried
    /// again on the next call.
    /// </summary>
    private bool isInitialized;
    /// <summary>
    /// Three delays mean at most four attempts, with 120 + 280 + 600 = 1000 ms of waiting in total.
    /// </summary>
    private static readonly int[] SQLiteRetryDelaysMs = { 120, 280, 600 };
    /// <summary>
    /// Static, so every service instance in the process shares it and two instances can't run the
    /// legacy copy at the same time.
    /// </summary>
    private static readonly SemaphoreSlim LegacyCopyLock = new(1, 1);

    public UAVDataService()
    {
        // Shared app database — UAV tables live alongside TBAS / AFOQT.
        databasePath = DatabaseService.Instance.DatabasePath;
        // The shared database folder may not exist yet on first launch; CreateDirectory does
        // nothing when it already exists.
        var databaseDirectory = Path.GetDirectoryName(databasePath);
        Directory.CreateDirectory(databaseDirectory);
        database = new SQLiteAsyncConnection(databasePath, storeDateTimeAsTicks: true);
    }

    /// <summary>Test hook — target an arbitrary database file and never read the legacy store.</summary>
    internal UAVDataService(string databasePath) : this(databasePath, skipLegacyCopy: true) { }

    /// <summary>
    /// Unlike the public constructor, this does not create the parent folder, so callers must pass
    /// a path in an existing directory.
    /// </summary>
    private UAVDataService(string databasePath, bool skipLegacyCopy)
    {
        this.databasePath = databasePath;
        this.skipLegacyCopy = skipLegacyCopy;
        database = new SQLiteAsyncConnection(databasePath, storeDateTimeAsTicks: true);
    }

    private static string LegacyAstbPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ASTBPrep.db3");

    /// <summary>
    /// Called at the start of each public method. Any failure is only logged, and the caller then
    /// runs its query against whatever state the database is in.
    /// </summary>
    private async Task InitializeAsync()
    {
        if (isInitialized) return;

        try
        {
            // File-backed database: a concurrent rapid-fire save can hold the write lock.
            // Give SQLite-net a real busy timeout once instead of relying only on the
            // call-level retry path (which still backs up the queue on long locks).
            await ConfigureConnectionBusyTimeoutAsync();

            await database.CreateTableAsync<UAVTestResultEntity>();
            await database.CreateTableAsync<UAVTargetDataEntity>();
            // Must come after both CreateTableAsync calls because the copy reads the target tables
            // to find rows already present.
            await CopyLegacyRowsOnceAsync();
            isInitialized = true;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Database init error: {ex.Message}");
        }
    }

    private async Task CopyLegacyRowsOnceAsync()
    {
        if (skipLegacyCopy) return;

        await LegacyCopyLock.WaitAsync();
        try
        {
            // Checked inside the lock, so a second waiter sees the flag already set by the first
            // and returns.
            if (UserSettingsService.Instance.UAVDatabaseMovedV1) return;

            await CopyUavRowsAsync(LegacyAstbPath(), database);

            // Reached only if the copy did not throw, so a failed copy leaves the flag false and a
            // later service instance tries again.
            UserSettingsService.Instance.UAVDatabaseMovedV1 = true;
            await UserSettingsService.Instance.SaveAsync();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"UAV legacy ASTBPrep copy failed (will retry next launch): {ex.Message}");
        }
        finally
        {
            LegacyCopyLock.Release();
        }
    }

    /// <summary>Append legacy UAV rows the target has no matching Id for. Returns rows appended.</summary>
    internal static async Task<int> CopyUavRowsAsync(string fromPath, SQLiteAsyncConnection to)
    {
        // A null, blank or missing legacy path copies nothing and returns 0 without opening a
        // connection.
        if (string.IsNullOrWhiteSpace(fromPath) || !File.Exists(fromPath)) return 0;

        var copied = 0;
        // Opened read-only so the copy never changes the legacy file.
        var from = new SQLiteAsyncConnection(fromPath, SQLiteOpenFlags.ReadOnly);
        try
        {
            List<UAVTestResultEntity> oldResults;
            // A legacy file without the table throws SQLiteException, which is read as "no rows"
            // so the other table can still be copied.
            try { oldResults = await from.Table<UAVTestResultEntity>().ToListAsync(); }
            catch (SQLiteException) { oldResults = new List<UAVTestResultEntity>(); }
            List<UAVTargetDataEntity> oldTargets;
            try { oldTargets = await from.Table<UAVTargetDataEntity>().ToListAsync(); }
            catch (SQLiteException) { oldTargets = new List<UAVTargetDataEntity>(); }

            // Reconcile against the target: copy rows it doesn't already have so partial data
            // from an interrupted copy is completed instead of being skipped forever.
            var existingSessionIds = new HashSet<string>(
                (await to.Table<UAVTestResultEntity>().ToListAsync())
                    .Select(r => r.TestSessionId ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);
            var existingTargetIds = new HashSet<string>(
                (await to.Table<UAVTargetDataEntity>().ToListAsync())
                    .Select(t => t.Id ?? string.Empty),
                StringComparer.OrdinalIgnoreCase);

            // Summaries and targets commit together; if any insert throws, nothing from this pass
            // is kept and the exception reaches CopyLegacyRowsOnceAsync.
            await to.RunInTransactionAsync(connection =>
            {
                foreach (var result in oldResults)
                {
                    // Matching ignores case: a legacy session "ABC" is skipped when the target
                    // already holds "abc".
                    if (existingSessionIds.Contains(result.TestSessionId ?? string.Empty)) continue;

                    // With an AutoIncrement key, an Id of 0 makes SQLite assign the next number,
                    // which avoids clashing with Ids already in the target.
                    result.Id = 0; // let SQLite assign a fresh local Id
                    connection.Insert(result);
                    copied++;
                }

                foreach (var row in oldTargets)
                {
                    // Target rows keep their own Id, since that Id is both the primary key and the
                    // value used to detect duplicates.
                    if (existingTargetIds.Contains(row.Id ?? string.Empty)) continue;

                    connection.Insert(row);
                    copied++;
                }
            });
        }
        finally
        {
            // Runs whether the copy succeeds or throws, so the legacy file is not left open.
            await from.CloseAsync();
        }

        // Counts summaries and targets together: for example, 2 new sessions with 30 new targets
        // gives 32.
        return copied;
    }

    /// <summary>
    /// Fills the mode and JSON only on rows whose JSON is still NULL, so it never overwrites. An
    /// unknown sessionId changes nothing, and errors are logged and swallowed.
    /// </summary>
    public async Task SetFullModeDataIfMissingAsync(string sessionId, string fullModeDataJson)
    {
        try
        {
            await InitializeAsync();
            await database.ExecuteAsync(
                "UPDATE UAVTestResults SET TrainingMode = ?, FullModeDataJson = ? WHERE TestSessionId = ? AND FullModeDataJson IS NULL",
                "full", fullModeDataJson, sessionId);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"SetFullModeDataIfMissingAsync failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns true only after the transaction commits. The later steps can't turn a committed save
    /// into false.
    /// </summary>
    public async Task<bool> SaveTestResultAsync(UAVTestResult result, List<TargetData> targetData, string trainingMode = null, string fullModeDataJson = null)
    {
        bool savedToStorage = false;

        try
        {
            await InitializeAsync();

            var resultEntity = new UAVTestResultEntity
            {
                TestSessionId = result.TestSessionId.ToString(),
                TotalQuestions = result.TotalQuestions,
                CorrectAnswers = result.CorrectAnswers,
                AccuracyPercent = result.AccuracyPercent,
                AverageReactionTime = result.AverageReactionTime,
                FastestReactionTime = result.FastestReactionTime,
                SlowestReactionTime = result.SlowestReactionTime,
                CompletedAt = result.CompletedAt,
                TotalDuration = result.TotalDuration,
                WasHardMode = result.WasHardMode,
                WasRapidFireMode = result.WasRapidFireMode,
                CreatedAt = DateTime.UtcNow,
                TrainingMode = trainingMode,
                FullModeDataJson = fullModeDataJson
            };

            // All entities are built before touching the database, so a bad input fails before any
            // row is written.
            var targetEntities = new List<UAVTargetDataEntity>(targetData.Count);
            foreach (var target in targetData)
            {
                targetEntities.Add(new UAVTargetDataEntity
                {
                    Id = target.Id.ToString(),
                    TestSessionId = target.TestSessionId.ToString(),
                    QuestionNumber = target.QuestionNumber,
                    AircraftDirection = target.AircraftDirection.ToString(),
                    RequestedTarget = target.RequestedTarget.ToString(),
                    Offset = target.Offset.ToString(),
                    SelectedIndex = target.SelectedIndex,
                    CorrectIndex = target.CorrectIndex,
                    IsCorrect = target.IsCorrect,
                    ReactionTime = target.ReactionTime,
                    Timestamp = target.Timestamp,
                    UserId = target.UserId,
                    DeviceInfo = target.DeviceInfo,
                    AppVersion = target.AppVersion,
                    IsPracticeMode = target.IsPracticeMode,
                    DifficultyIsHard = target.DifficultyIsHard
                });
            }

            // Each retry runs the whole transaction again on the connection created by
            // beforeRetry. A failed attempt has rolled back, so no half-written session is left
            // behind.
            await ExecuteWithSQLiteRetryAsync(
                () => database.RunInTransactionAsync(connection =>
                {
                    // Result + its targets commit together — a lock failure can't strand
                    // one half. Insert (not Update) authored once with IDs; never rewrite.
                    connection.Insert(resultEntity);
                    foreach (var entity in targetEntities)
                        connection.Insert(entity);
                }),
                operationName: "insert UAV test result with its target data",
                beforeRetry: RecreateDatabaseConnection);

            savedToStorage = true;
            Debug.WriteLine($"UAV results saved with ID: {resultEntity.Id}");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Database save error: {ex.Message}");
            // On failure the progress signal below is never sent.
            return false;
        }

        // Session already saved; building the summary is best-effort (failure must not mask it).
        try
        {
            CompletedTestData testData = new CompletedTestData
            {
                TestUUID = result.TestSessionId,
                Subject = TestSubject.TBAS,
                DateTaken = result.CompletedAt,
                QuestionsAnswered = result.TotalQuestions,
                QuestionsCorrect = result.CorrectAnswers,
                TimeUsed = result.TotalDuration,
                AverageTimeToAnswerQuestions = result.AverageReactionTime
            };
        }
        catch (Exception)
        {
        }

        // Live signal for other open screens.
        // Failure is ignored — it must not mask a saved session.
        try
        {
            // The task is not awaited, so the save returns without waiting for the signal. This
            // catch only sees exceptions thrown before the task is returned.
            _ = ProgressSyncManager.Instance.RecordSimulatorSavedAsync("uav", result.TestSessionId.ToString());
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"UAV save signal failed: {ex.Message}");
        }

        return savedToStorage;
    }

    private void RecreateDatabaseConnection()
    {
        try
        {
            database = new SQLiteAsyncConnection(databasePath, storeDateTimeAsTicks: true);
            _ = ConfigureConnectionBusyTimeoutAsync();
        }
        catch (Exception)
        {
        }
    }

    private async Task ConfigureConnectionBusyTimeoutAsync()
    {
        // SQLite waits up to 5000 ms for a competing lock before reporting busy.
        await database.ExecuteScalarAsync<int>("PRAGMA busy_timeout = 5000;");
    }

    private static async Task ExecuteWithSQLiteRetryAsync(
        Func<Task> operation,
        string operationName,
        Action? beforeRetry = null)
    {
        Exception? lastException = null;
        // Attempts 0, 1 and 2 can retry after waiting 120, 280 and 600 ms. A transient failure on
        // attempt 3, or any non-transient failure, does not match the filter and propagates as
        // thrown.
        for (var attempt = 0; attempt <= SQLiteRetryDelaysMs.Length; attempt++)
        {
            try
            {
                await operation();
                return;
            }
            catch (Exception ex) when (IsTransientSQLiteError(ex) && attempt < SQLiteRetryDelaysMs.Length)
            {
                lastException = ex;
                var delayMs = SQLiteRetryDelaysMs[attempt];
                // The connection is rebuilt before the wait, so the delay also covers its setup.
                beforeRetry?.Invoke();
                await Task.Delay(delayMs);
            }
        }

        throw lastException ?? new InvalidOperationException($"SQLite operation failed after retries: {operationName}");
    }

    /// <summary>
    /// Busy and Locked result codes count as transient. Failing that, any exception type whose
    /// message contains "locked", "busy", "unopened" or "database not open" also counts.
    /// </summary>
    private static bool IsTransientSQLiteError(Exception ex)
    {
        if (ex is SQLiteException sqliteEx)
        {
            if (sqliteEx.Result == SQLite3.Result.Busy ||
                sqliteEx.Result == SQLite3.Result.Locked)
            {
                return true;
            }
        }

        var msg = ex.Message ?? string.Empty;
        return msg.Contains("database is locked", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("database is busy", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("cannot create commands from unopened database", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("database not open", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("unopened", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("locked", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("busy", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Newest first by CompletedAt; any failure yields an empty list, so callers can't tell an
    /// error from having no data.
    /// </summary>
    public async Task<List<UAVTestResultEntity>> GetAllTestResultsAsync()
    {
        try
        {
            await InitializeAsync();
            return await database.Table<UAVTestResultEntity>()
                .OrderByDescending(r => r.CompletedAt)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Database retrieval error: {ex.Message}");
            return new List<UAVTestResultEntity>();
        }
    }

    /// <summary>
    /// Same query with no catch, for callers that must tell a failure apart from an empty history.
    /// </summary>
    public async Task<List<UAVTestResultEntity>> GetAllTestResultsOrThrowAsync()
    {
        await InitializeAsync();
        return await database.Table<UAVTestResultEntity>()
            .OrderByDescending(r => r.CompletedAt)
            .ToListAsync();
    }
    
    /// <summary>
    /// The filter is an exact text match, unlike the case-insensitive legacy check, so sessionId
    /// must be in the same Guid ToString form used when saving.
    /// </summary>
    public async Task<List<UAVTargetDataEntity>> GetTargetDataForSessionOrThrowAsync(string sessionId)
    {
        await InitializeAsync();

        return await database.Table<UAVTargetDataEntity>()
            .Where(t => t.TestSessionId == sessionId)
            .OrderBy(t => t.QuestionNumber)
            .ToListAsync();
    }

    public async Task<List<UAVTargetDataEntity>> GetTargetDataForSessionAsync(string sessionId)
    {
        try
        {
            await InitializeAsync();

            return await database.Table<UAVTargetDataEntity>()
                .Where(t => t.TestSessionId == sessionId)
                .OrderBy(t => t.QuestionNumber)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Database target data retrieval error: {ex.Message}");
            return new List<UAVTargetDataEntity>();
        }
    }

    /// <summary>
    /// Aggregates the newest lastNTests rows. Averages are per test, not per question: tests at
    /// 100% of 10 and 50% of 30 give AverageAccuracy 75, while the totals are 25 correct of 40.
    /// </summary>
    public async Task<UAVTestStatistics> GetTestStatisticsAsync(int lastNTests = 10)
    {
        try
        {
            await InitializeAsync();

            var results = await database.Table<UAVTestResultEntity>()
                .OrderByDescending(r => r.CompletedAt)
                .Take(lastNTests)
                .ToListAsync();

            // Average and Max throw on an empty sequence, so no rows returns zeroed statistics.
            if (!results.Any())
                return new UAVTestStatistics();

            return new UAVTestStatistics
            {
                TotalTests = results.Count,
                AverageAccuracy = results.Average(r => r.AccuracyPercent),
                BestAccuracy = results.Max(r => r.AccuracyPercent),
                AverageReactionTime = results.Average(r => r.AverageReactionTime),
                TotalCorrectAnswers = results.Sum(r => r.CorrectAnswers),
                TotalQuestions = results.Sum(r => r.TotalQuestions)
            };
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Database statistics error: {ex.Message}");
            return new UAVTestStatistics();
        }
    }

    public async Task<bool> ClearAllDataAsync()
    {
        try
        {
            await InitializeAsync();

            // The two deletes are separate statements; if the second throws, the summaries are
            // already gone and the method returns false.
            await database.DeleteAllAsync<UAVTestResultEntity>();
            await database.DeleteAllAsync<UAVTargetDataEntity>();

            Debug.WriteLine("All UAV data cleared from database");
            return true;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Database clear error: {ex.Message}");
            return false;
        }
    }

    #region Compatibility Methods

    /// <summary>
    /// Null or empty input returns false without opening the database. Otherwise the summary is
    /// derived from the rows and saved with no training mode or full-mode JSON.
    /// </summary>
    public async Task<bool> SaveTestDataAsync(List<TargetData> targetData)
    {
        if (targetData == null || !targetData.Any())
            return false;

        var result = UAVTestResult.CreateFromTargetData(targetData);
        return await SaveTestResultAsync(result, targetData);
    }


    /// <summary>
    /// UAVRunSaver creates each service in a using block, so this runs right after each save.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // Drop the reference so SQLite can close.
            database = null;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error disposing UAV data service: {ex.Message}");
        }
    }
    #endregion
}
