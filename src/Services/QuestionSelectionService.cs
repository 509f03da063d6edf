using AFOQTTBASPrep.Models;
using static System.StringComparer;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Selects a balanced set of questions from a pool of <see cref="TestQuestion"/> records
/// while avoiding overlap with recently taken tests.
/// </summary>
public sealed class QuestionSelectionService
{
    // Number of most-recent tests to exclude when selecting questions
    private const int RecentTestsToExclude = 4;

    private readonly StandardTestDataService testDataService;

    /// <summary>
    /// Creates a new instance of <see cref="QuestionSelectionService"/>.
    /// </summary>
    /// <param name="dataService">
    /// Service used to load previously taken test question IDs.
    /// </param>
    public QuestionSelectionService(StandardTestDataService dataService)
    {
        this.testDataService = dataService;
    }

    /// <summary>
    /// This method selects questions from <paramref name="allQuestions"/>, prioritizing
    /// those not used in the last 4 attempted tests, and supplements as needed if not enough
    /// unseen questions exist. For MathKnowledge, ArithmeticReasoning, and AviationInformation,
    /// questions are balanced across all four difficulty levels. For ReadingComprehension,
    /// questions are taken passage by passage.
    /// </summary>
    /// <param name="allQuestions">Full pool of available questions.</param>
    /// <param name="subject">AFOQT subject for which questions are selected.</param>
    /// <param name="requiredCount">Number of questions to return.</param>
    /// <returns>
    /// A randomized list of at most <paramref name="requiredCount"/> questions,
    /// balanced as closely as possible to difficulty or passage coverage requirements, with minimal overlap to
    /// recent tests.
    /// </returns>
    public async Task<List<TestQuestion>> SelectQuestionsAsync(
        List<TestQuestion> allQuestions,
        TestSubject subject,
        int requiredCount)
    {
        // An empty pool or a non-positive count returns an empty list before any recent-test
        // lookup.
        if (allQuestions.Count == 0 || requiredCount <= 0)
        {
            return new List<TestQuestion>();
        }

        // Build a set of question IDs used in the last RecentTestsToExclude attempted tests
        var recentIds = await testDataService.LoadRecentQuestionIdsAsync(
            subject,
            RecentTestsToExclude);

        List<TestQuestion> selected;
        if (subject == TestSubject.ReadingComprehension)
        {
            selected = SelectReadingQuestions(allQuestions, requiredCount, recentIds);
        }
        else if (MultiDifficultySubjects.Contains(subject))
        {
            selected = SelectBalancedDifficultyQuestions(allQuestions, requiredCount, recentIds);
        }
        else
        {
            selected = SelectFilteredQuestions(allQuestions, requiredCount, recentIds);
        }

        // Runs after normal selection, so the testing order overrides the recent-test and
        // difficulty balance for the questions it places first.
        if (CloudSyncSettings.EnableTestingMode)
        {
            selected = PromoteMatrixQuestionsForTesting(allQuestions, selected, requiredCount);
        }

        return selected;
    }

    /// <summary>
    /// Testing-mode only: place matrix-bearing content first in the round/session, then append normal
    /// randomized selection. Preserves requiredCount.
    /// </summary>
    internal static List<TestQuestion> PromoteMatrixQuestionsForTesting(
        List<TestQuestion> allQuestions,
        List<TestQuestion> selected,
        int requiredCount)
    {
        var matrixFirst = allQuestions
            .Where(IsMatrixBearing)
            .Take(requiredCount)
            .ToList();

        // With no matrix-bearing questions the normal selection is returned as is.
        if (matrixFirst.Count == 0)
            return selected;

        // Keys are compared ignoring case, matching the set in the balanced selector, so IDs that
        // differ only in case count as the same question.
        var matrixKeys = matrixFirst.Select(GetQuestionKey).ToHashSet(OrdinalIgnoreCase);

        // Matrix questions keep their pool order and come first; the normal selection follows
        // minus any duplicates, and the result is cut back to requiredCount. Example: 3 matrix
        // questions and a selection of 10 with 1 overlap give 3 + 9 = 12, trimmed to 10.
        return matrixFirst
            .Concat(selected.Where(q => !matrixKeys.Contains(GetQuestionKey(q))))
            .Take(requiredCount)
            .ToList();
    }

    /// <summary>
    /// Returns true when the question text, the explanation or any answer contains a matrix-like token.
    /// </summary>
    internal static bool IsMatrixBearing(TestQuestion question)
    {
        if (MatrixV1Contract.ContainsMatrixLikeToken(question.QuestionText)
            || MatrixV1Contract.ContainsMatrixLikeToken(question.Explanation))
            return true;

        return question.Answers.Any(MatrixV1Contract.ContainsMatrixLikeToken);
    }

    private static List<TestQuestion> SelectFilteredQuestions(
    List<TestQuestion> allQuestions,
    int requiredCount,
    HashSet<string> recentIds)
    {
        var rng = new Random();

        // Questions not seen in recent tests, in random order
        var unfiltered = allQuestions
            .Where(q => !recentIds.Contains(GetQuestionKey(q)))
            .OrderBy(_ => rng.Next())
            .ToList();

        // When enough unseen questions exist, recently seen ones are never used.
        if (unfiltered.Count >= requiredCount)
        {
            return unfiltered.Take(requiredCount).ToList();
        }

        int needed = requiredCount - unfiltered.Count;
        var recent = allQuestions
            .Where(q => recentIds.Contains(GetQuestionKey(q)))
            .OrderBy(_ => rng.Next())
            .Take(needed)
            .ToList();

        // The result can still be shorter than requiredCount when the whole pool is too small.
        return unfiltered.Concat(recent).OrderBy(_ => rng.Next()).ToList();
    }

    // Splits requiredCount evenly across the four difficulty levels.
    // Any remainder (e.g., 95 / 4 = 23 r3) goes to the last tier.
    // Within each tier, unseen questions are preferred; recently seen
    // questions fill in only when the tier pool is too small.
    private static List<TestQuestion> SelectBalancedDifficultyQuestions(
     List<TestQuestion> allQuestions,
     int requiredCount,
     HashSet<string> recentIds)
    {
        // One generator is shared by every tier so each tier does not create its own instance.
        var rng = new Random();

        var levels = new[]
        {
            QuestionDifficulty.Easy,
            QuestionDifficulty.Moderate,
            QuestionDifficulty.Hard,
            QuestionDifficulty.VeryHard
        };

        // Evenly divide; remainder goes to the last tier
        int baseShare = requiredCount / levels.Length;
        int remainder = requiredCount % levels.Length;

        var tierQuestions = new List<TestQuestion>(requiredCount);
        var selectedKeys = new HashSet<string>(OrdinalIgnoreCase);

        for (int i = 0; i < levels.Length; i++)
        {
            // Only the last tier takes the remainder. Example: 95 gives 23, 23, 23 and 26; 3 gives
            // 0, 0, 0 and 3, so the first three tiers are skipped.
            int targetCount = baseShare + (i == levels.Length - 1 ? remainder : 0);
            // Skips tiers whose share is zero, which happens when requiredCount is below four.
            if (targetCount <= 0) continue;

            var tierPool = allQuestions.Where(q => q.Difficulty == levels[i]).ToList();

            var selected = SelectFilteredQuestionsFromPool(
                tierPool,
                targetCount,
                recentIds,
                rng);

            foreach (var q in selected)
            {
                tierQuestions.Add(q);
                // Recorded keys let the top-up step avoid adding a question that was already
                // chosen for a tier.
                selectedKeys.Add(GetQuestionKey(q));
            }
        }

        // If one tier didn't have enough unique questions, top up from the remaining pool
        if (tierQuestions.Count < requiredCount)
        {
            int shortfall = requiredCount - tierQuestions.Count;
            var supplemental = allQuestions
                .Where(q => !selectedKeys.Contains(GetQuestionKey(q)))
                .OrderBy(_ => rng.Next())
                .Take(shortfall)
                .ToList();
            tierQuestions.AddRange(supplemental);
        }

        // The final shuffle mixes the tiers so questions are not grouped by difficulty.
        return tierQuestions.OrderBy(_ => rng.Next()).ToList();
    }

    // For ReadingComprehension, groups questions by their passage text and adds whole passages,
    // those without any recently seen question first, until the required count is reached.
    // Passages with recently seen questions fill any remaining gap.
    private static List<TestQuestion> SelectReadingQuestions(
        List<TestQuestion> allQuestions,
        int requiredCount,
        HashSet<string> recentIds)
    {
        var rng = new Random();

        // Group questions by passage, then split the passages into unseen and recently-seen buckets
        var allPassageGroups = allQuestions
            .GroupBy(q => ExtractPassageKey(q.QuestionText))
            .ToList();

        // A passage counts as recently seen if any one of its questions was used recently, so a
        // partly seen passage goes entirely to the fallback bucket.
        var unseenGroups = allPassageGroups
            .Where(g => !g.Any(q => recentIds.Contains(GetQuestionKey(q))))
            .OrderBy(_ => rng.Next())
            .ToList();

        var recentGroups = allPassageGroups
            .Where(g => g.Any(q => recentIds.Contains(GetQuestionKey(q))))
            .OrderBy(_ => rng.Next())
            .ToList();

        // Pack up to requiredCount questions, filling one passage at a time
        var selected = new List<TestQuestion>();

        foreach (var group in unseenGroups)
        {
            if (selected.Count >= requiredCount) break;
            selected.AddRange(group);
        }

        if (selected.Count < requiredCount)
        {
            foreach (var group in recentGroups)
            {
                if (selected.Count >= requiredCount) break;
                selected.AddRange(group);
            }
        }

        // Whole passages are added until the count is met or passed, so this cut can drop the
        // trailing questions of the last passage added. Example: required 10, passages of 4, 4 and
        // 4 give 12 questions, and the last two are removed.
        return selected.Take(requiredCount).ToList();
    }

    // Filters pool to unseen questions first; tops up with recently-seen ones only if needed
    private static List<TestQuestion> SelectFilteredQuestionsFromPool(
        List<TestQuestion> pool,
        int count,
        HashSet<string> recentIds,
        Random rng)
    {
        if (pool.Count == 0)
        {
            return new List<TestQuestion>();
        }

        var unseen = pool
            .Where(q => !recentIds.Contains(GetQuestionKey(q)))
            .OrderBy(_ => rng.Next())
            .ToList();

        if (unseen.Count >= count)
        {
            return unseen.Take(count).ToList();
        }

        int needed = count - unseen.Count;
        var seen = pool
            .Where(q => recentIds.Contains(GetQuestionKey(q)))
            .OrderBy(_ => rng.Next())
            .Take(needed)
            .ToList();

        // Reshuffles so recently seen questions are mixed in instead of trailing the unseen ones.
        return unseen.Concat(seen).OrderBy(_ => rng.Next()).ToList();
    }

    // Stable key for a question; falls back to Id if TestQuestionID is empty
    private static string GetQuestionKey(TestQuestion question)
    {
        if (!string.IsNullOrWhiteSpace(question.TestQuestionID))
        {
            return question.TestQuestionID;
        }
        // The "N" format gives 32 hex digits with no hyphens.
        return question.Id.ToString("N");
    }

    // Normalizes literal \n to actual newlines, then takes everything up to the first blank line.
    // Falls back to the first 120 characters if no blank line is found.
    private static string ExtractPassageKey(string questionText)
    {
        if (string.IsNullOrWhiteSpace(questionText))
        {
            // Null becomes an empty key, so all questions without text form a single group.
            return questionText ?? string.Empty;
        }

        // Converts the two-character sequence backslash-n into a real newline, so stored text with
        // escaped line breaks groups the same as text with real ones.
        var normalized = questionText.Replace("\\n", "\n");

        var boundaryIndex = normalized.IndexOf("\n\n", StringComparison.Ordinal);
        // A boundary at index 0 (text starting with a blank line) is not used; such text falls
        // through to the length rule.
        if (boundaryIndex > 0)
        {
            return normalized[..boundaryIndex].Trim();
        }

        if (normalized.Length <= 120)
        {
            return normalized.Trim();
        }

        // Questions whose first 120 characters match are grouped as one passage.
        return normalized[..120].Trim();
    }

    // Subjects that should be split evenly across all four difficulty levels
    private static readonly HashSet<TestSubject> MultiDifficultySubjects = new()
    {
        TestSubject.MathKnowledge,
        TestSubject.ArithmeticReasoning,
        TestSubject.AviationInformation
    };
}
