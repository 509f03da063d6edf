/*
 * Turns one completed test result into display strings and counts for the card's XAML bindings.
 * Setting TestData triggers OnTestDataChanged, which calls Refresh. Refresh either resets every
 * value through SetDefaults or derives the title, grade, timing text and per-difficulty counts,
 * then chooses which difficulty panel is visible. The setters shown raise no change notifications,
 * so both paths end with Bindings.Update to push the new values to the view.
 */
using AFOQTTBASPrep.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class SynopsisCard : UserControl
    {
        /// <summary>
        /// Registered with a change callback, so each new value, null included, recomputes
        /// everything the card shows.
        /// </summary>
        public static readonly DependencyProperty TestDataProperty =
            DependencyProperty.Register(
                nameof(TestData),
                typeof(CompletedTestData),
                typeof(SynopsisCard),
                new PropertyMetadata(null, OnTestDataChanged));

        public CompletedTestData? TestData
        {
            get => (CompletedTestData?)GetValue(TestDataProperty);
            set => SetValue(TestDataProperty, value);
        }

        public string TestTitle { get; private set; } = string.Empty;

        public string OverallGradeText { get; private set; } = string.Empty;

        public string QuestionsAnsweredText { get; private set; } = string.Empty;

        public string TimeUsedText { get; private set; } = string.Empty;

        public string AverageTimeText { get; private set; } = string.Empty;

        public int TotalExpectedQuestions { get; private set; }

        public int EasyCorrect { get; private set; }

        public int EasyIncorrect { get; private set; }

        public int ModerateCorrect { get; private set; }

        public int ModerateIncorrect { get; private set; }

        public int HardCorrect { get; private set; }

        public int HardIncorrect { get; private set; }

        public int VeryHardCorrect { get; private set; }

        public int VeryHardIncorrect { get; private set; }

        /// <summary>
        /// Starts at the enum's default, Visible, which matches what SetDefaults sets when there is
        /// no data.
        /// </summary>
        public Visibility MultiDifficultyVisibility { get; private set; }

        public Visibility SingleDifficultyVisibility { get; private set; } = Visibility.Collapsed;

        public int SingleTotalQuestions { get; private set; }

        public int SingleCorrect { get; private set; }

        public int SingleIncorrect { get; private set; }

        public SynopsisCard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Static because dependency property callbacks are static; the instance comes in as d.
        /// </summary>
        private static void OnTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SynopsisCard card)
            {
                card.Refresh();
            }
        }

        private void Refresh()
        {
            // With no data, every displayed value is cleared and the multi-difficulty panel is
            // shown empty rather than left holding the previous test.
            if (TestData == null)
            {
                SetDefaults();
                Bindings.Update();
                return;
            }

            TestTitle = TestData.TestTitle;

            // The subject's configuration supplies the possible question count, used both in the
            // answered text and as the bar total.
            var config = TestConfiguration.Get(TestData.Subject);

            OverallGradeText = $"• Overall Grade: {TestData.AccuracyPercentage:0.0}%";
            QuestionsAnsweredText = $"• Answered {TestData.QuestionsAnswered} out of {config.QuestionCount} possible questions";
            // TimeUsed is read as seconds; for example, 95 becomes "1:35".
            TimeUsedText = $"• Used {FormatDuration(TimeSpan.FromSeconds(TestData.TimeUsed))}";
            AverageTimeText = $"• Average time to answer a question {FormatDuration(TimeSpan.FromSeconds(TestData.AverageTimeToAnswerQuestions))}";

            // Falls back to the answered count when the configured count is zero or negative; for
            // example, a count of 0 with 12 answered gives 12.
            TotalExpectedQuestions = config.QuestionCount > 0
                ? config.QuestionCount
                : TestData.QuestionsAnswered;

            EasyCorrect = TestData.EasyQuestionsCorrect;
            EasyIncorrect = TestData.EasyQuestionsIncorrect;
            ModerateCorrect = TestData.ModerateQuestionsCorrect;
            ModerateIncorrect = TestData.ModerateQuestionsIncorrect;
            HardCorrect = TestData.HardQuestionsCorrect;
            HardIncorrect = TestData.HardQuestionsIncorrect;
            VeryHardCorrect = TestData.VeryHardQuestionsCorrect;
            VeryHardIncorrect = TestData.VeryHardQuestionsIncorrect;

            // These four subjects are shown as one combined bar instead of per-difficulty
            // segments, so the two visibilities are always set opposite to each other.
            bool isSingleDifficulty = TestData.Subject is TestSubject.ArithmeticReasoning or
                                      TestSubject.WordKnowledge or
                                      TestSubject.MathKnowledge or
                                      TestSubject.ReadingComprehension;

            MultiDifficultyVisibility = isSingleDifficulty ? Visibility.Collapsed : Visibility.Visible;
            SingleDifficultyVisibility = isSingleDifficulty ? Visibility.Visible : Visibility.Collapsed;

            // The Single values are only recomputed on this path.
            if (isSingleDifficulty)
            {
                UpdateSingleDifficultyBar();
            }

            Bindings.Update();
        }

        /// <summary>
        /// Runs after TotalExpectedQuestions is set in Refresh, because the bar total is copied
        /// from it.
        /// </summary>
        private void UpdateSingleDifficultyBar()
        {
            SingleTotalQuestions = TotalExpectedQuestions;

            // Totals the four difficulty tiers and clamps each total at zero.
            int correct = Math.Max(0, TestData.EasyQuestionsCorrect + TestData.ModerateQuestionsCorrect + TestData.HardQuestionsCorrect + TestData.VeryHardQuestionsCorrect);
            int incorrect = Math.Max(0, TestData.EasyQuestionsIncorrect + TestData.ModerateQuestionsIncorrect + TestData.HardQuestionsIncorrect + TestData.VeryHardQuestionsIncorrect);

            // If no tier counts were recorded but questions were answered, the overall counts are
            // used instead; for example, 20 answered with 15 correct gives 15 correct and 5
            // incorrect.
            if (correct + incorrect == 0 && TestData.QuestionsAnswered > 0)
            {
                correct = Math.Max(0, TestData.QuestionsCorrect);
                incorrect = Math.Max(0, TestData.QuestionsAnswered - TestData.QuestionsCorrect);
            }

            SingleCorrect = correct;
            SingleIncorrect = incorrect;
        }

        private void SetDefaults()
        {
            TestTitle = string.Empty;
            OverallGradeText = string.Empty;
            QuestionsAnsweredText = string.Empty;
            TimeUsedText = string.Empty;
            AverageTimeText = string.Empty;
            TotalExpectedQuestions = 0;
            EasyCorrect = 0;
            EasyIncorrect = 0;
            ModerateCorrect = 0;
            ModerateIncorrect = 0;
            HardCorrect = 0;
            HardIncorrect = 0;
            VeryHardCorrect = 0;
            VeryHardIncorrect = 0;
            MultiDifficultyVisibility = Visibility.Visible;
            SingleDifficultyVisibility = Visibility.Collapsed;
            SingleTotalQuestions = 0;
            SingleCorrect = 0;
            SingleIncorrect = 0;
        }

        /// <summary>
        /// Minutes are not wrapped into hours, and only seconds are zero-padded; for example, 3725
        /// seconds becomes "62:05".
        /// </summary>
        private static string FormatDuration(TimeSpan value)
        {
            int totalMinutes = (int)value.TotalMinutes;
            return $"{totalMinutes}:{value.Seconds:00}";
        }
    }
}
