/*
 * Runs a timed multitask session with up to four subtasks at once: letter memorization,
 * arithmetic, a swinging gauge needle and radio calls. The constructor builds the per-second
 * timers and indexes the radio clip files. Start resets the shared MTSGameState, starts each
 * enabled subtask and hooks the per-frame rendering event that drives the gauge. Every delayed
 * step goes through ScheduleOneShot, whose timers are tracked so that Stop can cancel them, and
 * each callback checks isRunning again. Input methods score through MTSScoreManager and raise
 * StateChanged, and when the countdown reaches zero an MTSSessionResult goes out through
 * SessionCompleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.RegularExpressions;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services
{
    /// <summary>
    /// Owns every DispatcherTimer and the lazily created MediaPlayer, so Dispose is the point where
    /// the rendering hook, the timers and the player are all released.
    /// </summary>
    public sealed class MTSGameEngine : IDisposable
    {
        private readonly MTSGameSettings settings;
        private readonly string userCallsign;
        /// <summary>
        /// The session timer decrements State.RemainingSeconds once per second. Each penalty timer
        /// below counts down its subtask's response window, also once per second, while that
        /// subtask waits for input.
        /// </summary>
        private readonly DispatcherTimer sessionTimer;
        private readonly DispatcherTimer memorizationPenaltyTimer;
        private readonly DispatcherTimer calculationPenaltyTimer;
        private readonly DispatcherTimer gaugePenaltyTimer;
        private readonly DispatcherTimer radioPenaltyTimer;

        private readonly Random random = new();
        /// <summary>
        /// Pending delayed callbacks created by ScheduleOneShot. Each timer removes itself when it
        /// fires, and Stop stops and clears whatever is left.
        /// </summary>
        private readonly List<DispatcherTimer> oneShotTimers = new();
        private readonly List<RadioClip> radioClips = new();
        /// <summary>
        /// Groups clips by the key from BuildClipKey, compared case-insensitively. Several clips
        /// can share one key, and SelectRadioClip then picks one of them at random.
        /// </summary>
        private readonly Dictionary<string, List<RadioClip>> radioClipLookup = new(StringComparer.OrdinalIgnoreCase);
        private MediaPlayer? radioPlayer;
        /// <summary>
        /// Set only by the MediaPlayer open, ended and failed events and by StopRadioPlayback.
        /// GenerateRadioCall keeps postponing itself while this is true.
        /// </summary>
        private bool isRadioPlaying;
        /// <summary>
        /// Makes the first radio call after Start use a fixed 4-second gap to the next call instead
        /// of the configured range.
        /// </summary>
        private bool isFirstRadioCall;

        private bool isRunning;
        /// <summary>
        /// Each memorization round asks exactly this many prompts, and it is also the number of
        /// letters shown for memorizing and the number of distractors drawn.
        /// </summary>
        private const int MemorizationQuestionsPerSequence = 6;
        /// <summary>
        /// Follow-on rounds use these fixed delays, counted from the moment the sequence appears,
        /// for the extra clear (7 s) and the first prompt (13 s).
        /// </summary>
        private const int MemorizationFollowOnSequencePromptDelaySeconds = 13;
        private const int MemorizationFollowOnSequenceClearDelaySeconds = 7;

        /// <summary>
        /// The letters shown for memorizing. A prompt counts as "was in the sequence" only if its
        /// letter is in this list.
        /// </summary>
        private List<char> memorizationCorrectLetters = new();
        /// <summary>
        /// Twelve letters (six correct, six distractors) in shuffled order. Only the first six are
        /// asked, and memorizationQuestionIndex points at the next one.
        /// </summary>
        private List<char> memorizationQuestionSequence = new();
        private int memorizationQuestionIndex;

        /// <summary>
        /// The true result of the current sum or difference. Input is checked against it, and
        /// against the 1200 threshold for the greater-than button.
        /// </summary>
        private int calculationCorrectAnswer;
        /// <summary>
        /// Entered digits with index 0 as the ones place and index 3 as the thousands place.
        /// SubmitCalculationAnswer combines them in that order.
        /// </summary>
        private readonly int[] calculationDigits = new int[4];
        /// <summary>
        /// Cleared as soon as a question is answered or times out, so that input is blocked during
        /// the 1.5 s feedback window while CalculationQuestionActive may still be true.
        /// </summary>
        private bool calculationAcceptingInput;

        /// <summary>
        /// Needle angle from centre, clamped to ±π/2 by the rendering handler. It is converted to
        /// degrees for State.
        /// </summary>
        private double gaugeAngleRadians;
        private int gaugeDirectionSign = 1;
        private double gaugeSpeed;
        private DateTime lastFrameTime = DateTime.UtcNow;
        /// <summary>
        /// True while the gauge penalty timer is counting. It stops the rendering handler from
        /// charging missed points again on every frame spent in the red zone.
        /// </summary>
        private bool gaugePenaltyTimerRunning;

        /// <summary>
        /// How many calls to other callsigns remain before the user's own callsign is called. It is
        /// decremented per non-user call and re-rolled after each user call.
        /// </summary>
        private int countdownTillUserCalled;

        private static readonly char[] Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
        /// <summary>
        /// The pool of callsigns for distractor calls. They are lower-case, like the callsign field
        /// parsed from clip file names.
        /// </summary>
        private static readonly string[] Callsigns = { "viper1", "viper2", "viper3", "viper4", "heat21", "heat22", "heat23", "heat24", "dagger31", "dagger32", "dagger33", "dagger34", "sniper11", "sniper12", "cobra11", "cobra12", "coil21", "coil22" };
        /// <summary>
        /// Pairs of easily confused callsigns. GetSimilarCallsigns reads each entry in both
        /// directions, so a callsign gets the names listed under its own key and the key of any
        /// list that contains it.
        /// </summary>
        private static readonly Dictionary<string, string[]> SimilarCallsignGroups = new(StringComparer.OrdinalIgnoreCase)
        {
            ["heat21"] = new[] { "coil21" },
            ["heat22"] = new[] { "coil22" },
            ["heat23"] = new[] { "heat22", "heat24" },
            ["heat24"] = new[] { "heat23" },
            ["sniper11"] = new[] { "cobra11" },
            ["sniper12"] = new[] { "cobra12" },
            ["dagger31"] = new[] { "dagger32" },
            ["dagger32"] = new[] { "dagger31", "dagger33" },
            ["dagger33"] = new[] { "dagger32", "dagger34" },
            ["dagger34"] = new[] { "dagger32", "dagger33" },
            ["viper1"] = new[] { "sniper11", "sniper12" },
            ["viper2"] = new[] { "cobra12", "sniper12" },
            ["viper3"] = new[] { "viper1", "viper2", "viper4" },
            ["coil21"] = new[] { "heat21", "cobra11", "coil22" },
            ["cobra11"] = new[] { "coil21", "cobra12" }
        };

        /// <summary>
        /// One playable radio transmission. Every field except FilePath comes from the
        /// underscore-separated parts of the file name in ProcessRadioClipFile.
        /// </summary>
        private sealed record RadioClip(
            string FilePath,
            int RadioNumber,
            string Callsign,
            string Station,
            string Response,
            string SwitchTo);

        /// <summary>
        /// Shape of the decrypted JSON manifest. Clips holds paths relative to the MTS audio folder
        /// and may use forward slashes.
        /// </summary>
        private sealed class MtsRadioClipManifest
        {
            public int Version { get; set; }
            public List<string> Clips { get; set; } = new();
        }

        private const string RadioManifestFileName = "mts_radio_clip_manifest.json";

        public MTSGameState State { get; }
        public event EventHandler? StateChanged;
        public event EventHandler<MTSSessionResult>? SessionCompleted;

        /// <summary>
        /// Builds the initial state from the settings and creates the timers without starting them.
        /// Clips are loaded once here, and Start does not load them again.
        /// </summary>
        public MTSGameEngine(MTSGameSettings settings, string userCallsign)
        {
            this.settings = settings;
            this.userCallsign = userCallsign;
            State = new MTSGameState
            {
                UserCallsign = userCallsign,
                RemainingSeconds = settings.DurationSeconds,
                MemorizationEnabled = settings.MemorizationEnabled,
                CalculationEnabled = settings.CalculationEnabled,
                GaugeEnabled = settings.GaugeEnabled,
                RadioEnabled = settings.RadioEnabled,
                RadioCurrentCall = "Stand by"
            };

            sessionTimer = CreatePerSecondTimer(OnSessionTick);
            memorizationPenaltyTimer = CreatePerSecondTimer(OnMemorizationPenaltyTick);
            calculationPenaltyTimer = CreatePerSecondTimer(OnCalculationPenaltyTick);
            gaugePenaltyTimer = CreatePerSecondTimer(OnGaugePenaltyTick);
            radioPenaltyTimer = CreatePerSecondTimer(OnRadioPenaltyTick);

            LoadRadioClips();
        }

        /// <summary>
        /// Does nothing if a session is already running. Otherwise it resets scores and per-subtask
        /// state and then starts only the enabled subtasks.
        /// </summary>
        public void Start()
        {
                        if (isRunning)
            {
                return;
            }

            // isRunning has to be set before the subtasks start, because ScheduleOneShot returns
            // without scheduling anything while the engine is stopped.
            isRunning = true;
            State.RemainingSeconds = settings.DurationSeconds;

            State.MemorizationScore = 0;
            State.CalculationScore = 0;
            State.GaugeScore = 0;
            State.RadioScore = 0;

            State.MemorizationSequenceDisplay = string.Empty;
            State.MemorizationCurrentCharacter = string.Empty;
            State.MemorizationInputEnabled = false;
            State.MemorizationFeedback = string.Empty;
            // A placeholder until ShowMemorizationSequence sets the configured
            // PenalizationSeconds. The gauge value of 7 and the radio value of 14 below are the
            // same values that the reset methods and timers use elsewhere.
            State.MemorizationPenaltyRemaining = 10;
            memorizationPenaltyTimer.Stop();

            State.CalculationUpperNumber = 0;
            State.CalculationLowerNumber = 0;
            State.CalculationOperator = "+";
            State.CalculationQuestionActive = false;
            State.CalculationFeedback = string.Empty;
            State.CalculationPenaltyRemaining = 0;
            State.CalculationActiveDigitIndex = 0;
            calculationAcceptingInput = false;
            // The digit buffer is zeroed and copied into State, so the UI starts from 0000.
            Array.Fill(calculationDigits, 0);
            SyncCalculationDigitsToState();

            State.GaugeNeedleMoving = false;
            State.GaugeNeedleAngleDegrees = 0;
            State.GaugeInRedZone = false;
            State.GaugeFeedback = string.Empty;
            State.GaugePenaltyRemaining = 7;
            gaugePenaltyTimerRunning = false;

            State.CurrentRadioChannel = 1;
            State.RadioCurrentCall = "Stand by";
            State.RadioFeedback = string.Empty;
            State.RadioAwaitingResponse = false;
            State.RadioExpectedChannel = null;
            State.RadioPenaltyRemaining = 14;
            isRadioPlaying = false;
            isFirstRadioCall = true;

            sessionTimer.Start();

            if (settings.MemorizationEnabled)
            {
                BeginMemorizationRound(initialRound: true);
            }

            if (settings.CalculationEnabled)
            {
                ShowCalculationQuestion();
            }

            if (settings.GaugeEnabled)
            {
                ScheduleGaugeStart();
            }

            if (settings.RadioEnabled)
            {
                StartRadioFlow();
            }

            // Resets the frame clock so that the first rendering frame does not count the time
            // spent before Start as needle movement.
            lastFrameTime = DateTime.UtcNow;
            // Subscribed once per Start and removed in Stop. The isRunning guard above prevents a
            // second subscription.
            CompositionTarget.Rendering += OnCompositionTargetRendering;

            RaiseStateChanged();
        }

        /// <summary>
        /// Cancels every timer, pending callback and the rendering hook, and halts audio. State is
        /// left untouched so the final scores stay readable, and no StateChanged is raised.
        /// </summary>
        public void Stop()
        {
                        if (!isRunning)
            {
                return;
            }

            isRunning = false;
            sessionTimer.Stop();
            memorizationPenaltyTimer.Stop();
            calculationPenaltyTimer.Stop();
            gaugePenaltyTimer.Stop();
            radioPenaltyTimer.Stop();

            // After this, queued callbacks never fire. Even a tick that was already dispatched
            // would skip its callback, because OnTick checks isRunning.
            foreach (var timer in oneShotTimers)
            {
                timer.Stop();
            }
            oneShotTimers.Clear();

            CompositionTarget.Rendering -= OnCompositionTargetRendering;
            StopRadioPlayback();
        }

        /// <summary>
        /// selectedCheckmark means the user claims the shown letter was in the memorized sequence.
        /// The answer is right when that claim matches membership. Example: the sequence is A B C D
        /// E F and D is shown; a checkmark earns correctPoints, while an X earns incorrectPoints.
        /// </summary>
        public void SubmitMemorization(bool selectedCheckmark)
        {
                        if (!isRunning || !State.MemorizationEnabled || !State.MemorizationInputEnabled)
            {
                return;
            }

            // Disabling input first makes repeated clicks on the same prompt return at the guard.
            // Stopping the penalty timer stops the timeout from firing as well.
            State.MemorizationInputEnabled = false;
            memorizationPenaltyTimer.Stop();

            var currentCharacter = State.MemorizationCurrentCharacter;
            var shownCorrect = !string.IsNullOrWhiteSpace(currentCharacter)
                               && memorizationCorrectLetters.Contains(currentCharacter[0]);

            var (correctPoints, incorrectPoints, _) = MTSScoreManager.GetMemorizationScores(settings.ActiveSubtestCount);

            // True when the choice agrees with membership, meaning checkmark plus member or X plus
            // non-member.
            if ((selectedCheckmark && shownCorrect) || (!selectedCheckmark && !shownCorrect))
            {
                State.MemorizationScore += correctPoints;
                State.MemorizationFeedback = "✓";
            }
            else
            {
                State.MemorizationScore += incorrectPoints;
                State.MemorizationFeedback = "X";
            }

            RaiseStateChanged();

            // Two staged follow-ups. At 0.5 s the letter is hidden. At 1.5 s the feedback is
            // cleared and the flow moves to the next prompt or round through
            // AdvanceMemorizationQuestion.
            ScheduleOneShot(TimeSpan.FromSeconds(0.5), () =>
            {
                                if (!isRunning || !State.MemorizationEnabled)
                {
                    return;
                }

                State.MemorizationCurrentCharacter = string.Empty;
                RaiseStateChanged();
            });

            ScheduleOneShot(TimeSpan.FromSeconds(1.5), () =>
            {
                                if (!isRunning || !State.MemorizationEnabled)
                {
                    return;
                }

                State.MemorizationFeedback = string.Empty;
                AdvanceMemorizationQuestion(fromTimeout: false);
            });
        }

        /// <summary>
        /// Moves the digit cursor, clamped to 0–3. Unlike the other input methods, it does not
        /// check isRunning or whether a question is active.
        /// </summary>
        public void SetCalculationActiveDigit(int index)
        {
                        if (!State.CalculationEnabled)
            {
                return;
            }

            State.CalculationActiveDigitIndex = Math.Clamp(index, 0, 3);
            RaiseStateChanged();
        }

        /// <summary>
        /// Writes the digit clamped to 0–9 at the cursor and then moves the cursor up one place.
        /// The cursor stops at 3, so further digits overwrite the thousands place.
        /// </summary>
        public void InputCalculationDigit(int digit)
        {
                        if (!isRunning || !State.CalculationEnabled || !State.CalculationQuestionActive || !calculationAcceptingInput)
            {
                return;
            }

            var normalized = Math.Clamp(digit, 0, 9);
            calculationDigits[State.CalculationActiveDigitIndex] = normalized;

            if (State.CalculationActiveDigitIndex < 3)
            {
                State.CalculationActiveDigitIndex++;
            }

            SyncCalculationDigitsToState();
            RaiseStateChanged();
        }

        public void SubmitCalculationAnswer()
        {
                        if (!isRunning || !State.CalculationEnabled || !State.CalculationQuestionActive || !calculationAcceptingInput)
            {
                return;
            }

            // Example: digits {5, 3, 2, 1} give 1*1000 + 2*100 + 3*10 + 5 = 1235.
            var enteredAnswer = calculationDigits[3] * 1000 + calculationDigits[2] * 100 + calculationDigits[1] * 10 + calculationDigits[0];
            // An exact entry only scores when the true answer is at most 1200. Example: 750 + 600
            // = 1350 is marked wrong even when typed exactly, while SubmitCalculationGreaterThan
            // is right for it. An answer of exactly 1200 is accepted by both paths.
            var isCorrect = calculationCorrectAnswer <= 1200 && enteredAnswer == calculationCorrectAnswer;
            CompleteCalculationQuestion(isCorrect, wasTimeout: false);
        }

        public void SubmitCalculationGreaterThan()
        {
                        if (!isRunning || !State.CalculationEnabled || !State.CalculationQuestionActive || !calculationAcceptingInput)
            {
                return;
            }

            var isCorrect = calculationCorrectAnswer >= 1200;
            CompleteCalculationQuestion(isCorrect, wasTimeout: false);
        }

        /// <summary>
        /// A click while the needle is still costs incorrect points and does not change the cycle.
        /// A click while it moves either scores a hit inside the tolerance or shows "LATE" with no
        /// score change here, because the missed points were already charged when the needle
        /// entered the red zone. Both moving cases reset the needle and schedule the next start.
        /// </summary>
        public void ClickGauge()
        {
                        if (!isRunning || !State.GaugeEnabled)
            {
                return;
            }

            var (hitPoints, incorrectPoints, _) = MTSScoreManager.GetGaugeScores(settings.ActiveSubtestCount);

            if (!State.GaugeNeedleMoving)
            {
                State.GaugeScore += incorrectPoints;
                State.GaugeFeedback = "X";
                RaiseStateChanged();
                return;
            }

            // Uses the same threshold as the red-zone test in the rendering handler, so an angle
            // exactly on the boundary counts as both in tolerance and in the red zone.
            var inTolerance = Math.Abs(gaugeAngleRadians) <= 0.8607103160519981;
            if (!inTolerance)
            {
                State.GaugeFeedback = "LATE";
            }
            else
            {
                State.GaugeScore += hitPoints;
                State.GaugeFeedback = "✓";
            }

            ResetGaugeCycle();
            RaiseStateChanged();
        }

        /// <summary>
        /// Every switch stops the current clip and plays the toggle sound. With a pending command,
        /// the expected channel scores +20 and any other channel scores −10, and the command is
        /// cleared either way. With no pending command, any switch costs 10 as "UNNECESSARY".
        /// </summary>
        public void SelectRadioChannel(int channel)
        {
                        if (!isRunning || !State.RadioEnabled)
            {
                return;
            }

            // Channels are 1–4, and out-of-range input is pulled to the nearest end.
            var normalizedChannel = Math.Clamp(channel, 1, 4);
            State.CurrentRadioChannel = normalizedChannel;
            StopRadioPlayback();
            AFOQTTBASPrep.Services.AudioService.Instance.PlayToggle();

            if (State.RadioAwaitingResponse && State.RadioExpectedChannel.HasValue)
            {
                if (State.RadioExpectedChannel.Value == normalizedChannel)
                {
                    State.RadioScore += 20;
                    State.RadioFeedback = "CORRECT";
                }
                else
                {
                    State.RadioScore -= 10;
                    State.RadioFeedback = "INCORRECT";
                }

                ClearRadioPendingResponse();
            }
            else
            {
                State.RadioScore -= 10;
                State.RadioFeedback = "UNNECESSARY";
            }

            RaiseStateChanged();
        }

        /// <summary>
        /// Example: with DurationSeconds = 300 the session completes on the 300th tick. That tick
        /// raises SessionCompleted instead of StateChanged.
        /// </summary>
        private void OnSessionTick(object? sender, object e)
        {
                        if (!isRunning)
            {
                return;
            }

            State.RemainingSeconds--;
            if (State.RemainingSeconds <= 0)
            {
                CompleteSession();
                return;
            }

            RaiseStateChanged();
        }

        /// <summary>
        /// The result is captured before Stop so it holds the final scores. Stop runs before
        /// SessionCompleted, so handlers see a stopped engine and can dispose it or start it again.
        /// </summary>
        private void CompleteSession()
        {
            var result = new MTSSessionResult
            {
                TestUuid = Guid.NewGuid(),
                DateTaken = DateTime.UtcNow,
                MemorizationScore = State.MemorizationScore,
                GaugeScore = State.GaugeScore,
                CalculationScore = State.CalculationScore,
                RadioScore = State.RadioScore,
                TotalSimulatorTime = settings.DurationSeconds,
                SelectedSubtests = settings.ToSelectedSubtests()
            };

            Stop();
            SessionCompleted?.Invoke(this, result);
        }

        /// <summary>
        /// The first round waits a fixed 3 s and later rounds wait a random interval from the
        /// timings. After the wait, new letters are drawn, the sequence is shown, and the first
        /// prompt is scheduled.
        /// </summary>
        private void BeginMemorizationRound(bool initialRound)
        {
            var memorizationTimings = MTSTimingManager.GetMemorizationTimings(settings.ActiveSubtestCount);

            var waitSeconds = initialRound
                ? 3
                : MTSTimingManager.NextInt(memorizationTimings.IntervalBetweenSequencesRange);

            ScheduleOneShot(TimeSpan.FromSeconds(waitSeconds), () =>
            {
                                if (!isRunning)
                {
                    return;
                }

                // Ordering by random keys shuffles the alphabet. Taking the first six and then the
                // next six gives two disjoint sets, so no letter is both correct and a distractor.
                var shuffled = Alphabet.OrderBy(_ => random.Next()).ToList();
                memorizationCorrectLetters = shuffled.Take(MemorizationQuestionsPerSequence).ToList();
                var distractorLetters = shuffled.Skip(MemorizationQuestionsPerSequence).Take(MemorizationQuestionsPerSequence).ToList();

                memorizationQuestionSequence = new List<char>(memorizationCorrectLetters.Count + distractorLetters.Count);
                memorizationQuestionSequence.AddRange(memorizationCorrectLetters);
                memorizationQuestionSequence.AddRange(distractorLetters);
                // The twelve letters are mixed again and only the first six are asked, so a round
                // can present anywhere from 0 to 6 letters that were in the sequence.
                memorizationQuestionSequence = memorizationQuestionSequence.OrderBy(_ => random.Next()).ToList();
                memorizationQuestionIndex = 0;

                ShowMemorizationSequence(memorizationTimings);

                // Follow-on rounds add a clear at 7 s on top of the LetterDisplaySeconds clear set
                // in ShowMemorizationSequence. Clearing is idempotent, so whichever fires first
                // hides the sequence.
                if (!initialRound)
                {
                    ScheduleOneShot(TimeSpan.FromSeconds(MemorizationFollowOnSequenceClearDelaySeconds), ClearMemorizationSequence);
                }

                var promptDelaySeconds = initialRound
                    ? memorizationTimings.InitialQuestionDelaySeconds
                    : MemorizationFollowOnSequencePromptDelaySeconds;

                ScheduleOneShot(TimeSpan.FromSeconds(promptDelaySeconds), ShowNextMemorizationPrompt);
            });
        }

        /// <summary>
        /// On a timeout, missed points are charged and the prompt is closed before the normal
        /// progression. After six prompts a new round begins; otherwise the next prompt is
        /// scheduled after a random gap between characters.
        /// </summary>
        private void AdvanceMemorizationQuestion(bool fromTimeout)
        {
                        if (!isRunning || !State.MemorizationEnabled)
            {
                return;
            }

            if (fromTimeout)
            {
                var (_, _, missedPoints) = MTSScoreManager.GetMemorizationScores(settings.ActiveSubtestCount);
                State.MemorizationScore += missedPoints;
                State.MemorizationFeedback = "MISS";
                memorizationPenaltyTimer.Stop();
                State.MemorizationInputEnabled = false;
                State.MemorizationCurrentCharacter = string.Empty;
                RaiseStateChanged();
            }

            // ShowNextMemorizationPrompt increments the index when it shows a letter, so reaching
            // 6 here means all six prompts of this round have been shown.
            if (memorizationQuestionIndex >= MemorizationQuestionsPerSequence)
            {
                State.MemorizationCurrentCharacter = string.Empty;
                State.MemorizationInputEnabled = false;
                RaiseStateChanged();
                BeginMemorizationRound(initialRound: false);
                return;
            }

            var memorizationTimings = MTSTimingManager.GetMemorizationTimings(settings.ActiveSubtestCount);
            var delaySeconds = fromTimeout
                ? MTSTimingManager.NextInt(memorizationTimings.IntervalBetweenCharactersRange)
                : MTSTimingManager.NextInt(memorizationTimings.IntervalBetweenCharactersRange);

            ScheduleOneShot(TimeSpan.FromSeconds(delaySeconds), ShowNextMemorizationPrompt);
        }

        /// <summary>
        /// Shows the memorized letters separated by spaces with input disabled, then schedules
        /// their removal after LetterDisplaySeconds.
        /// </summary>
        private void ShowMemorizationSequence(MTSTimingManager.MemorizationTimings timings)
        {
            State.MemorizationSequenceDisplay = string.Join(" ", memorizationCorrectLetters);
            State.MemorizationCurrentCharacter = string.Empty;
            State.MemorizationFeedback = string.Empty;
            State.MemorizationInputEnabled = false;
            State.MemorizationPenaltyRemaining = timings.PenalizationSeconds;
            RaiseStateChanged();

            ScheduleOneShot(TimeSpan.FromSeconds(timings.LetterDisplaySeconds), ClearMemorizationSequence);
        }

        private void ClearMemorizationSequence()
        {
                        if (!isRunning || !State.MemorizationEnabled)
            {
                return;
            }

            State.MemorizationSequenceDisplay = string.Empty;
            RaiseStateChanged();
        }

        /// <summary>
        /// Shows the next letter and opens the response window. If the round is already used up, or
        /// the sequence list is shorter than the index, it starts a new round instead.
        /// </summary>
        private void ShowNextMemorizationPrompt()
        {
                        if (!isRunning || !State.MemorizationEnabled)
            {
                return;
            }

            if (memorizationQuestionIndex >= MemorizationQuestionsPerSequence ||
                memorizationQuestionIndex >= memorizationQuestionSequence.Count)
            {
                BeginMemorizationRound(initialRound: false);
                return;
            }

            var memorizationTimings = MTSTimingManager.GetMemorizationTimings(settings.ActiveSubtestCount);
            var shown = memorizationQuestionSequence[memorizationQuestionIndex];
            memorizationQuestionIndex++;

            // Hides the sequence in case it is still on screen, so the letter being asked is never
            // shown beside the answers.
            State.MemorizationSequenceDisplay = string.Empty;
            State.MemorizationCurrentCharacter = shown.ToString();
            State.MemorizationFeedback = string.Empty;
            State.MemorizationInputEnabled = true;
            State.MemorizationPenaltyRemaining = memorizationTimings.PenalizationSeconds;

            memorizationPenaltyTimer.Start();
            RaiseStateChanged();
        }

        /// <summary>
        /// The timer stops itself once input is no longer enabled, for example after a submit.
        /// Example: with PenalizationSeconds = 5, the fifth tick brings the count to 0 and counts
        /// as a miss.
        /// </summary>
        private void OnMemorizationPenaltyTick(object? sender, object e)
        {
                        if (!isRunning || !State.MemorizationEnabled || !State.MemorizationInputEnabled)
            {
                memorizationPenaltyTimer.Stop();
                return;
            }

            State.MemorizationPenaltyRemaining--;

            if (State.MemorizationPenaltyRemaining <= 0)
            {
                AdvanceMemorizationQuestion(fromTimeout: true);
                return;
            }

            RaiseStateChanged();
        }

        /// <summary>
        /// Addition draws both operands from 11–750, because Random.Next excludes its upper bound,
        /// so sums fall in 22–1500. Subtraction draws upper from 97–1800 and lower from 50 up to
        /// upper, so differences fall in 0–1750 and are never negative.
        /// </summary>
        private void ShowCalculationQuestion()
        {
                        if (!isRunning || !State.CalculationEnabled)
            {
                return;
            }

            var isAddition = random.Next(0, 2) == 0;
            var upper = isAddition ? random.Next(11, 751) : random.Next(97, 1801);
            var lower = isAddition ? random.Next(11, 751) : random.Next(50, upper + 1);

            var answer = isAddition ? upper + lower : upper - lower;
            calculationCorrectAnswer = answer;

            State.CalculationUpperNumber = upper;
            State.CalculationLowerNumber = lower;
            State.CalculationOperator = isAddition ? "+" : "-";
            State.CalculationFeedback = string.Empty;
            State.CalculationQuestionActive = true;
            State.CalculationActiveDigitIndex = 0;
            calculationAcceptingInput = true;
            Array.Fill(calculationDigits, 0);
            SyncCalculationDigitsToState();

            // Starts the response window. OnCalculationPenaltyTick times the question out when the
            // count reaches zero.
            var calcTimings = MTSTimingManager.GetCalculationTimings(settings.ActiveSubtestCount);
            State.CalculationPenaltyRemaining = calcTimings.PenalizationSeconds;
            calculationPenaltyTimer.Start();

            RaiseStateChanged();
        }

        /// <summary>
        /// Scores the question once, because input is closed at once and the guard rejects an
        /// inactive question. On a timeout the display is cleared immediately; otherwise the
        /// feedback stays visible for 1.5 s. The next question is scheduled after a random interval
        /// in every case.
        /// </summary>
        private void CompleteCalculationQuestion(bool correct, bool wasTimeout)
        {
                        if (!State.CalculationQuestionActive)
            {
                return;
            }

            calculationPenaltyTimer.Stop();
            calculationAcceptingInput = false;

            var (hitPoints, incorrectPoints, missedPoints) = MTSScoreManager.GetCalculationScores(settings.ActiveSubtestCount);

            if (correct)
            {
                State.CalculationScore += hitPoints;
                State.CalculationFeedback = "✓";
            }
            else if (wasTimeout)
            {
                State.CalculationScore += missedPoints;
                State.CalculationFeedback = "MISS";
                ResetCalculationDisplayForNextQuestion();
            }
            else
            {
                State.CalculationScore += incorrectPoints;
                State.CalculationFeedback = "X";
            }

            RaiseStateChanged();

            if (!wasTimeout)
            {
                ScheduleOneShot(TimeSpan.FromSeconds(1.5), ResetCalculationDisplayForNextQuestion);
            }

            var calcTimings = MTSTimingManager.GetCalculationTimings(settings.ActiveSubtestCount);

            var waitSeconds = MTSTimingManager.NextInt(calcTimings.QuestionIntervalRange);
            ScheduleOneShot(TimeSpan.FromSeconds(waitSeconds), ShowCalculationQuestion);
        }

        /// <summary>
        /// Example: with PenalizationSeconds = 8, the eighth tick completes the question as a
        /// timeout and charges missed points.
        /// </summary>
        private void OnCalculationPenaltyTick(object? sender, object e)
        {
                        if (!isRunning || !State.CalculationEnabled || !State.CalculationQuestionActive)
            {
                calculationPenaltyTimer.Stop();
                return;
            }

            State.CalculationPenaltyRemaining--;

            if (State.CalculationPenaltyRemaining <= 0)
            {
                CompleteCalculationQuestion(correct: false, wasTimeout: true);
                return;
            }

            RaiseStateChanged();
        }

        /// <summary>
        /// The delay range depends on the subtest count and the current gauge score. The lookup is
        /// done again before each cycle, so the pacing can change as the score changes.
        /// </summary>
        private void ScheduleGaugeStart()
        {
                        if (!isRunning || !State.GaugeEnabled)
            {
                return;
            }

            var waitSeconds = MTSTimingManager.NextInt(MTSTimingManager.GetGaugeStartDelayRange(
                settings.ActiveSubtestCount,
                State.GaugeScore));
            ScheduleOneShot(TimeSpan.FromSeconds(waitSeconds), StartGaugeMovement);
        }

        /// <summary>
        /// Starts each swing at the centre in a random direction, at a speed chosen by
        /// GetGaugeSpeed. The frame clock is reset so the first frame does not jump.
        /// </summary>
        private void StartGaugeMovement()
        {
                        if (!isRunning || !State.GaugeEnabled)
            {
                return;
            }

            gaugeAngleRadians = 0;
            gaugeDirectionSign = random.Next(0, 2) == 0 ? -1 : 1;
            gaugeSpeed = GetGaugeSpeed();
            lastFrameTime = DateTime.UtcNow;

            State.GaugeNeedleMoving = true;
            State.GaugeNeedleAngleDegrees = 0;
            State.GaugeInRedZone = false;
            State.GaugePenaltyRemaining = 7;
            State.GaugeFeedback = string.Empty;
            RaiseStateChanged();
        }

        /// <summary>
        /// Stops the penalty countdown, centres the needle and schedules the next start. Nothing
        /// moves until StartGaugeMovement runs again.
        /// </summary>
        private void ResetGaugeCycle()
        {
            gaugePenaltyTimer.Stop();
            gaugePenaltyTimerRunning = false;
            gaugeAngleRadians = 0;
            State.GaugeNeedleMoving = false;
            State.GaugeInRedZone = false;
            State.GaugePenaltyRemaining = 7;
            State.GaugeNeedleAngleDegrees = 0;
            ScheduleGaugeStart();
        }

        /// <summary>
        /// Counts 7 down to 0 and then, on the next tick, resets itself. The rendering handler can
        /// then charge missed points again if the needle is still in the red zone. Example: a
        /// needle resting at the stop is charged roughly every 8 seconds.
        /// </summary>
        private void OnGaugePenaltyTick(object? sender, object e)
        {
                        if (!isRunning || !State.GaugeEnabled || !State.GaugeNeedleMoving || !gaugePenaltyTimerRunning)
            {
                gaugePenaltyTimer.Stop();
                gaugePenaltyTimerRunning = false;
                return;
            }

            if (State.GaugePenaltyRemaining < 1)
            {
                gaugePenaltyTimer.Stop();
                gaugePenaltyTimerRunning = false;
                State.GaugePenaltyRemaining = 7;
                RaiseStateChanged();
                return;
            }

            State.GaugePenaltyRemaining--;
            RaiseStateChanged();
        }

        /// <summary>
        /// Clears the question area and blocks input until ShowCalculationQuestion runs again.
        /// </summary>
        private void ResetCalculationDisplayForNextQuestion()
        {
                        if (!isRunning || !State.CalculationEnabled)
            {
                return;
            }

            State.CalculationUpperNumber = 0;
            State.CalculationLowerNumber = 0;
            State.CalculationQuestionActive = false;
            State.CalculationFeedback = string.Empty;
            State.CalculationActiveDigitIndex = 0;
            calculationAcceptingInput = false;
            Array.Fill(calculationDigits, 0);
            SyncCalculationDigitsToState();
            RaiseStateChanged();
        }

        /// <summary>
        /// Moves the needle by one speed step per 1/60 s of elapsed time. Example: at 30 fps a
        /// delta of 1/30 s gives a scale of 2. The scale is capped at 3, so a stalled frame cannot
        /// throw the needle far in one step.
        /// </summary>
        private void OnCompositionTargetRendering(object? sender, object e)
        {
                        if (!isRunning || !State.GaugeEnabled || !State.GaugeNeedleMoving)
            {
                return;
            }

            var now = DateTime.UtcNow;
            var deltaSeconds = (now - lastFrameTime).TotalSeconds;
            lastFrameTime = now;
            const double targetStepSeconds = 1d / 60d;
            var frameScale = Math.Min(deltaSeconds / targetStepSeconds, 3d);

            gaugeAngleRadians += gaugeDirectionSign * gaugeSpeed * frameScale;

            // The needle stops at ±π/2 and stays there until it is clicked, which keeps it inside
            // the red zone.
            if (gaugeAngleRadians >= (Math.PI / 2d))
            {
                gaugeAngleRadians = Math.PI / 2d;
            }
            else if (gaugeAngleRadians <= -(Math.PI / 2d))
            {
                gaugeAngleRadians = -(Math.PI / 2d);
            }

            State.GaugeNeedleAngleDegrees = gaugeAngleRadians * 180d / Math.PI;
            var inRedZone = Math.Abs(gaugeAngleRadians) >= 0.8607103160519981;
            State.GaugeInRedZone = inRedZone;

            // Missed points are charged when the needle enters the red zone, not when it is
            // clicked. The running flag keeps the charge to one per penalty countdown.
            if (inRedZone && !gaugePenaltyTimerRunning)
            {
                var (_, _, missedPoints) = MTSScoreManager.GetGaugeScores(settings.ActiveSubtestCount);
                State.GaugeScore += missedPoints;
                State.GaugePenaltyRemaining = 7;
                gaugePenaltyTimerRunning = true;
                gaugePenaltyTimer.Start();
            }

            RaiseStateChanged();
        }

        /// <summary>
        /// Rolls how many other-callsign calls come before the user is called, and schedules the
        /// first call a few seconds after Start.
        /// </summary>
        private void StartRadioFlow()
        {
            countdownTillUserCalled = MTSTimingManager.NextInt(2, 6);
            var firstDelay = MTSTimingManager.NextInt(3, 5);
            ScheduleOneShot(TimeSpan.FromSeconds(firstDelay), GenerateRadioCall);
        }

        /// <summary>
        /// Generates one call and schedules the next. While a clip is playing it retries every 0.5
        /// s. A user call sets the channel the user must switch to and starts a 14-second
        /// countdown. Other calls use similar or unrelated callsigns, some with misleading switch
        /// targets.
        /// </summary>
        private void GenerateRadioCall()
        {
                        if (!isRunning || !State.RadioEnabled)
            {
                return;
            }

            if (isRadioPlaying)
            {
                ScheduleOneShot(TimeSpan.FromSeconds(0.5), GenerateRadioCall);
                return;
            }

            // The station named in the call comes from the channel currently selected, not from
            // the target channel.
            var currentStation = State.CurrentRadioChannel switch
            {
                1 => "ground",
                2 => "tower",
                3 => "approach",
                _ => "tac"
            };
            var callsign = "";
            var response = "n";
            var switchTarget = "na";

            if (countdownTillUserCalled <= 0)
            {
                callsign = userCallsign;
                // The target never equals the current channel. A user call made while another is
                // pending replaces the expected channel and restarts the countdown.
                var targetChannel = RandomSwitchExcludingCurrent(includeNa: false);
                response = "n";
                switchTarget = targetChannel;
                State.RadioExpectedChannel = int.Parse(targetChannel);
                State.RadioAwaitingResponse = true;
                State.RadioPenaltyRemaining = 14;
                radioPenaltyTimer.Start();

                countdownTillUserCalled = MTSTimingManager.NextInt(2, 7);
            }
            else
            {
                countdownTillUserCalled--;
                // The closer the countdown is to zero, the more likely a similar callsign is
                // chosen. Callsigns with no similar group always get an unrelated callsign.
                var similarCallsigns = GetSimilarCallsigns(userCallsign);
                callsign = similarCallsigns.Count > 0 && ShouldPlaySimilarCallsign(countdownTillUserCalled)
                    ? similarCallsigns[random.Next(similarCallsigns.Count)]
                    : PickNonUserDissimilarCallsign(similarCallsigns);

                // "y" is the only case that allows "na" (no switch) as the target, so user calls
                // and "n" calls always name a channel.
                response = random.Next(0, 2) == 0 ? "n" : "y";
                // When a user command is pending and a similar callsign is calling, there is a 40%
                // chance that the target is the expected channel or a neighbour of it.
                switchTarget = similarCallsigns.Contains(callsign, StringComparer.OrdinalIgnoreCase)
                               && State.RadioExpectedChannel.HasValue
                               && random.NextDouble() < 0.40
                    ? RandomMisleadingSwitchNearPendingCommand()
                    : RandomSwitchExcludingCurrent(includeNa: response == "y");
            }

            // The clip is chosen by the current channel number and the call fields. The on-screen
            // text is built from the same fields, so it still appears when no clip is found.
            var clip = SelectRadioClip(State.CurrentRadioChannel, callsign, currentStation, response, switchTarget);
            State.RadioCurrentCall = BuildRadioCallText(callsign, currentStation, switchTarget);
            State.RadioFeedback = string.Empty;
            RaiseStateChanged();

            if (clip is not null)
            {
                PlayRadioClip(clip.FilePath);
            }

            int nextDelaySeconds;
            if (isFirstRadioCall)
            {
                isFirstRadioCall = false;
                nextDelaySeconds = 4;
            }
            else
            {
                nextDelaySeconds = MTSTimingManager.NextInt(MTSTimingManager.GetRadioSequenceRange(
                    settings.ActiveSubtestCount,
                    settings.GaugeEnabled,
                    settings.CalculationEnabled,
                    settings.MemorizationEnabled,
                    settings.RadioEnabled));
            }

            ScheduleOneShot(TimeSpan.FromSeconds(nextDelaySeconds), GenerateRadioCall);
        }

        /// <summary>
        /// Example: the 14th tick after a user call with no correct switch costs 10 points and
        /// shows "MISSED".
        /// </summary>
        private void OnRadioPenaltyTick(object? sender, object e)
        {
                        if (!isRunning || !State.RadioEnabled || !State.RadioAwaitingResponse)
            {
                radioPenaltyTimer.Stop();
                return;
            }

            State.RadioPenaltyRemaining--;
            if (State.RadioPenaltyRemaining <= 0)
            {
                State.RadioScore -= 10;
                State.RadioFeedback = "MISSED";
                ClearRadioPendingResponse();
                RaiseStateChanged();
                return;
            }

            RaiseStateChanged();
        }

        /// <summary>
        /// Stopping the timer and resetting to 14 here means the next user call starts a full
        /// window.
        /// </summary>
        private void ClearRadioPendingResponse()
        {
            radioPenaltyTimer.Stop();
            State.RadioExpectedChannel = null;
            State.RadioAwaitingResponse = false;
            State.RadioPenaltyRemaining = 14;
        }

        /// <summary>
        /// Gives a base chance of 0.30, plus 0.1 for each step below a countdown of 3. Example: a
        /// countdown of 1 gives 0.30 + 0.2 = 0.50, and 0 gives 0.60. Because the caller has already
        /// decremented a positive count, the value is never negative and the 0.70 cap is not
        /// reached.
        /// </summary>
        private bool ShouldPlaySimilarCallsign(int countdown)
        {
            var incrementalBoost = (3 - countdown) * 0.1d;
            var probability = Math.Min(0.30d + (countdown <= 3 ? incrementalBoost : 0d), 0.70d);
            return random.NextDouble() < probability;
        }

        /// <summary>
        /// Takes the union of every group in which the callsign is the key or a member, then
        /// removes the callsign itself. Example: heat22 gives coil22 from its own key plus heat23
        /// and heat24 from heat23's group, so the result is {coil22, heat23, heat24}.
        /// </summary>
        private List<string> GetSimilarCallsigns(string callsign)
        {
            var similarCallsigns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var mapping in SimilarCallsignGroups)
            {
                var isMatch = mapping.Key.Equals(callsign, StringComparison.OrdinalIgnoreCase)
                              || mapping.Value.Contains(callsign, StringComparer.OrdinalIgnoreCase);
                if (isMatch)
                {
                    similarCallsigns.Add(mapping.Key);
                    foreach (var value in mapping.Value)
                    {
                        similarCallsigns.Add(value);
                    }
                }
            }

            similarCallsigns.Remove(callsign);
            return similarCallsigns.ToList();
        }

        /// <summary>
        /// Picks from Callsigns, leaving out the user and the user's similar callsigns. If that
        /// leaves nothing, it falls back to every callsign except the user's.
        /// </summary>
        private string PickNonUserDissimilarCallsign(List<string> similarCallsigns)
        {
            var excluded = new HashSet<string>(similarCallsigns, StringComparer.OrdinalIgnoreCase)
            {
                userCallsign
            };

            var options = Callsigns.Where(callsign => !excluded.Contains(callsign)).ToList();
            if (options.Count == 0)
            {
                options = Callsigns.Where(callsign => !callsign.Equals(userCallsign, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            return options[random.Next(options.Count)];
        }

        /// <summary>
        /// Example: with channel 2 current the pool is {"1", "3", "4"}, plus "na" when includeNa is
        /// set. Each option has an equal chance.
        /// </summary>
        private string RandomSwitchExcludingCurrent(bool includeNa)
        {
            var pool = new List<string> { "1", "2", "3", "4" };
            pool.Remove(State.CurrentRadioChannel.ToString());
            if (includeNa)
            {
                pool.Add("na");
            }

            return pool[random.Next(pool.Count)];
        }

        /// <summary>
        /// Offers the expected channel and its neighbours, minus the current channel. Example:
        /// expected 1 and current 2 gives {1, 2} minus 2, so the result is "1". If nothing remains,
        /// it falls back to any channel other than the current one.
        /// </summary>
        private string RandomMisleadingSwitchNearPendingCommand()
        {
            if (!State.RadioExpectedChannel.HasValue)
            {
                return RandomSwitchExcludingCurrent(includeNa: false);
            }

            var expectedChannel = State.RadioExpectedChannel.Value;
            var candidates = new HashSet<int> { expectedChannel };
            if (expectedChannel > 1)
            {
                candidates.Add(expectedChannel - 1);
            }

            if (expectedChannel < 4)
            {
                candidates.Add(expectedChannel + 1);
            }

            var options = candidates
                .Where(channel => channel != State.CurrentRadioChannel)
                .Select(channel => channel.ToString())
                .ToList();

            return options.Count > 0 ? options[random.Next(options.Count)] : RandomSwitchExcludingCurrent(includeNa: false);
        }

        /// <summary>
        /// Example: ("heat21", "tower", "3") gives "Heat 21, Tower, switch to 3". A target of "na"
        /// leaves out the switch clause. The station must not be empty, because its first character
        /// is read.
        /// </summary>
        private string BuildRadioCallText(string callsign, string station, string switchToken)
        {
            var prettyCallsign = ToPrettyCallsign(callsign);
            var stationText = char.ToUpperInvariant(station[0]) + station[1..];

            return switchToken.Equals("na", StringComparison.OrdinalIgnoreCase)
                ? $"{prettyCallsign}, {stationText}"
                : $"{prettyCallsign}, {stationText}, switch to {switchToken}";
        }

        /// <summary>
        /// Splits the first run of letters followed by digits and capitalises the word, so "viper1"
        /// becomes "Viper 1". Input with no such run is returned unchanged, and any text after the
        /// first match is dropped.
        /// </summary>
        private static string ToPrettyCallsign(string callsign)
        {
            var match = Regex.Match(callsign, "([a-zA-Z]+)([0-9]+)");
            if (!match.Success) return callsign;
            var word = match.Groups[1].Value;
            var number = match.Groups[2].Value;
            return $"{char.ToUpperInvariant(word[0])}{word[1..]} {number}";
        }

        /// <summary>
        /// Falls back through four steps: an exact key match, then the same radio, callsign,
        /// station and response with any switch, then any clip for the callsign, then any clip at
        /// all. It returns null only when no clips were loaded.
        /// </summary>
        private RadioClip? SelectRadioClip(int radioNumber, string callsign, string station, string response, string switchToken)
        {
            var key = BuildClipKey(radioNumber, callsign, station, response, switchToken);
            if (radioClipLookup.TryGetValue(key, out var matches) && matches.Count > 0)
            {
                return matches[random.Next(matches.Count)];
            }

            // The trailing underscore ends the prefix after the response field, so only the switch
            // part is left open.
            var relaxedKeyPrefix = $"{radioNumber}_{callsign}_{station}_{response}_";
            var relaxedMatches = radioClipLookup
                .Where(entry => entry.Key.StartsWith(relaxedKeyPrefix, StringComparison.OrdinalIgnoreCase))
                .SelectMany(entry => entry.Value)
                .ToList();

            if (relaxedMatches.Count > 0)
            {
                return relaxedMatches[random.Next(relaxedMatches.Count)];
            }

            var callsignMatches = radioClips
                .Where(clip => clip.Callsign.Equals(callsign, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (callsignMatches.Count > 0)
            {
                return callsignMatches[random.Next(callsignMatches.Count)];
            }

            return radioClips.Count > 0 ? radioClips[random.Next(radioClips.Count)] : null;
        }

        /// <summary>
        /// Mirrors the file-name fields in order. For example, radio 2, viper1, tower, n, switch 3
        /// gives "2_viper1_tower_n_3".
        /// </summary>
        private static string BuildClipKey(int radioNumber, string callsign, string station, string response, string switchToken)
        {
            return $"{radioNumber}_{callsign}_{station}_{response}_{switchToken}";
        }

        /// <summary>
        /// Scans the folder for plain WAV clips and then adds any clips listed in the manifest. The
        /// shared processed set stops a path from being indexed twice. With no folder, no clips
        /// load, and calls show text only. An exception ends loading but keeps the clips already
        /// added.
        /// </summary>
        private void LoadRadioClips()
        {
            try
            {
                var basePath = Path.Combine(AppContext.BaseDirectory, "Assets", "Audio", "MTS");
                if (!Directory.Exists(basePath))
                {
                    return;
                }

                // Searches subfolders too. The file names must also pass the structure check in
                // ProcessRadioClipFile.
                var files = Directory.GetFiles(basePath, "mts_r_*.wav", SearchOption.AllDirectories);
                var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var file in files)
                {
                    ProcessRadioClipFile(file, processed);
                }

                foreach (var manifestFile in LoadRadioManifestPaths(basePath))
                {
                    ProcessRadioClipFile(manifestFile, processed);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns absolute paths resolved against the audio folder. It returns an empty list when
        /// the manifest is missing, empty or fails to decrypt.
        /// </summary>
        private static IReadOnlyList<string> LoadRadioManifestPaths(string basePath)
        {
            try
            {
                var manifestPath = Path.Combine(basePath, RadioManifestFileName);
                // Accepts either the encrypted form or a plain file at the logical path.
                if (!SecureContentManager.EncryptedFileExists(manifestPath) && !File.Exists(manifestPath))
                {
                    return Array.Empty<string>();
                }

                // Waits synchronously on the async decryption, so this runs to completion during
                // construction.
                var manifest = SecureContentManager.DecryptJsonWithMigrationAsync<MtsRadioClipManifest>(manifestPath).GetAwaiter().GetResult();
                if (manifest?.Clips == null || manifest.Clips.Count == 0)
                {
                    return Array.Empty<string>();
                }

                var paths = new List<string>(manifest.Clips.Count);
                foreach (var clip in manifest.Clips)
                {
                    if (string.IsNullOrWhiteSpace(clip))
                    {
                        continue;
                    }

                    // Manifest entries may use forward slashes, so they are converted to the
                    // platform separator before being combined with the base path.
                    var normalized = clip.Replace('/', Path.DirectorySeparatorChar);
                    paths.Add(Path.GetFullPath(Path.Combine(basePath, normalized)));
                }

                return paths;
            }
            catch (Exception)
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Parses names of the form
        /// mts_r_&lt;radio&gt;_&lt;callsign&gt;_&lt;station&gt;_&lt;response&gt;_&lt;switch&gt;.
        /// Example: "mts_r_2_viper1_tower_n_3" gives radio 2, viper1, tower, n, 3. The second part
        /// is not checked, and parts after the seventh are ignored.
        /// </summary>
        private void ProcessRadioClipFile(string logicalPath, HashSet<string> processedPaths)
        {
            if (processedPaths.Contains(logicalPath))
            {
                return;
            }

            // The path is marked as processed before the existence check, so a missing path is not
            // looked up again.
            processedPaths.Add(logicalPath);

            if (!SecureContentManager.EncryptedFileExists(logicalPath) && !File.Exists(logicalPath))
            {
                return;
            }

            var logicalFileName = Path.GetFileNameWithoutExtension(logicalPath);
            var parts = logicalFileName.Split('_');
            if (parts.Length < 7 || !parts[0].Equals("mts", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!int.TryParse(parts[2], out var radioNumber))
            {
                return;
            }

            // Text fields are lower-cased so that they match the lower-case station names and
            // switch tokens that GenerateRadioCall builds.
            var clip = new RadioClip(
                logicalPath,
                radioNumber,
                parts[3].ToLowerInvariant(),
                parts[4].ToLowerInvariant(),
                parts[5].ToLowerInvariant(),
                parts[6].ToLowerInvariant());

            radioClips.Add(clip);
            var key = BuildClipKey(clip.RadioNumber, clip.Callsign, clip.Station, clip.Response, clip.SwitchTo);
            if (!radioClipLookup.TryGetValue(key, out var existing))
            {
                existing = new List<RadioClip>();
                radioClipLookup[key] = existing;
            }

            existing.Add(clip);
        }

        /// <summary>
        /// Plays an encrypted clip from a decrypted in-memory stream, or plays a plain file through
        /// its URI. The player is reused and its source replaced, which ends any earlier clip.
        /// Exceptions are swallowed.
        /// </summary>
        private async void PlayRadioClip(string logicalPath)
        {
            try
            {
                radioPlayer ??= CreateRadioPlayer();

                if (SecureContentManager.EncryptedFileExists(logicalPath))
                {
                    var bytes = await SecureContentManager.DecryptBytesAsync(logicalPath);
                    if (bytes is not null && bytes.Length > 0)
                    {
                        var stream = new InMemoryRandomAccessStream();
                        await stream.WriteAsync(bytes.AsBuffer());
                        // The stream has to be rewound after writing; otherwise the media source
                        // would read from the end.
                        stream.Seek(0);

                        radioPlayer.Source = MediaSource.CreateFromStream(stream, "audio/wav");
                        radioPlayer.Play();
                        return;
                    }
                }

                if (File.Exists(logicalPath))
                {
                    radioPlayer.Source = MediaSource.CreateFromUri(new Uri(logicalPath, UriKind.Absolute));
                    radioPlayer.Play();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses a non-looping player at full volume with its command manager disabled, so system
        /// media controls do not act on it. The three handlers keep isRadioPlaying in sync.
        /// </summary>
        private MediaPlayer CreateRadioPlayer()
        {
            var player = new MediaPlayer
            {
                AudioCategory = MediaPlayerAudioCategory.GameChat,
                IsLoopingEnabled = false,
                Volume = 1.0,
                AutoPlay = false,
                CommandManager =
                {
                    IsEnabled = false
                }
            };

            player.MediaFailed += OnRadioMediaFailed;
            player.MediaEnded += OnRadioMediaEnded;
            player.MediaOpened += OnRadioMediaOpened;
            return player;
        }

        private void OnRadioMediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
        {
            isRadioPlaying = false;
        }

        private void OnRadioMediaEnded(MediaPlayer sender, object args)
        {
            isRadioPlaying = false;
        }

        private void OnRadioMediaOpened(MediaPlayer sender, object args)
        {
            // isRadioPlaying becomes true only once media opens, not when Play is called.
            isRadioPlaying = true;
        }

        /// <summary>
        /// Pauses and clears the source so the clip stops at once, and marks playback as idle. It
        /// does nothing before the player exists.
        /// </summary>
        private void StopRadioPlayback()
        {
            if (radioPlayer is null)
            {
                return;
            }

            try
            {
                radioPlayer.Pause();
                radioPlayer.Source = null;
                isRadioPlaying = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts as success when the gauge score reaches 6 points per active subtest. Example:
        /// with 2 subtests, a score of 12 or more uses the faster range. The speed is drawn
        /// uniformly within the range, in radians per 1/60 s frame; four or more subtests use the
        /// default cases.
        /// </summary>
        private double GetGaugeSpeed()
        {
            var gaugeSuccess = State.GaugeScore >= (6 * settings.ActiveSubtestCount);

            var range = settings.ActiveSubtestCount switch
            {
                1 when gaugeSuccess => (0.017453292519943295, 0.03490658503988659),
                1 => (0.012566370614359173, 0.015707963267948967),
                2 when gaugeSuccess => (0.015707963267948967, 0.0241660973353061),
                2 => (0.010471975511965976, 0.015707963267948967),
                3 when gaugeSuccess => (0.010471975511965976, 0.015707963267948967),
                3 => (0.006283185307179587, 0.007853981633974483),
                _ when gaugeSuccess => (0.005235987755982988, 0.008267349088394193),
                _ => (0.0036959913571644625, 0.005235987755982988)
            };

            return range.Item1 + (random.NextDouble() * (range.Item2 - range.Item1));
        }

        /// <summary>
        /// All the long-lived timers share a 1-second interval and are started and stopped by their
        /// owners.
        /// </summary>
        private DispatcherTimer CreatePerSecondTimer(EventHandler<object> tickHandler)
        {
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            timer.Tick += tickHandler;
            return timer;
        }

        /// <summary>
        /// Ignored while the engine is stopped. A zero or negative delay becomes 1 ms.
        /// </summary>
        private void ScheduleOneShot(TimeSpan delay, Action callback)
        {
                        if (!isRunning)
            {
                return;
            }

            var timer = new DispatcherTimer
            {
                Interval = delay <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : delay
            };

            // The timer unhooks, stops and removes itself before the callback runs, so a callback
            // that schedules further steps works on a clean list.
            void OnTick(object? sender, object e)
            {
                timer.Tick -= OnTick;
                timer.Stop();
                oneShotTimers.Remove(timer);

                if (isRunning)
                {
                    callback();
                }
            }

            timer.Tick += OnTick;

            oneShotTimers.Add(timer);
            timer.Start();
        }

        private void SyncCalculationDigitsToState()
        {
            // A new array is assigned each time, so a consumer holding the previous array never
            // sees it change.
            State.CalculationDigits = new[]
            {
                calculationDigits[0],
                calculationDigits[1],
                calculationDigits[2],
                calculationDigits[3]
            };
        }

        private void RaiseStateChanged()
        {
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Stop returns early when the engine is not running, so disposing after a finished session
        /// only releases the player. A second Dispose finds the player null and does nothing more.
        /// </summary>
        public void Dispose()
        {
            Stop();

            if (radioPlayer is not null)
            {
                radioPlayer.MediaFailed -= OnRadioMediaFailed;
                radioPlayer.MediaEnded -= OnRadioMediaEnded;
                radioPlayer.MediaOpened -= OnRadioMediaOpened;
                radioPlayer.Dispose();
                radioPlayer = null;
            }
        }
    }
}
