namespace AFOQTTBASPrep.Services;

/// <summary>
/// A snapshot of the content level a device holds for a published version.
/// </summary>
public sealed class ContentLevelRecord
{
    /// <summary>
    /// The identity of the published version the record belongs to.
    /// </summary>
    public string VersionId { get; init; } = string.Empty;

    /// <summary>
    /// The catalogue channel that served the version.
    /// </summary>
    public string Channel { get; init; } = "published";

    /// <summary>
    /// The content level.
    /// </summary>
    public int Level { get; init; }

    /// <summary>
    /// The data generation the record was taken at.
    /// </summary>
    public long Generation { get; init; }

    /// <summary>
    /// Optional; the pin store's read-back check compares only VersionId, Channel, Level and
    /// Generation, never these statistics.
    /// </summary>
    public ContentLevelStatistics? Statistics { get; init; }
}
