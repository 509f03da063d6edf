using System;
using System.Collections.Generic;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

/// <summary>
/// Owns the lifecycle of a Full mode session.
/// Tracks the current phase (HTT, Break, ATT, Combo, Complete),
/// stores each section's completed RCSGameData,
/// records the elapsed time of each break,
/// and builds the final aggregated GameData when all three sections are done.
/// </summary>
    public sealed class RCSFullModeOrchestrator
    {
        /// <summary>
        /// One entry per finished break in seconds, in the order they happened; a complete session
        /// normally holds two.
        /// </summary>
        private readonly List<double> breakDurations = new();
        private AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCSFullModeSectionResult?  httSectionResult;
        private AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCSFullModeSectionResult? attSectionResult;
        private AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCSFullModeSectionResult? comboSectionResult;
        private DateTime? breakStartUtc;

        /// <summary>Whether a full mode session is currently active.</summary>
        public bool IsSessionActive { get; private set; }

        /// <summary>The shared UUID assigned to the full mode session.</summary>
        public Guid SessionTestUuid { get; private set; }

        /// <summary>Total duration of a single section, from menu settings.</summary>
        public int SectionDurationSeconds { get; private set; }

        /// <summary>Controller type used across all sections.</summary>
        public RCSControllerType ControllerType { get; private set; }

        /// <summary>
        /// Starts as Completed so that, before any session, CurrentSectionMode is null and
        /// RecordCurrentSectionResult does nothing.
        /// </summary>
        public RCSFullModePhase  CurrentPhase { get; private set; } = RCSFullModePhase.Completed;

        /// <summary>The training mode for the currently active section (null during breaks).</summary>
        public RCTrainingMode? CurrentSectionMode => CurrentPhase switch
        {
            RCSFullModePhase.HTT => RCTrainingMode.HTT,
            RCSFullModePhase.ATT => RCTrainingMode.ATT,
            RCSFullModePhase.Combo => RCTrainingMode.Combo,
            _ => null
        };

        /// <summary>Whether the session is currently in a break phase.</summary>
        public bool IsBreakPhase =>
            CurrentPhase is RCSFullModePhase.BreakAfterHTT or RCSFullModePhase.BreakAfterATT;


        /// <summary>
        /// Starts a new full mode session using the settings from the menu box.
        /// </summary>
        public void StartNewSession(RCSGameSettings menuSettings)
        {
            IsSessionActive = true;
            // Every section and the final combined result share this UUID.
            SessionTestUuid = Guid.NewGuid();
            SectionDurationSeconds = menuSettings.DurationSeconds;
            ControllerType = menuSettings.ControllerType;
            CurrentPhase = RCSFullModePhase.HTT;
            // Clearing the results from a previous session stops stale sections from being
            // combined into the new one.
            httSectionResult = null;
            attSectionResult = null;
            comboSectionResult = null;
            breakDurations.Clear();
            breakStartUtc = null;
        }

        // ── Section transitions ──────────────────────────────────────────

        /// <summary>
        /// Called when a section's timer expires.
        /// Records the completed section result and advances to the next phase
        /// (break or session completion).
        /// </summary>
        /// <param name="sectionData">The completed RCSGameData from the active section.</param>
        /// <returns>True if a break should follow, false if the session is complete.</returns>
        public bool RecordCurrentSectionResult(RCSGameData sectionData)
        {
            // Calls made during a break, after completion or outside a session are ignored and
            // report no break, so a late timer event cannot overwrite a stored section.
            if (!IsSessionActive || CurrentSectionMode is not RCTrainingMode sectionMode)
            {
                return false;
            }

            // The mode is taken from the current phase, not from sectionData, so the section is
            // labelled by where the session stands.
            var sectionResult = RCSFullModeSectionResult.FromGameData(sectionMode, sectionData);

            switch (CurrentPhase)
            {
                case RCSFullModePhase.HTT:
                    httSectionResult = sectionResult;
                    CurrentPhase = RCSFullModePhase.BreakAfterHTT;
                    return true; // Break needed

                case RCSFullModePhase.ATT:
                    attSectionResult = sectionResult;
                    CurrentPhase = RCSFullModePhase.BreakAfterATT;
                    return true; // Break needed

                case RCSFullModePhase.Combo:
                    comboSectionResult = sectionResult;
                    CurrentPhase = RCSFullModePhase.Completed;
                    return false; // Session complete

                default:
                    return false;
            }
        }

        /// <summary>
        /// Records the start of a break phase.
        /// </summary>
        public void BeginBreak()
        {
            // If this is never called, AdvanceFromBreak records no duration for that break and
            // breakDurations ends up shorter.
            breakStartUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Called when the break countdown expires.
        /// Records the break duration and advances to the next section.
        /// </summary>
        /// <returns>The training mode for the next section, or Combo if no section is active.</returns>
        public RCTrainingMode AdvanceFromBreak()
        {
            if (breakStartUtc.HasValue)
            {
                var breakDuration = (DateTime.UtcNow - breakStartUtc.Value).TotalSeconds;
                // Clamped at zero in case the system clock moves back during the break.
                breakDurations.Add(Math.Max(0, breakDuration));
                // Cleared so that a second call cannot record the same break twice.
                breakStartUtc = null;
            }

            // Phases that are not breaks stay unchanged, so calling this outside a break only
            // reads the current mode.
            CurrentPhase = CurrentPhase switch
            {
                RCSFullModePhase.BreakAfterHTT => RCSFullModePhase.ATT,
                RCSFullModePhase.BreakAfterATT => RCSFullModePhase.Combo,
                _ => CurrentPhase
            };

            // Falls back to Combo whenever no section is active, which includes the Completed
            // phase.
            return CurrentSectionMode ?? RCTrainingMode.Combo;
        }

        /// <summary>
        /// Gets the mode for the next section (after a break completes).
        /// </summary>
        public RCTrainingMode NextSectionAfterBreak()
        {
            return CurrentPhase switch
            {
                RCSFullModePhase.BreakAfterHTT => RCTrainingMode.ATT,
                RCSFullModePhase.BreakAfterATT => RCTrainingMode.Combo,
                _ => RCTrainingMode.Combo
            };
        }

        /// <summary>
        /// Gets the section number (1, 2) for the completed section during a break.
        /// </summary>
        public int CompletedSectionNumber()
        {
            return CurrentPhase switch
            {
                RCSFullModePhase.BreakAfterHTT => 1,
                RCSFullModePhase.BreakAfterATT => 2,
                _ => 1
            };
        }

        // ── Final data aggregation ───────────────────────────────────────

        /// <summary>
        /// Builds the <see cref="RCSFullModeData"/> container with all three section results.
        /// Returns null if the session is not complete.
        /// </summary>
        public RCSFullModeData? BuildFinalDataIfCompleted()
        {
            // Requires both an active session and the Completed phase, so after FinishSession or
            // CancelSession this always returns null.
            if (!IsSessionActive || CurrentPhase != RCSFullModePhase.Completed)
            {
                return null;
            }

            // Guards against reaching Completed without passing through all three sections.
            if (httSectionResult is null || attSectionResult is null || comboSectionResult is null)
            {
                return null;
            }

            return RCSFullModeData.Create(httSectionResult, attSectionResult, comboSectionResult, breakDurations);
        }

        /// <summary>
        /// Creates the top-level RCSGameData for the full mode session (for storage/navigation).
        /// </summary>
        public RCSGameData? BuildFinalGameData()
        {
            // BuildFinalGameData must be called before FinishSession, because FinishSession clears
            // IsSessionActive and the build then returns null.
            var fullModeData = BuildFinalDataIfCompleted();
            if (fullModeData is null)
            {
                return null;
            }

            // Use the combo section values as the headline statistics
            // Embed full mode data in the FullModeData property (which is serialized to JSON)
            return new RCSGameData
            {
                TestUuid = SessionTestUuid,
                DateTaken = DateTime.UtcNow,
                TrainingMode = RCTrainingMode.Full,
                ControllerType = ControllerType,
                TimeOnTGTPercentageInteger = fullModeData.ComboSection.TimeOnTGTPercentageInteger,
                TimeUsed = fullModeData.TotalTimeUsed,
                TargetBiasRudder = fullModeData.ComboSection.TargetBiasRudder,
                TargetBiasMain = fullModeData.ComboSection.TargetBiasMain,
                TargetBiasDifference = fullModeData.ComboSection.TargetBiasDifference,
                FullModeData = fullModeData
            };
        }

        /// <summary>
        /// Marks the session as finished.
        /// </summary>
        public void FinishSession()
        {
            IsSessionActive = false;
            // Section results are kept here, unlike in CancelSession; only StartNewSession or
            // CancelSession clear them.
            CurrentPhase = RCSFullModePhase.Completed;
        }

        /// <summary>
        /// Cancels the active session and clears all section state.
        /// </summary>
        public void CancelSession()
        {
            IsSessionActive = false;
            CurrentPhase = RCSFullModePhase.Completed;
            SessionTestUuid = Guid.Empty;
            SectionDurationSeconds = 0;
            httSectionResult = null;
            attSectionResult = null;
            comboSectionResult = null;
            breakDurations.Clear();
            breakStartUtc = null;
        }
    
}
