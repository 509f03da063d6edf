using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

/// <summary>
/// Orchestrates the sequential HTT -> ATT -> Combo progression for RCS Full Mode.
///
/// A full run is only finalized when all three exercise sections have been played.
/// </summary>
public sealed class RCSFullModeOrchestrator
{
    private readonly List<double> breakDurations = [];
    private RCSFullModeSectionResult? httSectionResult;
    private RCSFullModeSectionResult? attSectionResult;
    private RCSFullModeSectionResult? comboSectionResult;
    private DateTime? breakStartUtc;

    /// <summary>
    /// Starting in Completed makes CurrentSectionMode null, so recording a section before
    /// StartNewSession returns false.
    /// </summary>
    public RCSFullModePhase CurrentPhase { get; private set; } = RCSFullModePhase.Completed;

    public bool IsSessionActive { get; private set; }

    public bool IsFixedFull { get; private set; }

    public Guid SessionTestUuid { get; private set; }

    public int SectionDurationSeconds { get; private set; }

    public RCSControllerType ControllerType { get; private set; }

    public RCTrainingMode? CurrentSectionMode =>
        this.CurrentPhase switch
        {
            RCSFullModePhase.HTT => RCTrainingMode.HTT,
            RCSFullModePhase.ATT => RCTrainingMode.ATT,
            RCSFullModePhase.Combo => RCTrainingMode.Combo,
            _ => null
        };

    public bool IsBreakPhase =>
        this.CurrentPhase is RCSFullModePhase.BreakAfterHTT or RCSFullModePhase.BreakAfterATT;

    public void StartNewSession(RCSGameSettings menuSettings)
    {
        this.IsSessionActive = true;
        this.IsFixedFull = menuSettings.IsFixedFull;
        // Inside a full TBAS run the run's attempt id is reused; otherwise a new one is generated.
        // This id becomes the TestUuid of the saved row.
        this.SessionTestUuid = FullTbasRunContext.AttemptOr(FullTbasLeg.Rcs, Guid.NewGuid());
        // Fixed full sessions ignore the menu duration and always use a fixed section length.
        this.SectionDurationSeconds = menuSettings.IsFixedFull
            ? (FullTbasRunContext.UsesCompositeRcsProfile
                ? FullTbasRunContext.CompositeRcsSectionSeconds
                : TbasFullModeQaOverrides.RcsStandaloneFullSectionSeconds)
            : menuSettings.DurationSeconds;
        this.ControllerType = menuSettings.ControllerType;
        this.CurrentPhase = RCSFullModePhase.HTT;
        this.httSectionResult = null;
        this.attSectionResult = null;
        this.comboSectionResult = null;
        this.breakDurations.Clear();
        this.breakStartUtc = null;
    }

    /// <summary>
    /// Records the just-finished section, advances to the corresponding break phase, and reports whether
    /// another section follows (<c>true</c>) or the session has reached its end (<c>false</c>).
    /// </summary>
    public bool RecordCurrentSectionResult(RCSGameData sectionData)
    {
        var mode = this.CurrentSectionMode;
        // Calling this during a break or after completion also returns false, the same value as a
        // normal end of session.
        if (!this.IsSessionActive || mode == null)
        {
            return false;
        }

        var result = RCSFullModeSectionResult.FromGameData(mode.Value, sectionData);
        switch (this.CurrentPhase)
        {
            case RCSFullModePhase.HTT:
                this.httSectionResult = result;
                this.CurrentPhase = RCSFullModePhase.BreakAfterHTT;
                return true;
            case RCSFullModePhase.ATT:
                this.attSectionResult = result;
                this.CurrentPhase = RCSFullModePhase.BreakAfterATT;
                return true;
            case RCSFullModePhase.Combo:
                this.comboSectionResult = result;
                this.CurrentPhase = RCSFullModePhase.Completed;
                return false;
            default:
                return false;
        }
    }

    public void BeginBreak()
    {
        // A second call restarts the timer, so only the latest start is measured.
        this.breakStartUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Ends the current break (recording its duration when <see cref="BeginBreak"/> was called) and advances
    /// to the next section, returning the section that will run next.
    /// </summary>
    public RCTrainingMode AdvanceFromBreak()
    {
        if (this.breakStartUtc.HasValue)
        {
            var breakDuration = (DateTime.UtcNow - this.breakStartUtc.Value).TotalSeconds;
            // Clamped at zero because UtcNow can move backwards after a clock change. A break that
            // was never begun adds no entry, so the list can hold fewer than two durations.
            this.breakDurations.Add(Math.Max(0, breakDuration));
            this.breakStartUtc = null;
        }

        // Outside a break phase the phase is left unchanged. From Completed the return value falls
        // back to Combo.
        this.CurrentPhase = this.CurrentPhase switch
        {
            RCSFullModePhase.BreakAfterHTT => RCSFullModePhase.ATT,
            RCSFullModePhase.BreakAfterATT => RCSFullModePhase.Combo,
            _ => this.CurrentPhase
        };

        return this.CurrentSectionMode ?? RCTrainingMode.Combo;
    }

    /// <summary>
    /// This only peeks at the next section and does not change the phase.
    /// </summary>
    public RCTrainingMode NextSectionAfterBreak()
    {
        return this.CurrentPhase switch
        {
            RCSFullModePhase.BreakAfterHTT => RCTrainingMode.ATT,
            RCSFullModePhase.BreakAfterATT => RCTrainingMode.Combo,
            _ => RCTrainingMode.Combo
        };
    }

    /// <summary>
    /// 1-based number of the section that just ended, derived from the current break phase
    /// (1 after HTT, 2 after ATT).
    /// </summary>
    public int CompletedSectionNumber() =>
        this.CurrentPhase switch
        {
            RCSFullModePhase.BreakAfterHTT => 1,
            RCSFullModePhase.BreakAfterATT => 2,
            _ => 1
        };

    public RCSFullModeData? BuildFinalDataIfCompleted()
    {
        if (!this.IsSessionActive || this.CurrentPhase != RCSFullModePhase.Completed)
        {
            return null;
        }

        if (this.httSectionResult == null || this.attSectionResult == null || this.comboSectionResult == null)
        {
            // All three sections must exist before the final record is assembled. Treat a missing section
            // as incomplete and let the caller abandon the write instead of fabricating one.
            return null;
        }

        var data = RCSFullModeData.Create(this.httSectionResult, this.attSectionResult, this.comboSectionResult, this.breakDurations);
        // The thresholds are copied from settings at this moment, so later settings changes do not
        // alter a saved session.
        if (this.IsFixedFull)
        {
            data.SchemaVersion = 2;
            data.SectionCount = 3;
            data.SectionSeconds = this.SectionDurationSeconds;
            data.HttSection.PassThreshold = RCSSettings.Instance.MinPassingScoreHTT;
            data.AttSection.PassThreshold = RCSSettings.Instance.MinPassingScoreATT;
            data.ComboSection.PassThreshold = RCSSettings.Instance.MinPassingScoreCombo;
        }

        return data;
    }

    /// <summary>
    /// Builds the persisted RCS row representing the whole three-section session.
    ///
    /// The session-level measurements are the Combo (third-section) values. Per-section HTT/ATT values
    /// are retained separately in <see cref="RCSGameData.FullModeData"/>, not collapsed into these columns.
    /// </summary>
    public RCSGameData? BuildFinalGameData()
    {
        // This returns null once FinishSession or CancelSession has run, so it must be called
        // before the session is closed.
        var fullData = this.BuildFinalDataIfCompleted();
        if (fullData == null)
        {
            return null;
        }

        // One Full test = one stable identity stamped on the result row.
        return new RCSGameData
        {
            TestUuid = this.SessionTestUuid,
            DateTaken = DateTime.UtcNow,
            TrainingMode = RCTrainingMode.Full,
            ControllerType = this.ControllerType,
            TimeOnTGTPercentageInteger = fullData.ComboSection.TimeOnTGTPercentageInteger,
            TimeUsed = fullData.TotalTimeUsed,
            TargetBiasRudder = fullData.ComboSection.TargetBiasRudder,
            TargetBiasMain = fullData.ComboSection.TargetBiasMain,
            TargetBiasDifference = fullData.ComboSection.TargetBiasDifference,
            FullModeData = fullData
        };
    }

    /// <summary>
    /// Closes the session; the session identity and section duration remain readable.
    /// </summary>
    public void FinishSession()
    {
        // The section results are kept, but with the session inactive no final data can be built
        // from them.
        this.IsSessionActive = false;
        this.IsFixedFull = false;
        this.CurrentPhase = RCSFullModePhase.Completed;
    }

    /// <summary>
    /// Abandons the whole session and resets all recorded section data.
    /// </summary>
    public void CancelSession()
    {
        this.IsSessionActive = false;
        this.IsFixedFull = false;
        this.CurrentPhase = RCSFullModePhase.Completed;
        this.SessionTestUuid = Guid.Empty;
        this.SectionDurationSeconds = 0;
        this.httSectionResult = null;
        this.attSectionResult = null;
        this.comboSectionResult = null;
        this.breakDurations.Clear();
        this.breakStartUtc = null;
    }
}
