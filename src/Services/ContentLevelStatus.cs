namespace AFOQTTBASPrep.Services;

/// <summary>
/// Whether the server granted a content level; None is 0, the default.
/// </summary>
public enum ContentLevelStatus
{
    None,
    Granted,
    Denied
}
