/*
 * Stores per-lesson completion and last-viewed times in a LessonProgress table inside the SQLite
 * file named by DatabaseService, all under one fixed user ID. Every query goes through
 * GetDatabaseAsync, which runs the one-time setup of schema check, table and indexes. Writes look
 * a row up by user, track and lesson, then update it in place or insert it, and times are kept as
 * round-trip "O" strings that are parsed back on read. Account deletion takes the setup lock,
 * empties the table and closes the connection, so the next call opens and sets everything up
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using SQLite;
using SQLitePCL;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Service for managing user-specific progress persistence.
/// Tracks which lessons users have completed across all training tracks.
/// </summary>
public sealed class UserProgressService
{
    /// <summary>
    /// Every row uses this one value, so progress is not split by signed-in account.
    /// </summary>
    private const string DefaultUserId = "default";

    private SQLiteAsyncConnection? database;
    private bool isInitialized;

    /// <summary>
    /// Gets the singleton instance of UserProgressService.
    /// </summary>
    public static UserProgressService Instance => Singleton.Value;

    private readonly SemaphoreSlim initializationLock = new(1, 1);
    
    private UserProgressService()
    {
    }
    
    /// <summary>
    /// Initializes the user progress database.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Unlocked fast path; the second check inside the lock covers callers that waited while
        // another caller finished setup.
        if (isInitialized)
            return;

        await initializationLock.WaitAsync();
        try
        {
            if (isInitialized)
                return;

            // The connection opens DatabaseService's DatabasePath, so that service is set up
            // first, and Batteries_V2.Init prepares the native SQLite provider before the
            // connection is created.
            await DatabaseService.Instance.InitializeAsync();
            Batteries_V2.Init();
            database = new SQLiteAsyncConnection(
                DatabaseService.Instance.DatabasePath,
                SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache | SQLiteOpenFlags.Create);
            // Runs before CreateTableAsync so that an old table without an Id column is dropped
            // and then recreated with the current columns.
            await EnsureLessonProgressTableSchemaAsync(database);
            await database.CreateTableAsync<LessonProgressEntity>();
            // Allows at most one row per user, track and lesson; if an existing table already
            // holds duplicates, this statement throws out of InitializeAsync and isInitialized
            // stays false.
            await database.ExecuteAsync("CREATE UNIQUE INDEX IF NOT EXISTS ux_lesson_progress_user_track_lesson ON LessonProgress(UserId, TrackId, LessonId)");
            await database.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_lesson_progress_track ON LessonProgress(UserId, TrackId)");
            await database.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_lesson_progress_completed ON LessonProgress(UserId, IsCompleted)");

            // Set only after every step succeeds, so a failure makes the next call retry from the
            // start.
            isInitialized = true;
        }
        finally
        {
            initializationLock.Release();
        }
    }
    
    /// <summary>
    /// Gets the progress for a specific lesson.
    /// </summary>
    /// <param name="trackId">The track ID.</param>
    /// <param name="lessonId">The lesson ID.</param>
    /// <returns>Lesson progress data.</returns>
    public async Task<LessonProgressData> GetLessonProgressAsync(string trackId, string lessonId)
    {
        var database = await GetDatabaseAsync();
        var progress = await database.Table<LessonProgressEntity>()
            .FirstOrDefaultAsync(p => p.UserId == DefaultUserId && p.TrackId == trackId && p.LessonId == lessonId);

        if (progress is null)
            return new LessonProgressData();

        return new LessonProgressData
        {
            IsCompleted = progress.IsCompleted,
            CompletedDate = ParseDateTime(progress.CompletedDate),
            LastViewedDate = ParseDateTime(progress.LastViewedDate)
        };
    }
    
    /// <summary>
    /// Marks a lesson as completed.
    /// </summary>
    /// <param name="trackId">The track ID.</param>
    /// <param name="lessonId">The lesson ID.</param>
    public async Task MarkLessonCompleteAsync(string trackId, string lessonId)
    {
        var database = await GetDatabaseAsync();
        var progress = await database.Table<LessonProgressEntity>()
            .FirstOrDefaultAsync(p => p.UserId == DefaultUserId && p.TrackId == trackId && p.LessonId == lessonId);
        var now = DateTime.UtcNow.ToString("O");

        // Completing a lesson again moves CompletedDate and LastViewedDate to the new time.
        if (progress is not null)
        {
            progress.IsCompleted = true;
            progress.CompletedDate = now;
            progress.LastViewedDate = now;
            await database.UpdateAsync(progress);
            return;
        }

        var entity = new LessonProgressEntity
        {
            UserId = DefaultUserId,
            TrackId = trackId,
            LessonId = lessonId,
            IsCompleted = true,
            CompletedDate = now,
            LastViewedDate = now
        };
        await database.InsertAsync(entity);
    }

    public async Task<List<(string TrackId, string LessonId, DateTime? Completed)>> GetAllCompletedLessonsAsync()
    {
        var database = await GetDatabaseAsync();
        var entities = await database.Table<LessonProgressEntity>()
            .Where(p => p.UserId == DefaultUserId && p.IsCompleted)
            .ToListAsync();

        // CompletedDate is null when the stored text does not parse.
        var rows = new List<(string, string, DateTime?)>(entities.Count);
        foreach (var entity in entities)
        {
            rows.Add((entity.TrackId, entity.LessonId, ParseDateTime(entity.CompletedDate)));
        }

        return rows;
    }

    /// <summary>Marks a lesson as completed at the given time.</summary>
    public async Task SetLessonCompletedAsync(string trackId, string lessonId, DateTime completedUtc)
    {
        var database = await GetDatabaseAsync();
        var existing = await database.Table<LessonProgressEntity>()
            .FirstOrDefaultAsync(p => p.UserId == DefaultUserId && p.TrackId == trackId && p.LessonId == lessonId);
        // ToUniversalTime treats an Unspecified Kind as local time, so pass a Utc value to store
        // the exact instant.
        var completedText = completedUtc.ToUniversalTime().ToString("O");

        if (existing is not null)
        {
            existing.IsCompleted = true;
            existing.CompletedDate = completedText;
            // An existing view time is kept and is filled from the completion time only when
            // blank.
            if (string.IsNullOrWhiteSpace(existing.LastViewedDate))
                existing.LastViewedDate = completedText;
            await database.UpdateAsync(existing);
            return;
        }

        var entity = new LessonProgressEntity
        {
            UserId = DefaultUserId,
            TrackId = trackId,
            LessonId = lessonId,
            IsCompleted = true,
            CompletedDate = completedText,
            LastViewedDate = completedText
        };
        await database.InsertAsync(entity);
    }

    /// <summary>
    /// Updates the last viewed timestamp for a lesson.
    /// </summary>
    /// <param name="trackId">The track ID.</param>
    /// <param name="lessonId">The lesson ID.</param>
    public async Task UpdateLastViewedAsync(string trackId, string lessonId)
    {
        var database = await GetDatabaseAsync();
        var progress = await database.Table<LessonProgressEntity>()
            .FirstOrDefaultAsync(p => p.UserId == DefaultUserId && p.TrackId == trackId && p.LessonId == lessonId);
        var now = DateTime.UtcNow.ToString("O");

        // Only the timestamp changes, so a lesson that is already completed stays completed.
        if (progress is not null)
        {
            progress.LastViewedDate = now;
            await database.UpdateAsync(progress);
            return;
        }

        // A first view inserts an incomplete row with no CompletedDate.
        var entity = new LessonProgressEntity
        {
            UserId = DefaultUserId,
            TrackId = trackId,
            LessonId = lessonId,
            IsCompleted = false,
            LastViewedDate = now
        };
        await database.InsertAsync(entity);
    }
    
    /// <summary>
    /// Clears all learner progress and releases the database before account erasure closes the app.
    /// </summary>
    public async Task ClearAllProgressForAccountDeletionAsync()
    {
        // A concurrent InitializeAsync waits on this lock, then sets up again once isInitialized
        // has been reset.
        await initializationLock.WaitAsync();
        try
        {
            if (database is not null)
            {
                try
                {
                    // A failed delete is swallowed, and the connection is still closed.
                    await database.ExecuteAsync("DELETE FROM LessonProgress");
                }
                catch (Exception)
                {
                    // Account deletion remains best-effort for already-missing local rows.
                }

                await database.CloseAsync();
                database = null;
            }

            // Reset even when no connection was open, so the next access reopens the file and
            // recreates the table.
            isInitialized = false;
        }
        finally
        {
            initializationLock.Release();
        }
    }

    private async Task<SQLiteAsyncConnection> GetDatabaseAsync()
    {
        await InitializeAsync();
        // database is null here only if account deletion cleared it after InitializeAsync
        // returned.
        return database ?? throw new InvalidOperationException("User progress database was not initialized.");
    }

    /// <summary>
    /// Drops a legacy LessonProgress table that lacks the Id column.
    /// </summary>
    private static async Task EnsureLessonProgressTableSchemaAsync(SQLiteAsyncConnection db)
    {
        var tableExists = await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'LessonProgress'");

        if (tableExists == 0)
            return;

        // Zero Id columns means the older layout, and dropping that table discards its rows.
        var usesCurrentSchema = await db.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM pragma_table_info('LessonProgress') WHERE name = 'Id'");
        if (usesCurrentSchema == 0)
            await db.ExecuteAsync("DROP TABLE IF EXISTS LessonProgress");
    }

    /// <summary>
    /// Null or unparsable text gives null, and by default a "O" string ending in Z comes back
    /// converted to local time.
    /// </summary>
    private static DateTime? ParseDateTime(string? value) =>
        DateTime.TryParse(value, out var parsed) ? parsed : null;

    private static readonly Lazy<UserProgressService> Singleton = new(() => new UserProgressService());
}
