/*
 * Holds one finished session's scores, total simulator time and enabled subtests. Unless set at
 * initialization, each instance gets a fresh random Guid and the current UTC time.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models
{
    using System;

    public sealed class MTSSessionResult
    {
        public Guid TestUuid { get; init; } = Guid.NewGuid();

        public DateTime DateTaken { get; init; } = DateTime.UtcNow;

        public int MemorizationScore { get; init; }

        public int GaugeScore { get; init; }

        public int CalculationScore { get; init; }

        public int RadioScore { get; init; }

        public int TotalSimulatorTime { get; init; }

        public MTSSelectedSubtests SelectedSubtests { get; init; } = new();
    }
}
