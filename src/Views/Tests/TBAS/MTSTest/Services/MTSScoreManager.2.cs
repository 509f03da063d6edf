/*
 * Converts base point values for the memorization, gauge and calculation subtests into values
 * scaled by how many subtests are active. A full set of four subtests gives full points.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services
{
    using System;

    public static class MTSScoreManager
    {
        /// <summary>
        /// The count is clamped to 1–4, so 0 or negative counts as 1 (0.25) and anything above 4
        /// counts as 4 (1.0).
        /// </summary>
        public static double GetMultiplier(int activeSubtestCount)
        {
            var safeCount = Math.Clamp(activeSubtestCount, 1, 4);
            return safeCount / 4.0;
        }

        public static (int Correct, int Incorrect, int Missing) GetMemorizationScores(int activeSubtestCount)
        {
            return ScaleScores(activeSubtestCount, correct: 10, incorrect: -10, missing: -10);
        }

        public static (int Correct, int Incorrect, int Missing) GetGaugeScores(int activeSubtestCount)
        {
            return ScaleScores(activeSubtestCount, correct: 10, incorrect: -12, missing: -17);
        }

        public static (int Correct, int Incorrect, int Missing) GetCalculationScores(int activeSubtestCount)
        {
            return ScaleScores(activeSubtestCount, correct: 15, incorrect: -15, missing: -15);
        }

        /// <summary>
        /// Each value is multiplied, then rounded half away from zero. With 2 subtests the
        /// multiplier is 0.5, so gauge (10, -12, -17) becomes (5, -6, -8.5 → -9). With 3 subtests
        /// the multiplier is 0.75, so calculation 15 becomes 11.25 → 11.
        /// </summary>
        private static (int Correct, int Incorrect, int Missing) ScaleScores(int activeSubtestCount, int correct, int incorrect, int missing)
        {
            var multiplier = GetMultiplier(activeSubtestCount);
            return (
                Correct: (int)Math.Round(correct * multiplier, MidpointRounding.AwayFromZero),
                Incorrect: (int)Math.Round(incorrect * multiplier, MidpointRounding.AwayFromZero),
                Missing: (int)Math.Round(missing * multiplier, MidpointRounding.AwayFromZero));
        }
    }
}
