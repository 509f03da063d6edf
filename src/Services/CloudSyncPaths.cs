using System;
using System.IO;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Central repository for all cloud sync path operations
/// Ensures consistent path handling across the application
/// </summary>
public static class CloudSyncPaths
{
    /// <summary>
    /// One shared lock for all callers, so concurrent creation and hiding of the same folder never
    /// overlap.
    /// </summary>
    private static readonly object DirectoryLock = new object();
    private const string AppFolderName = "AFOQTTBASPrep";
    private const string CloudSchemaDataFolderName = "CloudSchemaData";
    private const string BaseAcademicAssetsFolderName = "Base Academic Assets";

    /// <summary>
    /// Gets the root data directory for the application
    /// Path: %LOCALAPPDATA%/AFOQTTBASPrep/
    /// </summary>
    public static string GetDocumentsRoot()
    {
        var localFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        var appFolder = Path.Combine(localFolder, AppFolderName);
        EnsureDirectoryExists(appFolder);
        return appFolder;
    }

    /// <summary>
    /// Gets the CloudSchemaData working directory
    /// Path: %LOCALAPPDATA%/AFOQTTBASPrep/CloudSchemaData/
    /// </summary>
    public static string GetCloudSchemaDataPath()
    {
        // Going through GetDocumentsRoot first creates and hides the parent folder before the
        // child.
        var appFolder = GetDocumentsRoot();
        var cloudPath = Path.Combine(appFolder, CloudSchemaDataFolderName);
        EnsureDirectoryExists(cloudPath);
        return cloudPath;
    }

    /// <summary>
    /// Gets a temporary CloudSchemaData directory for swap operations
    /// Path: %LOCALAPPDATA%/AFOQTTBASPrep/CloudSchemaData_temp_[suffix]/
    /// </summary>
    public static string GetCloudSchemaTempPath(string suffix)
    {
        var appFolder = GetDocumentsRoot();
        // A blank suffix falls back to the current UTC tick count, so each call gets a fresh name
        // unless two calls land in the same tick.
        var tempName = string.IsNullOrWhiteSpace(suffix)
            ? DateTime.UtcNow.Ticks.ToString()
            : suffix;
        // The temp folder sits beside CloudSchemaData under the app folder, not inside it.
        var tempPath = Path.Combine(appFolder, $"{CloudSchemaDataFolderName}_temp_{tempName}");
        EnsureDirectoryExists(tempPath);
        return tempPath;
    }

    /// <summary>
    /// Gets the Base Academic Assets directory
    /// Path: %LOCALAPPDATA%/AFOQTTBASPrep/Base Academic Assets/
    /// </summary>
    public static string GetBaseAcademicAssetsPath()
    {
        var appFolder = GetDocumentsRoot();
        var assetsPath = Path.Combine(appFolder, BaseAcademicAssetsFolderName);
        EnsureDirectoryExists(assetsPath);
        return assetsPath;
    }

    /// <summary>
    /// Gets the download manifest file path
    /// Path: %LOCALAPPDATA%/AFOQTTBASPrep/CloudSchemaData/download_manifest.json
    /// </summary>
    public static string GetDownloadManifestPath()
    {
        // These file getters create CloudSchemaData as a side effect but never the file itself.
        return Path.Combine(GetCloudSchemaDataPath(), "download_manifest.json");
    }

    /// <summary>
    /// Gets the image sync state file path
    /// Path: %LOCALAPPDATA%/AFOQTTBASPrep/CloudSchemaData/image_sync_state.json
    /// </summary>
    public static string GetImageSyncStatePath()
    {
        return Path.Combine(GetCloudSchemaDataPath(), "image_sync_state.json");
    }

    /// <summary>
    /// Gets the path for a downloaded question file
    /// Path: %LOCALAPPDATA%/AFOQTTBASPrep/CloudSchemaData/testQuestions/[subjectFolder]/questions.json
    /// </summary>
    public static string GetDownloadedQuestionsPath(string subjectFolder)
    {
        // Only CloudSchemaData is created here; the testQuestions and subject subfolders are not,
        // so writers must create them.
        return Path.Combine(GetCloudSchemaDataPath(), "testQuestions", subjectFolder, "questions.json");
    }

    /// <summary>
    /// Gets the path for the downloaded lessons index
    /// Path: %LOCALAPPDATA%/AFOQTTBASPrep/CloudSchemaData/lessons/allLessons.json
    /// </summary>
    public static string GetDownloadedLessonsPath()
    {
        return Path.Combine(GetCloudSchemaDataPath(), "lessons", "allLessons.json");
    }

    /// <summary>
    /// Gets the path for the downloaded ordering document payload.
    /// Path: %LOCALAPPDATA%/AFOQTTBASPrep/CloudSchemaData/ordering/{documentName}.json
    /// </summary>
    public static string GetDownloadedOrderingPath(string documentName)
    {
        // documentName is used as given with ".json" appended; the ordering subfolder is not
        // created here.
        return Path.Combine(GetCloudSchemaDataPath(), "ordering", $"{documentName}.json");
    }

    private static void EnsureDirectoryExists(string path)
    {
        // Blank paths are skipped silently rather than passed to CreateDirectory.
        if (string.IsNullOrWhiteSpace(path))
            return;

        lock (DirectoryLock)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // Hiding runs on every call, even for folders that already existed, so a folder made
            // visible again gets hidden again.
            TryHideDirectory(path);
        }
    }

    private static void TryHideDirectory(string path)
    {
        // A failure to hide never blocks path resolution; the folder stays usable, just visible.
        try
        {
            var directory = new DirectoryInfo(path);
            var isHidden = (directory.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
            if (!isHidden)
            {
                // The |= keeps any other attributes, such as ReadOnly, while adding Hidden.
                directory.Attributes |= FileAttributes.Hidden;
            }
        }
        catch
        {
            // Ignore failures to set the hidden attribute.
        }
    }
}
