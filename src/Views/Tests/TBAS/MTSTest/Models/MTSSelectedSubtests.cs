/*
 * Records which of the four subtests are enabled, all false unless initialized otherwise;
 * ActiveSubtestCount counts the true flags.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models
{
    public sealed class MTSSelectedSubtests
    {
        public bool Memorization { get; init; }
        public bool Gauge { get; init; }
        public bool Calculation { get; init; }
        public bool Radio { get; init; }

        public int ActiveSubtestCount =>
            (Memorization ? 1 : 0)
            + (Gauge ? 1 : 0)
            + (Calculation ? 1 : 0)
            + (Radio ? 1 : 0);
    }
}
