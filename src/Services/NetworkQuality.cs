namespace AFOQTTBASPrep.Services;

/// <summary>
/// Enum for network quality levels
/// </summary>
public enum NetworkQuality
{
    /// <summary>
    /// Unknown is 0, while None is a separate last value.
    /// </summary>
    Unknown,
    Excellent,
    Good,
    Fair,
    Poor,
    None
}
