/*
 * Runs one timed multitask session with up to four subtests: memorization prompts, arithmetic
 * questions, a moving gauge needle and radio calls. Every timed step is a callback on one deadline
 * queue, measured on one round clock and driven from the UI thread. Public input methods first run
 * any deadlines that have passed, so an input is scored only after earlier timeouts have been
 * scored; each callback then schedules the next step of its subtest. A DispatcherTimer is re-armed
 * after every schedule or cancel so that ProcessDue runs at the next deadline, and at least every
 * quarter second. Radio audio plays through one MediaPlayer, and a call to the user opens its
 * answer window only once its clip reports Playing. CompleteSession builds the result once, stops
 * the engine and raises SessionCompleted.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

public sealed class MTSGameEngine : IDisposable
{
    /// <summary>
    /// Pool for calls to other pilots; the user's own callsign is filtered out wherever a caller is
    /// picked from it.
    /// </summary>
    private static readonly string[] Callsigns =
    [
        "viper1", "viper2", "viper3", "viper4",
        "heat21", "heat22", "heat23", "heat24",
        "dagger31", "dagger32", "dagger33", "dagger34",
        "sniper11", "sniper12",
        "cobra11", "cobra12",
        "coil21", "coil22"
    ];

    /// <summary>
    /// Read in both directions by GetSimilarCallsigns: a callsign matches a group if it is the key
    /// or one of the values, and then the whole group counts as similar.
    /// </summary>
    private static readonly Dictionary<string, string[]> SimilarCallsignGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        ["heat21"] = ["coil21"],
        ["heat22"] = ["coil22"],
        ["heat23"] = ["heat22", "heat24"],
        ["heat24"] = ["heat23"],
        ["sniper11"] = ["cobra11"],
        ["sniper12"] = ["cobra12"],
        ["dagger31"] = ["dagger32"],
        ["dagger32"] = ["dagger31", "dagger33"],
        ["dagger33"] = ["dagger32", "dagger34"],
        ["dagger34"] = ["dagger32", "dagger33"],
        ["viper1"] = ["sniper11", "sniper12"],
        ["viper2"] = ["cobra12", "sniper12"],
        ["viper3"] = ["viper1", "viper2", "viper4"],
        ["coil21"] = ["heat21", "cobra11", "coil22"],
        ["cobra11"] = ["coil21", "cobra12"]
    };

    /// <summary>
    /// One audio clip, with fields taken from file name tokens 2 to 6 by ProcessRadioClipFile and
    /// lowercased there.
    /// </summary>
    private sealed record RadioClip(
        string FilePath,
        int RadioNumber,
        string Callsign,
        string Station,
        string Response,
        string SwitchTo);

    /// <summary>
    /// Shape of the JSON manifest; Clips holds paths relative to the audio folder, with '/' as the
    /// separator. Version is not read here.
    /// </summary>
    private sealed class MtsRadioClipManifest
    {
        public int Version { get; set; }
        public List<string> Clips { get; set; } = [];
    }

    /// <summary>
    /// Longest DispatcherTimer interval, so ProcessDue runs at least four times a second while any
    /// deadline is pending.
    /// </summary>
    private const double DeadlineTimerCapSeconds = 0.25;
    /// <summary>
    /// Retry step for a radio call that comes due while a clip is still playing or starting.
    /// </summary>
    private const double RadioBusyPollSeconds = 0.05;
    /// <summary>
    /// A clip still marked as starting after this many seconds no longer counts as busy, so a start
    /// that never reports Playing cannot hold off radio calls for the rest of the round.
    /// </summary>
    private const double RadioClipStartTimeoutSeconds = 2d;

    private readonly Random random = new();
    private readonly MTSGameSettings settings;
    private readonly MTSEffectiveProfile activeProfile;
    private readonly string userCallsign;
    private readonly DispatcherTimer deadlineTimer;
    private MTSRoundClock? clock;
    private MTSDeadlineQueue? deadlineQueue;
    private MTSRadioCadence? radioCadence;
    private MediaPlayer? radioPlayer;
    /// <summary>
    /// Set by the player's state and end events and by Resume; IsRadioPlaying treats it as busy.
    /// </summary>
    private bool isRadioPlaying;
    /// <summary>
    /// Raised on each clip start and each stop; an async load that finds a different value has been
    /// superseded and drops its clip.
    /// </summary>
    private int radioPlayToken;
    /// <summary>
    /// Volatile because both the player's event handlers and UI-thread code write it.
    /// </summary>
    private volatile bool radioClipStarting;
    private double radioClipStartingAt;
    private bool isPaused;
    /// <summary>
    /// True only when a pause caught a clip mid-play, or a clip finished loading during a pause;
    /// Resume plays the player only in that case.
    /// </summary>
    private bool radioPausedMidClip;
    /// <summary>
    /// True from the start of a user-call clip until it reports Playing; that event is what opens
    /// the answer window.
    /// </summary>
    private bool radioCallAudioPending;
    private readonly DispatcherQueue? dispatcherQueue;
    private bool isRunning;
    private bool sessionCompleteDispatched;
    private MTSMemorizationSet? memorizationSet;
    private int memorizationQuestionIndex;
    /// <summary>
    /// Absolute round-clock times; the matching token cancels the scheduled timeout.
    /// </summary>
    private double memorizationPromptDeadlineTime;
    private long? memorizationPromptDeadlineToken;
    private int calculationCorrectAnswer;
    private bool calculationAcceptingInput;
    private double calculationPromptDeadlineTime;
    private long? calculationPromptDeadlineToken;
    /// <summary>
    /// Still is waiting for the next movement, Moving is the needle travelling toward red, and
    /// Pinned means red has been reached and misses repeat until the user clicks.
    /// </summary>
    private enum GaugePhase { Still, Moving, Pinned }
    private GaugePhase gaugePhase = GaugePhase.Still;
    private readonly MTSGaugeNeedle gaugeNeedle = new();
    private long? gaugeRedDeadlineToken;
    private long? gaugeRepeatDeadlineToken;
    /// <summary>
    /// Multiplier for repeat misses, which are measured from the red time so they do not drift.
    /// </summary>
    private int gaugeRepeatCount;
    private readonly List<RadioClip> radioClips = [];
    /// <summary>
    /// Keyed by BuildClipKey, case-insensitive; each key may hold several clips, and one is picked
    /// at random.
    /// </summary>
    private readonly Dictionary<string, List<RadioClip>> radioClipLookup = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Index 0 is the ones digit and index 3 the thousands digit, as SubmitCalculationAnswer shows.
    /// </summary>
    private readonly int[] calculationDigits = new int[4];
    private long? radioAnswerDeadlineToken;
    /// <summary>
    /// NaN means no radio answer window is open.
    /// </summary>
    private double radioAnswerDeadlineTime = double.NaN;
    /// <summary>
    /// Per-subtest prompt and outcome counters; CompleteSession snapshots them into the result.
    /// </summary>
    private readonly MTSWindowCounter memorizationCounts = new();
    private readonly MTSWindowCounter calculationCounts = new();
    private readonly MTSWindowCounter gaugeCounts = new();
    private readonly MTSWindowCounter radioCounts = new();

    /// <summary>
    /// The single state object the view reads; it is never replaced, only mutated, and each change
    /// is followed by StateChanged.
    /// </summary>
    public MTSGameState State { get; }
    public event EventHandler? StateChanged;
    public event EventHandler<MTSSessionResult>? SessionCompleted;

    public MTSGameEngine(
        MTSGameSettings settings,
        string userCallsign,
        MTSEffectiveProfile? profile = null)
    {
        this.settings = settings;
        this.userCallsign = userCallsign;
        activeProfile = profile ?? MTSEffectiveProfile.BuiltIn;
        // Captured on the constructing thread; media callbacks post back through it. If that
        // thread has no queue this is null and those posts are skipped.
        dispatcherQueue = DispatcherQueue.GetForCurrentThread();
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
        // A DispatcherTimer ticks on the UI thread, the same thread the input methods run on.
        deadlineTimer = new DispatcherTimer();
        deadlineTimer.Tick += OnDeadlineTimerTick;
        // Clips load once per engine, synchronously, before Start can be called.
        LoadRadioClips();
    }

    public void Start()
    {
        // A second Start while running is ignored, so there is never a second clock or queue.
        if (isRunning)
        {
            return;
        }

        // Cleared so an engine that is started again can complete again.
        sessionCompleteDispatched = false;
        clock = new MTSRoundClock();
        deadlineQueue = new MTSDeadlineQueue();
        clock.Start();
        isRunning = true;
        // Must follow the queue's creation, since ResetRoundState cancels tokens on it.
        ResetRoundState();

        // The end-of-round deadline; ProcessDue also checks the clock directly in case this has
        // not yet run.
        ScheduleAt(settings.DurationSeconds, OnRoundTimeExpired);

        if (settings.MemorizationEnabled)
        {
            // true selects the fixed first-set delay instead of a random gap.
            BeginMemorizationRound(true);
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
            radioCadence = new MTSRadioCadence(Profile, settings.MemorizationEnabled, settings.CalculationEnabled, settings.GaugeEnabled);
            // DrawSeconds is passed as a delegate so the cadence draws from this engine's Random.
            double openingCallAt = MTSRadioCadence.OpeningAt(Profile, DrawSeconds);
            ScheduleAt(openingCallAt, PlayOpeningRadioCall);
        }

        // Runs every frame, but does work only while the gauge is Moving or Pinned.
        CompositionTarget.Rendering += OnCompositionTargetRendering;
        SyncTimeDerivedState();
        ArmDeadlineTimer();
        RaiseStateChanged();
    }

    public void Stop()
    {
        // Teardown is skipped only for an engine that has never started; after a Start the clock
        // stays set, so repeated calls tear down again.
        if (!isRunning && clock is null)
        {
            return;
        }

        isRunning = false;
        isPaused = false;
        radioPausedMidClip = false;
        clock?.Stop();
        // Pending callbacks are cancelled; any that still run are wrapped by ScheduleAt to return
        // once isRunning is false.
        deadlineQueue?.CancelAll();
        deadlineTimer.Stop();
        CompositionTarget.Rendering -= OnCompositionTargetRendering;
        // Also raises the play token, so an async clip load still in flight drops its clip.
        StopRadioPlayback();
    }

    public bool IsPaused => isPaused;

    public void Pause()
    {
        if (!isRunning || isPaused)
        {
            return;
        }

        // Deadlines that have already passed are scored before time is frozen; this may end the
        // round, hence the recheck.
        ProcessDue();
        if (!isRunning)
        {
            return;
        }

        isPaused = true;
        // Stopping the round clock halts Now, so deadlines, which are round-clock times, do not
        // come due during the pause.
        clock!.Stop();
        deadlineTimer.Stop();
        // Records whether a clip was actually paused here, so Resume restarts only that clip; if
        // Pause throws, the flag stays false.
        radioPausedMidClip = false;
        if (radioPlayer is not null && isRadioPlaying)
        {
            try
            {
                radioPlayer.Pause();
                radioPausedMidClip = true;
            }
            catch (Exception)
            {
            }
        }
    }

    public void Resume()
    {
        if (!isRunning || !isPaused)
        {
            return;
        }

        isPaused = false;
        // Resumes the round clock before any deadline check, so deadlines resume from where the
        // pause left them.
        clock!.Resume();

        if (radioPausedMidClip && radioPlayer is not null)
        {
            radioPausedMidClip = false;
            try
            {
                // Set before Play so IsRadioBusy reports busy at once; reset if Play throws.
                isRadioPlaying = true;
                radioPlayer.Play();
            }
            catch (Exception)
            {
                isRadioPlaying = false;
            }
        }

        // Pause stopped the timer; ProcessDue re-arms it through ArmDeadlineTimer.
        ProcessDue();
        RaiseStateChanged();
    }

    public void SubmitMemorization(bool selectedCheckmark)
    {
        // EnsureRoundActive runs due deadlines first, so a prompt that has already timed out has
        // been scored as MISS, has turned input off, and this returns.
        if (!EnsureRoundActive() || !State.MemorizationEnabled || !State.MemorizationInputEnabled)
        {
            return;
        }

        // Cancels the timeout so the same prompt cannot also be scored as missed.
        CancelToken(ref memorizationPromptDeadlineToken);
        State.MemorizationInputEnabled = false;

        // The index was advanced when the prompt was shown, so minus one is the current question;
        // an index out of range gives null, which scores as wrong.
        var shown = memorizationSet?.Questions.ElementAtOrDefault(memorizationQuestionIndex - 1);
        bool correct = shown is not null && selectedCheckmark == shown.Real;
        // The tuple holds the deltas for right, wrong and missed, and depends on how many subtests
        // are active.
        var (dPlus, dMinus, _) = MTSScoreManager.GetMemorizationScores(settings.ActiveSubtestCount);
        if (correct)
        {
            State.MemorizationScore += dPlus;
            State.MemorizationFeedback = "✓";
            memorizationCounts.RecordRight();
        }
        else
        {
            State.MemorizationScore += dMinus;
            State.MemorizationFeedback = "X";
            memorizationCounts.RecordWrong();
        }

        RaiseStateChanged();

        // Input runs outside any queue event, so the live clock is the base: the letter clears 0.5
        // s after the answer and the next step comes at 1.5 s.
        double now = clock!.Now;
        double feedbackClearAt = now + 0.50;
        ScheduleAt(feedbackClearAt, () =>
        {
            if (!isRunning || !State.MemorizationEnabled)
            {
                return;
            }

            State.MemorizationCurrentCharacter = string.Empty;
            RaiseStateChanged();
        });

        double advanceAt = now + 1.50;
        ScheduleAt(advanceAt, () =>
        {
            if (!isRunning || !State.MemorizationEnabled)
            {
                return;
            }

            State.MemorizationFeedback = string.Empty;
            // false means no miss is scored; it only moves to the next prompt or a new set.
            AdvanceMemorizationQuestion(false);
        });
    }

    /// <summary>
    /// Moves only the cursor; it skips EnsureRoundActive, so it also works while paused.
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

    public void InputCalculationDigit(int digit)
    {
        if (!EnsureRoundActive() || !State.CalculationEnabled || !State.CalculationQuestionActive || !calculationAcceptingInput)
        {
            return;
        }

        // The digit goes in at the cursor, which then moves up toward index 3 and stays there, so
        // further digits overwrite the thousands place. Typing 5 then 2 from index 0 gives
        // [5,2,0,0], which submits as 25.
        int sanitized = Math.Clamp(digit, 0, 9);
        calculationDigits[State.CalculationActiveDigitIndex] = sanitized;
        if (State.CalculationActiveDigitIndex < 3)
        {
            State.CalculationActiveDigitIndex++;
        }

        SyncCalculationDigitsToState();
        RaiseStateChanged();
    }

    public void SubmitCalculationAnswer()
    {
        if (!EnsureRoundActive() || !State.CalculationEnabled || !State.CalculationQuestionActive || !calculationAcceptingInput)
        {
            return;
        }

        // Four typed digits reach at most 9999; index 3 is thousands.
        int value = calculationDigits[3] * 1000 +
                    calculationDigits[2] * 100 +
                    calculationDigits[1] * 10 +
                    calculationDigits[0];
        // An entered answer counts only when the true answer is 1200 or less. For 750 + 480 =
        // 1230, typing 1230 scores wrong and only the greater-than button scores right; exactly
        // 1200 is right either way.
        bool correct = calculationCorrectAnswer <= 1200 && value == calculationCorrectAnswer;
        CompleteCalculationQuestion(correct, false);
    }

    public void SubmitCalculationGreaterThan()
    {
        if (!EnsureRoundActive() || !State.CalculationEnabled || !State.CalculationQuestionActive || !calculationAcceptingInput)
        {
            return;
        }

        // Right for 1200 and above, wrong below.
        bool correct = calculationCorrectAnswer >= 1200;
        CompleteCalculationQuestion(correct, false);
    }

    public void ClickGauge()
    {
        if (!EnsureRoundActive() || !State.GaugeEnabled)
        {
            return;
        }

        double atInputTime = clock!.Now;
        // Brings the needle up to the click time, so IsRed and the red time reflect the moment of
        // the click and not the last frame.
        gaugeNeedle.AdvanceTo(atInputTime);
        var (dPlus, dMinus, dMissed) = MTSScoreManager.GetGaugeScores(settings.ActiveSubtestCount);

        // A click while no movement is running costs the wrong-answer delta and counts as an extra
        // tap.
        if (gaugePhase == GaugePhase.Still)
        {
            State.GaugeScore += dMinus;
            State.GaugeFeedback = "X";
            gaugeCounts.RecordExtraTap();
            RaiseStateChanged();
            return;
        }

        // The click is late if it comes at or after the red time (1e-9 absorbs rounding), after
        // pinning, or while the needle is red. A late click changes no score, and the cycle
        // restarts.
        double redTime = gaugeNeedle.RedTime ?? double.PositiveInfinity;
        if (atInputTime + 1e-9 >= redTime ||
            gaugePhase == GaugePhase.Pinned ||
            gaugeNeedle.IsRed)
        {
            State.GaugeFeedback = "LATE";
            ResetGaugeCycle();
            RaiseStateChanged();
            return;
        }

        // An in-time click scores right; ResetGaugeCycle cancels the red deadline and schedules
        // the next movement.
        State.GaugeScore += dPlus;
        State.GaugeFeedback = "✓";
        gaugeCounts.RecordRight();
        ResetGaugeCycle();
        RaiseStateChanged();
    }

    public void SelectRadioChannel(int channel)
    {
        if (!EnsureRoundActive() || !State.RadioEnabled)
        {
            return;
        }

        // Channel numbers are held to 1 to 4, matching the four stations in CurrentStation.
        int target = Math.Clamp(channel, 1, 4);
        // Pressing the channel already selected while no response is pending costs 10 points, but
        // no counter records it.
        if (!State.RadioAwaitingResponse && target == State.CurrentRadioChannel)
        {
            StopRadioPlayback();
            AudioService.Instance.PlayToggle();
            State.RadioScore -= 10;
            State.RadioFeedback = "UNNECESSARY";
            RaiseStateChanged();
            return;
        }

        // The channel switches before scoring and stops any clip, so an unfinished call is cut
        // off.
        State.CurrentRadioChannel = target;
        StopRadioPlayback();
        AudioService.Instance.PlayToggle();

        // With a response pending, the right channel gains 20 and any other loses 10; either way
        // the pending response closes and its timeout is cancelled.
        if (State.RadioAwaitingResponse && State.RadioExpectedChannel is not null)
        {
            if (State.RadioExpectedChannel.Value == target)
            {
                State.RadioScore += 20;
                State.RadioFeedback = "CORRECT";
                radioCounts.RecordRight();
            }
            else
            {
                State.RadioScore -= 10;
                State.RadioFeedback = "INCORRECT";
                radioCounts.RecordWrong();
            }

            ClearRadioPendingResponse();
        }
        else
        {
            // A switch with nothing pending, including awaiting with no expected channel, costs 10
            // and counts as an extra tap.
            State.RadioScore -= 10;
            State.RadioFeedback = "UNNECESSARY";
            radioCounts.RecordExtraTap();
        }

        RaiseStateChanged();
    }

    private void OnDeadlineTimerTick(object? sender, object? e)
    {
        // The timer can still fire once after a pause or stop; those ticks are ignored.
        if (!isRunning || isPaused)
        {
            return;
        }

        ProcessDue();
        RaiseStateChanged();
    }

    private void OnRoundTimeExpired()
    {
        CompleteSession();
    }

    private void CompleteSession()
    {
        // Both the round deadline and ProcessDue's direct clock check can reach this, so the guard
        // makes the result and event happen once.
        if (sessionCompleteDispatched)
        {
            return;
        }

        sessionCompleteDispatched = true;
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

        // Only enabled subtests appear, keyed in lowercase and compared case-insensitively.
        var windowCounts = new Dictionary<string, MTSWindowCounts>(StringComparer.OrdinalIgnoreCase);
        if (settings.MemorizationEnabled)
        {
            windowCounts["memorization"] = memorizationCounts.Snapshot();
        }

        if (settings.CalculationEnabled)
        {
            windowCounts["calculation"] = calculationCounts.Snapshot();
        }

        if (settings.GaugeEnabled)
        {
            windowCounts["gauge"] = gaugeCounts.Snapshot();
        }

        if (settings.RadioEnabled)
        {
            windowCounts["radio"] = radioCounts.Snapshot();
        }

        // FromRound combines the raw scores with the window counts, the profile's pass threshold
        // and its revision.
        var finalized = MTSSessionResult.FromRound(
            result,
            windowCounts,
            Profile.PassThreshold,
            activeProfile.Revision);

        // Stop runs before the event, so a handler sees a stopped engine and cannot be hit by
        // further callbacks.
        Stop();
        SessionCompleted?.Invoke(this, finalized);
    }

    private void ResetRoundState()
    {
        State.RemainingSeconds = settings.DurationSeconds;
        State.MemorizationScore = 0;
        State.CalculationScore = 0;
        State.GaugeScore = 0;
        State.RadioScore = 0;

        State.MemorizationSequenceDisplay = string.Empty;
        State.MemorizationCurrentCharacter = string.Empty;
        State.MemorizationInputEnabled = false;
        State.MemorizationFeedback = string.Empty;
        // Countdown fields start at the full window, as SyncTimeDerivedState shows them when no
        // prompt is open.
        State.MemorizationPenaltyRemaining = MemorizationPromptDeadlineSeconds;
        memorizationSet = null;
        memorizationQuestionIndex = 0;
        CancelToken(ref memorizationPromptDeadlineToken);

        State.CalculationUpperNumber = 0;
        State.CalculationLowerNumber = 0;
        State.CalculationOperator = "+";
        State.CalculationQuestionActive = false;
        State.CalculationFeedback = string.Empty;
        State.CalculationPenaltyRemaining = CalculationPromptDeadlineSeconds;
        State.CalculationActiveDigitIndex = 0;
        calculationAcceptingInput = false;
        CancelToken(ref calculationPromptDeadlineToken);
        Array.Fill(calculationDigits, 0);
        SyncCalculationDigitsToState();

        gaugePhase = GaugePhase.Still;
        CancelGaugeDeadlines();
        State.GaugeNeedleMoving = false;
        State.GaugeNeedleAngleDegrees = 0;
        State.GaugeInRedZone = false;
        State.GaugeFeedback = string.Empty;
        // The (int) cast truncates any fraction of the repeat interval.
        State.GaugePenaltyRemaining = (int)Profile.Gauge.RedRepeatSec;

        State.CurrentRadioChannel = 1;
        State.RadioCurrentCall = "Stand by";
        State.RadioFeedback = string.Empty;
        State.RadioAwaitingResponse = false;
        State.RadioExpectedChannel = null;
        State.RadioPenaltyRemaining = (int)Profile.Radio.AnswerSec;
        isRadioPlaying = false;
        radioCallAudioPending = false;
        CancelToken(ref radioAnswerDeadlineToken);
        radioAnswerDeadlineTime = double.NaN;
    }

    private void BeginMemorizationRound(bool initialRound)
    {
        // The first set waits a fixed delay; later sets wait a gap drawn for the active subtest
        // count.
        double firstSetGap = initialRound
            ? Profile.Memorization.FirstSetDelaySec
            : DrawSeconds(Profile.MemorizationSetGap(settings.ActiveSubtestCount));
        // Built on EventBase, so a chained gap counts from the event that triggered it, not from
        // when a late timer got to run it.
        ScheduleAt(EventBase + firstSetGap, () =>
        {
            if (!isRunning || !State.MemorizationEnabled)
            {
                return;
            }

            // A new set for every round; the question index restarts with it.
            memorizationSet = MTSMemorizationSet.Build(random);
            memorizationQuestionIndex = 0;
            ShowMemorizationSequence(initialRound);
        });
    }

    private void ShowMemorizationSequence(bool initialRound)
    {
        if (memorizationSet is null)
        {
            return;
        }

        double joinAt = EventBase;
        int dimension = settings.ActiveSubtestCount;

        State.MemorizationSequenceDisplay = string.Join(" ", memorizationSet.ShownLetters);
        State.MemorizationCurrentCharacter = string.Empty;
        State.MemorizationFeedback = string.Empty;
        State.MemorizationInputEnabled = false;
        State.MemorizationPenaltyRemaining = MemorizationPromptDeadlineSeconds;
        RaiseStateChanged();

        // On the first round the sequence stays up until the first prompt replaces it; later
        // rounds hide it after a subtest-dependent time and ask the first question at a fixed
        // profile time.
        if (initialRound)
        {
            ScheduleAt(joinAt + Profile.MemorizationFirstQuestionDelay(dimension), ShowNextMemorizationPrompt);
        }
        else
        {
            ScheduleAt(joinAt + Profile.MemorizationLaterSetHide(dimension), ClearMemorizationSequence);
            ScheduleAt(joinAt + Profile.Memorization.LaterSetFirstQuestionSec, ShowNextMemorizationPrompt);
        }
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

    private void ShowNextMemorizationPrompt()
    {
        if (!isRunning || !State.MemorizationEnabled || memorizationSet is null)
        {
            return;
        }

        // Once the set is used up, a new round starts with a random gap instead of a prompt.
        if (memorizationQuestionIndex >= memorizationSet.Questions.Count)
        {
            BeginMemorizationRound(false);
            return;
        }

        var question = memorizationSet.Questions[memorizationQuestionIndex];
        // Advanced before the answer arrives; SubmitMemorization reads index minus one.
        memorizationQuestionIndex++;

        double joinAt = EventBase;
        CancelToken(ref memorizationPromptDeadlineToken);
        // The deadline counts from the event time; the countdown is derived from it in
        // SyncTimeDerivedState.
        memorizationPromptDeadlineTime = joinAt + MemorizationAnswerSeconds;

        State.MemorizationSequenceDisplay = string.Empty;
        State.MemorizationCurrentCharacter = question.Letter.ToString();
        State.MemorizationFeedback = string.Empty;
        State.MemorizationInputEnabled = true;
        // Called after input is enabled, so the countdown switches from the full window to the
        // live remainder.
        SyncTimeDerivedState();
        memorizationCounts.BeginPrompt();

        // When the window expires without an answer, the prompt is scored as missed.
        memorizationPromptDeadlineToken = ScheduleAt(memorizationPromptDeadlineTime, () =>
        {
            AdvanceMemorizationQuestion(true);
        });

        RaiseStateChanged();
    }

    private void AdvanceMemorizationQuestion(bool fromTimeout)
    {
        if (!isRunning || !State.MemorizationEnabled)
        {
            return;
        }

        // The timeout has already fired; cancelling here only clears the stored token.
        if (fromTimeout)
        {
            CancelToken(ref memorizationPromptDeadlineToken);
            var (_, _, dMissed) = MTSScoreManager.GetMemorizationScores(settings.ActiveSubtestCount);
            State.MemorizationScore += dMissed;
            State.MemorizationFeedback = "MISS";
            memorizationCounts.RecordMissed();
            State.MemorizationInputEnabled = false;
            State.MemorizationCurrentCharacter = string.Empty;
            RaiseStateChanged();
        }

        // After the last question, input closes and a new set is scheduled.
        if (memorizationSet is null || memorizationQuestionIndex >= memorizationSet.Questions.Count)
        {
            State.MemorizationCurrentCharacter = string.Empty;
            State.MemorizationInputEnabled = false;
            RaiseStateChanged();
            BeginMemorizationRound(false);
            return;
        }

        // Otherwise the next prompt comes after a random gap measured from the event time.
        int nextGap = DrawSeconds(Profile.MemorizationQuestionGap(settings.ActiveSubtestCount));
        ScheduleAt(EventBase + nextGap, ShowNextMemorizationPrompt);
    }

    private void ShowCalculationQuestion()
    {
        if (!isRunning || !State.CalculationEnabled)
        {
            return;
        }

        // Addition and subtraction are equally likely. Each addend is 11 to 750, so sums run 22 to
        // 1500; the minuend is 97 to 1800 and the subtrahend 50 to the minuend, so differences run
        // 0 to 1750 and are never negative.
        bool useAddition = random.Next(0, 2) == 0;
        int upper = useAddition ? random.Next(11, 751) : random.Next(97, 1801);
        int lower = useAddition ? random.Next(11, 751) : random.Next(50, upper + 1);
        calculationCorrectAnswer = useAddition ? upper + lower : upper - lower;

        double joinAt = EventBase;
        // Drops any timeout left from the last question before setting a new one.
        CancelToken(ref calculationPromptDeadlineToken);
        calculationPromptDeadlineTime = joinAt + CalculationAnswerSeconds;

        State.CalculationUpperNumber = upper;
        State.CalculationLowerNumber = lower;
        State.CalculationOperator = useAddition ? "+" : "-";
        State.CalculationFeedback = string.Empty;
        State.CalculationQuestionActive = true;
        State.CalculationActiveDigitIndex = 0;
        calculationAcceptingInput = true;
        Array.Fill(calculationDigits, 0);
        SyncCalculationDigitsToState();
        SyncTimeDerivedState();
        // Counts the prompt as offered before any outcome is recorded.
        calculationCounts.BeginPrompt();

        calculationPromptDeadlineToken = ScheduleAt(calculationPromptDeadlineTime, () =>
        {
            CompleteCalculationQuestion(false, true);
        });

        RaiseStateChanged();
    }

    private void CompleteCalculationQuestion(bool correct, bool wasTimeout)
    {
        // After an answer the question stays marked active for 1.5 s of feedback; the cancelled
        // timeout and closed input keep that stretch from scoring again.
        if (!State.CalculationQuestionActive)
        {
            return;
        }

        CancelToken(ref calculationPromptDeadlineToken);
        calculationAcceptingInput = false;
        var (dPlus, dMinus, dMissed) = MTSScoreManager.GetCalculationScores(settings.ActiveSubtestCount);
        if (correct)
        {
            State.CalculationScore += dPlus;
            State.CalculationFeedback = "✓";
            calculationCounts.RecordRight();
        }
        else if (wasTimeout)
        {
            State.CalculationScore += dMissed;
            State.CalculationFeedback = "MISS";
            calculationCounts.RecordMissed();
            // On a timeout the display clears at once; an answered question keeps its numbers and
            // feedback for 1.5 s.
            ResetCalculationDisplayForNextQuestion();
        }
        else
        {
            State.CalculationScore += dMinus;
            State.CalculationFeedback = "X";
            calculationCounts.RecordWrong();
        }

        RaiseStateChanged();

        if (!wasTimeout)
        {
            ScheduleAt(EventBase + 1.50, () =>
            {
                ResetCalculationDisplayForNextQuestion();
            });
        }

        // The next question is timed from the completion event, independent of the 1.5 s feedback
        // clear.
        int nextQuestionGap = DrawSeconds(Profile.CalculationGap(settings.ActiveSubtestCount));
        ScheduleAt(EventBase + nextQuestionGap, ShowCalculationQuestion);
    }

    private void ScheduleGaugeStart()
    {
        if (!isRunning || !State.GaugeEnabled)
        {
            return;
        }

        // The start delay depends on the current gauge score as well as the subtest count.
        int delay = DrawSeconds(Profile.GaugeStartDelay(settings.ActiveSubtestCount, State.GaugeScore));
        ScheduleAt(EventBase + delay, StartGaugeMovement);
    }

    private void StartGaugeMovement()
    {
        if (!isRunning || !State.GaugeEnabled)
        {
            return;
        }

        CancelGaugeDeadlines();
        double start = EventBase;
        // The needle swings either way with equal odds.
        int direction = random.Next(0, 2) == 0 ? -1 : 1;
        double speed = GetGaugeSpeedRadiansPerSecond();
        gaugeNeedle.Start(start, speed, direction);
        gaugePhase = GaugePhase.Moving;

        State.GaugeNeedleMoving = true;
        State.GaugeNeedleAngleDegrees = 0;
        State.GaugeInRedZone = false;
        State.GaugePenaltyRemaining = (int)Profile.Gauge.RedRepeatSec;
        State.GaugeFeedback = string.Empty;
        gaugeRepeatCount = 0;
        gaugeCounts.BeginPrompt();

        // The red deadline uses the predicted time without a cap; OnGaugeRed checks it against the
        // needle and reschedules if it fires early.
        double redTime = gaugeNeedle.PredictRedTimeUncapped();
        gaugeRedDeadlineToken = ScheduleAt(redTime, () =>
        {
            OnGaugeRed(false);
        });

        RaiseStateChanged();
    }

    private void OnGaugeRed(bool isRepeat)
    {
        if (!isRunning || !State.GaugeEnabled)
        {
            return;
        }

        // The needle is advanced to now so IsRed reflects this moment.
        gaugeNeedle.AdvanceTo(clock!.Now);
        var (_, _, dMissed) = MTSScoreManager.GetGaugeScores(settings.ActiveSubtestCount);
        if (!isRepeat)
        {
            // A red deadline left from a cycle that already ended or pinned does nothing.
            if (gaugePhase != GaugePhase.Moving)
            {
                return;
            }

            // If the needle is not yet red, the deadline is set again for the seconds still
            // remaining, with no score change.
            if (!gaugeNeedle.IsRed)
            {
                double remaining = gaugeNeedle.SecondsToRed();
                if (remaining > 0)
                {
                    gaugeRedDeadlineToken = ScheduleAt(EventBase + remaining, () =>
                    {
                        OnGaugeRed(false);
                    });
                    return;
                }
            }

            // First arrival at red: one miss, the needle is pinned and repeat misses begin.
            State.GaugeScore += dMissed;
            gaugeCounts.RecordMissed();
            gaugePhase = GaugePhase.Pinned;
            State.GaugeInRedZone = true;
            gaugeRepeatCount = 1;
            double redTime = gaugeNeedle.RedTime ?? EventBase;
            // Repeats are fixed multiples from the red time: red at 20 s with a 3 s repeat gives
            // misses at 23, 26, 29 and so on, with no drift from late timers.
            double nextTime = redTime + Profile.Gauge.RedRepeatSec * gaugeRepeatCount;
            gaugeRepeatDeadlineToken = ScheduleAt(nextTime, () =>
            {
                OnGaugeRed(true);
            });
            RaiseStateChanged();
            return;
        }

        // A repeat deadline that outlives its pinned cycle does nothing.
        if (gaugePhase != GaugePhase.Pinned)
        {
            return;
        }

        // Each repeat counts as a new prompt that was missed, so it adds one prompt and one miss
        // to the counts.
        gaugeCounts.BeginPrompt();
        gaugeCounts.RecordMissed();
        State.GaugeScore += dMissed;
        gaugeRepeatCount++;
        double repeatedRedTime = gaugeNeedle.RedTime ?? EventBase;
        double repeatedTime = repeatedRedTime + Profile.Gauge.RedRepeatSec * gaugeRepeatCount;
        gaugeRepeatDeadlineToken = ScheduleAt(repeatedTime, () =>
        {
            OnGaugeRed(true);
        });
        RaiseStateChanged();
    }

    /// <summary>
    /// Ends the current cycle by cancelling both deadlines, resetting the needle display and
    /// scheduling the next start.
    /// </summary>
    private void ResetGaugeCycle()
    {
        CancelGaugeDeadlines();
        gaugePhase = GaugePhase.Still;
        State.GaugeNeedleMoving = false;
        State.GaugeInRedZone = false;
        State.GaugePenaltyRemaining = (int)Profile.Gauge.RedRepeatSec;
        State.GaugeNeedleAngleDegrees = 0;
        ScheduleGaugeStart();
    }

    private void CancelGaugeDeadlines()
    {
        CancelToken(ref gaugeRedDeadlineToken);
        CancelToken(ref gaugeRepeatDeadlineToken);
    }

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

    private void OnCompositionTargetRendering(object? sender, object? e)
    {
        // Nothing moves in the Still phase, so frames are skipped.
        if (!isRunning || !State.GaugeEnabled || gaugePhase == GaugePhase.Still)
        {
            return;
        }

        double now = clock!.Now;
        gaugeNeedle.AdvanceTo(now);
        // The needle angle is in radians; the view gets degrees. The red zone stays lit while
        // pinned even if the angle has left red.
        State.GaugeNeedleAngleDegrees = gaugeNeedle.Angle * 180.0 / Math.PI;
        State.GaugeInRedZone = gaugeNeedle.IsRed || gaugePhase == GaugePhase.Pinned;
        RaiseStateChanged();
    }

    private void PlayOpeningRadioCall()
    {
        if (!isRunning || !State.RadioEnabled || radioCadence is null)
        {
            return;
        }

        // Tells the cadence that the opening call started at this event time, which it uses for
        // the later call times.
        radioCadence.OpeningStarted(EventBase, DrawSeconds);

        // The opening call always goes to someone other than the user; the pool has many more
        // names than one, so the list is never empty.
        var otherCallsigns = Callsigns.Where(callsign => !callsign.Equals(userCallsign, StringComparison.OrdinalIgnoreCase)).ToList();
        string openingOther = otherCallsigns[random.Next(otherCallsigns.Count)];
        PlayOtherCall(openingOther);
        ScheduleNextRadioCall();
    }

    private void ScheduleNextRadioCall()
    {
        // A null NextCallAt ends the chain of radio calls.
        if (radioCadence?.NextCallAt is double at)
        {
            ScheduleAt(at, GenerateRadioCall);
        }
    }

    private void GenerateRadioCall()
    {
        if (!isRunning || !State.RadioEnabled || radioCadence is null)
        {
            return;
        }

        double now = EventBase;
        // While a clip plays or starts, the call is retried 50 ms later and no cadence slot is
        // used.
        if (IsRadioBusy())
        {
            ScheduleAt(now + RadioBusyPollSeconds, GenerateRadioCall);
            return;
        }

        // The cadence decides whether this call is for the user and how likely an other-call is to
        // use a similar callsign.
        var call = radioCadence.CallStarted(now, DrawSeconds);
        if (call.Kind == MTSRadioCadence.CallKind.ToUser)
        {
            PlayUserCall();
        }
        else if (PickOtherCallsign(call.SimilarChance) is { } other)
        {
            PlayOtherCall(other);
        }

        ScheduleNextRadioCall();
    }

    private bool IsRadioBusy()
    {
        // Busy while a clip plays, or while one is starting and has not yet passed the start
        // timeout.
        return isRadioPlaying ||
               (radioClipStarting && (clock!.Now - radioClipStartingAt) < RadioClipStartTimeoutSeconds);
    }

    private void PlayUserCall()
    {
        // A new call for the user while the last one is still unanswered scores the last one as
        // missed first.
        if (State.RadioAwaitingResponse)
        {
            State.RadioScore -= 10;
            State.RadioFeedback = "MISSED";
            radioCounts.RecordMissed();
            ClearRadioPendingResponse();
        }

        string station = CurrentStation();
        // The expected channel is always one of the three channels other than the current one,
        // never "na".
        string switchAfter = RandomSwitchExcludingCurrent(false);
        State.RadioExpectedChannel = int.Parse(switchAfter);

        // User calls always select clips with response "n".
        var clip = SelectRadioClip(State.CurrentRadioChannel, userCallsign, station, "n", switchAfter);
        State.RadioCurrentCall = BuildRadioCallText(userCallsign, station, switchAfter);
        State.RadioFeedback = string.Empty;
        RaiseStateChanged();

        // The flag lets the Playing event open the answer window. With no clip, the text is still
        // shown but no answer is expected.
        if (clip is not null)
        {
            radioCallAudioPending = true;
            PlayRadioClip(clip.FilePath, clip.Callsign);
        }
        else
        {
            ClearRadioPendingResponse();
        }
    }

    private void PlayOtherCall(string targetCallsign)
    {
        string station = CurrentStation();
        // If the user has a pending answer and the caller sounds like the user, there is a 40%
        // chance the command names the expected channel or one next to it.
        var similar = GetSimilarCallsigns(userCallsign);
        string response = random.Next(0, 2) == 0 ? "n" : "y";
        string switchCommand;
        if (similar.Contains(targetCallsign, StringComparer.OrdinalIgnoreCase) && State.RadioExpectedChannel is not null && random.NextDouble() < 0.40)
        {
            switchCommand = RandomMisleadingSwitchNearPendingCommand();
        }
        else
        {
            // Otherwise any channel but the current one, plus "na" when the response is "y".
            switchCommand = RandomSwitchExcludingCurrent(response == "y");
        }

        var clip = SelectRadioClip(State.CurrentRadioChannel, targetCallsign, station, response, switchCommand);
        State.RadioCurrentCall = BuildRadioCallText(targetCallsign, station, switchCommand);
        State.RadioFeedback = string.Empty;
        RaiseStateChanged();

        // Calls to others never open an answer window; they only occupy the radio.
        if (clip is not null)
        {
            PlayRadioClip(clip.FilePath, clip.Callsign);
        }
    }

    private string? PickOtherCallsign(double similarChance)
    {
        var similar = GetSimilarCallsigns(userCallsign);
        // With probability similarChance a similar callsign is used, or none if the user has no
        // similar ones; otherwise a dissimilar one.
        if (random.NextDouble() < similarChance)
        {
            return similar.Count > 0 ? similar[random.Next(similar.Count)] : null;
        }

        return PickNonUserDissimilarCallsign(similar);
    }

    private string CurrentStation()
    {
        // Channel 4 and any other value map to "tac"; SelectRadioChannel keeps channels in 1 to 4.
        return State.CurrentRadioChannel switch
        {
            1 => "ground",
            2 => "tower",
            3 => "approach",
            _ => "tac"
        };
    }

    private void OnRadioAnswerTimeout()
    {
        // Does nothing if the user already answered, which also cancels this deadline.
        if (!isRunning || !State.RadioEnabled || !State.RadioAwaitingResponse)
        {
            return;
        }

        State.RadioScore -= 10;
        State.RadioFeedback = "MISSED";
        radioCounts.RecordMissed();
        ClearRadioPendingResponse();
        RaiseStateChanged();
    }

    private void ClearRadioPendingResponse()
    {
        CancelToken(ref radioAnswerDeadlineToken);
        radioAnswerDeadlineTime = double.NaN;
        State.RadioExpectedChannel = null;
        State.RadioAwaitingResponse = false;
        // The countdown returns to the full window, truncated to whole seconds.
        State.RadioPenaltyRemaining = (int)Profile.Radio.AnswerSec;
    }

    private void OpenRadioAnswerWindow()
    {
        if (!isRunning)
        {
            return;
        }

        // The window counts from when the clip is reported Playing, on the live clock, since this
        // runs outside any queue event.
        radioCallAudioPending = false;
        double now = clock!.Now;
        radioAnswerDeadlineTime = now + Profile.Radio.AnswerSec;
        CancelToken(ref radioAnswerDeadlineToken);
        // Cancelling first ensures only one answer timeout is pending.
        radioAnswerDeadlineToken = ScheduleAt(radioAnswerDeadlineTime, OnRadioAnswerTimeout);
        State.RadioAwaitingResponse = true;
        SyncTimeDerivedState();
        radioCounts.BeginPrompt();
        RaiseStateChanged();
    }

    private List<string> GetSimilarCallsigns(string callsign)
    {
        // For "heat22" the heat22 group adds coil22 and the heat23 group adds heat23 and heat24.
        // After the user is removed, the result is coil22, heat23 and heat24.
        var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in SimilarCallsignGroups)
        {
            if (group.Key.Equals(callsign, StringComparison.OrdinalIgnoreCase) ||
                Array.Exists(group.Value, item => item.Equals(callsign, StringComparison.OrdinalIgnoreCase)))
            {
                results.Add(group.Key);
                foreach (string related in group.Value)
                {
                    results.Add(related);
                }
            }
        }

        results.Remove(callsign);
        return [.. results];
    }

    private string PickNonUserDissimilarCallsign(List<string> similarCallsigns)
    {
        var excluded = new HashSet<string>(similarCallsigns, StringComparer.OrdinalIgnoreCase) { userCallsign };
        var available = Callsigns.Where(callsign => !excluded.Contains(callsign)).ToList();
        // If every other callsign were excluded, it falls back to any callsign but the user's.
        if (available.Count == 0)
        {
            available = Callsigns.Where(callsign => !callsign.Equals(userCallsign, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        return available[random.Next(available.Count)];
    }

    private string RandomSwitchExcludingCurrent(bool includeNa)
    {
        // With current channel 2, the choices are 1, 3 and 4, or 1, 3, 4 and "na" when includeNa
        // is set.
        var options = new List<string> { "1", "2", "3", "4" };
        options.Remove(State.CurrentRadioChannel.ToString());
        if (includeNa)
        {
            options.Add("na");
        }

        return options[random.Next(options.Count)];
    }

    private string RandomMisleadingSwitchNearPendingCommand()
    {
        if (State.RadioExpectedChannel is int expected)
        {
            // The candidates are the expected channel and its neighbours within 1 to 4, minus the
            // current channel. Expected 4 and current 3 gives {4, 3}, which leaves only "4".
            var candidates = new HashSet<int> { expected };
            if (expected > 1)
            {
                candidates.Add(expected - 1);
            }

            if (expected < 4)
            {
                candidates.Add(expected + 1);
            }
            var options = candidates
                .Where(channel => channel != State.CurrentRadioChannel)
                .Select(channel => channel.ToString())
                .ToList();
            if (options.Count > 0)
            {
                return options[random.Next(options.Count)];
            }
        }

        // Used when nothing is pending or every candidate is the current channel.
        return RandomSwitchExcludingCurrent(false);
    }

    private string BuildRadioCallText(string callsign, string station, string switchToken)
    {
        string pretty = ToPrettyCallsign(callsign);
        // Capitalises the station's first letter, so ("dagger31", "tower", "2") becomes "Dagger
        // 31, Tower, switch to 2".
        string stationPretty = char.ToUpperInvariant(station[0]) + station[1..];
        // "na" drops the switch instruction and leaves only callsign and station.
        if (switchToken.Equals("na", StringComparison.OrdinalIgnoreCase))
        {
            return $"{pretty}, {stationPretty}";
        }

        return $"{pretty}, {stationPretty}, switch to {switchToken}";
    }

    private static string ToPrettyCallsign(string callsign)
    {
        // Takes the first letters-then-digits run; a callsign that has none is returned unchanged.
        var match = Regex.Match(callsign, @"([a-zA-Z]+)([0-9]+)");
        if (!match.Success)
        {
            return callsign;
        }

        string first = match.Groups[1].Value;
        string second = match.Groups[2].Value;
        return $"{char.ToUpperInvariant(first[0])}{first[1..]} {second}";
    }

    private RadioClip? SelectRadioClip(int radioNumber, string callsign, string station, string response, string switchToken)
    {
        // Falls back in four steps: exact key, then any switch for the same radio, callsign,
        // station and response, then any clip of the callsign, then any clip at all. It returns
        // null only when no clips are loaded.
        string key = BuildClipKey(radioNumber, callsign, station, response, switchToken);
        if (radioClipLookup.TryGetValue(key, out var direct) && direct.Count > 0)
        {
            return direct[random.Next(direct.Count)];
        }

        // The trailing underscore keeps "n_" from matching a response that merely starts with n.
        string relaxedKeyPrefix = $"{radioNumber}_{callsign}_{station}_{response}_";
        var relaxed = radioClipLookup
            .Where(entry => entry.Key.StartsWith(relaxedKeyPrefix, StringComparison.OrdinalIgnoreCase))
            .SelectMany(entry => entry.Value)
            .ToList();
        if (relaxed.Count > 0)
        {
            return relaxed[random.Next(relaxed.Count)];
        }

        // At this step and the next the clip may differ from the requested fields; the shown text
        // and expected channel stay as requested.
        var callsignOnly = radioClips.Where(clip => clip.Callsign.Equals(callsign, StringComparison.OrdinalIgnoreCase)).ToList();
        if (callsignOnly.Count > 0)
        {
            return callsignOnly[random.Next(callsignOnly.Count)];
        }

        if (radioClips.Count == 0)
        {
            return null;
        }

        return radioClips[random.Next(radioClips.Count)];
    }

    private static string BuildClipKey(int radioNumber, string callsign, string station, string response, string switchToken)
    {
        // For example radio 1, heat21, ground, n, 3 gives "1_heat21_ground_n_3".
        return $"{radioNumber}_{callsign}_{station}_{response}_{switchToken}";
    }

    private const string RadioManifestFileName = "mts_radio_clip_manifest.json";

    private void LoadRadioClips()
    {
        try
        {
            string basePath = Path.Combine(AppContext.BaseDirectory, "Assets", "Audio", "MTS");
            // With no audio folder, the engine runs with no clips and every radio selection
            // returns null.
            if (!Directory.Exists(basePath))
            {
                return;
            }

            // Loose .wav files are found first, then manifest entries; the shared set keeps a path
            // listed both ways from loading twice.
            var files = Directory.GetFiles(basePath, "mts_r_*.wav", SearchOption.AllDirectories);
            var processedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                ProcessRadioClipFile(file, processedPaths);
            }

            foreach (var path in LoadRadioManifestPaths(basePath))
            {
                ProcessRadioClipFile(path, processedPaths);
            }
        }
        catch (Exception)
        {
        }
    }

    private static IReadOnlyList<string> LoadRadioManifestPaths(string basePath)
    {
        try
        {
            string manifestPath = Path.Combine(basePath, RadioManifestFileName);
            // The manifest may exist in encrypted or plain form; with neither, there are no extra
            // paths.
            if (!SecureContentManager.EncryptedFileExists(manifestPath) && !File.Exists(manifestPath))
            {
                return [];
            }

            // The async decrypt is waited on synchronously, so the constructor blocks until it
            // finishes.
            var manifest =
                SecureContentManager.DecryptJsonWithMigrationAsync<MtsRadioClipManifest>(
                    manifestPath).GetAwaiter().GetResult();
            if (manifest?.Clips is not { Count: > 0 })
            {
                return [];
            }

            var paths = new List<string>(manifest.Clips.Count);
            foreach (var entry in manifest.Clips)
            {
                if (string.IsNullOrWhiteSpace(entry))
                {
                    continue;
                }

                // Entries use '/' and are converted to the platform separator before being
                // resolved against the audio folder.
                string normalized = entry.Replace('/', Path.DirectorySeparatorChar);
                paths.Add(Path.GetFullPath(Path.Combine(basePath, normalized)));
            }

            return paths;
        }
        catch (Exception)
        {
            return [];
        }
    }

    private void ProcessRadioClipFile(string logicalPath, HashSet<string> processedPaths)
    {
        // Paths are compared case-insensitively as strings; a path is marked done even when its
        // file turns out to be missing.
        if (processedPaths.Contains(logicalPath))
        {
            return;
        }

        processedPaths.Add(logicalPath);
        if (!SecureContentManager.EncryptedFileExists(logicalPath) && !File.Exists(logicalPath))
        {
            return;
        }

        // "mts_r_2_heat21_tower_n_3" splits into mts, r, 2, heat21, tower, n and 3: radio 2,
        // callsign heat21, station tower, response n, switch 3. The second token is not checked,
        // and tokens past the seventh are ignored.
        var tokens = Path.GetFileNameWithoutExtension(logicalPath).Split('_');
        if (tokens.Length < 7 || !tokens[0].Equals("mts", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!int.TryParse(tokens[2], out int radioNumber))
        {
            return;
        }

        var clip = new RadioClip(
            logicalPath,
            radioNumber,
            tokens[3].ToLowerInvariant(),
            tokens[4].ToLowerInvariant(),
            tokens[5].ToLowerInvariant(),
            tokens[6].ToLowerInvariant());
        radioClips.Add(clip);

        string key = BuildClipKey(clip.RadioNumber, clip.Callsign, clip.Station, clip.Response, clip.SwitchTo);
        if (!radioClipLookup.TryGetValue(key, out var list))
        {
            list = [];
            radioClipLookup[key] = list;
        }

        list.Add(clip);
    }

    private async void PlayRadioClip(string logicalPath, string callsign)
    {
        // async void, so each await point is followed by a StillCurrent check; a Stop or a newer
        // clip raises the token and this clip is dropped.
        int token = ++radioPlayToken;
        radioClipStarting = true;
        radioClipStartingAt = clock!.Now;

        try
        {
            // Created on first use and kept for the engine's lifetime.
            radioPlayer ??= CreateRadioPlayer();

            // Encrypted content is preferred; if decryption yields nothing, it falls through to
            // the plain file.
            if (SecureContentManager.EncryptedFileExists(logicalPath))
            {
                var bytes = await SecureContentManager.DecryptBytesAsync(logicalPath);
                if (!StillCurrent(token))
                {
                    return;
                }

                if (bytes is not null && bytes.Length > 0)
                {
                    // Applied to decrypted audio for every callsign; for plain files only viper1
                    // takes the in-memory path below.
                    bytes = MTSWavTools.PadViperIfNeeded(bytes, callsign);
                    var stream = new InMemoryRandomAccessStream();
                    await stream.WriteAsync(bytes.AsBuffer());
                    if (!StillCurrent(token))
                    {
                        return;
                    }

                    // The stream was written from the start, so it is rewound before the player
                    // reads it.
                    stream.Seek(0);
                    StartClip(MediaSource.CreateFromStream(stream, "audio/wav"));
                    return;
                }
            }

            if (!File.Exists(logicalPath))
            {
                AbandonClip(token);
                return;
            }

            if (callsign.Equals("viper1", StringComparison.OrdinalIgnoreCase))
            {
                var rawBytes = await File.ReadAllBytesAsync(logicalPath);
                if (!StillCurrent(token))
                {
                    return;
                }

                rawBytes = MTSWavTools.PadViperIfNeeded(rawBytes, callsign);
                var stream = new InMemoryRandomAccessStream();
                await stream.WriteAsync(rawBytes.AsBuffer());
                if (!StillCurrent(token))
                {
                    return;
                }

                stream.Seek(0);
                StartClip(MediaSource.CreateFromStream(stream, "audio/wav"));
                return;
            }

            // Any other plain file is streamed from an absolute file URI; base and manifest paths
            // are full paths.
            StartClip(MediaSource.CreateFromUri(new Uri(logicalPath, UriKind.Absolute)));
        }
        catch (Exception)
        {
            // A failure releases the starting flag and, for a user call, its expected channel.
            AbandonClip(token);
        }
    }

    /// <summary>
    /// A clip belongs to the current play only if the engine still runs, no newer play or stop has
    /// happened and the player exists.
    /// </summary>
    private bool StillCurrent(int token) => isRunning && token == radioPlayToken && radioPlayer is not null;

    private void StartClip(MediaSource source)
    {
        if (radioPlayer is null)
        {
            return;
        }

        radioPlayer.Source = source;
        // A clip that finishes loading during a pause is loaded but not played; Resume starts it,
        // and its Playing event then opens any answer window.
        if (isPaused)
        {
            radioPausedMidClip = true;
        }
        else
        {
            radioPlayer.Play();
        }
    }

    private void AbandonClip(int token)
    {
        // A stale failure must not clear flags that belong to a newer clip.
        if (token != radioPlayToken)
        {
            return;
        }

        radioClipStarting = false;
        // A user call whose audio failed expects nothing, unless a window has already opened.
        if (radioCallAudioPending)
        {
            radioCallAudioPending = false;
            if (!State.RadioAwaitingResponse)
            {
                State.RadioExpectedChannel = null;
            }
        }
    }

    private MediaPlayer CreateRadioPlayer()
    {
        // AutoPlay is off so setting Source never starts playback by itself; system media controls
        // are disabled, and looping is off so MediaEnded fires.
        var player = new MediaPlayer
        {
            AudioCategory = MediaPlayerAudioCategory.GameEffects,
            IsLoopingEnabled = false,
            Volume = 1.0,
            AutoPlay = false,
            CommandManager = { IsEnabled = false }
        };
        player.MediaFailed += OnRadioMediaFailed;
        player.MediaEnded += OnRadioMediaEnded;
        player.PlaybackSession.PlaybackStateChanged += OnRadioPlaybackStateChanged;
        return player;
    }

    private void OnRadioMediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
    {
        isRadioPlaying = false;
        // The token is captured now, so a later clip started before the post runs is not abandoned
        // by mistake.
        int token = radioPlayToken;
        dispatcherQueue?.TryEnqueue(() =>
        {
            AbandonClip(token);
        });
    }

    private void OnRadioMediaEnded(MediaPlayer sender, object args)
    {
        // Clears busy state so the next radio call can go ahead.
        isRadioPlaying = false;
        radioClipStarting = false;
    }

    private void OnRadioPlaybackStateChanged(MediaPlaybackSession sender, object args)
    {
        switch (sender.PlaybackState)
        {
            // Playing clears the starting flag. UI work is posted to the dispatcher queue only
            // when a user call is waiting on it or the engine is paused.
            case MediaPlaybackState.Playing:
                isRadioPlaying = true;
                radioClipStarting = false;
                if (radioCallAudioPending || isPaused)
                {
                    dispatcherQueue?.TryEnqueue(() =>
                    {
                        if (!isRunning)
                        {
                            return;
                        }

                        // A pause that landed while the clip was starting pauses the player here
                        // and marks it for Resume.
                        if (isPaused)
                        {
                            try
                            {
                                radioPlayer?.Pause();
                                radioPausedMidClip = true;
                            }
                            catch (Exception)
                            {
                            }
                            return;
                        }

                        if (!radioCallAudioPending)
                        {
                            return;
                        }

                        // Due deadlines run first and may end the round, which is checked again
                        // before the window opens.
                        ProcessDue();
                        if (!isRunning)
                        {
                            return;
                        }

                        OpenRadioAnswerWindow();
                    });
                }
                break;
            case MediaPlaybackState.Paused:
            case MediaPlaybackState.None:
                // Other states, such as opening or buffering, leave the playing flag unchanged.
                isRadioPlaying = false;
                break;
        }
    }

    private void StopRadioPlayback()
    {
        // Raising the token invalidates every clip load in flight.
        radioPlayToken++;
        radioClipStarting = false;
        radioPausedMidClip = false;
        // A user call stopped before it reached Playing never opened a window, so it no longer
        // expects a channel.
        if (radioCallAudioPending && !State.RadioAwaitingResponse)
        {
            State.RadioExpectedChannel = null;
        }

        radioCallAudioPending = false;
        isRadioPlaying = false;
        if (radioPlayer is null)
        {
            return;
        }

        try
        {
            // Pausing and clearing the source keep the player for reuse; errors from the player
            // are ignored.
            radioPlayer.Pause();
            radioPlayer.Source = null;
        }
        catch
        {
        }
    }

    private double GetGaugeSpeedRadiansPerSecond()
    {
        var range = Profile.GaugeSpeedDegPerSec(settings.ActiveSubtestCount, State.GaugeScore);
        // Uniform within the profile's range: for 30 to 60 deg/s and a draw of 0.5 this is 45
        // deg/s, about 0.785 rad/s.
        double degPerSec = range.Low + random.NextDouble() * (range.High - range.Low);
        return degPerSec * Math.PI / 180.0;
    }

    private MTSProfile Profile => activeProfile.Values;

    /// <summary>
    /// Both ends are included: Low 3 and High 5 gives 3, 4 or 5. When High is not above Low, Low is
    /// returned.
    /// </summary>
    private int DrawSeconds(MTSSecondsRange range)
    {
        if (range.High > range.Low)
        {
            return random.Next(range.Low, range.High + 1);
        }

        return range.Low;
    }

    private bool EnsureRoundActive()
    {
        // Input is refused while stopped or paused; otherwise due deadlines run first, and the
        // round may end then.
        if (!isRunning || isPaused)
        {
            return false;
        }

        ProcessDue();
        return isRunning;
    }

    private void ProcessDue()
    {
        double now = clock!.Now;
        deadlineQueue!.RunDue(now);
        SyncTimeDerivedState();
        // Ends the round by the clock even if the end deadline has not run yet; after that Stop
        // has cleared isRunning and ArmDeadlineTimer stops the timer.
        if (now >= settings.DurationSeconds)
        {
            OnRoundTimeExpired();
        }

        ArmDeadlineTimer();
    }

    private void SyncTimeDerivedState()
    {
        // Rounded up and floored at 0: 12.3 s left shows 13.
        State.RemainingSeconds = Math.Max(0, (int)Math.Ceiling(settings.DurationSeconds - clock!.Now));

        if (State.MemorizationInputEnabled)
        {
            State.MemorizationPenaltyRemaining = Math.Max(0, (int)Math.Ceiling(memorizationPromptDeadlineTime - clock.Now));
        }
        else
        {
            // With no prompt open, each countdown shows its full window.
            State.MemorizationPenaltyRemaining = MemorizationPromptDeadlineSeconds;
        }

        if (State.CalculationQuestionActive && calculationAcceptingInput)
        {
            State.CalculationPenaltyRemaining = Math.Max(0, (int)Math.Ceiling(calculationPromptDeadlineTime - clock.Now));
        }
        else
        {
            State.CalculationPenaltyRemaining = CalculationPromptDeadlineSeconds;
        }

        if (State.RadioAwaitingResponse && !double.IsNaN(radioAnswerDeadlineTime))
        {
            State.RadioPenaltyRemaining = Math.Max(0, (int)Math.Ceiling(radioAnswerDeadlineTime - clock.Now));
        }
        else
        {
            State.RadioPenaltyRemaining = (int)Profile.Radio.AnswerSec;
        }
    }

    private void ArmDeadlineTimer()
    {
        if (!isRunning || isPaused)
        {
            deadlineTimer.Stop();
            return;
        }

        double now = clock!.Now;
        double? next = deadlineQueue!.NextDeadline(now);
        if (next is null)
        {
            deadlineTimer.Stop();
            return;
        }

        // The wait is held between 1 ms and 0.25 s: a deadline 2 s away waits 0.25 s, and one
        // 0.0004 s away waits 1 ms.
        double interval = Math.Min(DeadlineTimerCapSeconds, Math.Max(0.001, next.Value - now));
        deadlineTimer.Interval = TimeSpan.FromSeconds(interval);
        // Interval changes apply to a running timer; Start is needed only when it is stopped.
        if (!deadlineTimer.IsEnabled)
        {
            deadlineTimer.Start();
        }
    }

    /// <summary>
    /// Uses the queue's CurrentEventTime when it has one and the live clock otherwise, so steps
    /// chained from a callback are timed from that event.
    /// </summary>
    private double EventBase => deadlineQueue!.CurrentEventTime ?? clock!.Now;

    private long ScheduleAt(double absoluteTime, Action action)
    {
        // The queue takes a delay, so the absolute time becomes an offset from the current event
        // time, or from zero when none is set.
        double delay = absoluteTime - (deadlineQueue!.CurrentEventTime ?? 0);
        long token = deadlineQueue.Schedule(delay, () =>
        {
            // Callbacks that run after Stop do nothing.
            if (!isRunning)
            {
                return;
            }

            action();
        });
        ArmDeadlineTimer();
        return token;
    }

    private void CancelToken(ref long? token)
    {
        // A null token is a no-op, and the reference is cleared, so cancelling twice is harmless.
        if (token is long value)
        {
            deadlineQueue!.Cancel(value);
            token = null;
            ArmDeadlineTimer();
        }
    }

    private double MemorizationAnswerSeconds => Profile.MemorizationAnswer(settings.ActiveSubtestCount);

    private double CalculationAnswerSeconds => Profile.CalculationAnswer(settings.ActiveSubtestCount);

    /// <summary>
    /// Rounded up to match the countdown shown by SyncTimeDerivedState.
    /// </summary>
    private int MemorizationPromptDeadlineSeconds => (int)Math.Ceiling(MemorizationAnswerSeconds);

    private int CalculationPromptDeadlineSeconds => (int)Math.Ceiling(CalculationAnswerSeconds);

    private void SyncCalculationDigitsToState()
    {
        // A new array on each sync, so State.CalculationDigits never shares the engine's buffer.
        State.CalculationDigits = [calculationDigits[0], calculationDigits[1], calculationDigits[2], calculationDigits[3]];
    }

    private void RaiseStateChanged()
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // Stop keeps the player; only Dispose detaches its handlers and releases it.
        Stop();
        if (radioPlayer is not null)
        {
            radioPlayer.MediaFailed -= OnRadioMediaFailed;
            radioPlayer.MediaEnded -= OnRadioMediaEnded;
            radioPlayer.PlaybackSession.PlaybackStateChanged -= OnRadioPlaybackStateChanged;
            radioPlayer.Dispose();
            radioPlayer = null;
        }
    }
}
