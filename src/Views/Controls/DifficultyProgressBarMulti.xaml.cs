/*
 * Draws four vertical bars, one for each difficulty level, that compare answered questions with
 * expected questions. Nine dependency properties carry a total and a correct and incorrect count
 * for each level. Any change to them goes through OnDataChanged into UpdateCalculatedValues, which
 * splits the total across the four levels and calls UpdateDifficulty once per level.
 * UpdateDifficulty turns counts into segment heights and visibilities held in plain read-only
 * properties. Bindings.Update then pushes all of them to the markup in one pass, since those
 * properties raise no change events.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace AFOQTTBASPrep.Views.Controls
{
    public sealed partial class DifficultyProgressBarMulti : UserControl
    {
        /// <summary>
        /// Every property registered here defaults to 0 and uses OnDataChanged as its callback, so
        /// changing any single count or the total recomputes all four bars, not just the affected
        /// one.
        /// </summary>
        public static readonly DependencyProperty TotalExpectedQuestionsProperty =
            DependencyProperty.Register(nameof(TotalExpectedQuestions), typeof(int), typeof(DifficultyProgressBarMulti),
            new PropertyMetadata(0, OnDataChanged));

        public int TotalExpectedQuestions
        {
            get { return (int)GetValue(TotalExpectedQuestionsProperty); }
            set { SetValue(TotalExpectedQuestionsProperty, value); }
        }

        public static readonly DependencyProperty EasyCorrectProperty =
            DependencyProperty.Register(nameof(EasyCorrect), typeof(int), typeof(DifficultyProgressBarMulti),
            new PropertyMetadata(0, OnDataChanged));

        public int EasyCorrect
        {
            get { return (int)GetValue(EasyCorrectProperty); }
            set { SetValue(EasyCorrectProperty, value); }
        }

        public static readonly DependencyProperty EasyIncorrectProperty =
            DependencyProperty.Register(nameof(EasyIncorrect), typeof(int), typeof(DifficultyProgressBarMulti),
            new PropertyMetadata(0, OnDataChanged));

        public int EasyIncorrect
        {
            get { return (int)GetValue(EasyIncorrectProperty); }
            set { SetValue(EasyIncorrectProperty, value); }
        }

        public static readonly DependencyProperty ModerateCorrectProperty =
            DependencyProperty.Register(nameof(ModerateCorrect), typeof(int), typeof(DifficultyProgressBarMulti),
            new PropertyMetadata(0, OnDataChanged));

        public int ModerateCorrect
        {
            get { return (int)GetValue(ModerateCorrectProperty); }
            set { SetValue(ModerateCorrectProperty, value); }
        }

        public static readonly DependencyProperty ModerateIncorrectProperty =
            DependencyProperty.Register(nameof(ModerateIncorrect), typeof(int), typeof(DifficultyProgressBarMulti),
            new PropertyMetadata(0, OnDataChanged));

        public int ModerateIncorrect
        {
            get { return (int)GetValue(ModerateIncorrectProperty); }
            set { SetValue(ModerateIncorrectProperty, value); }
        }

        public static readonly DependencyProperty HardCorrectProperty =
            DependencyProperty.Register(nameof(HardCorrect), typeof(int), typeof(DifficultyProgressBarMulti),
            new PropertyMetadata(0, OnDataChanged));

        public int HardCorrect
        {
            get { return (int)GetValue(HardCorrectProperty); }
            set { SetValue(HardCorrectProperty, value); }
        }

        public static readonly DependencyProperty HardIncorrectProperty =
            DependencyProperty.Register(nameof(HardIncorrect), typeof(int), typeof(DifficultyProgressBarMulti),
            new PropertyMetadata(0, OnDataChanged));

        public int HardIncorrect
        {
            get { return (int)GetValue(HardIncorrectProperty); }
            set { SetValue(HardIncorrectProperty, value); }
        }

        public static readonly DependencyProperty VeryHardCorrectProperty =
            DependencyProperty.Register(nameof(VeryHardCorrect), typeof(int), typeof(DifficultyProgressBarMulti),
            new PropertyMetadata(0, OnDataChanged));

        public int VeryHardCorrect
        {
            get { return (int)GetValue(VeryHardCorrectProperty); }
            set { SetValue(VeryHardCorrectProperty, value); }
        }

        public static readonly DependencyProperty VeryHardIncorrectProperty =
            DependencyProperty.Register(nameof(VeryHardIncorrect), typeof(int), typeof(DifficultyProgressBarMulti),
            new PropertyMetadata(0, OnDataChanged));

        public int VeryHardIncorrect
        {
            get { return (int)GetValue(VeryHardIncorrectProperty); }
            set { SetValue(VeryHardIncorrectProperty, value); }
        }

        /// <summary>
        /// Height that a segment reaches when its count meets or exceeds the expected share for its
        /// level; every computed height is a fraction of this value.
        /// </summary>
        private const double BAR_TOTAL_HEIGHT = 125.0;

        /// <summary>
        /// These computed values are rewritten together on each recalculation and raise no change
        /// notification, so the markup sees new values only after Bindings.Update runs.
        /// </summary>
        public double EasyCorrectHeight { get; private set; }
        public double EasyIncorrectHeight { get; private set; }
        public Visibility EasyCorrectVisibility { get; private set; }
        public Visibility EasyIncorrectVisibility { get; private set; }

        public double ModerateCorrectHeight { get; private set; }
        public double ModerateIncorrectHeight { get; private set; }
        public Visibility ModerateCorrectVisibility { get; private set; }
        public Visibility ModerateIncorrectVisibility { get; private set; }

        public double HardCorrectHeight { get; private set; }
        public double HardIncorrectHeight { get; private set; }
        public Visibility HardCorrectVisibility { get; private set; }
        public Visibility HardIncorrectVisibility { get; private set; }

        public double VeryHardCorrectHeight { get; private set; }
        public double VeryHardIncorrectHeight { get; private set; }
        public Visibility VeryHardCorrectVisibility { get; private set; }
        public Visibility VeryHardIncorrectVisibility { get; private set; }

        public DifficultyProgressBarMulti()
        {
            // InitializeComponent must run first because it creates the Bindings object that
            // UpdateCalculatedValues refreshes at its end. The first recalculation uses the
            // default zero counts, so every segment starts collapsed.
            this.InitializeComponent();
            UpdateCalculatedValues();
        }

        private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback is static and shared by all nine properties, so it recovers the
            // instance from the sender before recomputing.
            if (d is DifficultyProgressBarMulti control)
            {
                control.UpdateCalculatedValues();
            }
        }

        private void UpdateCalculatedValues()
        {
            // Totals below 4 are raised to 4 so that each level expects at least one question. For
            // example, 10 gives 2 each to Easy, Moderate and Hard, and 2 plus the remainder 2, or
            // 4, to VeryHard, so the four shares always add up to the raised total.
            int totalExpected = Math.Max(4, TotalExpectedQuestions);
            int expectedPerDifficulty = Math.Max(1, totalExpected / 4);
            int veryHardExpected = Math.Max(1, (totalExpected / 4) + (totalExpected % 4));

            // Each prefix must match a switch label in UpdateDifficulty exactly; a prefix with no
            // matching label would leave that level's properties unchanged.
            UpdateDifficulty("Easy", EasyCorrect, EasyIncorrect, expectedPerDifficulty);
            UpdateDifficulty("Moderate", ModerateCorrect, ModerateIncorrect, expectedPerDifficulty);
            UpdateDifficulty("Hard", HardCorrect, HardIncorrect, expectedPerDifficulty);
            UpdateDifficulty("VeryHard", VeryHardCorrect, VeryHardIncorrect, veryHardExpected);

            // Refreshes every compiled binding at once after all four levels are written, so the
            // markup never shows a mix of old and new levels.
            Bindings.Update();
        }

        private void UpdateDifficulty(string prefix, int correct, int incorrect, int expectedForDifficulty)
        {
            // Negative counts are treated as zero, so no height goes below zero and the visibility
            // checks agree with the heights.
            correct = Math.Max(0, correct);
            incorrect = Math.Max(0, incorrect);

            // The correct segment is sized by correct plus incorrect, not by correct alone, so its
            // height covers everything attempted, while the incorrect segment is sized separately.
            // With 4 expected, 2 correct and 1 incorrect, this gives 3/4 × 125 = 93.75 and 1/4 ×
            // 125 = 31.25.
            int attempted = correct + incorrect;
            expectedForDifficulty = Math.Max(1, expectedForDifficulty);

            // Clamping at 1.0 caps a segment at the full bar when answers exceed the expected
            // share. For example, 6 attempted against 4 expected still gives 125.
            double incorrectHeight = Math.Clamp((double)incorrect / expectedForDifficulty, 0.0, 1.0) * BAR_TOTAL_HEIGHT;
            double correctTotalHeight = Math.Clamp((double)attempted / expectedForDifficulty, 0.0, 1.0) * BAR_TOTAL_HEIGHT;

            // A segment with no answers is collapsed rather than shown at zero height. The correct
            // segment appears as soon as any answer exists, even if it is an incorrect one.
            var correctVis = attempted > 0 ? Visibility.Visible : Visibility.Collapsed;
            var incorrectVis = incorrect > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Sends the four results to the properties of the level named by the prefix; each call
            // writes exactly one level.
            switch (prefix)
            {
                case "Easy":
                    EasyCorrectHeight = correctTotalHeight;
                    EasyIncorrectHeight = incorrectHeight;
                    EasyCorrectVisibility = correctVis;
                    EasyIncorrectVisibility = incorrectVis;
                    break;
                case "Moderate":
                    ModerateCorrectHeight = correctTotalHeight;
                    ModerateIncorrectHeight = incorrectHeight;
                    ModerateCorrectVisibility = correctVis;
                    ModerateIncorrectVisibility = incorrectVis;
                    break;
                case "Hard":
                    HardCorrectHeight = correctTotalHeight;
                    HardIncorrectHeight = incorrectHeight;
                    HardCorrectVisibility = correctVis;
                    HardIncorrectVisibility = incorrectVis;
                    break;
                case "VeryHard":
                    VeryHardCorrectHeight = correctTotalHeight;
                    VeryHardIncorrectHeight = incorrectHeight;
                    VeryHardCorrectVisibility = correctVis;
                    VeryHardIncorrectVisibility = incorrectVis;
                    break;
            }
        }
    }
}
