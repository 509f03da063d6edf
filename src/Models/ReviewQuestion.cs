/*
 * Models a review question whose answers are either plain text or a structured matrix. The
 * JSON-ignored flags and DisplayValue let views treat both kinds as text, and a matrix is rendered
 * through MatrixV1Contract.CanonicalMarkup.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace AFOQTTBASPrep.Models;

public sealed class ReviewQuestionAnswer
{
    public ReviewQuestionAnswer()
    {
    }

    public ReviewQuestionAnswer(string text)
    {
        Text = text;
    }

    public ReviewQuestionAnswer(MatrixV1Value matrix)
    {
        Matrix = matrix;
    }

    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [JsonIgnore]
    public MatrixV1Value? Matrix { get; set; }

    [JsonIgnore]
    public bool IsMatrix => Matrix is not null;

    /// <summary>
    /// A matrix answer is never text, and a text answer that is empty or whitespace counts as
    /// neither kind.
    /// </summary>
    [JsonIgnore]
    public bool IsText => !string.IsNullOrWhiteSpace(Text) && Matrix is null;

    [JsonIgnore]
    public string DisplayValue => Matrix is null ? Text : MatrixV1Contract.CanonicalMarkup(Matrix.ToArray());
}

public sealed class ReviewQuestion
{
    [JsonPropertyName("questionId")]
    public string QuestionId { get; set; } = string.Empty;

    /// <summary>
    /// -1 means no source position has been assigned; this value is never read from or written to
    /// JSON.
    /// </summary>
    [JsonIgnore]
    public int RawSourceIndex { get; set; } = -1;

    [JsonPropertyName("questionText")]
    public string QuestionText { get; set; } = string.Empty;

    [JsonPropertyName("answers")]
    public List<ReviewQuestionAnswer> Answers { get; set; } = new();

    [JsonPropertyName("correctAnswer")]
    public string CorrectAnswer { get; set; } = string.Empty;

    /// <summary>
    /// May be null when the JSON omits it; HasExplanation treats null, empty and whitespace alike.
    /// </summary>
    [JsonPropertyName("explanation")]
    public string Explanation { get; set; }

    [JsonIgnore]
    public bool HasExplanation => !string.IsNullOrWhiteSpace(Explanation);

    /// <summary>
    /// Builds a new list on every read, with one DisplayValue per answer in order.
    /// </summary>
    [JsonIgnore]
    public List<string> AnswerTexts => Answers.Select(answer => answer.DisplayValue).ToList();
}
