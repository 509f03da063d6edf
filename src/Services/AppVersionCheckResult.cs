/*
 * Holds the outcome of one app update check as read-only values set once in the constructor.
 * IsSuccess depends only on ErrorMessage: a null or empty message counts as success, whatever the
 * other fields hold.
 */
namespace AFOQTTBASPrep.Services;

/// <summary>
/// Outcome of an app update check.
/// </summary>
public sealed class AppVersionCheckResult
{
    public AppVersionCheckResult(
        string currentVersion,
        string latestVersion,
        bool isUpdateAvailable,
        string downloadUrl,
        string releaseDate,
        string releaseNotes,
        string errorMessage)
    {
        CurrentVersion = currentVersion;
        LatestVersion = latestVersion;
        IsUpdateAvailable = isUpdateAvailable;
        DownloadUrl = downloadUrl;
        ReleaseDate = releaseDate;
        ReleaseNotes = releaseNotes;
        ErrorMessage = errorMessage;
    }

    public string CurrentVersion { get; }
    public string LatestVersion { get; }
    public bool IsUpdateAvailable { get; }
    public string DownloadUrl { get; }
    public string ReleaseDate { get; }
    public string ReleaseNotes { get; }
    public string ErrorMessage { get; }

    /// <summary>
    /// A result made with an empty errorMessage counts as successful, even when no update is
    /// available.
    /// </summary>
    public bool IsSuccess => string.IsNullOrEmpty(ErrorMessage);
}
