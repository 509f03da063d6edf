/*
 * Holds the settings for one session. The duration defaults to 360 seconds, and all four subtest
 * toggles start enabled. ActiveSubtestCount gives 0–4 from the toggles.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models
{
    public sealed class MTSGameSettings
    {
        public int DurationSeconds { get; init; } = 360;
        public bool MemorizationEnabled { get; init; } = true;
        public bool CalculationEnabled { get; init; } = true;
        public bool GaugeEnabled { get; init; } = true;
        public bool RadioEnabled { get; init; } = true;

        public int ActiveSubtestCount =>
            (MemorizationEnabled ? 1 : 0)
            + (CalculationEnabled ? 1 : 0)
            + (GaugeEnabled ? 1 : 0)
            + (RadioEnabled ? 1 : 0);

        /// <summary>
        /// Copies the four toggles one-to-one into a new MTSSelectedSubtests.
        /// </summary>
        public MTSSelectedSubtests ToSelectedSubtests()
        {
            return new MTSSelectedSubtests
            {
                Memorization = MemorizationEnabled,
                Calculation = CalculationEnabled,
                Gauge = GaugeEnabled,
                Radio = RadioEnabled,
            };
        }
    }
}
