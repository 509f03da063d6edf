using SQLite;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Removes this device's account-scoped study data from the shared app database: the rows that
/// progress sync pushes for an account (lesson progress, academic test results, MTS, RCS and UAV
/// results). Flashcards and downloaded content are not account data and stay. Throws on failure,
/// so the caller keeps the owner record and retries later.
/// </summary>
internal static class LocalAccountDataService
{
    private static readonly string[] AccountTables =
    {
        "LessonProgress",
        "CompletedStandardTests",
        "MTS_Results",
        "RCS_Results",
        "UAVTestResults",
        "UAVTargetData",
    };

    public static async Task ClearAsync()
    {
        var databasePath = DatabaseService.Instance.DatabasePath;
        if (!File.Exists(databasePath))
        {
            return;
        }

        SQLitePCL.Batteries_V2.Init();
        var db = new SQLiteAsyncConnection(databasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache);
        try
        {
            foreach (var table in AccountTables)
            {
                if (await db.ExecuteScalarAsync<int>(
                        "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = ?", table).ConfigureAwait(false) > 0)
                {
                    await db.ExecuteAsync($"DELETE FROM \"{table}\"").ConfigureAwait(false);
                }
            }
        }
        finally
        {
            await db.CloseAsync().ConfigureAwait(false);
        }
    }
}
