/*
 * Collects free-text feedback and sends it through one of four FeedbackManager submit methods,
 * chosen by which context fields are set. LoadContext resets an existing instance for lesson,
 * question or subject feedback, while CreateReportViewWithTestData builds a new instance for
 * test-review feedback. The Send button stays hidden until the description box holds
 * non-whitespace text. OnSendClick blocks repeat clicks during submission and, on success, hands
 * control back through the stored callbacks.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;


namespace AFOQTTBASPrep.Views
{
    /// <summary>
    /// Lesson Report view - allows users to submit feedback about a specific lesson.
    /// </summary>
    public sealed partial class LessonReportView : UserControl
    {
        /// <summary>
        /// Called by Back, and by a successful send when onSubmitted is null;
        /// CreateReportViewWithTestData sets only this one, so its successful sends return through
        /// onBack.
        /// </summary>
        private Action? onBack;
        private Action? onSubmitted;

        /// <summary>
        /// Which of these fields are null decides the branch SubmitReportAsync takes, so every
        /// entry point must set or clear all of them.
        /// </summary>
        private CompletedTestData? currentTestData;
        private SyllabusTrack? currentTrack;
        private SyllabusLesson? currentLesson;
        private string? currentQuestionText;
        private string contextType = string.Empty;
        /// <summary>
        /// True while a send is in flight, so a second click during the await is ignored.
        /// </summary>
        private bool isSubmitting;

        public LessonReportView()
        {
            this.InitializeComponent();
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Keeps the Send button in step with the text; the call below hides it at first, while
            // the box is empty.
            DescriptionBox.TextChanged += UpdateSendButtonState;
            UpdateSendButtonState(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Initializes the report view with lesson context.
        /// </summary>
        public void LoadContext(SyllabusTrack track, SyllabusLesson lesson, string? questionText, Action onBack, Action onSubmitted)
        {
            // Every field is overwritten, so an instance reused for a new lesson keeps no earlier
            // context; clearing currentTestData matters most, because a non-null value forces the
            // test-review branch.
            this.onBack = onBack;
            this.onSubmitted = onSubmitted;
            this.contextType = "Lesson";
            this.currentTestData = null;
            this.currentTrack = track;
            this.currentLesson = lesson;
            this.currentQuestionText = questionText;
            this.isSubmitting = false;

            SendButton.Content = "Send";
            SendButton.IsEnabled = true;
            DescriptionBox.Document.SetText(Microsoft.UI.Text.TextSetOptions.None, string.Empty);
            // The text was just cleared, so this hides and disables the button again despite the
            // lines above.
            UpdateSendButtonState(this, new RoutedEventArgs());
            // Scrolls back to the top without animation, so a reused view does not open at its old
            // offset.
            ReportScrollViewer?.ChangeView(null, 0, null, true);
        }

        /// <summary>
        /// Creates a report view for test review context.
        /// </summary>
        public static LessonReportView CreateReportViewWithTestData(string fromView, CompletedTestData testData, Action onBack)
        {
            // The initializer sets private fields, which is allowed inside the class; onSubmitted
            // stays null.
            var reportView = new LessonReportView
            {
                onBack = onBack,
                contextType = fromView,
                currentTestData = testData
            };
            reportView.DescriptionBox.Document.SetText(Microsoft.UI.Text.TextSetOptions.None, string.Empty);
            reportView.CustomizeForTestReport();
            return reportView;
        }

        /// <summary>
        /// Changes only the prompt and label wording; the submit routing comes from currentTestData
        /// and contextType.
        /// </summary>
        private void CustomizeForTestReport()
        {
            // Update prompt text for test reports to mention individual question reporting
            if (this.PromptTextBlock != null)
            {
                this.PromptTextBlock.Text = "Found an issue or have a suggestion for this test, the subjects covered, or anything else? Let us know here. We value your feedback and will work to address it promptly. Thank you for helping us improve. Your feedback matters. Note that you can report a specific question by selecting the question and reporting it from the explanation window.";
            }

            if (this.DescriptionLabel != null)
            {
                this.DescriptionLabel.Text = "Please Describe the Issue or Suggestions:";
            }
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            onBack?.Invoke();
        }



        private async void OnSendClick(object sender, RoutedEventArgs e)
        {
            // A click arriving while an earlier send is still awaiting is dropped.
            if (this.isSubmitting) return;

            this.isSubmitting = true;

            // Use device-resolved email
            string userEmail = FeedbackManager.ResolveSubmitterEmail();
            string userName = string.Empty;

            // The text is trimmed before it is sent, so leading or trailing blank lines are not
            // submitted.
            DescriptionBox.Document.GetText(Microsoft.UI.Text.TextGetOptions.None, out string feedback);
            feedback = feedback.Trim();

            // Disable the send button during submission
            SendButton.IsEnabled = false;
            SendButton.Content = "Sending...";

            bool success = false;
            try
            {
                success = await this.SubmitReportAsync(userEmail, userName, feedback);
            }
            catch (Exception ex)
            {
                // A thrown submission is handled like a false result, so the button is restored
                // and the user can retry.
                System.Diagnostics.Debug.WriteLine($"[LessonReportView] SendButton exception: {ex.Message}");
                success = false;
            }

            // On success the view leaves through the callback and the button is not restored; on
            // failure the typed text stays in the box.
            if (success)
            {
                (this.onSubmitted ?? this.onBack)?.Invoke();
            }
            else
            {
                SendButton.Content = "Send";
                SendButton.IsEnabled = true;
            }

            // Reset after both outcomes, so a failed send can be retried.
            this.isSubmitting = false;
        }

        /// <summary>
        /// Submits the report using FeedbackManager with user details.
        /// </summary>
        /// <param name="userEmail">Resolved submitter email.</param>
        /// <param name="userName">Submitter name.</param>
        /// <param name="description">The feedback description text.</param>
        /// <returns>True if submission was successful.</returns>
        private async System.Threading.Tasks.Task<bool> SubmitReportAsync(string userEmail, string userName, string description)
        {
            // Every branch below submits with this one category.
            var issueCategory = FeedbackManager.IssueCategory.Suggestion;

            // Branches are tried in order: test data, question text, lesson, then subject. For
            // example, a lesson loaded with question text "Q1" is sent as question feedback, not
            // lesson feedback.
            if (currentTestData != null ||
                string.Equals(this.contextType, "TestReviewView", StringComparison.OrdinalIgnoreCase))
            {
                // This is test review feedback
                var data = currentTestData ?? new CompletedTestData();
                // When only contextType matched, an empty CompletedTestData is sent.
                return await FeedbackManager.Instance.SubmitTestReviewFeedbackAsync(
                    data,
                    issueCategory,
                    description,
                    userEmail,
                    userName);
            }
            else if (!string.IsNullOrWhiteSpace(currentQuestionText))
            {
                // This is lesson review question feedback
                string lessonId = currentLesson?.LessonId ?? currentTrack?.TrackId ?? "unknown";
                // The id and name fall back to the track's, then to fixed placeholders, so a
                // question with no lesson or track is still submitted.
                string lessonName = currentLesson?.Title ?? currentTrack?.Title ?? "Unknown Lesson";

                var reviewQuestion = new ReviewQuestion
                {
                    QuestionText = currentQuestionText
                };

                return await FeedbackManager.Instance.SubmitLessonReviewQuestionFeedbackAsync(
                    lessonId,
                    lessonName,
                    reviewQuestion,
                    issueCategory,
                    description,
                    userEmail,
                    userName);
            }
            else if (currentLesson != null)
            {
                // This is lesson-level feedback
                return await FeedbackManager.Instance.SubmitLessonFeedbackAsync(
                    currentLesson.LessonId,
                    currentLesson.Title,
                    issueCategory,
                    description,
                    userEmail,
                    userName);
            }
            else
            {
                // This is subject-level feedback
                string trackName = currentTrack?.Title ?? "Unknown Subject";
                // Reached when there is no test data, no question text and no lesson; it passes
                // only the track title, or a placeholder when there is no track.
                return await FeedbackManager.Instance.SubmitSubjectFeedbackAsync(
                    trackName,
                    issueCategory,
                    description,
                    userEmail,
                    userName);
            }
        }

        /// <summary>
        /// Whitespace-only text counts as empty, and the button is made invisible and untouchable,
        /// not only disabled.
        /// </summary>
        private void UpdateSendButtonState(object sender, RoutedEventArgs e)
        {
            DescriptionBox.Document.GetText(Microsoft.UI.Text.TextGetOptions.None, out string description);
            bool isEmpty = string.IsNullOrWhiteSpace(description);

            SendButton.Opacity = isEmpty ? 0 : 1;
            SendButton.IsHitTestVisible = !isEmpty;
            SendButton.IsEnabled = !isEmpty;
        }
    }
}
