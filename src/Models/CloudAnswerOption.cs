using System.Text.Json.Serialization;

namespace AFOQTTBASPrep.Models;

/// <summary>
/// One answer of a downloaded question, as stored in the question file.
/// </summary>
public sealed class CloudAnswerOption
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("text")]
    public string? Text { get; set; }

    [JsonPropertyName("image")]
    public string? Image { get; set; }

    [JsonPropertyName("alignment")]
    public string? Alignment { get; set; }

    [JsonPropertyName("answerType")]
    public string? AnswerType { get; set; }
}
