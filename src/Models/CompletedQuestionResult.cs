/*
 * Records how one question in a finished session was answered, deriving correctness and display
 * text from the stored indexes.
 */
using System.Collections.Generic;

namespace AFOQTTBASPrep.Models
{
/// <summary>
///     A question outcome inside a completed session.
/// </summary>
public sealed class CompletedQuestionResult
{
    public string QuestionId { get; set; } = string.Empty;
    public string QuestionText { get; set; } = string.Empty;
    public List<string> Answers { get; set; } = new List<string>();
    public int CorrectAnswerIndex { get; set; }
    /// <summary>
    /// -1 means unanswered; SelectedAnswerText then shows "No answer", and IsCorrect is false
    /// unless CorrectAnswerIndex is also -1.
    /// </summary>
    public int SelectedAnswerIndex { get; set; } = -1;
    public string? Explanation { get; set; }
    public QuestionDifficulty Difficulty { get; set; }

    public bool IsCorrect => SelectedAnswerIndex == CorrectAnswerIndex;

    public string SelectedAnswerText => SelectedAnswerIndex >= 0 && SelectedAnswerIndex < Answers.Count
        ? Answers[SelectedAnswerIndex]
        : "No answer";

    /// <summary>
    /// An out-of-range index yields an empty string, not an exception.
    /// </summary>
    public string CorrectAnswerText => CorrectAnswerIndex >= 0 && CorrectAnswerIndex < Answers.Count
        ? Answers[CorrectAnswerIndex]
        : string.Empty;
}
}
