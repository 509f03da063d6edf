/*
 * Stores each completed standard test as one SQLite row holding its subject, its UTC date text and
 * the whole CompletedTestData as JSON. Every public method first awaits GetConnectionAsync, which
 * sets up the database once and then returns the same connection. Reads sort by the stored date
 * text and deserialize each row, skipping rows that are blank or fail to parse, so one bad row
 * never fails a whole load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using SQLitePCL;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

public sealed class StandardTestDataService
{
    private const string TableName = "CompletedStandardTests";
    /// <summary>
    /// Only one caller at a time runs the setup in GetConnectionAsync; initialized records that it
    /// finished.
    /// </summary>
    private readonly SemaphoreSlim initializationLock = new(1, 1);

    private SQLiteAsyncConnection? connection;
    private bool initialized;

    public async Task SaveTestResultAsync(CompletedTestData completedTest)
    {
        if (completedTest is null)
            return;

        var db = await GetConnectionAsync();
        var row = new CompletedStandardTestRecord
        {
            TestUuid = completedTest.TestUUID.ToString(),
            Subject = completedTest.Subject.ToString(),
            DateTakenUtc = completedTest.DateTaken.ToUniversalTime().ToString("O"),
            JsonPayload = JsonSerializer.Serialize(completedTest)
        };

        // Always adds a new row, so saving the same TestUUID twice stores two rows, and the lookup
        // by id returns just one of them.
        await db.InsertAsync(row);
    }

    public async Task<HashSet<string>> LoadRecentQuestionIdsAsync(TestSubject subject, int recentTestCount = 4)
    {
        var db = await GetConnectionAsync();
        var subjectName = subject.ToString();

        // recentTestCount limits the number of tests read, not the number of ids returned.
        var rows = await db.Table<CompletedStandardTestRecord>()
            .Where(row => row.Subject == subjectName)
            .OrderByDescending(row => row.DateTakenUtc)
            .Take(recentTestCount)
            .ToListAsync();

        // Correct and incorrect hashes from all the read tests are merged case-insensitively, so
        // an id seen in several tests appears once.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.JsonPayload))
                continue;

            try
            {
                var completed = JsonSerializer.Deserialize<CompletedTestData>(row.JsonPayload);
                if (completed is null)
                    continue;

                foreach (var hash in completed.CorrectlyAnsweredQuestionHashes)
                    ids.Add(hash);

                foreach (var hash in completed.IncorrectlyAnsweredQuestionHashes)
                    ids.Add(hash);
            }
            catch
            {
                continue;
            }
        }

        return ids;
    }

    public async Task<List<CompletedTestData>> LoadCompletedTestsAsync(TestSubject? subject = null)
    {
        var db = await GetConnectionAsync();
        var query = db.Table<CompletedStandardTestRecord>();

        if (subject.HasValue)
        {
            var subjectName = subject.Value.ToString();
            // Rows match by the enum member's name as written in SaveTestResultAsync, so renaming
            // a member hides rows saved under the old name.
            query = query.Where(row => row.Subject == subjectName);
        }

        var rows = await query
            .OrderByDescending(row => row.DateTakenUtc)
            .ToListAsync();

        // Rows.Count is only an upper bound, because skipped rows are not added.
        var results = new List<CompletedTestData>(rows.Count);
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.JsonPayload))
                continue;

            try
            {
                var completed = JsonSerializer.Deserialize<CompletedTestData>(row.JsonPayload);
                if (completed is not null)
                    results.Add(completed);
            }
            catch
            {
                continue;
            }
        }

        return results;
    }

    /// <summary>
    /// The saved test with this id, or null when none is stored or its payload is unreadable.
    /// </summary>
    public async Task<CompletedTestData?> LoadCompletedTestByUuidAsync(Guid testUuid)
    {
        var db = await GetConnectionAsync();
        var testUuidText = testUuid.ToString();
        var row = await db.Table<CompletedStandardTestRecord>()
            .Where(record => record.TestUuid == testUuidText)
            .FirstOrDefaultAsync();
        if (row is null || string.IsNullOrWhiteSpace(row.JsonPayload))
            return null;

        try
        {
            return JsonSerializer.Deserialize<CompletedTestData>(row.JsonPayload);
        }
        catch
        {
            return null;
        }
    }

    private async Task<SQLiteAsyncConnection> GetConnectionAsync()
    {
        // This fast path skips the lock once setup has completed.
        if (initialized && connection is not null)
            return connection;

        await initializationLock.WaitAsync();
        try
        {
            // A caller that waited while another finished setup returns that connection here
            // instead of opening a second one.
            if (initialized && connection is not null)
                return connection;

            // On a fresh machine the app-data folder may not exist yet; SQLite creates the file
            // but not its folder.
            Directory.CreateDirectory(Path.GetDirectoryName(DatabaseService.Instance.DatabasePath)!);

            // Registers the native SQLite provider for SQLitePCL before the first connection
            // opens.
            Batteries_V2.Init();

            connection = new SQLiteAsyncConnection(
                DatabaseService.Instance.DatabasePath,
                SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache,
                true);

            // Creates the table, along with the TestUuid index from the attribute, if it is
            // missing; IF NOT EXISTS makes the two extra index statements harmless on an existing
            // file.
            await connection.CreateTableAsync<CompletedStandardTestRecord>();

            await connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_CompletedStandardTests_Subject ON CompletedStandardTests(Subject)");
            await connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_CompletedStandardTests_DateTakenUtc ON CompletedStandardTests(DateTakenUtc)");

            // Set only after every step succeeds, so if any step throws, the next call runs setup
            // again.
            initialized = true;
            return connection;
        }
        finally
        {
            initializationLock.Release();
        }
    }

    /// <summary>
    /// The raw CREATE INDEX statements use this table name, so renaming one means renaming the
    /// other.
    /// </summary>
    [Table("CompletedStandardTests")]
    private sealed class CompletedStandardTestRecord
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed(Name = "idx_CompletedStandardTests_TestUuid")]
        public string TestUuid { get; set; } = string.Empty;

        public string Subject { get; set; } = string.Empty;

        public string DateTakenUtc { get; set; } = string.Empty;

        public string JsonPayload { get; set; } = string.Empty;
    }
}
