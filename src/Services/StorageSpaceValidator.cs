using System;
using System.IO;
using Windows.Storage;

namespace AFOQTTBASPrep.Services;

// Storage space validator to check available disk space before downloads
public sealed class StorageSpaceValidator
{
    // Minimum free space required after download (500 MB)
    private const long MinimumFreeSpaceBytes = 500 * 1024 * 1024L;

    // Safety buffer for database growth and logs (100 MB)
    private const long SafetyBufferBytes = 100 * 1024 * 1024L;

    // Warning threshold - low storage if usage exceeds 85%
    private const double WarningUsageThreshold = 0.85;

    // Critical threshold - warn if usage after download reaches 95%
    private const double CriticalUsageThreshold = 0.95;
    private static readonly Lazy<StorageSpaceValidator> Singleton = new(() => new StorageSpaceValidator());

    private StorageSpaceValidator()
    {
    }

    public static StorageSpaceValidator Instance => Singleton.Value;

    // Check if there's enough space for a download
    public StorageValidationInfo ValidateStorageForDownload(long requiredBytes)
    {
        try
        {
            // Measures the drive holding the documents root, which is assumed to be where
            // downloads land.
            var driveRoot = Path.GetPathRoot(CloudSyncPaths.GetDocumentsRoot());
            var driveInfo = new DriveInfo(driveRoot!);

            var totalSpace = driveInfo.TotalSize;        // Total disk space
            var freeSpace = driveInfo.AvailableFreeSpace; // Actual available space
            var usedSpace = totalSpace - freeSpace;       // Used space
            // A zero-size drive gives Infinity or NaN here rather than an exception.
            var usagePercent = (double)usedSpace / totalSpace;

            // Calculate space after download
            var spaceAfterDownload = freeSpace - requiredBytes - SafetyBufferBytes;
            // Counts the 100 MB buffer as used, e.g. 1 GB download on a 100 GB disk with 60 GB
            // used gives (60+1+0.1)/100 = 61.1%.
            var usageAfterDownload = (double)(usedSpace + requiredBytes + SafetyBufferBytes) / totalSpace;

            var info = new StorageValidationInfo
            {
                TotalSpace = totalSpace,
                FreeSpace = freeSpace,
                RequiredSpace = requiredBytes,
                SpaceAfterDownload = spaceAfterDownload,
                CurrentUsagePercent = usagePercent,
                UsageAfterDownloadPercent = usageAfterDownload
            };

            // Check if enough space
            if (spaceAfterDownload < MinimumFreeSpaceBytes)
            {
                // Hardest check first: less than 500 MB left after download and buffer refuses
                // outright, whatever the percentages.
                info.Result = StorageValidationResult.InsufficientSpace;
                // E.g. 700 MB free, 200 MB needed: 700-200-100 = 400 MB left, shortfall 100 MB.
                info.Shortfall = MinimumFreeSpaceBytes - spaceAfterDownload;
                info.Message = $"Insufficient storage space. Need {FormatBytes(info.Shortfall)} more space.";
                return info;
            }

            // Check for critical storage warning
            if (usageAfterDownload >= CriticalUsageThreshold)
            {
                // Checked before the current-usage warning, so the worse outcome is reported when
                // both apply.
                info.Result = StorageValidationResult.WarningCriticalAfterDownload;
                info.Message = $"Warning: Download will result in critical storage usage ({usageAfterDownload * 100:F1}%). Only {FormatBytes(spaceAfterDownload)} will remain free.";
                return info;
            }

            // Check for low storage warning before download
            if (usagePercent >= WarningUsageThreshold)
            {
                info.Result = StorageValidationResult.WarningLowStorage;
                info.Message = $"Low storage warning: Current usage is {usagePercent * 100:F1}%. Consider freeing up space.";
                return info;
            }

            // All checks passed
            info.Result = StorageValidationResult.Sufficient;
            info.Message = $"Sufficient storage available. {FormatBytes(spaceAfterDownload)} will remain free after download.";
            return info;
        }
        catch (Exception)
        {
            // If validation fails, don't block the download
            return new StorageValidationInfo
            {
                Result = StorageValidationResult.WarningLowStorage,
                Message = "Unable to verify storage space. Proceed with caution."
            };
        }
    }

    // Get current storage info without requiring a download
    public StorageValidationInfo GetCurrentStorageInfo()
    {
        // With zero required bytes only the buffer and current usage drive the result.
        return ValidateStorageForDownload(0);
    }

    // Format bytes to human-readable size
    public string FormatBytes(long bytes)
    {
        // Negative sizes, such as a shortfall-style value, show as "0 B".
        if (bytes < 0) return "0 B";

        const long KB = 1024;
        const long MB = KB * 1024;
        const long GB = MB * 1024;

        if (bytes < KB)
            return $"{bytes} B";
        else if (bytes < MB)
            return $"{bytes / (double)KB:F1} KB";
        else if (bytes < GB)
            return $"{bytes / (double)MB:F1} MB";
        else
            return $"{bytes / (double)GB:F2} GB";
    }

    // Estimate disk space needed for a test database based on question count
    public long EstimateDatabaseSize(int questionCount, int lessonCount, int imageCount)
    {
        // Rough estimates per item
        const long AvgQuestionSize = 2 * 1024;       // ~2 KB per question
        const long AvgLessonSize = 5 * 1024;         // ~5 KB per lesson
        const long AvgImageSize = 300 * 1024;        // ~300 KB per image
        const long ManifestOverhead = 5 * 1024 * 1024; // 5 MB overhead for database structure

        // Result is long because each constant is long, so large counts do not overflow int; e.g.
        // 1000 questions, 50 lessons, 200 images is about 2 MB + 250 KB + 60 MB + 5 MB.
        var estimatedSize = (questionCount * AvgQuestionSize) +
                           (lessonCount * AvgLessonSize) +
                           (imageCount * AvgImageSize) +
                           ManifestOverhead;

        return estimatedSize;
    }
}

// Result of storage space validation
public enum StorageValidationResult
{
    // Enough space available
    Sufficient = 0,

    // Space is low but download can proceed with caution
    WarningLowStorage = 1,

    // Space will become critical after download
    WarningCriticalAfterDownload = 2,

    // Not enough space available
    InsufficientSpace = 3
}

// Information about storage and download validation
public sealed class StorageValidationInfo
{
    // Validation result
    public StorageValidationResult Result { get; set; }

    // User-friendly message about the result
    public string Message { get; set; } = string.Empty;

    // Total drive capacity in bytes
    public long TotalSpace { get; set; }

    // Free space available in bytes
    public long FreeSpace { get; set; }

    // Space required for download in bytes
    public long RequiredSpace { get; set; }

    // Free space remaining after download
    public long SpaceAfterDownload { get; set; }

    // Current storage usage as percentage (0-1)
    public double CurrentUsagePercent { get; set; }

    // Storage usage as percentage after download (0-1)
    public double UsageAfterDownloadPercent { get; set; }

    // How much more space is needed if insufficient (for error messages)
    public long Shortfall { get; set; }
}
