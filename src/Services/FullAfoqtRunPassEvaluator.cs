using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services
{
    /// <summary>Pure run-level Pass/Fail rules for locked FULL AFOQT presets.</summary>
    public static class FullAfoqtRunPassEvaluator
    {
        /// <summary>Correct/answered must meet or exceed this ratio.</summary>
        private const double RatioGreenThreshold = 0.9;

        /// <summary>Block Counting: average seconds must be at or below this.</summary>
        private const double ReactionTimeRedThreshold = 9.0;

        public static FullAfoqtSpecialLegOutcome EvaluateSpecial(TestSubject subject, CompletedTestData? attempt)
        {
            // No answers means Pending, which also rules out dividing by zero.
            if (attempt == null || attempt.QuestionsAnswered <= 0)
                return FullAfoqtSpecialLegOutcome.Pending;

            double ratio = (double)attempt.QuestionsCorrect / attempt.QuestionsAnswered;
            // Example: 18/20 = 0.90 passes this check; 17/20 = 0.85 fails.
            if (ratio < RatioGreenThreshold)
                return FullAfoqtSpecialLegOutcome.Fail;

            // Instrument Comprehension is graded on the ratio alone. Every other subject must also
            // meet the time limit.
            if (subject == TestSubject.InstrumentComprehension)
                return FullAfoqtSpecialLegOutcome.Pass;

            double averageSeconds = attempt.AverageTimeToAnswerQuestions;
            // Zero, negative or infinite averages fail. Exactly 9.0 seconds passes and 9.01 fails.
            if (averageSeconds <= 0 || double.IsInfinity(averageSeconds) || averageSeconds > ReactionTimeRedThreshold)
                return FullAfoqtSpecialLegOutcome.Fail;

            return FullAfoqtSpecialLegOutcome.Pass;
        }

        public static FullAfoqtCellBorderKind BorderForSpecial(TestSubject subject, CompletedTestData? attempt)
        {
            return EvaluateSpecial(subject, attempt) switch
            {
                FullAfoqtSpecialLegOutcome.Pass => FullAfoqtCellBorderKind.Pass,
                FullAfoqtSpecialLegOutcome.Fail => FullAfoqtCellBorderKind.Fail,
                _ => FullAfoqtCellBorderKind.Pending
            };
        }

        /// <summary>Academic correct % cell copy for results tables: "-" while <paramref name="attempt"/> has no answers.</summary>
        public static string AcademicValueText(CompletedTestData? attempt)
        {
            if (attempt == null || attempt.QuestionsAnswered <= 0)
                return "-";
            double ratio = (double)attempt.QuestionsCorrect / attempt.QuestionsAnswered;
            // P0 rounds to a whole percent in the current culture's format, e.g. 17/20 gives 85%.
            return $"{ratio:P0}";
        }

        /// <summary>Instrument / block-counting correct-out-of cell copy.</summary>
        public static string SpecialRatioText(CompletedTestData? attempt)
        {
            if (attempt == null || attempt.QuestionsAnswered <= 0)
                return "-";
            return $"{attempt.QuestionsCorrect}/{attempt.QuestionsAnswered}";
        }

        /// <summary>
        /// The run's completion time: the latest loaded attempt's DateTaken, else the fallback.
        /// UTC converts to local, anything else untouched.
        /// </summary>
        public static DateTime ResolveCompletedAt(FullAfoqtResultSnapshot snapshot, DateTime fallback)
        {
            // With no loaded DateTaken the fallback is returned. When any exists, the fallback is
            // not compared.
            var max = snapshot.Legs.Select(leg => leg.Attempt?.DateTaken).Where(dt => dt.HasValue).Select(dt => dt!.Value).DefaultIfEmpty(fallback).Max();
            // Local and Unspecified values are returned unchanged.
            return max.Kind == DateTimeKind.Utc ? max.ToLocalTime() : max;
        }
    }
}
