/*
 * Runs a timed instrument comprehension quiz in which each question shows an attitude image, a
 * compass image and four aircraft images to choose from. StartTest generates the questions, clears
 * the answer and timing dictionaries and loads the first question. Each aircraft click records the
 * choice and time, marks the chosen and correct overlays, disables the buttons, waits, then loads
 * the next question or finishes. The processingAnswer flag blocks clicks during that wait, and
 * runVersion lets StopTest cancel an advance that is still pending. FinishTest builds a
 * CompletedTestData with per-question results keyed "IC-NN" and raises TestCompleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class InstrumentComprehensionTestView : UserControl
    {
        /// <summary>
        /// Subfolder under Assets/SpecialTestImages that every image of this view is loaded from.
        /// </summary>
        private const string IcImageFolder = "IC";

        private readonly InstrumentComprehensionQuestionService questionService = new InstrumentComprehensionQuestionService();
        /// <summary>
        /// Keyed by question index; only questions the user clicked have an entry, so its Count is
        /// the number answered.
        /// </summary>
        private readonly Dictionary<int, int> selectedAnswersByIndex = new Dictionary<int, int>();
        /// <summary>
        /// Seconds from question display to click, keyed by question index; the feedback delay is
        /// not included.
        /// </summary>
        private readonly Dictionary<int, double> elapsedSecondsByIndex = new Dictionary<int, double>();
        /// <summary>
        /// Holds the buttons in option order, so a parsed Tag value and CorrectOptionIndex can both
        /// be used directly as indexes into this list.
        /// </summary>
        private readonly List<Button> aircraftButtons;
        private readonly List<Image> aircraftImages;

        private List<InstrumentComprehensionQuestion> questions = new List<InstrumentComprehensionQuestion>();
        private int questionIndex;
        private DateTime testStartUtc;
        private DateTime questionStartUtc;
        private bool processingAnswer;
        /// <summary>
        /// Incremented by each StopTest; OnAircraftClick compares a copy taken before its delay to
        /// detect that the run was stopped or restarted meanwhile.
        /// </summary>
        private int runVersion;

        public event EventHandler NavigateBackRequested;
        public event EventHandler<CompletedTestData> TestCompleted;

        /// <summary>
        /// A plain property with no change notification, so LoadCurrentQuestion calls
        /// Bindings.Update after changing it.
        /// </summary>
        public string QuestionProgressText { get; private set; } = "Question 0 of 0";

        public InstrumentComprehensionTestView()
        {
            this.InitializeComponent();
            aircraftButtons = new List<Button>(4) { AircraftButton0, AircraftButton1, AircraftButton2, AircraftButton3 };
            aircraftImages = new List<Image>(4) { Aircraft0Image, Aircraft1Image, Aircraft2Image, Aircraft3Image };
        }

        public void StartTest(int questionCount = 20)
        {
            _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
               "simulator_started",
               new Dictionary<string, object>
               {
                   ["sim_type"] = "instrument_comp",
                   ["input_method"] = "keyboard"
               });

            // Called before resetting state so that a feedback delay left over from a previous run
            // cannot advance or finish this new one.
            StopTest();
            this.questions = this.questionService.GenerateQuestions(questionCount);
            this.selectedAnswersByIndex.Clear();
            this.elapsedSecondsByIndex.Clear();

            this.questionIndex = 0;
            this.processingAnswer = false;
            // Question timing starts at the same instant as the test, so the first question's
            // elapsed time counts from here.
            this.testStartUtc = DateTime.UtcNow;
            this.questionStartUtc = this.testStartUtc;

            this.LoadCurrentQuestion();
        }

        public void StopTest()
        {
            // Clearing this re-opens answering. Bumping the run version makes a feedback delay
            // already in progress in OnAircraftClick end without acting on the current run.
            this.processingAnswer = false;
            this.runVersion++;
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            this.StopTest();
            this.NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }

        private async void OnAircraftClick(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while feedback for the previous answer is showing, including a second
            // click that arrives before the buttons are disabled.
            if (this.processingAnswer)
            {
                return;
            }

            if (!(sender is Button button))
            {
                return;
            }

            // Each button's Tag holds its option index as text; a missing or non-numeric tag makes
            // the click a no-op.
            string tagValue = button.Tag as string;
            if (string.IsNullOrWhiteSpace(tagValue) ||
                !int.TryParse(tagValue, out int selectedIndex))
            {
                return;
            }

            if (this.questionIndex < 0 || this.questionIndex >= this.questions.Count)
            {
                return;
            }

            // Set before any await so that re-entrant clicks during the delay are rejected.
            this.processingAnswer = true;
            this.RecordElapsed();

            InstrumentComprehensionQuestion question = this.questions[this.questionIndex];
            // Indexer assignment rather than Add, so a repeated answer for the same question would
            // overwrite the earlier one.
            this.selectedAnswersByIndex[this.questionIndex] = selectedIndex;
            bool isCorrect = selectedIndex == question.CorrectOptionIndex;

            // Clears overlays on all four buttons first so only the marks for this answer remain
            // visible.
            this.ResetAircraftFeedback();

            if (isCorrect)
            {
                AudioService.Instance.PlayCorrect();
                SetAircraftFeedback(this.aircraftButtons[selectedIndex], Windows.UI.Color.FromArgb(0xFF, 0x00, 0xCC, 0x44));
            }
            else
            {
                AudioService.Instance.PlayIncorrect();
                SetAircraftFeedback(this.aircraftButtons[selectedIndex], Windows.UI.Color.FromArgb(0xFF, 0xDD, 0x22, 0x22));
                // On a wrong answer, the chosen option is marked with the second colour and the
                // correct option is also marked with the same colour used for correct answers.
                SetAircraftFeedback(this.aircraftButtons[question.CorrectOptionIndex], Windows.UI.Color.FromArgb(0xFF, 0x00, 0xCC, 0x44));
            }

            this.SetAircraftClickable(false);

            int version = this.runVersion;
            // A correct answer advances after 1 second, a wrong one after 2, giving more time to
            // see the correct option.
            await Task.Delay(isCorrect ? 1000 : 2000);
            if (version != this.runVersion)
            {
                return;
            }

            // With 20 questions, the click on index 19 finishes the test instead of advancing.
            if (this.questionIndex >= this.questions.Count - 1)
            {
                this.FinishTest();
                return;
            }

            this.questionIndex++;
            // The clock restarts only after the delay, so feedback time is excluded from the next
            // question's elapsed time but still counts toward the total test time.
            this.questionStartUtc = DateTime.UtcNow;
            this.LoadCurrentQuestion();
            // Answering re-opens only after the next question is loaded and its buttons are
            // re-enabled.
            this.processingAnswer = false;
        }

        private void LoadCurrentQuestion()
        {
            // Guards against an empty question list or an index outside it.
            if (this.questions.Count == 0 || this.questionIndex < 0 || this.questionIndex >= this.questions.Count)
            {
                return;
            }

            InstrumentComprehensionQuestion question = this.questions[this.questionIndex];
            this.QuestionProgressText = $"Question {this.questionIndex + 1} of {this.questions.Count}";

            // Image loads are not awaited, so the images may still be loading when this method
            // returns.
            _ = SetSpecialImageAsync(AttitudeImage, IcImageFolder, question.AttitudeImageBaseName);
            _ = SetSpecialImageAsync(CompassImage, IcImageFolder, question.CompassImageBaseName);
            // Expects question.Options to have at least as many entries as there are aircraft
            // images (four).
            for (int optionIndex = 0; optionIndex < this.aircraftImages.Count; optionIndex++)
            {
                _ = SetSpecialImageAsync(this.aircraftImages[optionIndex], IcImageFolder, question.Options[optionIndex].F35ImageBaseName);
            }

            this.ResetAircraftFeedback();
            this.SetAircraftClickable(true);
            this.Bindings.Update();
        }

        private void RecordElapsed()
        {
            double elapsedSeconds = (DateTime.UtcNow - this.questionStartUtc).TotalSeconds;
            // Clamped at zero in case the system clock moves backwards between display and click.
            this.elapsedSecondsByIndex[this.questionIndex] = Math.Max(0, elapsedSeconds);
        }

        private void FinishTest()
        {
            _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
               "simulator_completed",
               new Dictionary<string, object> { ["sim_type"] = "instrument_comp" });

            // Stopping before raising the event resets processingAnswer and invalidates any
            // pending delay.
            this.StopTest();
            this.TestCompleted?.Invoke(this, this.BuildCompletedTest());
        }

        private CompletedTestData BuildCompletedTest()
        {
            DateTime endUtc = DateTime.UtcNow;
            double totalSeconds = (endUtc - this.testStartUtc).TotalSeconds;
            // Counts only questions with a recorded selection, which is also the divisor for the
            // average time.
            int answered = this.selectedAnswersByIndex.Count;

            CompletedTestData completedTest = new CompletedTestData
            {
                Subject = TestSubject.InstrumentComprehension,
                SelectedSubjects = new List<string> { TestSubject.InstrumentComprehension.ToString() },
                QuestionsAnswered = answered,
                DateTaken = endUtc.ToLocalTime(),
                TimeUsed = Math.Max(0, totalSeconds),
                AverageTimeToAnswerQuestions = answered == 0 ? 0 : Math.Max(0, totalSeconds) / answered
            };

            int correct = 0;
            for (int index = 0; index < this.questions.Count; index++)
            {
                InstrumentComprehensionQuestion question = this.questions[index];
                // A question with no recorded selection is reported with index -1.
                int selectedIndex = this.selectedAnswersByIndex.TryGetValue(index, out int savedSelection) ? savedSelection : -1;
                // One-based and padded to two digits, so index 0 gives "IC-01" and index 11 gives
                // "IC-12".
                string hash = $"IC-{index + 1:D2}";

                CompletedQuestionResult result = new CompletedQuestionResult
                {
                    QuestionId = hash,
                    QuestionText = $"Heading {ToHeadingLabel(question.Direction)}, Bank {ToBankLabel(question.AngleOfBank)}, Pitch {ToPitchLabel(question.Pitch)}",
                    Answers = question.Options.Select(o => o.Label).ToList(),
                    CorrectAnswerIndex = question.CorrectOptionIndex,
                    SelectedAnswerIndex = selectedIndex,
                    Difficulty = QuestionDifficulty.Moderate
                };

                completedTest.QuestionResults.Add(result);
                // Every question lands in exactly one of the correct or incorrect hash lists, and
                // all are counted as Moderate.
                if (result.IsCorrect)
                {
                    correct++;
                    completedTest.CorrectlyAnsweredQuestionHashes.Add(hash);
                    completedTest.ModerateQuestionsCorrect++;
                }
                else
                {
                    completedTest.IncorrectlyAnsweredQuestionHashes.Add(hash);
                    completedTest.ModerateQuestionsIncorrect++;
                }

                // Unanswered questions get a time of 0.
                completedTest.QuestionAnswerTimes[hash] = this.elapsedSecondsByIndex.TryGetValue(index, out double seconds) ? seconds : 0;
            }

            completedTest.QuestionsCorrect = correct;
            return completedTest;
        }

        private void SetAircraftClickable(bool clickable)
        {
            foreach (Button button in this.aircraftButtons)
            {
                button.IsEnabled = clickable;
            }
        }

        private void ResetAircraftFeedback()
        {
            foreach (Button button in this.aircraftButtons)
            {
                // Searches the button's visual tree for the overlay by name; if it is not found,
                // the button is silently left unchanged.
                if (FindDescendant<Rectangle>(button, "FeedbackOverlay") is Rectangle feedback)
                {
                    feedback.Visibility = Visibility.Collapsed;
                    // Resets both visibility and stroke so a later SetAircraftFeedback starts from
                    // a blank overlay.
                    feedback.Stroke = new SolidColorBrush(Colors.Transparent);
                }
            }
        }

        private static void SetAircraftFeedback(Button button, Windows.UI.Color color)
        {
            if (FindDescendant<Rectangle>(button, "FeedbackOverlay") is Rectangle feedback)
            {
                feedback.Stroke = new SolidColorBrush(color);
                feedback.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Depth-first search over the visual tree that checks each child before descending into it
        /// and returns the first element of type T with a matching Name, or null if none matches.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent is null)
            {
                return null;
            }

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild && typedChild.Name == name)
                {
                    return typedChild;
                }

                // Recurses into every child, even one of the wrong type or name, because the
                // target can be nested at any depth.
                T nested = FindDescendant<T>(child, name);
                if (nested is not null)
                {
                    return nested;
                }
            }

            return null;
        }

        private static async Task SetSpecialImageAsync(Image imageControl, string subfolder, string baseName)
        {
            string uri = $"ms-appx:///Assets/SpecialTestImages/{subfolder}/{baseName}.webp";
            imageControl.Source = await SpecialAssetLoader.LoadPackagedImageWithWebpFallbackAsync(uri);
        }

        /// <summary>
        /// Maps the eight compass points to three-digit headings, using 360 rather than 000 for
        /// north; any value not listed also falls back to "360".
        /// </summary>
        private static string ToHeadingLabel(InstrumentDirection d) => d switch
        {
            InstrumentDirection.N => "360",
            InstrumentDirection.NE => "045",
            InstrumentDirection.E => "090",
            InstrumentDirection.SE => "135",
            InstrumentDirection.S => "180",
            InstrumentDirection.SW => "225",
            InstrumentDirection.W => "270",
            InstrumentDirection.NW => "315",
            _ => "360"
        };

        /// <summary>
        /// Left and right banks get L and R suffixes, and level flight is "00", which is also the
        /// fallback.
        /// </summary>
        private static string ToBankLabel(InstrumentAngleOfBank b) => b switch
        {
            InstrumentAngleOfBank.SixtyLeft => "60L",
            InstrumentAngleOfBank.FortyFiveLeft => "45L",
            InstrumentAngleOfBank.ThirtyLeft => "30L",
            InstrumentAngleOfBank.Zero => "00",
            InstrumentAngleOfBank.ThirtyRight => "30R",
            InstrumentAngleOfBank.FortyFiveRight => "45R",
            InstrumentAngleOfBank.SixtyRight => "60R",
            _ => "00"
        };

        /// <summary>
        /// Nose-up pitches carry an explicit plus sign, and level pitch is "0", which is also the
        /// fallback.
        /// </summary>
        private static string ToPitchLabel(InstrumentPitch p) => p switch
        {
            InstrumentPitch.NegativeThirty => "-30",
            InstrumentPitch.NegativeTwenty => "-20",
            InstrumentPitch.NegativeTen => "-10",
            InstrumentPitch.Zero => "0",
            InstrumentPitch.Ten => "+10",
            InstrumentPitch.Twenty => "+20",
            InstrumentPitch.Thirty => "+30",
            _ => "0"
        };
    }
}
