/*
 * Turns a finished game's results into bindable score, reaction-time, grade and per-question
 * display values, and passes the three end-screen buttons back to callbacks supplied by the owner.
 * DisplayResults fills the counts and rounded timings, then calls CalculateGrade with the
 * accuracy. It also turns each test record into a QuestionResultItem and enables confetti with a
 * sound at 80% or higher. Each command plays a toggle sound and clears the confetti before calling
 * its callback. GetResultsSummary formats whatever values were last displayed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.ViewModels
{
    /// <summary>
    /// ViewModel for the results/summary scene.
    /// </summary>
    public partial class UAVResultViewModel : ObservableObject
    {
        // Callbacks
        private readonly Action onPlayAgain;
        private readonly Action onReturnToMenu;
        private readonly Action onExit;

        // Services
        private readonly SoundManager soundManager;

        // Observable properties - Score display
        [ObservableProperty]
        private int totalQuestions;

        [ObservableProperty]
        private int correctAnswers;

        [ObservableProperty]
        private int incorrectAnswers;

        [ObservableProperty]
        private double accuracyPercent;

        // Observable properties - Performance metrics
        [ObservableProperty]
        private double averageReactionTime;

        [ObservableProperty]
        private double fastestReactionTime;

        [ObservableProperty]
        private double slowestReactionTime;

        // Observable properties - Game mode
        [ObservableProperty]
        private string difficultyText = "EASY";

        [ObservableProperty]
        private string modeText = "Standard";

        // Observable properties - Grade
        [ObservableProperty]
        private string gradeText = "F";

        [ObservableProperty]
        private string gradeColor = "#FF0000";

        // Observable properties - Detailed results
        [ObservableProperty]
        private List<QuestionResultItem> questionResults;

        // Observable properties - Confetti animation
        [ObservableProperty]
        private bool showConfetti;

        public UAVResultViewModel(Action onPlayAgain, Action onReturnToMenu, Action onExit)
        {
            // A callback may be null; the commands call it with ?.Invoke, so a null callback only
            // leaves the sound and the confetti reset.
            this.onPlayAgain = onPlayAgain;
            this.onReturnToMenu = onReturnToMenu;
            this.onExit = onExit;
            soundManager = SoundManager.Instance;
            // Starting with an empty list means bindings see a non-null collection before any
            // results are shown.
            questionResults = new List<QuestionResultItem>();
        }

        /// <summary>
        /// Display results from a completed game.
        /// </summary>
        public void DisplayResults(UAVGameResults results)
        {
            // If results or TestData is null, the method returns at once and every displayed value
            // keeps its earlier or default value.
            if (results == null || results.TestData == null) return;

            // Score statistics
            TotalQuestions = results.TotalQuestions;
            CorrectAnswers = results.CorrectAnswers;
            // Derived from the property just set, e.g. 20 total and 15 correct gives 5 incorrect;
            // accuracy on the next line is taken as given, not recomputed from these counts.
            IncorrectAnswers = TotalQuestions - CorrectAnswers;
            AccuracyPercent = results.AccuracyPercent;

            // Performance metrics
            if (results.TestData.Count > 0)
            {
                // The average comes from UAVTestResult's helper and is rounded to two decimals
                // with midpoints away from zero. The fastest and slowest values below take Min and
                // Max over every record, correct or not.
                AverageReactionTime = Math.Round(
                    UAVTestResult.CalculateAverageReactionTimeForCorrectTargets(results.TestData),
                    2,
                    MidpointRounding.AwayFromZero);

                // Min and Max throw on an empty sequence, hence the Count check; with no records
                // the three timing values keep their earlier values.
                FastestReactionTime = results.TestData.Min(t => t.ReactionTime);
                SlowestReactionTime = results.TestData.Max(t => t.ReactionTime);
            }

            // Game mode
            DifficultyText = results.WasHardMode ? "HARD" : "EASY";
            ModeText = results.WasRapidFireMode ? "Rapid Fire" : "Standard";

            // Calculate grade
            CalculateGrade(AccuracyPercent);

            // Detailed results
            QuestionResults = results.TestData.Select(t => new QuestionResultItem
            {
                QuestionNumber = t.QuestionNumber,
                IsCorrect = t.IsCorrect,
                ReactionTime = t.ReactionTime,
                AircraftDirection = t.AircraftDirection.ToString(),
                RequestedTarget = t.RequestedTarget.ToString(),
                SelectedIndex = t.SelectedIndex,
                CorrectIndex = t.CorrectIndex
            }).ToList();

            // Show confetti for high scores (>=80%)
            if (AccuracyPercent >= 80.0)
            {
                // DisplayResults only ever sets this to true; only the three commands reset it to
                // false.
                ShowConfetti = true;
                soundManager.PlaySound("MissileLaunch");
            }
        }

        /// <summary>
        /// Thresholds are checked from the top and the first match wins, with inclusive lower
        /// bounds, e.g. 87.5 fails 95 and 90 but meets 85, giving "B+". Anything below 60 falls
        /// through to "F".
        /// </summary>
        private void CalculateGrade(double accuracy)
        {
            if (accuracy >= 95.0)
            {
                GradeText = "A+";
                GradeColor = "#00FF00";
            }
            else if (accuracy >= 90.0)
            {
                GradeText = "A";
                GradeColor = "#00DD00";
            }
            else if (accuracy >= 85.0)
            {
                GradeText = "B+";
                GradeColor = "#00BB00";
            }
            else if (accuracy >= 80.0)
            {
                GradeText = "B";
                GradeColor = "#009900";
            }
            else if (accuracy >= 75.0)
            {
                GradeText = "C+";
                GradeColor = "#FFFF00";
            }
            else if (accuracy >= 70.0)
            {
                GradeText = "C";
                GradeColor = "#FFD700";
            }
            else if (accuracy >= 65.0)
            {
                GradeText = "D+";
                GradeColor = "#FFA500";
            }
            else if (accuracy >= 60.0)
            {
                GradeText = "D";
                GradeColor = "#FF8C00";
            }
            else
            {
                GradeText = "F";
                GradeColor = "#FF0000";
            }
        }

        /// <summary>
        /// The RelayCommand attribute generates PlayAgainCommand, ReturnToMenuCommand and
        /// ExitCommand for the view to bind to.
        /// </summary>
        [RelayCommand]
        private void PlayAgain()
        {
            soundManager.PlayLSKToggle();
            ShowConfetti = false;
            onPlayAgain?.Invoke();
        }

        [RelayCommand]
        private void ReturnToMenu()
        {
            soundManager.PlayLSKToggle();
            ShowConfetti = false;
            onReturnToMenu?.Invoke();
        }

        [RelayCommand]
        private void Exit()
        {
            soundManager.PlayLSKToggle();
            ShowConfetti = false;
            onExit?.Invoke();
        }

        /// <summary>
        /// Get formatted results for sharing or export.
        /// </summary>
        public string GetResultsSummary()
        {
            // For 15 of 20 at 75% accuracy, the score line reads "Score: 15/20 (75.0%)".
            return $"Test Complete!\n" +
                   $"Score: {CorrectAnswers}/{TotalQuestions} ({AccuracyPercent:F1}%)\n" +
                   $"Average Time: {AverageReactionTime:F2}s\n" +
                   $"Grade: {GradeText}";
        }
    }

    /// <summary>
    /// Represents a single question result for display.
    /// </summary>
    public class QuestionResultItem
    {
        /// <summary>
        /// A flat copy of one test record for display; direction and target are kept as their
        /// ToString text.
        /// </summary>
        public int QuestionNumber { get; set; }
        public bool IsCorrect { get; set; }
        public double ReactionTime { get; set; }
        public string AircraftDirection { get; set; }
        public string RequestedTarget { get; set; }
        public int SelectedIndex { get; set; }
        public int CorrectIndex { get; set; }

        /// <summary>
        /// For question 3 answered correctly in 1.456 s, this gives "Q3: ✓ - 1.46s".
        /// </summary>
        public string DisplayText => $"Q{QuestionNumber}: {(IsCorrect ? "✓" : "✗")} - {ReactionTime:F2}s";
        public string DisplayColor => IsCorrect ? "#00FF00" : "#FF0000";
    }
}
