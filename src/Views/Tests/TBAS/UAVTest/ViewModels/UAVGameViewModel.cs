/*
 * Runs one session of a UAV target-selection drill. InitializeGame resets the counters and starts
 * a session. GenerateNewQuestion picks a random aircraft direction and requested target and looks
 * up the answer cell. SelectTarget scores a pick, records a TargetData row, waits a delay taken
 * from the settings, and then either advances to the next question or calls CompleteGame, which
 * hands the rows to the completion callback. IsGameActive is the flag every step checks, so
 * clearing it in QuitGame or Cleanup stops a pending delayed transition from advancing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.ViewModels
{
    public partial class UAVGameViewModel : ObservableObject
    {
        /// <summary>
        /// Shared instance from SoundManager.Instance, used both for answer feedback sounds and for
        /// target callouts.
        /// </summary>
        private readonly SoundManager soundManager;

        // Game state
        private List<TargetData> testData;
        /// <summary>
        /// A new Guid is drawn on each InitializeGame and stamped on every TargetData row, so the
        /// rows of one session can be grouped.
        /// </summary>
        private Guid testSessionId;
        private DateTime gameStartTime;
        /// <summary>
        /// Reset for each new question; SelectTarget subtracts it from the current UTC time to get
        /// the reaction time in seconds.
        /// </summary>
        private DateTime questionStartTime;

        // Game settings
        private bool difficultyIsHard;
        /// <summary>
        /// Selects the rapid-fire correct sound and the rapid-fire delays in SelectTarget.
        /// </summary>
        private bool isRapidFireMode;
        /// <summary>
        /// When set, a wrong answer waits ShowCorrectAnswerAdditionalDelaySeconds instead of the
        /// normal incorrect delay, whatever the rapid-fire mode.
        /// </summary>
        private bool showCorrectAnswerIfIncorrect;

        // Callbacks
        private readonly Action<UAVGameResults> onGameComplete;
        /// <summary>
        /// Both callbacks are invoked with the null-conditional operator, so either may be null.
        /// onGameComplete fires when the last question is answered, and onQuitGame fires when
        /// QuitGame ends an active session.
        /// </summary>
        private readonly Action onQuitGame;

        /// <summary>
        /// One-based number of the question being shown; it is also the divisor for
        /// CurrentAccuracy.
        /// </summary>
        [ObservableProperty]
        private int currentQuestionNumber = 1;

        [ObservableProperty]
        private int totalQuestions = 20;

        [ObservableProperty]
        private int correctAnswers = 0;

        [ObservableProperty]
        private bool isGameActive = false;

        [ObservableProperty]
        private bool isShowingResult = false;

        [ObservableProperty]
        private bool wasLastAnswerCorrect = false;

        [ObservableProperty]
        private AircraftDirection currentAircraftDirection;

        [ObservableProperty]
        private RequestedTarget currentRequestedTarget;

        /// <summary>
        /// Stays -1 until the first question; after that it holds the cell produced by
        /// CalculateCorrectTargetIndex.
        /// </summary>
        [ObservableProperty]
        private int correctTargetIndex = -1;

        /// <summary>
        /// -1 means nothing has been picked yet; GenerateNewQuestion resets it to -1 for each
        /// question.
        /// </summary>
        [ObservableProperty]
        private int selectedTargetIndex = -1;

        [ObservableProperty]
        private string statusText = "";

        /// <summary>
        /// Percentage from 0 to 100 over the questions answered so far; for example, 3 correct
        /// after question 4 gives 75.0.
        /// </summary>
        [ObservableProperty]
        private double currentAccuracy = 0.0;

        private readonly Random random = new();

        public UAVGameViewModel(Action<UAVGameResults> onGameComplete, Action onQuitGame)
        {
            this.onGameComplete = onGameComplete;
            this.onQuitGame = onQuitGame;
            soundManager = SoundManager.Instance;
        }

        /// <summary>
        /// The difficulty flag chooses which pool of directions the helper draws from.
        /// questionCount is not checked: with 0 or less, the first answer already completes the
        /// game, because the test 1 &lt; TotalQuestions fails.
        /// </summary>
        public void InitializeGame(int questionCount, bool difficulty, bool rapidFire, bool showCorrect)
        {
            // Use properties to avoid shadowing
            TotalQuestions = questionCount;
            difficultyIsHard = difficulty;
            isRapidFireMode = rapidFire;
            showCorrectAnswerIfIncorrect = showCorrect;

            // Reset game state
            CurrentQuestionNumber = 1;
            CorrectAnswers = 0;
            CurrentAccuracy = 0.0;
            // A fresh list per session means that results handed out by an earlier session keep
            // their own rows.
            testData = new List<TargetData>();
            testSessionId = Guid.NewGuid();
            gameStartTime = DateTime.UtcNow;
            // This must be set before GenerateNewQuestion runs, which otherwise returns
            // immediately.
            IsGameActive = true;

            GenerateNewQuestion();
        }

        private void GenerateNewQuestion()
        {
            if (!IsGameActive) return;

            // Generate random aircraft direction and target
            CurrentAircraftDirection = UAVGameHelper.GetRandomDirection(difficultyIsHard);
            // The target is drawn independently of the direction, so any pairing can occur.
            CurrentRequestedTarget = UAVGameHelper.GetRandomTarget();

            // Calculate correct target position
            CorrectTargetIndex = CalculateCorrectTargetIndex(CurrentAircraftDirection, CurrentRequestedTarget);

            // Reset selection and result state
            SelectedTargetIndex = -1;
            IsShowingResult = false;
            // Timing starts here, so the time spent updating the status and starting the callout
            // counts toward the reaction time.
            questionStartTime = DateTime.UtcNow;

            // Update status text
            UpdateStatusText();

            // Play target callout if audio is on
            PlayTargetCallout(CurrentRequestedTarget);
        }

        /// <summary>
        /// Two-stage lookup: the direction's Offset group selects a table, then the direction and
        /// the requested target select a cell. The cardinal table yields 2, 4, 6 or 8 and the
        /// forty-five table yields 1, 3, 7 or 9; the thirty and sixty tables yield 1 to 4. Example:
        /// aircraft E and target S fall in the Cardinal group, giving 6. Unlisted values fall back
        /// to 2 in the cardinal group and to 1 elsewhere.
        /// </summary>
        private int CalculateCorrectTargetIndex(AircraftDirection aircraftDir, RequestedTarget target)
        {
            var offset = DetermineOffsetForDirection(aircraftDir);

            return offset switch
            {
                Offset.Cardinal => aircraftDir switch
                {
                    AircraftDirection.N => target switch { RequestedTarget.N => 2, RequestedTarget.E => 6, RequestedTarget.S => 8, RequestedTarget.W => 4, _ => 2 },
                    AircraftDirection.E => target switch { RequestedTarget.N => 4, RequestedTarget.E => 2, RequestedTarget.S => 6, RequestedTarget.W => 8, _ => 2 },
                    AircraftDirection.S => target switch { RequestedTarget.N => 8, RequestedTarget.E => 4, RequestedTarget.S => 2, RequestedTarget.W => 6, _ => 2 },
                    AircraftDirection.W => target switch { RequestedTarget.N => 6, RequestedTarget.E => 8, RequestedTarget.S => 4, RequestedTarget.W => 2, _ => 2 },
                    _ => 2
                },
                Offset.FourtyFive => aircraftDir switch
                {
                    AircraftDirection.NE => target switch { RequestedTarget.N => 1, RequestedTarget.E => 3, RequestedTarget.S => 9, RequestedTarget.W => 7, _ => 1 },
                    AircraftDirection.SE => target switch { RequestedTarget.N => 7, RequestedTarget.E => 1, RequestedTarget.S => 3, RequestedTarget.W => 9, _ => 1 },
                    AircraftDirection.SW => target switch { RequestedTarget.N => 9, RequestedTarget.E => 7, RequestedTarget.S => 1, RequestedTarget.W => 3, _ => 1 },
                    AircraftDirection.NW => target switch { RequestedTarget.N => 3, RequestedTarget.E => 9, RequestedTarget.S => 7, RequestedTarget.W => 1, _ => 1 },
                    _ => 1
                },
                Offset.Thirty => aircraftDir switch
                {
                    AircraftDirection.NNW => target switch { RequestedTarget.N => 1, RequestedTarget.E => 2, RequestedTarget.S => 3, RequestedTarget.W => 4, _ => 1 },
                    AircraftDirection.SSE => target switch { RequestedTarget.N => 3, RequestedTarget.E => 4, RequestedTarget.S => 1, RequestedTarget.W => 2, _ => 1 },
                    AircraftDirection.NEE => target switch { RequestedTarget.N => 4, RequestedTarget.E => 1, RequestedTarget.S => 2, RequestedTarget.W => 3, _ => 1 },
                    AircraftDirection.WWS => target switch { RequestedTarget.N => 2, RequestedTarget.E => 3, RequestedTarget.S => 4, RequestedTarget.W => 1, _ => 1 },
                    _ => 1
                },
                Offset.Sixty => aircraftDir switch
                {
                    AircraftDirection.NNE => target switch { RequestedTarget.N => 1, RequestedTarget.E => 2, RequestedTarget.S => 3, RequestedTarget.W => 4, _ => 1 },
                    AircraftDirection.EES => target switch { RequestedTarget.N => 3, RequestedTarget.E => 4, RequestedTarget.S => 1, RequestedTarget.W => 2, _ => 1 },
                    AircraftDirection.SSW => target switch { RequestedTarget.N => 2, RequestedTarget.E => 3, RequestedTarget.S => 4, RequestedTarget.W => 1, _ => 1 },
                    AircraftDirection.WWN => target switch { RequestedTarget.N => 1, RequestedTarget.E => 2, RequestedTarget.S => 3, RequestedTarget.W => 4, _ => 1 },
                    _ => 1
                },
                _ => 1
            };
        }

        /// <summary>
        /// Sorts the sixteen named directions into four groups of four; any other value is treated
        /// as Cardinal, where the inner default then yields 2.
        /// </summary>
        private Offset DetermineOffsetForDirection(AircraftDirection direction) => direction switch
        {
            AircraftDirection.N or AircraftDirection.E or AircraftDirection.S or AircraftDirection.W => Offset.Cardinal,
            AircraftDirection.NE or AircraftDirection.SE or AircraftDirection.SW or AircraftDirection.NW => Offset.FourtyFive,
            AircraftDirection.NEE or AircraftDirection.SSE or AircraftDirection.WWS or AircraftDirection.NNW => Offset.Thirty,
            AircraftDirection.NNE or AircraftDirection.EES or AircraftDirection.SSW or AircraftDirection.WWN => Offset.Sixty,
            _ => Offset.Cardinal
        };

        /// <summary>
        /// The generator produces a SelectTargetCommand bound to this method, taking the clicked
        /// cell number as its parameter.
        /// </summary>
        [RelayCommand]
        private async void SelectTarget(int targetIndex)
        {
            // Only cells 1..9 are accepted, matching the range the answer key yields.
            if (!IsGameActive || IsShowingResult || targetIndex < 1 || targetIndex > 9)
                return;

            // Setting this before scoring lets the view mark the picked cell while the result is
            // shown.
            SelectedTargetIndex = targetIndex;

            // Calculate reaction time
            var reactionTime = (DateTime.UtcNow - questionStartTime).TotalSeconds;

            // Check if correct
            WasLastAnswerCorrect = (targetIndex == CorrectTargetIndex);

            if (WasLastAnswerCorrect)
            {
                // Incremented before the accuracy calculation below, so the current answer counts
                // toward it.
                CorrectAnswers++;
                // Play "correct" sound
                if (isRapidFireMode)
                {
                    soundManager.PlayRapidFireCorrect();
                }
                else
                {
                    soundManager.PlaySound("Beep");
                }
            }
            else
            {
                // Play "incorrect" sound
                soundManager.PlayIncorrect();
            }

            // Save data
            var data = new TargetData
            {
                TestSessionId = testSessionId,
                QuestionNumber = CurrentQuestionNumber,
                AircraftDirection = CurrentAircraftDirection,
                RequestedTarget = CurrentRequestedTarget,
                Offset = difficultyIsHard ? Offset.FourtyFive : Offset.Cardinal,
                SelectedIndex = targetIndex,
                CorrectIndex = CorrectTargetIndex,
                IsCorrect = WasLastAnswerCorrect,
                ReactionTime = reactionTime,
                DifficultyIsHard = difficultyIsHard,
                IsPracticeMode = false
            };

            testData.Add(data);
            // CurrentQuestionNumber has not been incremented yet, so it equals the number of
            // questions answered; for example, 7 correct on question 8 gives 87.5.
            CurrentAccuracy = (CorrectAnswers * 100.0) / CurrentQuestionNumber;

            // Show result
            IsShowingResult = true;
            // IsShowingResult is already true at this point, so the status reads "Correct!" or
            // "Incorrect" rather than the question counter.
            UpdateStatusText();

            // Calculate transition delay
            var settings = UAVSettings.Instance;
            // Delay in seconds, later truncated to whole milliseconds for Task.Delay, so 1.5
            // becomes 1500. A correct answer uses the correct delay for the current mode. A wrong
            // answer uses the show-correct delay when that option is on, and the incorrect delay
            // for the mode otherwise.
            double transitionDelay;

            if (WasLastAnswerCorrect)
            {
                transitionDelay = isRapidFireMode ? settings.CorrectAnswerTransitionDelayRapidFireSeconds : settings.CorrectAnswerTransitionDelayNormalSeconds;
            }
            else
            {
                if (showCorrectAnswerIfIncorrect)
                {
                    transitionDelay = settings.ShowCorrectAnswerAdditionalDelaySeconds;
                }
                else
                {
                    transitionDelay = isRapidFireMode ? settings.IncorrectAnswerTransitionDelayRapidFireSeconds : settings.IncorrectAnswerTransitionDelayNormalSeconds;
                }
            }

            // Wait before transitioning
            await Task.Delay((int)(transitionDelay * 1000));

            // Game was quit or cleaned up while waiting
            if (!IsGameActive)
                return;

            // Move to next question or complete game
            if (CurrentQuestionNumber < TotalQuestions)
            {
                // The increment comes before GenerateNewQuestion so that the status text built
                // there shows the new number.
                CurrentQuestionNumber++;
                GenerateNewQuestion();
            }
            else
            {
                CompleteGame();
            }
        }

        /// <summary>
        /// The flag is cleared first, so any further SelectTarget or QuitGame call is ignored. The
        /// average reaction time for correct targets is rounded to two places with midpoints away
        /// from zero; for example, 0.125 becomes 0.13.
        /// </summary>
        private void CompleteGame()
        {
            IsGameActive = false;

            var results = new UAVGameResults
            {
                TestData = testData,
                TotalQuestions = TotalQuestions,
                CorrectAnswers = CorrectAnswers,
                AverageReactionTime = Math.Round(UAVTestResult.CalculateAverageReactionTimeForCorrectTargets(testData), 2, MidpointRounding.AwayFromZero),
                CompletedAt = DateTime.Now,
                WasHardMode = difficultyIsHard,
                WasRapidFireMode = isRapidFireMode
            };

            // Receives the same list instance that this view model holds, not a copy.
            onGameComplete?.Invoke(results);
        }

        [RelayCommand]
        private void QuitGame()
        {
            // This guard makes quitting act only once: a second call, or a call after the game has
            // completed, does not invoke onQuitGame.
            if (!IsGameActive) return;

            // Clearing the flag also makes a SelectTarget call that is waiting on its delay return
            // without advancing.
            IsGameActive = false;
            onQuitGame?.Invoke();
        }

        /// <summary>
        /// An inactive game always shows the completion text. Otherwise the text depends on
        /// IsShowingResult, so callers set that flag before calling this method.
        /// </summary>
        private void UpdateStatusText()
        {
            if (!IsGameActive)
            {
                StatusText = "Game Complete!";
            }
            else
            {
                StatusText = IsShowingResult ?
                    (WasLastAnswerCorrect ? "Correct!" : "Incorrect") :
                    $"Question {CurrentQuestionNumber} of {TotalQuestions}";
            }
        }

        /// <summary>
        /// Returns silently when audio callouts are turned off in the settings; a target outside N,
        /// E, S and W plays nothing.
        /// </summary>
        private void PlayTargetCallout(RequestedTarget target)
        {
            var settings = UAVSettings.Instance;
            if (!settings.IsDesiredAudioCalloutOn)
                return;

            switch (target)
            {
                case RequestedTarget.N:
                    soundManager.PlaySound("TargetNBuilding");
                    break;
                case RequestedTarget.E:
                    soundManager.PlaySound("TargetEBuilding");
                    break;
                case RequestedTarget.S:
                    soundManager.PlaySound("TargetSBuilding");
                    break;
                case RequestedTarget.W:
                    soundManager.PlaySound("TargetWBuilding");
                    break;
            }
        }

        /// <summary>
        /// Ends the session without invoking either callback; the null-conditional operator covers
        /// a call made before InitializeGame, when testData is still null.
        /// </summary>
        public void Cleanup()
        {
            IsGameActive = false;
            testData?.Clear();
        }
    }
}
