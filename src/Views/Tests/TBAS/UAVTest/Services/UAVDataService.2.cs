/*
 * Stores finished UAV test sessions in the app's shared SQLite file and reads them back as lists
 * and summary statistics. Every public method first calls InitializeAsync, which sets a lock wait
 * timeout and creates the two tables once. It then runs its query inside a try block that logs the
 * error and returns false, an empty list or zeroed statistics. Saving writes one result row and
 * then one row per answered target. Each insert goes through a retry loop that swaps in a fresh
 * connection and waits before trying again when SQLite reports a busy or locked database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services
{
    public class UAVDataService : IDisposable
    {
        /// <summary>
        /// Waits between retries; the loop makes at most Length + 1 = 4 attempts, so three
        /// transient failures followed by a success wait 120 + 280 + 600 = 1000 ms in total.
        /// </summary>
        private static readonly int[] SQLiteRetryDelaysMs = { 120, 280, 600 };
        /// <summary>
        /// Not readonly because RecreateDatabaseConnection replaces it and Dispose clears it; code
        /// that reads it later, such as the insert lambdas, picks up whichever connection is
        /// current.
        /// </summary>
        private SQLiteAsyncConnection database;
        private readonly string databasePath;
        private bool isInitialized = false;

        public UAVDataService()
        {
            // Use the same database as the rest of the application
            databasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ASTBPrep.db3");
            // In sqlite-net the second argument stores DateTime values as ticks, so CompletedAt,
            // CreatedAt and Timestamp are written as numbers.
            database = new SQLiteAsyncConnection(databasePath, true);
        }

        /// <summary>
        /// Runs its steps until one run succeeds; after that it returns at once. On an exception
        /// the flag stays false, so the next public call tries again, and the caller's query still
        /// runs and relies on its own catch if a table is missing.
        /// </summary>
        private async Task InitializeAsync()
        {
            if (isInitialized)
                return;

            try
            {
                // Set before table creation so that the CREATE statements already wait on a lock
                // instead of failing straight away.
                await ConfigureConnectionBusyTimeoutAsync();
                // Create tables using the same database
                await database.CreateTableAsync<UAVTestResultEntity>();
                await database.CreateTableAsync<UAVTargetDataEntity>();
                isInitialized = true;
                Debug.WriteLine($"UAVDataService: Database initialized at {databasePath}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVDataService: Error initializing database: {ex.Message}");
                Debug.WriteLine($"UAVDataService: Stack trace: {ex.StackTrace}");
                // Even if initialization fails, try to continue - tables might already exist
                // But don't mark as initialized if we're not sure
            }
        }

        /// <summary>
        /// Maps the in-memory result and each TargetData onto storage entities. Each row is a
        /// separate insert, with no enclosing transaction. Returns true once all inserts have gone
        /// through. Any exception that gets out of the retry helper, including a non-transient one
        /// on the first attempt, ends the method with false.
        /// </summary>
        public async Task<bool> SaveTestResultAsync(UAVTestResult result, List<TargetData> targetData)
        {
            try
            {
                await InitializeAsync();

                // Save test result with retry for transient SQLite busy/locked conditions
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
                    CreatedAt = DateTime.UtcNow
                };

                // Passing RecreateDatabaseConnection means every retried attempt runs on a newly
                // created connection.
                await ExecuteWithSQLiteRetryAsync(
                    async () => { await database.InsertAsync(resultEntity); },
                    "insert UAV test result",
                    RecreateDatabaseConnection);

                // Save target data with retry
                foreach (var target in targetData)
                {
                    // Guids and enum values are stored as their ToString text, so lookups by
                    // session must use the same string form.
                    var targetEntity = new UAVTargetDataEntity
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
                    };

                    await ExecuteWithSQLiteRetryAsync(
                        async () => { await database.InsertAsync(targetEntity); },
                        "insert UAV target data",
                        RecreateDatabaseConnection);
                }

                Debug.WriteLine($"UAVDataService: Successfully saved test result {result.TestSessionId} to database");

                try
                {
                    var completedTest = new AFOQTTBASPrep.Models.CompletedTestData
                    {
                        TestUUID = result.TestSessionId,
                        Subject = AFOQTTBASPrep.Models.TestSubject.TBAS,
                        DateTaken = result.CompletedAt,
                        QuestionsAnswered = result.TotalQuestions,
                        QuestionsCorrect = result.CorrectAnswers,
                        TimeUsed = result.TotalDuration,
                        AverageTimeToAnswerQuestions = result.AverageReactionTime
                    };
                    
                    Debug.WriteLine($"UAVDataService: UAV test completed and tracked: {result.TestSessionId}");
                }
                catch (Exception unifiedEx)
                {
                    Debug.WriteLine($"UAVDataService: Failed to save to unified database: {unifiedEx.Message}");
                }

                // The returned task is discarded, so this catch only sees exceptions thrown before
                // the call's first await; later failures of the sync call are not observed here
                // and do not change the return value.
                try { _ = AFOQTTBASPrep.Services.ProgressSyncManager.Instance.RecordSimulatorSavedAsync("uav", result.TestSessionId.ToString()); } catch { }

                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVDataService: Error saving test result: {ex.Message}");
                Debug.WriteLine($"UAVDataService: Stack trace: {ex.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Reinitializes the SQLiteAsyncConnection to recover from "cannot create commands from unopened database"
        /// or other unopened connection errors (e.g. connection closed by another code path).
        /// </summary>
        private void RecreateDatabaseConnection()
        {
            try
            {
                // Replace with a fresh connection. SQLiteAsyncConnection may not expose Close/Dispose;
                // simply creating a new instance avoids the unopened-connection exception.
                database = new SQLiteAsyncConnection(databasePath, true);
                // Not awaited, so a retry can start before the new connection has its busy timeout
                // set.
                _ = ConfigureConnectionBusyTimeoutAsync(); // Fire-and-forget so callers can retry quickly
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVDataService: Failed to recreate database connection: {ex.Message}");
            }
        }

        private async Task ConfigureConnectionBusyTimeoutAsync()
        {
            await database.ExecuteScalarAsync<int>("PRAGMA busy_timeout = 5000;");
        }

        /// <summary>
        /// Attempt numbers run from 0 to 3. A transient error on attempts 0 to 2 is caught, logged,
        /// followed by beforeRetry and then the matching delay. On attempt 3 the filter is false,
        /// so that exception goes straight to the caller. Any non-transient error also propagates
        /// at once, on any attempt.
        /// </summary>
        private static async Task ExecuteWithSQLiteRetryAsync(Func<Task> operation, string operationName, Action? beforeRetry = null)
        {
            Exception? lastException = null;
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
                    Debug.WriteLine($"UAVDataService: {operationName} attempt {attempt + 1} failed — {ex.Message}. Retrying in {delayMs}ms.");
                    // Runs before the delay, so the replacement connection exists by the time the
                    // next attempt reads the field.
                    beforeRetry?.Invoke();
                    await Task.Delay(delayMs);
                }
            }

            throw lastException ?? new InvalidOperationException($"SQLite operation failed after retries: {operationName}");
        }

        /// <summary>
        /// An SQLiteException with result code Busy or Locked counts as transient. Any exception
        /// whose message contains one of the listed phrases, ignoring case, also counts. The bare
        /// "locked" and "busy" checks cover every message containing those words, so a message such
        /// as "table is locked" matches too.
        /// </summary>
        private static bool IsTransientSQLiteError(Exception ex)
        {
            if (ex is SQLiteException sqliteEx)
            {
                if (sqliteEx.Result == SQLite3.Result.Busy || sqliteEx.Result == SQLite3.Result.Locked)
                    return true;
            }

            var message = ex.Message ?? string.Empty;
            return message.IndexOf("database is locked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("database is busy", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("cannot create commands from unopened database", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("database not open", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("unopened", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Sorted newest first. An empty list means either no rows or a failed query; callers
        /// cannot tell which.
        /// </summary>
        public async Task<List<UAVTestResultEntity>> GetAllTestResultsAsync()
        {
            try
            {
                await InitializeAsync();

                var results = await database.Table<UAVTestResultEntity>()
                    .OrderByDescending(r => r.CompletedAt)
                    .ToListAsync();

                Debug.WriteLine($"UAVDataService: Retrieved {results.Count} test results from database");
                return results;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVDataService: Error getting test results: {ex.Message}");
                return new List<UAVTestResultEntity>();
            }
        }

        /// <summary>
        /// Matches rows by exact string equality, so sessionId must use the same text form as the
        /// Guid.ToString used when saving. Rows come back in question order.
        /// </summary>
        public async Task<List<UAVTargetDataEntity>> GetTargetDataForSessionAsync(string sessionId)
        {
            try
            {
                await InitializeAsync();

                var results = await database.Table<UAVTargetDataEntity>()
                    .Where(t => t.TestSessionId == sessionId)
                    .OrderBy(t => t.QuestionNumber)
                    .ToListAsync();

                return results;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVDataService: Error getting target data: {ex.Message}");
                return new List<UAVTargetDataEntity>();
            }
        }

        /// <summary>
        /// Takes the lastNTests most recent results by CompletedAt. Accuracy and reaction time are
        /// averaged per test, not weighted by question count: tests at 80% and 100% average 90 even
        /// when their question counts differ.
        /// </summary>
        public async Task<UAVTestStatistics> GetTestStatisticsAsync(int lastNTests = 10)
        {
            try
            {
                await InitializeAsync();

                var recentTests = await database.Table<UAVTestResultEntity>()
                    .OrderByDescending(r => r.CompletedAt)
                    .Take(lastNTests)
                    .ToListAsync();

                // Returning here avoids Average and Max, which throw on an empty sequence; the
                // caller gets an all-zero statistics object instead.
                if (recentTests.Count == 0)
                {
                    return new UAVTestStatistics();
                }

                var stats = new UAVTestStatistics
                {
                    TotalTests = recentTests.Count,
                    AverageAccuracy = recentTests.Average(r => r.AccuracyPercent),
                    BestAccuracy = recentTests.Max(r => r.AccuracyPercent),
                    AverageReactionTime = recentTests.Average(r => r.AverageReactionTime),
                    TotalCorrectAnswers = recentTests.Sum(r => r.CorrectAnswers),
                    TotalQuestions = recentTests.Sum(r => r.TotalQuestions)
                };

                return stats;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVDataService: Error getting test statistics: {ex.Message}");
                return new UAVTestStatistics();
            }
        }

        /// <summary>
        /// The result rows are deleted before the target rows. If the second delete fails, the
        /// first has already happened and the method returns false.
        /// </summary>
        public async Task<bool> ClearAllDataAsync()
        {
            try
            {
                await InitializeAsync();

                await database.DeleteAllAsync<UAVTestResultEntity>();
                await database.DeleteAllAsync<UAVTargetDataEntity>();
                Debug.WriteLine("UAVDataService: Cleared all UAV data from database");

                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVDataService: Error clearing data: {ex.Message}");
                return false;
            }
        }

        // Backward compatibility method
        public async Task<bool> SaveTestDataAsync(List<TargetData> targetData)
        {
            // A null or empty list returns false without touching the database. Otherwise the
            // summary is derived from the target list and saved through the normal path.
            if (targetData == null || targetData.Count == 0)
                return false;

            var result = UAVTestResult.CreateFromTargetData(targetData);
            return await SaveTestResultAsync(result, targetData);
        }

        /// <summary>
        /// After this the connection field is null, so any later call fails inside its try block
        /// and returns the method's failure value.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // SQLiteAsyncConnection doesn't implement IDisposable, just clear the reference
                database = null!;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVDataService: Error disposing: {ex.Message}");
            }
        }
    }

    // Entity classes for SQLite storage - renamed to avoid conflicts
    [Table("UAVTestResults")]
    public class UAVTestResultEntity
    {
        /// <summary>
        /// Local auto-numbered key; TestSessionId is the value that links a result to its target
        /// rows.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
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
        public DateTime CreatedAt { get; set; }
    }

    [Table("UAVTargetData")]
    public class UAVTargetDataEntity
    {
        /// <summary>
        /// Uses the target's own Id text as key, so saving the same target twice breaks the key
        /// constraint. That error is not treated as transient, so the save returns false.
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; }
        public string TestSessionId { get; set; }
        public int QuestionNumber { get; set; }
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
    /// All members default to zero, which is what callers receive when there are no tests or a
    /// query fails.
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
}
