using System.Text.Json.Serialization;

namespace AFOQTTBASPrep.Models;

/// <summary>
/// Same id/data wrapper as lesson collections (the collection root is in CloudTestQuestion.cs).
/// Here, though, Data defaults to an empty question rather than null.
/// </summary>
public sealed class CloudTestQuestionDocument
{
    [JsonPropertyName("id")]
    public string Id
    {
        get;
        set;
    } = string.Empty;

    [JsonPropertyName("data")]
    public CloudTestQuestion Data
    {
        get;
        set;
    } = new();
}
