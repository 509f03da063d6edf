using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AFOQTTBASPrep.Models;

/// <summary>
/// The legacy question shape: bare answer strings with no ids and the correct answer as a letter.
/// </summary>
public sealed class TestQuestionJson
{
    [JsonPropertyName("testQuestionID")]
    public string? TestQuestionID { get; set; }

    [JsonPropertyName("questionText")]
    public string? QuestionText { get; set; }

    [JsonPropertyName("answers")]
    public List<string>? Answers { get; set; }

    [JsonPropertyName("explanation")]
    public string? Explanation { get; set; }

    [JsonPropertyName("requiredCapabilities")]
    public IReadOnlyList<string>? RequiredCapabilities { get; set; }

    [JsonPropertyName("correctAnswer")]
    public string? CorrectAnswerValue { get; set; }

    /// <summary>
    /// Same rule as the cloud shape: "a".."e" or "answerA".."answerE", in any case.
    /// </summary>
    public static bool TryParseCorrectAnswer(string? value, out CorrectAnswer answer)
        => CloudTestQuestion.TryParseCorrectAnswer(value, out answer);
}
