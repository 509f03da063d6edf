using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Feedback;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class TestReviewView : UserControl
    {
        private enum ReviewTab
        {
            Synopsis,
            Correct,
            Incorrect
        }

        private ReviewTab _currentTab;
        private CompletedTestData? _currentTestData;

        // Remembers which tab the caller was viewing so that returning from an
        // Explanation into this review restores it. Static for the current
        // process; read in the ctor and cleared when the review is closed with Done.
        // Lives outside the review instance so it survives the review being
        // destroyed while the Explanation is on top.
        private static ReviewTab? _preservedTab;

        private static readonly SolidColorBrush SelectedTabBrush = new(Colors.Black);
        private static readonly SolidColorBrush UnselectedTabBrush = new(Color.FromArgb(255, 0x8E, 0x8E, 0x93));

        public event EventHandler? NavigateBackRequested;
        public event EventHandler<CompletedQuestionResult>? NavigateToExplanationRequested;

        public TestReviewView()
        {
            this.InitializeComponent();
            // A review recreated after an Explanation starts on the tab saved by
            // PreserveCurrentTabState; otherwise it starts on Synopsis.
            _currentTab = _preservedTab ?? ReviewTab.Synopsis;
            UpdateTabVisuals();
        }

        public void LoadTestResult(CompletedTestData completedTestData)
        {
            _currentTestData = completedTestData;
            SynopsisCardControl.TestData = completedTestData;

            // Older snapshots persisted only the hash lists and an empty
            // QuestionResults. Rebuild from the question bank in the background and
            // bind once ready; everything else binds directly.
            if (completedTestData.QuestionResults.Count == 0 && HasResolvableHashes(completedTestData))
            {
                // Fire-and-forget: the method catches its own failures, and LoadTestResult returns
                // before the lists are bound.
                _ = ReconstructQuestionResultsAndBindAsync(completedTestData);
            }
            else
            {
                BindQuestionLists(completedTestData);
            }

            // Each new result opens on Synopsis, overriding the preserved tab the ctor applied; a
            // view that is only constructed and not reloaded keeps the preserved tab.
            _currentTab = ReviewTab.Synopsis;
            UpdateTabVisuals();
        }

        /// <summary>True when a snapshot still carries hashes we can rebuild from.</summary>
        private static bool HasResolvableHashes(CompletedTestData data)
            => (data.CorrectlyAnsweredQuestionHashes?.Count ?? 0) > 0
            || (data.IncorrectlyAnsweredQuestionHashes?.Count ?? 0) > 0;

        private async Task ReconstructQuestionResultsAndBindAsync(CompletedTestData data)
        {
            try
            {
                var (correct, incorrect) = await TestQuestionReconstructionService.Instance
                    .ReconstructQuestionsFromHashesAsync(
                        data.CorrectlyAnsweredQuestionHashes,
                        data.IncorrectlyAnsweredQuestionHashes,
                        data.Subject);

                // Recovered as plain question data; these feed the same two lists
                // as a freshly completed test.
                data.QuestionResults.Clear();
                foreach (var q in correct) data.QuestionResults.Add(ToReviewResult(q, true));
                foreach (var q in incorrect) data.QuestionResults.Add(ToReviewResult(q, false));
            }
            catch (Exception ex)
            {
                // A failed rebuild still falls through to the bind below, so the user sees the
                // empty-state cards instead of lists that never load.
                System.Diagnostics.Debug.WriteLine($"TestReviewView: hash reconstruction failed: {ex.Message}");
            }

            // Bind only if the user hasn't navigated to a different test meanwhile.
            if (ReferenceEquals(_currentTestData, data))
            {
                BindQuestionLists(data);
            }
        }

        private void BindQuestionLists(CompletedTestData completedTestData)
        {
            // Two separate lists so each tab's empty-state card can be driven by its own count.
            var correct = completedTestData.QuestionResults.Where(q => q.IsCorrect).ToList();
            var incorrect = completedTestData.QuestionResults.Where(q => !q.IsCorrect).ToList();

            CorrectQuestionsControl.ItemsSource = correct;
            IncorrectQuestionsControl.ItemsSource = incorrect;

            // With zero questions in a bucket the empty list is still bound, and the matching card
            // replaces it.
            NoCorrectQuestionsCard.Visibility = correct.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NoIncorrectQuestionsCard.Visibility = incorrect.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shapes a rebuilt <see cref="TestQuestion"/> as the lightweight result the
        /// existing question card binds.
        /// </summary>
        private static CompletedQuestionResult ToReviewResult(TestQuestion question, bool answeredCorrectly)
        {
            int correctIndex = question.GetCorrectAnswerIndex();
            // Incorrect results from a rebuilt snapshot have no recorded choice. -1 marks "some
            // wrong answer"; when the question itself has no correct index (-1), -2 is used
            // instead so the selection never equals the correct index and the card cannot show it
            // as right.
            int selected = answeredCorrectly
                ? correctIndex            // correct bucket: picked the right answer
                : (correctIndex == -1 ? -2 : -1);

            return new CompletedQuestionResult
            {
                QuestionId = question.TestQuestionID,
                QuestionText = question.QuestionText,
                Answers = question.Answers,
                CorrectAnswerIndex = correctIndex,
                SelectedAnswerIndex = selected,
                Explanation = question.Explanation,
                Difficulty = question.Difficulty
            };
        }

        private void OnSynopsisTabClick(object sender, RoutedEventArgs e)
        {
            _currentTab = ReviewTab.Synopsis;
            UpdateTabVisuals();
        }

        private void OnCorrectTabClick(object sender, RoutedEventArgs e)
        {
            _currentTab = ReviewTab.Correct;
            UpdateTabVisuals();
        }

        private void OnIncorrectTabClick(object sender, RoutedEventArgs e)
        {
            _currentTab = ReviewTab.Incorrect;
            UpdateTabVisuals();
        }

        private void OnDoneClick(object sender, RoutedEventArgs e)
        {
            // Cleared before raising the event so the next review opened from elsewhere does not
            // inherit this tab.
            ClearPreservedTabState();
            NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }

        // Opens the Report sheet scoped to the whole completed test rather than a
        // single question.
        private async void OnReportNavClick(object sender, RoutedEventArgs e)
        {
            // Report is a no-op until a result has been loaded.
            if (_currentTestData == null) return;
            try
            {
                // Failures to show the sheet are only logged; the review stays usable.
                await ReportSheetPresenter.ShowWholeTestAsync(_currentTestData, XamlRoot);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"TestReviewView report sheet failed to present: {ex.Message}");
            }
        }

        private void OnExplanationRequested(object? sender, CompletedQuestionResult question)
        {
            // Guards against a card raising the event before its QuestionResult is bound.
            if (question == null) return;
            // Capture the active tab at the navigation-request moment so returning
            // from the Explanation re-renders this review in the same tab.
            PreserveCurrentTabState();
            NavigateToExplanationRequested?.Invoke(this, question);
        }

        private void PreserveCurrentTabState()
        {
            _preservedTab = _currentTab;
        }

        private static void ClearPreservedTabState()
        {
            _preservedTab = null;
        }

        private void UpdateTabVisuals()
        {
            SynopsisContentView.Visibility = _currentTab == ReviewTab.Synopsis ? Visibility.Visible : Visibility.Collapsed;
            CorrectContentView.Visibility = _currentTab == ReviewTab.Correct ? Visibility.Visible : Visibility.Collapsed;
            IncorrectContentView.Visibility = _currentTab == ReviewTab.Incorrect ? Visibility.Visible : Visibility.Collapsed;

            // Restart each tab's content at the top every time the tab becomes active.
            // Non-animated so the jump to the top is instant.
            SynopsisContentView?.ChangeView(null, 0.0, null, disableAnimation: true);
            // Collapsed views are scrolled too, so a tab switched to later also opens at the top.
            CorrectContentView?.ChangeView(null, 0.0, null, disableAnimation: true);
            IncorrectContentView?.ChangeView(null, 0.0, null, disableAnimation: true);

            // Typed as Brush so both branches of each conditional share one type.
            var activeBrush = (Brush)SelectedTabBrush;
            var inactiveBrush = (Brush)UnselectedTabBrush;

            SynopsisTabButton.Foreground = _currentTab == ReviewTab.Synopsis ? activeBrush : inactiveBrush;
            CorrectTabButton.Foreground = _currentTab == ReviewTab.Correct ? activeBrush : inactiveBrush;
            IncorrectTabButton.Foreground = _currentTab == ReviewTab.Incorrect ? activeBrush : inactiveBrush;
        }
    }
}
