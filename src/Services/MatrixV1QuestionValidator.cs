/*
 * Checks one exam question against the Matrix V1 rules and reports the first problem it finds, or
 * success. There are two entry points, one for cloud questions and one for legacy JSON questions.
 * Both first give the question a stable id, then run the shared markup check over the question
 * text, each answer and the explanation. After that they check the structure: the question text is
 * present, there are 2 to 5 answers, and the correct answer falls inside the answer list. Each
 * failure records a field location and an error category, which `SafeDiagnostic` turns into a
 * one-line message.
 */
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Immutable outcome of a single validation. On success, `Location` and `ErrorCategory` are null;
/// on failure, both are set.
/// </summary>
public sealed class MatrixV1QuestionValidationResult
{
    private MatrixV1QuestionValidationResult(
        bool accepted,
        string questionId,
        string? location,
        MatrixV1ErrorCategory? errorCategory)
    {
        Accepted = accepted;
        QuestionId = questionId;
        Location = location;
        ErrorCategory = errorCategory;
    }

    public bool Accepted { get; }
    public string QuestionId { get; }
    public string? Location { get; }
    public MatrixV1ErrorCategory? ErrorCategory { get; }

    /// <summary>
    /// A rejected question gives a line like "question=q12; field=content.answers[2]; category=…",
    /// where the category text comes from `MatrixV1Contract.GetStableErrorName`.
    /// </summary>
    public string SafeDiagnostic => Accepted
        ? $"question={QuestionId}; matrixV1=accepted"
        : $"question={QuestionId}; field={Location}; category={MatrixV1Contract.GetStableErrorName(ErrorCategory)}";

    internal static MatrixV1QuestionValidationResult Success(string questionId)
        => new(true, questionId, null, null);

    internal static MatrixV1QuestionValidationResult Failure(
        string questionId,
        string location,
        MatrixV1ErrorCategory category)
        => new(false, questionId, location, category);
}

public static class MatrixV1QuestionValidator
{
    /// <summary>
    /// A missing question and a question with null content give the same result: a "content"
    /// failure.
    /// </summary>
    public static MatrixV1QuestionValidationResult ValidateCloud(CloudTestQuestion? question, string? questionId)
    {
        var stableQuestionId = StableQuestionId(questionId);
        var content = question?.Content;
        if (content is null)
            return Failure(stableQuestionId, "content", MatrixV1ErrorCategory.MalformedPayload);

        // Markup runs before the structural checks, so a markup error wins over a missing field.
        // Null answers in the list pass through as null text.
        var markupFailure = ValidateMarkupFields(
            stableQuestionId,
            content.QuestionText,
            content.Answers?.Select(answer => answer?.Text),
            content.Explanation?.Text,
            content.RequiredCapabilities);
        if (markupFailure is not null)
            return markupFailure;

        if (string.IsNullOrWhiteSpace(content.QuestionText))
            return Failure(stableQuestionId, "content.questionText", MatrixV1ErrorCategory.MalformedPayload);

        var answers = content.Answers;
        // Five answers is the upper limit because the ids run "a" to "e". A list of 6 fails here
        // before any id is compared.
        if (answers is null || answers.Count < 2 || answers.Count > 5)
            return Failure(stableQuestionId, "content.answers", MatrixV1ErrorCategory.MalformedPayload);

        for (var index = 0; index < answers.Count; index++)
        {
            var answer = answers[index];
            // Ids must follow position exactly, with an ordinal match: index 0 needs "a" and index
            // 2 needs "c", so "A" or out-of-order ids are rejected.
            var expectedAnswerId = ((char)('a' + index)).ToString();
            if (answer is null
                || !string.Equals(answer.Id, expectedAnswerId, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(answer.Text))
            {
                return Failure(stableQuestionId, $"content.answers[{index}]", MatrixV1ErrorCategory.MalformedPayload);
            }
        }

        // The parsed answer, taken as an int, must be a valid index. With 3 answers, a value of 3
        // or more fails.
        if (!CloudTestQuestion.TryParseCorrectAnswer(content.CorrectAnswer, out var correctAnswer)
            || (int)correctAnswer >= answers.Count)
        {
            return Failure(stableQuestionId, "content.correctAnswer", MatrixV1ErrorCategory.MalformedPayload);
        }

        return MatrixV1QuestionValidationResult.Success(stableQuestionId);
    }

    public static MatrixV1QuestionValidationResult ValidateLegacy(TestQuestionJson? question, int rawSourceIndex)
    {
        // A legacy question with no id is named by its position, so index 7 gives
        // "legacy-index-7". A blank, non-null id skips this fallback and becomes
        // "unknown-question".
        var stableQuestionId = StableQuestionId(question?.TestQuestionID ?? $"legacy-index-{rawSourceIndex}");
        if (question is null)
            return Failure(stableQuestionId, "question", MatrixV1ErrorCategory.MalformedPayload);

        var markupFailure = ValidateMarkupFields(
            stableQuestionId,
            question.QuestionText,
            question.Answers,
            question.Explanation,
            question.RequiredCapabilities);
        if (markupFailure is not null)
            return markupFailure;

        if (string.IsNullOrWhiteSpace(question.QuestionText))
            return Failure(stableQuestionId, "questionText", MatrixV1ErrorCategory.MalformedPayload);

        var answers = question.Answers;
        // Unlike the cloud path, legacy answers are plain strings with no ids, so only blankness
        // is checked.
        if (answers is null || answers.Count < 2 || answers.Count > 5 || answers.Any(string.IsNullOrWhiteSpace))
            return Failure(stableQuestionId, "answers", MatrixV1ErrorCategory.MalformedPayload);

        if (!TestQuestionJson.TryParseCorrectAnswer(question.CorrectAnswerValue, out var correctAnswer)
            || (int)correctAnswer >= answers.Count)
        {
            return Failure(stableQuestionId, "correctAnswer", MatrixV1ErrorCategory.MalformedPayload);
        }

        return MatrixV1QuestionValidationResult.Success(stableQuestionId);
    }

    /// <summary>
    /// Returns null when every field passes, and otherwise the failure for the first field whose
    /// `ValidateMarkupText` call returns a category. Order: question text, then answers in order,
    /// then explanation. All fields are checked against the same required-capabilities list.
    /// </summary>
    private static MatrixV1QuestionValidationResult? ValidateMarkupFields(
        string questionId,
        string? questionText,
        IEnumerable<string?>? answers,
        string? explanation,
        IReadOnlyList<string>? requiredCapabilities)
    {
        var questionError = MatrixV1Contract.ValidateMarkupText(
            questionText,
            requiredCapabilities,
            out _);
        if (questionError is not null)
            return Failure(questionId, "content.questionText", questionError.Value);

        var answerIndex = 0;
        // The counter tracks position, so the third answer is reported as
        // "content.answers[2].text".
        foreach (var answer in answers ?? Array.Empty<string?>())
        {
            var answerError = MatrixV1Contract.ValidateMarkupText(
                answer,
                requiredCapabilities,
                out _);
            if (answerError is not null)
                return Failure(questionId, $"content.answers[{answerIndex}].text", answerError.Value);

            answerIndex++;
        }

        var explanationError = MatrixV1Contract.ValidateMarkupText(
            explanation,
            requiredCapabilities,
            out _);
        return explanationError is null
            ? null
            : Failure(questionId, "content.explanation.text", explanationError.Value);
    }

    private static MatrixV1QuestionValidationResult Failure(
        string questionId,
        string location,
        MatrixV1ErrorCategory category)
        => MatrixV1QuestionValidationResult.Failure(questionId, location, category);

    /// <summary>
    /// Trimming keeps ids like " q12 " and "q12" the same in diagnostics.
    /// </summary>
    private static string StableQuestionId(string? questionId)
        => string.IsNullOrWhiteSpace(questionId)
            ? "unknown-question"
            : questionId.Trim();
}
