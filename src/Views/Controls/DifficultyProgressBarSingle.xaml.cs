/*
 * Turns three answer counts into two bar heights and two visibility flags for a fixed 120-unit
 * vertical bar. Any change to the total, correct or incorrect count runs the static callback,
 * which recomputes every derived value on the instance. The derived properties are plain
 * properties with no change notification, so each recompute ends by calling Bindings.Update to
 * refresh the compiled bindings. The title is a dependency property with no callback and never
 * triggers a recompute.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace AFOQTTBASPrep.Views.Controls
{
    public sealed partial class DifficultyProgressBarSingle : UserControl
    {
        /// <summary>
        /// Full height of the bar; every derived height is a fraction of this.
        /// </summary>
        private const double BAR_TOTAL_HEIGHT = 120.0;

        public static readonly DependencyProperty TotalQuestionsProperty =
            DependencyProperty.Register(nameof(TotalQuestions), typeof(int), typeof(DifficultyProgressBarSingle),
                new PropertyMetadata(0, OnDataChanged));

        public static readonly DependencyProperty CorrectQuestionsProperty =
            DependencyProperty.Register(nameof(CorrectQuestions), typeof(int), typeof(DifficultyProgressBarSingle),
                new PropertyMetadata(0, OnDataChanged));

        public static readonly DependencyProperty IncorrectQuestionsProperty =
            DependencyProperty.Register(nameof(IncorrectQuestions), typeof(int), typeof(DifficultyProgressBarSingle),
                new PropertyMetadata(0, OnDataChanged));

        /// <summary>
        /// Changing the title does not recompute heights, since no change callback is registered
        /// here.
        /// </summary>
        public static readonly DependencyProperty DifficultyTitleProperty =
            DependencyProperty.Register(nameof(DifficultyTitle), typeof(string), typeof(DifficultyProgressBarSingle),
                new PropertyMetadata("All Questions"));

        public int TotalQuestions
        {
            get => (int)GetValue(TotalQuestionsProperty);
            set => SetValue(TotalQuestionsProperty, value);
        }

        public int CorrectQuestions
        {
            get => (int)GetValue(CorrectQuestionsProperty);
            set => SetValue(CorrectQuestionsProperty, value);
        }

        public int IncorrectQuestions
        {
            get => (int)GetValue(IncorrectQuestionsProperty);
            set => SetValue(IncorrectQuestionsProperty, value);
        }

        public string DifficultyTitle
        {
            get => (string)GetValue(DifficultyTitleProperty);
            set => SetValue(DifficultyTitleProperty, value);
        }

        /// <summary>
        /// Spans all attempted questions (correct plus incorrect), not only the correct ones.
        /// </summary>
        public double CorrectHeight { get; private set; }
        public double IncorrectHeight { get; private set; }

        public Visibility CorrectVisibility { get; private set; }
        public Visibility IncorrectVisibility { get; private set; }

        public DifficultyProgressBarSingle()
        {
            this.InitializeComponent();
            // Runs after InitializeComponent so the generated Bindings object exists when
            // Bindings.Update is called.
            UpdateCalculatedValues();
        }

        private static void OnDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is DifficultyProgressBarSingle control)
            {
                control.UpdateCalculatedValues();
            }
        }

        private void UpdateCalculatedValues()
        {
            int correct = Math.Max(0, CorrectQuestions);
            int incorrect = Math.Max(0, IncorrectQuestions);
            // Forced to at least 1 so the divisions below never divide by zero; with a total of 0
            // and 3 correct, the ratio clamps to 1 and the bar is full.
            int total = Math.Max(1, TotalQuestions);
            int attempted = correct + incorrect;

            double incorrectRatio = Math.Clamp((double)incorrect / total, 0.0, 1.0);
            IncorrectHeight = incorrectRatio * BAR_TOTAL_HEIGHT;

            // Example: total 10, correct 3, incorrect 2 gives attempted 5, ratio 0.5,
            // CorrectHeight 60, while IncorrectHeight is 0.2 × 120 = 24.
            double attemptedRatio = Math.Clamp((double)attempted / total, 0.0, 1.0);
            CorrectHeight = attemptedRatio * BAR_TOTAL_HEIGHT;

            CorrectVisibility = attempted > 0 ? Visibility.Visible : Visibility.Collapsed;
            IncorrectVisibility = incorrect > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Required because the derived properties raise no change events, so bound elements
            // would otherwise keep stale values.
            Bindings.Update();
        }
    }
}
