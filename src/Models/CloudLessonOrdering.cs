/*
 * Maps one subject's lesson ordering from JSON: the lesson ids in list order plus a stored count
 * and optional dates, with Count read as given, apart from LessonIds.Count.
 */
using System.Text.Json.Serialization;

namespace AFOQTTBASPrep.Models;

public sealed class CloudLessonOrdering
{
    [JsonPropertyName("subject")]
    public string Subject { get; set; } = string.Empty;

    [JsonPropertyName("lessonIds")]
    public List<string> LessonIds { get; set; } = new();

    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("lastModified")]
    public DateTimeOffset? LastModified { get; set; }

    [JsonPropertyName("createdAt")]
    public DateTimeOffset? CreatedAt { get; set; }
}
