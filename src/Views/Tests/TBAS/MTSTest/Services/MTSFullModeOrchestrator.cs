using System;
using System.Collections.Generic;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using Windows.UI;

namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services
{
    /// <summary>
    /// Drives the full TBAS MTS window as a chain of play rounds — UI-agnostic. The page
    /// renders rounds and windows; this class owns round advancement, break measurement,
    /// and end-of-session aggregation, and surfaces nothing directly — callers query the
    /// status properties.
    /// </summary>
    public sealed class MTSFullModeOrchestrator
    {
        /// <summary>
        /// Every break duration is measured against this clock.
        /// </summary>
        private readonly Func<DateTime> utcNow;

        private readonly List<MTSSessionResult> roundResults = new();
        private readonly List<int> breakDurations = new();
        /// <summary>
        /// Stays the built-in ladder until StartNewSession replaces it, so RoundCount before a run
        /// reflects the built-in ladder.
        /// </summary>
        private MTSFullLadder ladder = MTSFullLadder.BuiltIn;
        private MTSEffectiveProfile? runProfile;
        private DateTime? breakStartUtc;
        private int currentRoundIndex;
        /// <summary>
        /// Null uids are stored as empty, so a run started anonymously still matches a later
        /// anonymous check.
        /// </summary>
        private string runAccountUid = string.Empty;
        private string userCallsign = string.Empty;
        private string callsignDisplay = string.Empty;
        private Color callsignColor;

        /// <param name="utcNow">UTC clock; tests inject a fake.</param>
        public MTSFullModeOrchestrator(Func<DateTime>? utcNow = null)
        {
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>True between StartNewSession and the final round's completion.</summary>
        public bool IsSessionActive { get; private set; }

        /// <summary>The run's single test_uuid, fixed at StartNewSession.</summary>
        public Guid SessionTestUuid { get; private set; }

        /// <summary>The run's frozen effective configuration, fixed at StartNewSession.</summary>
        public MTSEffectiveProfile? RunProfile => runProfile;

        /// <summary>The participant callsign, fixed at StartNewSession.</summary>
        public string UserCallsign => userCallsign;

        /// <summary>
        /// The callsign's display label. Fixed at StartNewSession.
        /// </summary>
        public string CallsignDisplay => callsignDisplay;

        /// <summary>
        /// The callsign's tint. Fixed at StartNewSession.
        /// </summary>
        public Color CallsignColor => callsignColor;

        /// <summary>
        /// Also sets how many results BuildFinalSessionResult needs before it will aggregate.
        /// </summary>
        public int RoundCount => ladder.RoundCount;

        /// <summary>
        /// Begins a fresh run: profile and callsign identity are fixed here and held for the
        /// entire run; one test_uuid covers every round.
        /// </summary>
        /// <param name="accountUid">
        /// Account uid captured at run start (null treated as anonymous); the orchestrator owns the account-change safety net.
        /// </param>
        public void StartNewSession(
            string callsign,
            string callsignLabel,
            Color callsignTint,
            MTSEffectiveProfile profile,
            string? accountUid = null)
        {
            runAccountUid = accountUid ?? string.Empty;
            // QA hook may adjust the run's ladder.
            ladder = TbasFullModeQaOverrides.AdjustFullLadder(MTSFullLadder.FromEffectiveProfile(profile));
            runProfile = profile;
            userCallsign = callsign;
            callsignDisplay = callsignLabel;
            callsignColor = callsignTint;
            // An enclosing Full-Length run supplies the shared test_uuid.
            SessionTestUuid = FullTbasRunContext.AttemptOr(FullTbasLeg.Mts, Guid.NewGuid());
            // Resets round progress so nothing from an earlier finished or cancelled run carries
            // over.
            currentRoundIndex = 0;
            roundResults.Clear();
            breakDurations.Clear();
            breakStartUtc = null;
            IsSessionActive = true;
        }

        /// <summary>
        /// Game settings for the round the runner is currently on (block schedule R1-R5):
        /// R1 memorization, R2 calculation, R3 gauge, R4 radio-only, R5 combined. Every round
        /// lasts the ladder's round duration.
        /// </summary>
        public MTSGameSettings CurrentRoundSettings()
        {
            var seconds = ladder.RoundSeconds;
            // currentRoundIndex counts from zero and rounds from one. Every round from 5 on,
            // including any beyond 5, enables all four subtests.
            return (currentRoundIndex + 1) switch
            {
                1 => new MTSGameSettings
                {
                    DurationSeconds = seconds,
                    MemorizationEnabled = true,
                    CalculationEnabled = false,
                    GaugeEnabled = false,
                    RadioEnabled = false
                },
                2 => new MTSGameSettings
                {
                    DurationSeconds = seconds,
                    MemorizationEnabled = false,
                    CalculationEnabled = true,
                    GaugeEnabled = false,
                    RadioEnabled = false
                },
                3 => new MTSGameSettings
                {
                    DurationSeconds = seconds,
                    MemorizationEnabled = false,
                    CalculationEnabled = false,
                    GaugeEnabled = true,
                    RadioEnabled = false
                },
                4 => new MTSGameSettings
                {
                    DurationSeconds = seconds,
                    MemorizationEnabled = false,
                    CalculationEnabled = false,
                    GaugeEnabled = false,
                    RadioEnabled = true
                },
                _ => new MTSGameSettings
                {
                    DurationSeconds = seconds,
                    MemorizationEnabled = true,
                    CalculationEnabled = true,
                    GaugeEnabled = true,
                    RadioEnabled = true
                }
            };
        }

        /// <summary>
        /// Records a finished round's per-subtest result for aggregation into the final
        /// session result. Returns true when more rounds remain (the caller should start
        /// the break timer); false when this was the final round.
        /// </summary>
        public bool RecordRoundResult(MTSSessionResult roundResult)
        {
            // After a cancel or the final round, results are dropped and false is returned, the
            // same as for the final round. HandleRoundCompletion tells the cases apart by whether
            // the aggregate is null.
            if (!IsSessionActive || runProfile is null)
            {
                return false;
            }

            // Copied with the run's TestUuid before storing, so each round's own uuid is
            // discarded.
            var stamped = StampSessionIdentity(roundResult);

            roundResults.Add(stamped);

            // The index advances only in AdvanceFromBreak. With 5 rounds this returns true for
            // indices 0 to 3 and ends the run at index 4.
            if (currentRoundIndex < ladder.RoundCount - 1)
            {
                return true;
            }

            IsSessionActive = false;
            return false;
        }

        /// <summary>Marks the start of the break that follows the just-finished round.</summary>
        public void BeginBreak()
        {
            // Calling again before AdvanceFromBreak restarts the measurement.
            breakStartUtc = utcNow();
        }

        /// <summary>
        /// Ends the current break (recording its real elapsed duration) and advances to
        /// the next round. Until then the break keeps measuring real elapsed time.
        /// </summary>
        public void AdvanceFromBreak()
        {
            // Without BeginBreak no duration is recorded, but the round still advances.
            // breakDurations can then hold fewer than RoundCount - 1 entries.
            if (breakStartUtc.HasValue)
            {
                var elapsed = (utcNow() - breakStartUtc.Value).TotalSeconds;
                // Rounded to whole seconds and floored at zero if the clock went backwards. For
                // example, 29.6 s is stored as 30.
                breakDurations.Add(Math.Max(0, (int)Math.Round(elapsed)));
                breakStartUtc = null;
            }

            // Advances even when no session is active.
            currentRoundIndex++;
        }

        /// <summary>The number of the round just completed, for break headers.</summary>
        public int CompletedRoundNumber()
        {
            // Round numbers are clamped to the ladder. Index 0 gives 1, and index 4 of 5 gives 5.
            return Math.Clamp(currentRoundIndex + 1, 1, ladder.RoundCount);
        }

        /// <summary>Rounds completed so far in this run.</summary>
        public int CompletedRoundCount => roundResults.Count;

        /// <summary>The number of the upcoming round, for the break card.</summary>
        public int NextRoundNumber()
        {
            // Index 0 gives 2. On the last round the value stays at RoundCount instead of going
            // past it.
            return Math.Clamp(currentRoundIndex + 2, 1, ladder.RoundCount);
        }

        /// <summary>The upcoming round's label.</summary>
        public string NextRoundLabel()
        {
            return MTSFullModeData.UpNextLabel(NextRoundNumber());
        }

        /// <summary>True when the upcoming round carries the radio subtest.</summary>
        public bool NextRoundIncludesRadio()
        {
            return MTSFullModeData.NextRoundIncludesRadio(NextRoundNumber());
        }

        /// <summary>True while the run still belongs to the signed-in account (anonymous counts).</summary>
        public bool AccountStillOwnsRun(string? currentUid)
        {
            // Ordinal comparison. Once the run has ended this returns false even for the same
            // account.
            return IsSessionActive && string.Equals(currentUid ?? string.Empty, runAccountUid, StringComparison.Ordinal);
        }

        /// <summary>
        /// Safety net: abandons a live run whose account changed under it.
        /// </summary>
        /// <param name="currentUid">Signed-in uid now (null/empty = anonymous).</param>
        /// <returns>True when the run was abandoned.</returns>
        public bool AbandonIfAccountChanged(string? currentUid)
        {
            // An inactive run is never abandoned here, so this returns false.
            if (!IsSessionActive || AccountStillOwnsRun(currentUid))
            {
                return false;
            }

            CancelSession();
            return true;
        }

        /// <summary>
        /// The single place a finishing round is processed. Safety net first (a changed
        /// account abandons silently, NEVER touching the callbacks), then the shared
        /// record/aggregate/cancel sequence.
        /// </summary>
        /// <param name="roundResult">The round being finished; ignored once the run is abandoned/complete.</param>
        /// <param name="currentUid">Signed-in uid now; null/empty = anonymous.</param>
        /// <param name="complete">Called with the aggregate once the final round finishes.</param>
        /// <param name="save">Called with the aggregate after <paramref name="complete"/>.</param>
        public MTSFullRoundOutcome HandleRoundCompletion(
            MTSSessionResult roundResult,
            string? currentUid,
            Action<MTSSessionResult> complete,
            Action<MTSSessionResult> save)
        {
            // The account check runs first, so a round finished under another account is never
            // recorded, completed or saved.
            if (AbandonIfAccountChanged(currentUid))
            {
                return MTSFullRoundOutcome.Discarded;
            }

            if (RecordRoundResult(roundResult))
            {
                return MTSFullRoundOutcome.Break;
            }

            // Either way the run is over: the final round came back or the run could not aggregate.
            var aggregate = BuildFinalSessionResult();
            CancelSession();

            // Null when the round was rejected or the count fell short. Neither callback runs
            // then.
            if (aggregate?.FullModeData is null)
            {
                return MTSFullRoundOutcome.Failed;
            }

            // complete always runs before save.
            complete(aggregate);
            save(aggregate);
            return MTSFullRoundOutcome.Finished;
        }

        /// <summary>Ends the run without producing a result (exit confirmation, error, or abandon).</summary>
        public void CancelSession()
        {
            // Callsign fields and SessionTestUuid survive a cancel. Clearing runProfile makes
            // RecordRoundResult and BuildFinalSessionResult refuse work until the next
            // StartNewSession.
            IsSessionActive = false;
            roundResults.Clear();
            breakDurations.Clear();
            breakStartUtc = null;
            runProfile = null;
            currentRoundIndex = 0;
        }

        /// <summary>
        /// End-of-session aggregation: the chain's round results merged into ONE session
        /// result with the run's single test_uuid and the full-mode breakdown. Null when the
        /// run has not completed.
        /// </summary>
        public MTSSessionResult? BuildFinalSessionResult()
        {
            // Needs exactly RoundCount results. Fewer or more gives null.
            if (runProfile is null || roundResults.Count != ladder.RoundCount)
            {
                return null;
            }

            var fullModeData = MTSFullModeData.Build(ladder, runProfile, roundResults, breakDurations);
            // The last recorded round supplies counts and identity. With RoundCount at 5 or more,
            // that round ran all four subtests. TotalSimulatorTime is one round's length, not the
            // sum across rounds.
            var final = roundResults[^1];

            // Identity and per-subtest counts come from the final round; TrainingMode = "full"
            // plus the FullModeData blob embedded in the result JSON.
            return new MTSSessionResult
            {
                TestUuid = SessionTestUuid,
                DateTaken = final.DateTaken,
                MemorizationScore = final.MemorizationScore,
                GaugeScore = final.GaugeScore,
                CalculationScore = final.CalculationScore,
                RadioScore = final.RadioScore,
                TotalSimulatorTime = ladder.RoundSeconds,
                SelectedSubtests = new MTSSelectedSubtests
                {
                    Memorization = true,
                    Calculation = true,
                    Gauge = true,
                    Radio = true
                },
                ScoringVersion = final.ScoringVersion,
                PassThreshold = final.PassThreshold,
                SettingsRevision = final.SettingsRevision,
                MemorizationPrompts = final.MemorizationPrompts,
                MemorizationRight = final.MemorizationRight,
                MemorizationWrong = final.MemorizationWrong,
                MemorizationMissed = final.MemorizationMissed,
                MemorizationExtraTaps = final.MemorizationExtraTaps,
                CalculationPrompts = final.CalculationPrompts,
                CalculationRight = final.CalculationRight,
                CalculationWrong = final.CalculationWrong,
                CalculationMissed = final.CalculationMissed,
                CalculationExtraTaps = final.CalculationExtraTaps,
                GaugePrompts = final.GaugePrompts,
                GaugeRight = final.GaugeRight,
                GaugeWrong = final.GaugeWrong,
                GaugeMissed = final.GaugeMissed,
                GaugeExtraTaps = final.GaugeExtraTaps,
                RadioPrompts = final.RadioPrompts,
                RadioRight = final.RadioRight,
                RadioWrong = final.RadioWrong,
                RadioMissed = final.RadioMissed,
                RadioExtraTaps = final.RadioExtraTaps,
                TrainingMode = "full",
                FullModeData = fullModeData
            };
        }

        // The round result's own test_uuid is deliberately discarded: one run, one
        // test_uuid. Everything else (per-subtest counts, timings) is the round's own.
        private MTSSessionResult StampSessionIdentity(MTSSessionResult roundResult)
        {
            // TrainingMode and FullModeData are not copied. SelectedSubtests is the same instance
            // as the round's.
            return new MTSSessionResult
            {
                TestUuid = SessionTestUuid,
                DateTaken = roundResult.DateTaken,
                MemorizationScore = roundResult.MemorizationScore,
                GaugeScore = roundResult.GaugeScore,
                CalculationScore = roundResult.CalculationScore,
                RadioScore = roundResult.RadioScore,
                TotalSimulatorTime = roundResult.TotalSimulatorTime,
                SelectedSubtests = roundResult.SelectedSubtests,
                ScoringVersion = roundResult.ScoringVersion,
                PassThreshold = roundResult.PassThreshold,
                SettingsRevision = roundResult.SettingsRevision,
                MemorizationPrompts = roundResult.MemorizationPrompts,
                MemorizationRight = roundResult.MemorizationRight,
                MemorizationWrong = roundResult.MemorizationWrong,
                MemorizationMissed = roundResult.MemorizationMissed,
                MemorizationExtraTaps = roundResult.MemorizationExtraTaps,
                CalculationPrompts = roundResult.CalculationPrompts,
                CalculationRight = roundResult.CalculationRight,
                CalculationWrong = roundResult.CalculationWrong,
                CalculationMissed = roundResult.CalculationMissed,
                CalculationExtraTaps = roundResult.CalculationExtraTaps,
                GaugePrompts = roundResult.GaugePrompts,
                GaugeRight = roundResult.GaugeRight,
                GaugeWrong = roundResult.GaugeWrong,
                GaugeMissed = roundResult.GaugeMissed,
                GaugeExtraTaps = roundResult.GaugeExtraTaps,
                RadioPrompts = roundResult.RadioPrompts,
                RadioRight = roundResult.RadioRight,
                RadioWrong = roundResult.RadioWrong,
                RadioMissed = roundResult.RadioMissed,
                RadioExtraTaps = roundResult.RadioExtraTaps
            };
        }
    }
}
