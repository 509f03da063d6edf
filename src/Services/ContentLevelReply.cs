using System.Text.Json.Serialization;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// The content-level reply decoded from the identity exchange response.
/// </summary>
public sealed class ContentLevelReply
{
    public ContentLevelStatus Status { get; init; }

    public ContentLevelRecord? Record { get; init; }

    /// <summary>
    /// The version the Classic copy belongs to.
    /// </summary>
    public string ClassicVersionId { get; init; } = string.Empty;
}

/// <summary>
/// The content level installed on the device, if any.
/// </summary>
public readonly struct InstalledContentLevel
{
    public InstalledContentLevel(int? level, long? generation, string channel)
    {
        Level = level;
        Generation = generation;
        Channel = channel;
    }

    public int? Level { get; }
    public long? Generation { get; }
    public string Channel { get; }
    /// <summary>
    /// Only a level of 1 or more counts; null, zero and negative levels report no level, even when
    /// a generation is present.
    /// </summary>
    public bool HasLevel => Level is >= 1;
}
