/*
 * Holds the mutable state of a running session. It has a group of settable properties for each
 * subtest: a score, a penalty countdown, a feedback string and values specific to that subtest.
 * There is no logic or validation here, so the code that writes these values must keep them
 * consistent with each other.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services
{
    public sealed class MTSGameState
    {
        public int RemainingSeconds { get; set; }

        public bool MemorizationEnabled { get; set; }

        public bool CalculationEnabled { get; set; }

        public bool GaugeEnabled { get; set; }

        public bool RadioEnabled { get; set; }

        public int MemorizationScore { get; set; }

        public bool MemorizationInputEnabled { get; set; }

        public int MemorizationPenaltyRemaining { get; set; }

        public string MemorizationSequenceDisplay { get; set; } = string.Empty;

        public string MemorizationCurrentCharacter { get; set; } = string.Empty;

        public string MemorizationFeedback { get; set; } = string.Empty;

        public int CalculationScore { get; set; }

        public int CalculationUpperNumber { get; set; }

        public int CalculationLowerNumber { get; set; }

        public string CalculationOperator { get; set; } = "+";

        /// <summary>
        /// Each instance starts with its own four-element array of zeros; the setter can replace it
        /// with an array of any length.
        /// </summary>
        public int[] CalculationDigits { get; set; } = new int[4];

        public int CalculationActiveDigitIndex { get; set; }

        public bool CalculationQuestionActive { get; set; }

        public int CalculationPenaltyRemaining { get; set; }

        public string CalculationFeedback { get; set; } = string.Empty;

        public int GaugeScore { get; set; }

        public double GaugeNeedleAngleDegrees { get; set; }

        public bool GaugeNeedleMoving { get; set; }

        public bool GaugeInRedZone { get; set; }

        public int GaugePenaltyRemaining { get; set; }

        public string GaugeFeedback { get; set; } = string.Empty;

        public int RadioScore { get; set; }

        /// <summary>
        /// The channel starts at 1, not 0.
        /// </summary>
        public int CurrentRadioChannel { get; set; } = 1;

        /// <summary>
        /// Nullable, so "no expected channel" is distinct from any channel number.
        /// </summary>
        public int? RadioExpectedChannel { get; set; }

        public string RadioCurrentCall { get; set; } = string.Empty;

        public bool RadioAwaitingResponse { get; set; }

        public int RadioPenaltyRemaining { get; set; }

        public string RadioFeedback { get; set; } = string.Empty;

        public string UserCallsign { get; set; } = string.Empty;
    }
}
