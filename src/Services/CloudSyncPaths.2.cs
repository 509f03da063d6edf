using System;
using System.IO;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Defines the standardized folder structure for cloud-sync JSON files.
/// All cloud-synced data lives under LocalApplicationData/AFOQTTBASPrep/CloudSchemaData,
/// which is designated as the application data root for all cloud lessons,
/// questions, ordering, and assets.
/// </summary>
public static class CloudSyncPaths
{
    private const string AppFolderName = "AFOQTTBASPrep";
    private const string CloudSchemaDataFolderName = "CloudSchemaData";
    private const string BaseAcademicAssetsFolderName = "Base Academic Assets";
    private static readonly object DirectoryLock = new();

    /// <summary>
    /// Returns the application root under the local application-data folder.
    /// </summary>
    public static string GetDocumentsRoot()
    {
        // Every public path helper goes through here, so asking for any path creates and hides the
        // app root as a side effect.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName);
        EnsureDirectoryExists(root);
        return root;
    }

    /// <summary>
    /// Returns the root path for all cloud-sync data.
    /// This is the single application data root path used throughout the app.
    /// </summary>
    public static string GetCloudSchemaDataPath()
    {
        var path = Path.Combine(GetDocumentsRoot(), CloudSchemaDataFolderName);
        EnsureDirectoryExists(path);
        return path;
    }

    /// <summary>
    /// Returns a path for temporarily staging a fresh download of the cloud dataset.
    /// </summary>
    /// <param name="suffix">A unique suffix for the temporary directory.</param>
    public static string GetCloudSchemaTempPath(string suffix)
    {
        // An empty or whitespace suffix falls back to the current UTC tick count, so each call
        // still gets a distinct staging folder name.
        var stamp = string.IsNullOrWhiteSpace(suffix) ? DateTime.UtcNow.Ticks.ToString() : suffix;
        // The staging folder sits beside CloudSchemaData instead of inside it, so it can be
        // swapped or deleted without touching the live data.
        var path = Path.Combine(GetDocumentsRoot(), $"{CloudSchemaDataFolderName}_temp_{stamp}");
        EnsureDirectoryExists(path);
        return path;
    }

    /// <summary>
    /// Returns the path to the local shared academic asset (images) folder:
    /// LocalApplicationData/AFOQTTBASPrep/{BaseAcademicAssetsFolderName}
    /// </summary>
    public static string GetBaseAcademicAssetsPath()
    {
        var path = Path.Combine(GetDocumentsRoot(), BaseAcademicAssetsFolderName);
        EnsureDirectoryExists(path);
        return path;
    }

    // ---------- Named helpers used by services/pages ----------

    /// <summary>The tracking file for downloaded cloud content.</summary>
    public static string GetDownloadManifestPath() =>
        Path.Combine(GetCloudSchemaDataPath(), "download_manifest.json");

    /// <summary>
    /// The hash snapshot used to decide whether image downloads can be skipped.
    /// </summary>
    public static string GetImageSyncStatePath() =>
        Path.Combine(GetCloudSchemaDataPath(), "image_sync_state.json");

    /// <summary>Downloaded question set file for a specific subject.</summary>
    public static string GetDownloadedQuestionsPath(string subjectFolder) =>
        Path.Combine(GetCloudSchemaDataPath(), "testQuestions", subjectFolder, "questions.json");

    /// <summary>Downloaded non-question lessons file.</summary>
    public static string GetDownloadedLessonsPath() =>
        Path.Combine(GetCloudSchemaDataPath(), "lessons", "allLessons.json");

    /// <summary>Downloaded ordering file by document name.</summary>
    public static string GetDownloadedOrderingPath(string documentName) =>
        Path.Combine(GetCloudSchemaDataPath(), "ordering", $"{documentName}.json");

    // ---------- private helper ----------

    private static void EnsureDirectoryExists(string path)
    {
        // A blank path is ignored instead of letting CreateDirectory throw.
        if (string.IsNullOrWhiteSpace(path)) return;
        // One lock serializes creation and hiding, so concurrent callers never race on the same
        // folder.
        lock (DirectoryLock)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // This runs on every call, not only after creation, so folders that already exist also
            // end up hidden.
            TryHideDirectory(path);
        }
    }

    /// <summary>
    /// Keeps the app's generated folders out of normal Explorer listings.
    /// </summary>
    private static void TryHideDirectory(string path)
    {
        try
        {
            var directory = new DirectoryInfo(path);
            // The attribute is written only when Hidden is missing, so repeat calls make no extra
            // file-system writes.
            if ((directory.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
            {
                directory.Attributes |= FileAttributes.Hidden;
            }
        }
        catch
        {
            // Best-effort presentation only; never allow this to block sync or startup.
        }
    }
}
