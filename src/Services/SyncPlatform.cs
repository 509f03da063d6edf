namespace AFOQTTBASPrep.Services;

/// <summary>
/// Platform identifier for device sessions
/// </summary>
public enum SyncPlatform
{
    /// <summary>
    /// Windows is the only member and is 0.
    /// </summary>
    Windows
}
