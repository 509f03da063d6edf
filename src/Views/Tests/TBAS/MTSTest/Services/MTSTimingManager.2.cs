/*
 * Derives subtest timings and random ranges from the number of active subtests. Fewer subtests
 * generally give shorter intervals and penalties. Memorization and calculation timings scale fixed
 * base values by a per-count multiplier and truncate the results. Gauge and radio use fixed range
 * tables. NextInt then draws an inclusive value from any of these ranges using one shared
 * generator.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services
{
    using System;

    public static class MTSTimingManager
    {
        private static readonly Random Random = new();

        public static MemorizationTimings GetMemorizationTimings(int activeSubtestCount)
        {
            // A count outside 1–4 uses 0.75. With 2 subtests (0.8): display 8.0 s, initial delay
            // 4.0 s, penalty (int)7.2 = 7, character interval (3, 10), sequence interval (6, 8).
            double multiplier = activeSubtestCount switch
            {
                1 => 0.5,
                2 => 0.8,
                3 => 0.85,
                4 => 1.0,
                _ => 0.75,
            };

            return new MemorizationTimings(
                LetterDisplaySeconds: 10.0 * multiplier,
                InitialQuestionDelaySeconds: 5.0 * multiplier,
                PenalizationSeconds: (int)(9.0 * multiplier),
                IntervalBetweenCharactersRange: RangeFromTruncated(4, 13, multiplier),
                IntervalBetweenSequencesRange: RangeFromTruncated(8, 10, multiplier));
        }

        public static CalculationTimings GetCalculationTimings(int activeSubtestCount)
        {
            // A count outside 1–4 uses 0.7. With 3 subtests (0.8): penalty 20 s and question
            // interval (5, 12).
            double multiplier = activeSubtestCount switch
            {
                1 => 0.5,
                2 => 0.7,
                3 => 0.8,
                4 => 1.0,
                _ => 0.7,
            };

            return new CalculationTimings(
                PenalizationSeconds: (int)(25.0 * multiplier),
                QuestionIntervalRange: RangeFromTruncated(7, 15, multiplier));
        }

        public static (int MinimumDelaySeconds, int MaximumDelaySeconds) GetGaugeStartDelayRange(int activeSubtestCount, int gaugeScore)
        {
            var range = activeSubtestCount switch
            {
                1 => (2, 6),
                2 => (5, 10),
                3 => (10, 20),
                4 => (13, 20),
                _ => (10, 20),
            };

            // At a gauge score of 30 or more, both bounds shrink by 0.8, rounded half away from
            // zero, with floors of 1 and 2. With 4 subtests, (13, 20) becomes (10, 16); with 1
            // subtest, (2, 6) becomes (2, 5).
            if (gaugeScore >= 30)
            {
                range = (
                    Math.Max(1, (int)Math.Round(range.Item1 * 0.8, MidpointRounding.AwayFromZero)),
                    Math.Max(2, (int)Math.Round(range.Item2 * 0.8, MidpointRounding.AwayFromZero)));
            }

            return range;
        }

        public static (int MinimumRadioCalls, int MaximumRadioCalls) GetRadioSequenceRange(
            int activeSubtestCount,
            bool gaugeEnabled,
            bool calculationEnabled,
            bool memorizationEnabled,
            bool radioEnabled)
        {
            // The flag checks run before the count table, so enabling all four subtests returns
            // (3, 7), not the table's (4, 11). The count table applies only when neither flag
            // combination matches.
            if (calculationEnabled && memorizationEnabled && radioEnabled)
            {
                return (3, 7);
            }

            if (gaugeEnabled && radioEnabled)
            {
                return (1, 2);
            }

            return activeSubtestCount switch
            {
                1 => (1, 2),
                2 => (3, 5),
                3 => (4, 9),
                4 => (4, 11),
                _ => (5, 8),
            };
        }

        public static int NextInt((int MinimumInclusive, int MaximumInclusive) range)
        {
            return NextInt(range.MinimumInclusive, range.MaximumInclusive);
        }

        /// <summary>
        /// Random.Next excludes its upper bound, hence the +1. A reversed or empty range returns
        /// minInclusive instead of throwing.
        /// </summary>
        public static int NextInt(int minInclusive, int maxInclusive)
        {
            if (maxInclusive <= minInclusive)
            {
                return minInclusive;
            }

            return Random.Next(minInclusive, maxInclusive + 1);
        }

        private static (int Minimum, int Maximum) RangeFrom(int minBase, int maxBase, double multiplier)
        {
            var minimum = Math.Max(1, (int)Math.Round(minBase * multiplier, MidpointRounding.AwayFromZero));
            var maximum = Math.Max(minimum, (int)Math.Round(maxBase * multiplier, MidpointRounding.AwayFromZero));
            return (minimum, maximum);
        }

        /// <summary>
        /// Each bound is truncated toward zero. The minimum is at least 1 and the maximum is at
        /// least the minimum, so (4, 13) × 0.5 gives (2, 6).
        /// </summary>
        private static (int Minimum, int Maximum) RangeFromTruncated(int minBase, int maxBase, double multiplier)
        {
            var minimum = Math.Max(1, (int)(minBase * multiplier));
            var maximum = Math.Max(minimum, (int)(maxBase * multiplier));
            return (minimum, maximum);
        }

        /// <summary>
        /// Plain value bundles returned by the timing getters above; the tuple ranges are meant to
        /// be passed to NextInt.
        /// </summary>
        public readonly record struct MemorizationTimings(
            double LetterDisplaySeconds,
            double InitialQuestionDelaySeconds,
            int PenalizationSeconds,
            (int Minimum, int Maximum) IntervalBetweenCharactersRange,
            (int Minimum, int Maximum) IntervalBetweenSequencesRange);

        public readonly record struct CalculationTimings(
            int PenalizationSeconds,
            (int Minimum, int Maximum) QuestionIntervalRange);
    }
}
