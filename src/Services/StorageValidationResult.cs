/*
 * Storage check outcomes, ordered from Sufficient through two warnings to InsufficientSpace.
 */
namespace AFOQTTBASPrep.Services;

/// <summary>Storage validation result enum.</summary>
public enum StorageValidationResult
{
    Sufficient,
    WarningLowStorage,
    WarningCriticalAfterDownload,
    InsufficientSpace
}
