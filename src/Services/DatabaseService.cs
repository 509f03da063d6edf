/*
 * Keeps one process-wide SQLite connection to a flashcard database file under local application
 * data, opened lazily on first use. Every data method goes through GetConnectionAsync, which
 * awaits InitializeAsync, so callers never need to initialize first. Initialization creates the
 * folder, the Flashcards table and two indexes, and seeds default cards only when the table is
 * empty. The reset methods delete rows flagged IsDefault and reinsert defaults, leaving other rows
 * alone. The debug delete closes the connection and clears the initialized flag, so the next data
 * call recreates and reseeds the file.
 */
using AFOQTTBASPrep.Models;
using SQLite;

namespace AFOQTTBASPrep.Services
{
    public sealed class DatabaseService
    {
        private const string DatabaseFolderName = "AFOQTTBASPrep";
        private const string DatabaseFileName = "afoqt_flashcards.db3";

        /// <summary>
        /// Lazy&lt;T&gt; with its default thread-safe mode runs the private constructor once, even
        /// when several threads read Instance at the same time.
        /// </summary>
        private static readonly Lazy<DatabaseService> Singleton =
            new(() => new DatabaseService());

        private readonly string databasePath;
        /// <summary>
        /// A semaphore is used rather than a lock statement because initialization awaits inside
        /// the guarded section.
        /// </summary>
        private readonly SemaphoreSlim initializationLock = new(1, 1);
        private SQLiteAsyncConnection? connection;
        private bool isInitialized;

        public static DatabaseService Instance => Singleton.Value;

        public string DatabasePath => databasePath;

        /// <summary>
        /// Only computes the path; no directory or file is touched until InitializeAsync runs.
        /// </summary>
        private DatabaseService()
        {
            // Store the user's database under the app's normal Windows local
            // application-data directory.
            var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var databaseDirectory = Path.Combine(localApplicationData, DatabaseFolderName);
            databasePath = Path.Combine(databaseDirectory, DatabaseFileName);
        }

        public async Task InitializeAsync()
        {
            // Fast path: once initialized, calls return without waiting on the semaphore.
            if (isInitialized)
            {
                return;
            }

            await initializationLock.WaitAsync();

            try
            {
                // Second check inside the lock: a caller that waited while another finished
                // initializing returns here instead of reopening the connection or reseeding.
                if (isInitialized)
                {
                    return;
                }

                var databaseDirectory = Path.GetDirectoryName(databasePath);
                if (!string.IsNullOrWhiteSpace(databaseDirectory))
                {
                    Directory.CreateDirectory(databaseDirectory);
                }

                // Registers the native SQLite provider, which must happen before the connection
                // below is constructed.
                SQLitePCL.Batteries_V2.Init();

                connection = new SQLiteAsyncConnection(
                    databasePath,
                    SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache,
                    storeDateTimeAsTicks: true);

                await connection.CreateTableAsync<Flashcard>();
                // IF NOT EXISTS lets these statements run on every initialization; the indexes
                // cover the Subject lookup and the Subject plus IsDefault delete.
                await connection.ExecuteAsync(
                    "CREATE INDEX IF NOT EXISTS idx_flashcards_subject ON Flashcards(Subject)");
                await connection.ExecuteAsync(
                    "CREATE INDEX IF NOT EXISTS idx_flashcards_subject_isdefault ON Flashcards(Subject, IsDefault)");

                var existingCards = await connection.Table<Flashcard>().CountAsync();

                // Seeding depends only on the row count, so a table emptied by the user is
                // reseeded with defaults on the next initialization in a new process.
                if (existingCards == 0)
                {
                    await connection.InsertAllAsync(DefaultFlashcardData.GetDefaultFlashcards());
                }

                // Set only after every step succeeds; if any step throws, the finally block still
                // releases the lock and the next call retries the whole sequence.
                isInitialized = true;
            }
            finally
            {
                initializationLock.Release();
            }
        }

        public async Task<List<Flashcard>> GetFlashcardsBySubjectAsync(string subject)
        {
            var db = await GetConnectionAsync();

            return await db.Table<Flashcard>()
                .Where(card => card.Subject == subject)
                .OrderBy(card => card.Id)
                .ToListAsync();
        }

        public async Task<int> InsertFlashcardAsync(Flashcard flashcard)
        {
            var db = await GetConnectionAsync();
            return await db.InsertAsync(flashcard);
        }

        public async Task<int> UpdateFlashcardAsync(Flashcard flashcard)
        {
            var db = await GetConnectionAsync();
            return await db.UpdateAsync(flashcard);
        }

        public async Task<int> DeleteFlashcardAsync(int id)
        {
            var db = await GetConnectionAsync();
            return await db.DeleteAsync<Flashcard>(id);
        }

        /// <summary>
        /// Deletes the default flashcards for a specific subject and restores the
        /// original default cards for that subject. Leaves user-created cards and
        /// other subjects untouched.
        /// </summary>
        public async Task ResetDefaultDeckForSubjectAsync(string subject)
        {
            var db = await GetConnectionAsync();

            // The subject is passed as a bound parameter, not concatenated into the SQL.
            await db.ExecuteAsync(
                "DELETE FROM Flashcards WHERE Subject = ? AND IsDefault = 1",
                subject);

            var defaults = DefaultFlashcardData.GetDefaultFlashcardsForSubject(subject);
            // When the subject has no defaults, the delete above has still run, so that subject is
            // left with only its non-default cards.
            if (defaults.Count > 0)
            {
                await db.InsertAllAsync(defaults);
            }
        }

        /// <summary>
        /// Deletes all default flashcards across all subjects and restores the
        /// original defaults. Leaves all user-created cards untouched.
        /// </summary>
        public async Task ResetAllDefaultDecksAsync()
        {
            var db = await GetConnectionAsync();

            await db.ExecuteAsync("DELETE FROM Flashcards WHERE IsDefault = 1");

            await db.InsertAllAsync(DefaultFlashcardData.GetDefaultFlashcards());
        }

        public async Task DeleteDatabaseFileForDebugAsync()
        {
            if (connection is not null)
            {
                await connection.CloseAsync();
                connection = null;
            }

            // Clearing the flag makes the next GetConnectionAsync run full initialization again,
            // creating a fresh file and seeding it.
            isInitialized = false;

            if (File.Exists(databasePath))
            {
                File.Delete(databasePath);
            }
        }

        private async Task<SQLiteAsyncConnection> GetConnectionAsync()
        {
            await InitializeAsync();

            return connection ?? throw new InvalidOperationException(
                "Database connection was not initialized.");
        }
    }
}
