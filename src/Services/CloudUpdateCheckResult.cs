/*
 * Result types for cloud content: the outcome of an update check, with version strings and content
 * counts, plus progress reports and the final result of a content download. Every property is
 * init-only, so each instance is fixed once it has been built.
 */
using System;

namespace AFOQTTBASPrep.Services;

public sealed class CloudUpdateCheckResult
{
    public bool IsUpdateAvailable { get; init; }
    public string CurrentVersion { get; init; } = string.Empty;
    public string LatestVersion { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string? ErrorMessage { get; init; }
    public int QuestionCount { get; init; }
    public int LessonCount { get; init; }
    public int ImageCount { get; init; }
    public int ProfileCount { get; init; }
    public string Channel { get; init; } = "published";
    /// <summary>
    /// Derived from Channel rather than stored separately. The comparison ignores case, so
    /// "Testing" also counts as a testing version, while the default "published" gives false.
    /// </summary>
    public bool IsTestingVersion => string.Equals(Channel, "testing", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The content level the update is scoped to; null for a whole-version update.
    /// </summary>
    public int? Level { get; init; }
}

public sealed class CloudContentDownloadProgress
{
    public double Progress { get; init; }
    public string Message { get; init; } = string.Empty;
    public int CompletedItems { get; init; }
    public int TotalItems { get; init; }
}

public sealed class CloudContentDownloadResult
{
    public bool IsSuccess { get; init; }
    public string Version { get; init; } = string.Empty;
    public string? ErrorMessage { get; init; }
    public int DownloadedImageCount { get; init; }
    public int FailedImageCount { get; init; }
}
