/*
 * Holds the changeable values of one MTS attempt: a countdown, an on/off flag for each of the four
 * tasks, and for each task a score, display and feedback text and a penalty counter, plus radio
 * channel and callsign data. It has no logic, and every property can be set freely, so keeping the
 * fields consistent with each other is up to the code that writes them.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

/// <summary>
/// Per-attempt mutable state of an in-progress MTS test
/// </summary>
public sealed class MTSGameState {
    public int RemainingSeconds { get; set; }

    public bool MemorizationEnabled { get; set; }
    public bool CalculationEnabled { get; set; }
    public bool GaugeEnabled { get; set; }
    public bool RadioEnabled { get; set; }

    public int MemorizationScore { get; set; }
    public string MemorizationSequenceDisplay { get; set; } = string.Empty;
    public string MemorizationCurrentCharacter { get; set; } = string.Empty;
    public bool MemorizationInputEnabled { get; set; }
    public string MemorizationFeedback { get; set; } = string.Empty;
    public int MemorizationPenaltyRemaining { get; set; }

    public int CalculationScore { get; set; }
    public int CalculationUpperNumber { get; set; }
    public int CalculationLowerNumber { get; set; }
    public string CalculationOperator { get; set; } = "+";
    /// <summary>
    /// Defaults to four zeros, but the setter accepts an array of any length, so nothing in this
    /// class bounds the active digit index against it.
    /// </summary>
    public int[] CalculationDigits { get; set; } = new int[4];
    public int CalculationActiveDigitIndex { get; set; }
    public bool CalculationQuestionActive { get; set; }
    public string CalculationFeedback { get; set; } = string.Empty;
    public int CalculationPenaltyRemaining { get; set; }

    public int GaugeScore { get; set; }
    public double GaugeNeedleAngleDegrees { get; set; }
    public bool GaugeNeedleMoving { get; set; }
    public bool GaugeInRedZone { get; set; }
    public string GaugeFeedback { get; set; } = string.Empty;
    public int GaugePenaltyRemaining { get; set; }

    public int RadioScore { get; set; }
    public int CurrentRadioChannel { get; set; } = 1;
    public string RadioCurrentCall { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so having no expected channel stays distinct from every channel number, including
    /// the default current channel 1.
    /// </summary>
    public int? RadioExpectedChannel { get; set; }
    public bool RadioAwaitingResponse { get; set; }
    public string RadioFeedback { get; set; } = string.Empty;
    public int RadioPenaltyRemaining { get; set; }
    public string UserCallsign { get; set; } = string.Empty;
}
