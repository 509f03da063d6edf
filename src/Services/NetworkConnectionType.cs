namespace AFOQTTBASPrep.Services;

/// <summary>
/// Enum for network connection types
/// </summary>
public enum NetworkConnectionType
{
    /// <summary>
    /// Unknown is 0 and kept apart from None.
    /// </summary>
    Unknown,
    None,
    Ethernet,
    WiFi,
    Mobile,
    Other
}
