/*
 * Holds the MTS test's fixed scoring and display constants, the settings for one game session, and
 * two records that each pair a low and a high bound.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models
{
    // Built in rules used instead of a settings table.
    public static class MTSBuiltInSettings
    {
        public const int ScoringVersion = 2;

        // Pass minimum, in percent
        public const int PassThreshold = 70;

        // Bumped whenever built in content or rules change
        public const string SettingsRevision = "builtin-ios1046-1";

        public const double GaugeRedRadians = 0.8602739726027397;
        public const double GaugeFrameCap = 3.0;
        public const double ViperPaddingSeconds = 0.3;

        /// <summary>
        /// Puts the given threshold into display text, so 70 gives "Passing: 70%"; PassHeader works
        /// the same way with its own wording.
        /// </summary>
        public static string PassingLine(int passThreshold) => $"Passing: {passThreshold}%";
        public static string PassHeader(int passThreshold) => $"Pass: {passThreshold}% in each window";
        public const string ResultHelpRed =
            "A red window is below 70 percent.";

        public const string HelpScoring =
            "Scoring: each window is scored as the percent of prompts you got right. "
            + "Wrong answers, missed prompts and clicks when nothing needs a response count against you. "
            + "You pass a window at 70 percent.";
    }

    public sealed class MTSGameSettings
    {
        /// <summary>
        /// Adds one for each enabled subtest flag. With the defaults all true this is 4, and with
        /// every flag set false it is 0.
        /// </summary>
        public int ActiveSubtestCount => (MemorizationEnabled ? 1 : 0) + (CalculationEnabled ? 1 : 0)
                                         + (GaugeEnabled ? 1 : 0) + (RadioEnabled ? 1 : 0);
        /// <summary>
        /// Copies the four flags one to one into a new MTSSelectedSubtests.
        /// </summary>
        public MTSSelectedSubtests ToSelectedSubtests() => new MTSSelectedSubtests
        {
            Memorization = MemorizationEnabled,
            Calculation = CalculationEnabled,
            Gauge = GaugeEnabled,
            Radio = RadioEnabled
        };

        /// <summary>
        /// Defaults to 360 seconds, which is six minutes. Like the flags it is init-only, so it is
        /// fixed once the object is built.
        /// </summary>
        public int DurationSeconds { get; init; } = 360;

        // All four subtests are part of every session
        public bool MemorizationEnabled { get; init; } = true;
        public bool CalculationEnabled { get; init; } = true;
        public bool GaugeEnabled { get; init; } = true;
        public bool RadioEnabled { get; init; } = true;
    }

    /// <summary>
    /// Plain Low/High pairs; the records themselves do not check that Low is at most High.
    /// </summary>
    public sealed record MTSSecondsRange(int Low, int High);
    public sealed record MTSSpeedRange(double Low, double High);
}
