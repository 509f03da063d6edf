namespace AFOQTTBASPrep.Services;

/// <summary>
/// Download session status enumeration
/// </summary>
public enum DownloadSessionStatus
{
    /// <summary>
    /// Idle is 0, so it is the default status.
    /// </summary>
    Idle,
    Preparing,
    Downloading,
    Downloaded,
    Validating,
    Completed,
    Failed,
    Cancelled
}
