using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Models;

/// <summary>
/// One standard-test question as the test views use it. Built from the downloaded cloud shape by
/// <see cref="CloudTestQuestion.TryToTestQuestion"/>.
/// </summary>
public sealed class TestQuestion
{
    /// <summary>
    /// Fresh for every instance; used as the key only when TestQuestionID is blank.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string TestQuestionID { get; set; } = string.Empty;
    public string QuestionText { get; set; } = string.Empty;
    public string? Explanation { get; set; }
    public List<string> Answers { get; set; } = new();
    public List<TestAnswerOption> AnswerOptions { get; set; } = new();
    public CorrectAnswer CorrectAnswer { get; set; }
    public QuestionDifficulty Difficulty { get; set; }
    public List<TestSubject> Subject { get; set; } = new();
    public List<ProductTests> RelatedProduct { get; set; } = new();

    /// <summary>
    /// Position of the question in its source file; -1 when none was assigned.
    /// </summary>
    public int RawSourceIndex { get; set; } = -1;

    /// <summary>
    /// The correct answer as an index into Answers, or -1 when it points past the answers.
    /// </summary>
    public int GetCorrectAnswerIndex()
    {
        var index = (int)CorrectAnswer;
        return index >= 0 && index < Answers.Count ? index : -1;
    }
}
