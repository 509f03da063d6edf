/*
 * Scales each subtest's base points for correct, incorrect and missing answers by how many
 * subtests are active, rounding to whole points.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

public static class MTSScoreManager
{
    public static double GetMultiplier(int activeSubtestCount)
    {
        // Counts below 1 act as 1 and counts above 4 act as 4, so the multiplier ranges from 0.25
        // to 1; two subtests give 0.5.
        return Math.Clamp(activeSubtestCount, 1, 4) / 4.0;
    }

    public static (int Correct, int Incorrect, int Missing) GetMemorizationScores(int activeSubtestCount)
        => ScaleScores(activeSubtestCount, 10, -10, -10);

    public static (int Correct, int Incorrect, int Missing) GetGaugeScores(int activeSubtestCount)
        => ScaleScores(activeSubtestCount, 10, -12, -17);

    public static (int Correct, int Incorrect, int Missing) GetCalculationScores(int activeSubtestCount)
        => ScaleScores(activeSubtestCount, 15, -15, -15);

    private static (int Correct, int Incorrect, int Missing) ScaleScores(
        int activeSubtestCount, int correct, int incorrect, int missing)
    {
        var multiplier = GetMultiplier(activeSubtestCount);
        // Halves round away from zero: the gauge missing penalty of -17 becomes -8.5, then -9,
        // with two subtests, and -4.25, then -4, with one.
        return (
            (int)Math.Round(correct * multiplier, MidpointRounding.AwayFromZero),
            (int)Math.Round(incorrect * multiplier, MidpointRounding.AwayFromZero),
            (int)Math.Round(missing * multiplier, MidpointRounding.AwayFromZero));
    }
}
