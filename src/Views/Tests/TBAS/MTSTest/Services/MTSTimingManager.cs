/*
 * Derives timing parameters for each subtest from the number of active subtests, and picks random
 * integers from the resulting inclusive ranges. Memorization and calculation timings scale base
 * values by a lookup multiplier. Gauge start delays and radio sequence lengths come from fixed
 * tables instead. NextInt draws from the shared Random for any of these ranges.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

public static class MTSTimingManager
{
    private static readonly Random Random = new();

    public readonly record struct MemorizationTimings(
        double LetterDisplaySeconds,
        double InitialQuestionDelaySeconds,
        int PenalizationSeconds,
        (int Min, int Max) IntervalBetweenCharactersRange,
        (int Min, int Max) IntervalBetweenSequencesRange);

    public readonly record struct CalculationTimings(
        int PenalizationSeconds,
        (int Min, int Max) QuestionIntervalRange);

    public static MemorizationTimings GetMemorizationTimings(int activeSubtestCount)
    {
        // Counts outside 1 to 4 fall back to 0.75.
        var multiplier = activeSubtestCount switch
        {
            1 => 0.5d, 2 => 0.8d, 3 => 0.85d, 4 => 1d, _ => 0.75d
        };
        // With two subtests (0.8): display 8.0 s, initial delay 4.0 s, penalty (int)7.2 = 7,
        // character interval (3, 10), sequence interval (6, 8).
        return new MemorizationTimings(
            10.0 * multiplier,
            5.0 * multiplier,
            (int)(9 * multiplier),
            RangeFromTruncated(4, 13, multiplier),
            RangeFromTruncated(8, 10, multiplier));
    }

    public static CalculationTimings GetCalculationTimings(int activeSubtestCount)
    {
        var multiplier = activeSubtestCount switch
        {
            1 => 0.5d, 2 => 0.7d, 3 => 0.8d, 4 => 1d, _ => 0.7d
        };
        // With three subtests (0.8): penalty 20 and question interval (5, 12), since 7 × 0.8 = 5.6
        // truncates to 5.
        return new CalculationTimings(
            (int)(25 * multiplier),
            RangeFromTruncated(7, 15, multiplier));
    }

    public static (int Min, int Max) GetGaugeStartDelayRange(int activeSubtestCount, int gaugeScore)
    {
        var range = activeSubtestCount switch
        {
            1 => (Min: 2, Max: 6),
            2 => (Min: 5, Max: 10),
            3 => (Min: 10, Max: 20),
            4 => (Min: 13, Max: 20),
            _ => (Min: 10, Max: 20)
        };
        // A gauge score of 30 or more shortens both bounds by 20%, with halves rounded away from
        // zero and floors of 1 and 2; four subtests go from (13, 20) to (10, 16).
        if (gaugeScore >= 30)
        {
            range = (
                Math.Max(1, (int)Math.Round(range.Min * 0.8, MidpointRounding.AwayFromZero)),
                Math.Max(2, (int)Math.Round(range.Max * 0.8, MidpointRounding.AwayFromZero)));
        }
        return range;
    }

    public static (int Min, int Max) GetRadioSequenceRange(
        int activeSubtestCount,
        bool gaugeEnabled,
        bool calculationEnabled,
        bool memorizationEnabled,
        bool radioEnabled)
    {
        // These checks run in order, so having calculation, memorization and radio on wins over
        // gauge plus radio; the subtest count is ignored in both cases.
        if (calculationEnabled && memorizationEnabled && radioEnabled) return (3, 7);
        if (gaugeEnabled && radioEnabled) return (1, 2);
        return activeSubtestCount switch
        {
            1 => (1, 2), 2 => (3, 5), 3 => (4, 9), 4 => (4, 11), _ => (5, 8)
        };
    }

    public static int NextInt((int Min, int Max) range) => NextInt(range.Min, range.Max);

    public static int NextInt(int minInclusive, int maxInclusive)
    {
        // An empty or inverted range returns the minimum instead of throwing; adding 1 makes the
        // upper bound inclusive for Random.Next.
        return maxInclusive <= minInclusive
            ? minInclusive
            : Random.Next(minInclusive, maxInclusive + 1);
    }

    /// <summary>
    /// Rounds half away from zero, keeps the minimum at least 1 and the maximum no lower than the
    /// minimum.
    /// </summary>
    private static (int Min, int Max) RangeFrom(int minBase, int maxBase, double multiplier)
    {
        var min = Math.Max(1, (int)Math.Round(minBase * multiplier, MidpointRounding.AwayFromZero));
        var max = Math.Max(min, (int)Math.Round(maxBase * multiplier, MidpointRounding.AwayFromZero));
        return (min, max);
    }

    private static (int Min, int Max) RangeFromTruncated(int minBase, int maxBase, double multiplier)
    {
        // Truncates toward zero instead of rounding, with the same floors: min at least 1 and max
        // at least min.
        var min = Math.Max(1, (int)(minBase * multiplier));
        var max = Math.Max(min, (int)(maxBase * multiplier));
        return (min, max);
    }
}
