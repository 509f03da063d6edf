/*
 * Shows the result of a full AFOQT run as a Synopsis lane, per-subject Academic question lanes and
 * a Special Tests lane, switched by up to three rows of tabs. Configure stores a snapshot, asks
 * FullAfoqtResultChrome for a plan that lists the Academic and Special legs and which tabs to
 * show, and fills the two static lanes at once. Tab layout waits until the control is loaded and a
 * plan exists, so Configure may run before or after Loaded. After that, each tab click changes one
 * of three selection fields and calls UpdateAllChrome, which recomputes the row heights, the tab
 * states and the visible lane. On Academics it also binds the selected leg's questions, rebuilding
 * them from stored hashes when only hashes were kept.
 */
namespace AFOQTTBASPrep.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AFOQTTBASPrep.Extensions;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

/// <summary>Full AFOQT run-result screen with dynamic Synopsis / Academics / Special Tests chrome.</summary>
public sealed partial class FullAFOQTResultView : UserControl
{
    /// <summary>
    /// Kept only so the report sheet can be opened for this run.
    /// </summary>
    private FullAfoqtResultSnapshot? _snapshot;
    /// <summary>
    /// Null until Configure runs; UpdateAllChrome and its helpers dereference it with ! and so
    /// expect Configure to have set it.
    /// </summary>
    private FullAfoqtResultChromePlan? _plan;
    /// <summary>
    /// Passed through to the report sheet; it is Guid.Empty when Configure is called without one.
    /// </summary>
    private Guid _runSessionId;
    private PrimarySection _primary;
    private AnswerSection _answerSection;
    /// <summary>
    /// Index into _plan.AcademicLegs; reset to 0 by Configure and clamped whenever the subject tabs
    /// are rebuilt.
    /// </summary>
    private int _academicSubjectIndex;
    /// <summary>
    /// Set at the start of every Academic bind and compared after the await, so it also serves as
    /// the token that drops stale binds.
    /// </summary>
    private CompletedTestData? _activeAcademicAttempt;
    /// <summary>
    /// Parallel to _plan.AcademicLegs: button i selects leg i, which is what
    /// UpdateSubjectTabVisuals relies on.
    /// </summary>
    private readonly List<Button> _subjectTabButtons = new();

    /// <summary>The visible Academic attempt.</summary>
    public CompletedTestData? ActiveAcademicAttemptForExplanation => _activeAcademicAttempt;

    public event EventHandler? DoneRequested;

    /// <summary>Raised when the user taps the explanation icon on an Academic question row.</summary>
    public event EventHandler<CompletedQuestionResult>? NavigateToExplanationRequested;

    public FullAFOQTResultView()
    {
        this.InitializeComponent();
        // Covers the case where Configure ran before the control entered the tree, when the chrome
        // could not yet be applied.
        this.Loaded += (_, _) => ApplyChromeIfReady();
    }

    /// <summary>Configures the chrome and builds the lanes from the snapshot's map.</summary>
    public void Configure(FullAfoqtResultSnapshot snapshot, Guid runSessionId = default)
    {
        _snapshot = snapshot;
        _runSessionId = runSessionId;
        // The plan must exist before ResolveDefaultPrimary and PopulateStaticLanes, which both
        // read it.
        _plan = FullAfoqtResultChrome.PlanFor(snapshot);
        // Resets all selection state so a reused view does not keep the previous run's tabs.
        _primary = ResolveDefaultPrimary(_plan);
        _academicSubjectIndex = 0;
        _answerSection = AnswerSection.Correct;
        // Lanes are filled now whether or not the control is loaded; only the tab chrome waits for
        // Loaded.
        PopulateStaticLanes();
        ApplyChromeIfReady();
    }

    /// <summary>Where the section starts: Synopsis when the primary chrome shows, otherwise Special Tests (or Academics when there are no special legs).</summary>
    private static PrimarySection ResolveDefaultPrimary(FullAfoqtResultChromePlan plan)
    {
        // For example, a map that hides the tabs and has two special legs opens on SpecialTests,
        // and with no special legs it opens on Academics.
        if (plan.HidesPrimaryChrome)
        {
            return plan.SpecialLegs.Count > 0 ? PrimarySection.SpecialTests : PrimarySection.Academics;
        }

        return PrimarySection.Synopsis;
    }

    private void ApplyChromeIfReady()
    {
        // Runs from both Loaded and Configure, and does real work only once both have happened.
        if (!this.IsLoaded || _plan is null) return;
        ApplyPrimaryButtonVisibility();
        // Must precede UpdateAllChrome so the button list exists and the subject index is clamped
        // before the tab visuals read them.
        RebuildSubjectTabs();
        UpdateAllChrome();
    }

    /// <summary>Builds the synopsis lane (one <see cref="SynopsisCard"/> per Academic + the combined Special Tests card) and the Special Tests lane.</summary>
    private void PopulateStaticLanes()
    {
        // Clearing first makes a repeated Configure replace the cards instead of appending to
        // them.
        SynopsisLane.Children.Clear();
        SpecialTestsLane.Children.Clear();
        if (_plan is null) return;

        // Synopsis is the whole front door for AFOQT as well as AFOQT + TBAS: one SynopsisCard per
        // Academic row, then the combined Special Tests card (no per-row section labels).
        foreach (FullAfoqtResultLeg leg in _plan.AcademicLegs)
        {
            SynopsisLane.Children.Add(BuildAcademicCard(leg));
        }

        // The combined card is added only when the Special Tests tab is shown and there is at
        // least one special leg.
        if (_plan.ShowSpecialTestsPrimary && _plan.SpecialLegs.Count > 0)
        {
            SynopsisLane.Children.Add(FullAfoqtSpecialTestsSynopsisCardBuilder.Build(_plan.SpecialLegs));
        }

        foreach (FullAfoqtResultLeg leg in _plan.SpecialLegs)
        {
            // One detail card per special leg; a leg with no attempt gets the "not found"
            // placeholder instead.
            SpecialTestsLane.Children.Add(BuildSpecialDetailCard(leg));
        }
    }

    /// <summary>Maps that hide the primary chrome show no Synopsis/Academics/Special Tests tabs.</summary>
    private void ApplyPrimaryButtonVisibility()
    {
        if (_plan is null) return;
        bool show = !_plan.HidesPrimaryChrome;
        // Rows are collapsed to zero height, not just hidden, so the grid leaves no empty band
        // where the tabs were.
        PrimaryTabRow.Height = show ? GridLength.Auto : new GridLength(0);
        PrimaryDividerRow.Height = show ? new GridLength(2) : new GridLength(0);
        PrimaryTabScrollViewer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        PrimaryTabDivider.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Within a shown row, each button still follows its own flag in the plan.
        SynopsisPrimaryButton.Visibility = _plan.ShowSynopsisPrimary ? Visibility.Visible : Visibility.Collapsed;
        AcademicsPrimaryButton.Visibility = _plan.ShowAcademicsPrimary ? Visibility.Visible : Visibility.Collapsed;
        SpecialTestsPrimaryButton.Visibility = _plan.ShowSpecialTestsPrimary ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>One tab per Academic leg whose label is the per-leg subject.</summary>
    private void RebuildSubjectTabs()
    {
        SubjectTabPanel.Children.Clear();
        _subjectTabButtons.Clear();
        if (_plan is null || _plan.AcademicLegs.Count == 0) return;

        for (int i = 0; i < _plan.AcademicLegs.Count; i++)
        {
            // The closure captures this copy because the for-loop variable is shared, so capturing
            // i would give every handler the final value.
            int index = i;
            FullAfoqtResultLeg leg = _plan.AcademicLegs[i];
            Button button = new()
            {
                Content = FullAfoqtResultChrome.SubjectTabLabel(leg.Subject),
                Style = (Style)Application.Current.Resources["ReviewTabButtonStyle"],
                MinWidth = 200,
            };
            button.Click += (_, _) =>
            {
                // Switching subject always reopens the Correct list.
                _academicSubjectIndex = index;
                _answerSection = AnswerSection.Correct;
                UpdateAllChrome();
            };
            SubjectTabPanel.Children.Add(button);
            _subjectTabButtons.Add(button);
        }

        // Count is at least 1 here because of the early return, e.g. 3 legs with index 5 clamps to
        // 2.
        _academicSubjectIndex = Math.Clamp(_academicSubjectIndex, 0, _plan.AcademicLegs.Count - 1);
    }

    private void UpdateAllChrome()
    {
        // The subject and answer rows appear together, and only on Academics with at least one
        // leg.
        bool showSubject = _primary == PrimarySection.Academics && _plan!.AcademicLegs.Count > 0;
        bool showAnswer = showSubject;

        SubjectTabRow.Height = showSubject ? GridLength.Auto : new GridLength(0);
        SubjectDividerRow.Height = showSubject ? new GridLength(2) : new GridLength(0);
        SubjectTabScrollViewer.Visibility = showSubject ? Visibility.Visible : Visibility.Collapsed;
        SubjectTabDivider.Visibility = showSubject ? Visibility.Visible : Visibility.Collapsed;

        AnswerTabRow.Height = showAnswer ? GridLength.Auto : new GridLength(0);
        AnswerDividerRow.Height = showAnswer ? new GridLength(2) : new GridLength(0);
        AnswerTabScrollViewer.Visibility = showAnswer ? Visibility.Visible : Visibility.Collapsed;
        AnswerTabDivider.Visibility = showAnswer ? Visibility.Visible : Visibility.Collapsed;

        UpdatePrimaryTabVisuals();
        UpdateSubjectTabVisuals();
        UpdateAnswerTabVisuals();
        UpdateContentVisibility();

        // Runs on every chrome update while on Academics, including Correct/Incorrect switches, so
        // the lanes are rebound each time.
        if (_primary == PrimarySection.Academics)
        {
            // Fire-and-forget by design: this handler path cannot await.
            _ = BindCurrentAcademicQuestionsAsync();
        }
    }

    private void UpdateContentVisibility()
    {
        bool synopsis = _primary == PrimarySection.Synopsis;
        bool academics = _primary == PrimarySection.Academics;
        // The Special Tests lane is also shown whenever the plan hides the tabs, whatever _primary
        // holds.
        bool specialTests = _primary == PrimarySection.SpecialTests || _plan!.HidesPrimaryChrome;

        SynopsisContentScroll.Visibility = synopsis ? Visibility.Visible : Visibility.Collapsed;
        SpecialTestsContentScroll.Visibility = specialTests ? Visibility.Visible : Visibility.Collapsed;
        CorrectAnswerScroll.Visibility = academics && _answerSection == AnswerSection.Correct ? Visibility.Visible : Visibility.Collapsed;
        IncorrectAnswerScroll.Visibility = academics && _answerSection == AnswerSection.Incorrect ? Visibility.Visible : Visibility.Collapsed;

        if (synopsis)
        {
            // Each update scrolls the shown lane back to the top without animation.
            SynopsisContentScroll.ChangeView(null, 0, null, disableAnimation: true);
        }

        if (specialTests)
        {
            SpecialTestsContentScroll.ChangeView(null, 0, null, disableAnimation: true);
        }
    }

    private void UpdatePrimaryTabVisuals()
    {
        // With the tabs hidden there are no primary buttons whose state needs setting.
        if (_plan!.HidesPrimaryChrome) return;
        SetTabState(SynopsisPrimaryButton, _primary == PrimarySection.Synopsis);
        SetTabState(AcademicsPrimaryButton, _primary == PrimarySection.Academics);
        SetTabState(SpecialTestsPrimaryButton, _primary == PrimarySection.SpecialTests);
    }

    private void UpdateSubjectTabVisuals()
    {
        for (int i = 0; i < _subjectTabButtons.Count; i++)
        {
            SetTabState(_subjectTabButtons[i], i == _academicSubjectIndex);
        }
    }

    private void UpdateAnswerTabVisuals()
    {
        SetTabState(CorrectAnswerButton, _answerSection == AnswerSection.Correct);
        SetTabState(IncorrectAnswerButton, _answerSection == AnswerSection.Incorrect);
    }

    private static void SetTabState(Button button, bool selected)
    {
        button.ApplyTabState(selected);
    }

    /// <summary>Binds the Correct/Incorrect card lanes for the selected Academic leg, reconstructing questions when only hashes survived.</summary>
    private async Task BindCurrentAcademicQuestionsAsync()
    {
        // An index past the list, such as when there are no legs, leaves the lanes as they were.
        if (_plan is null || _academicSubjectIndex >= _plan.AcademicLegs.Count) return;

        FullAfoqtResultLeg leg = _plan.AcademicLegs[_academicSubjectIndex];
        CompletedTestData? attempt = leg.Attempt;
        // Set before the await so a later bind for another subject replaces it and the check after
        // the await can detect that.
        _activeAcademicAttempt = attempt;
        // A missing attempt empties both lanes and shows both "no questions" cards.
        if (attempt is null)
        {
            CorrectQuestionsControl.ItemsSource = null;
            IncorrectQuestionsControl.ItemsSource = null;
            NoCorrectQuestionsCard.Visibility = Visibility.Visible;
            NoIncorrectQuestionsCard.Visibility = Visibility.Visible;
            return;
        }

        // This may fill attempt.QuestionResults in place, so later binds of the same attempt skip
        // reconstruction.
        await EnsureQuestionResultsAsync(attempt);
        // A later subject selection may have started its own bind while this one was pending.
        if (!ReferenceEquals(_activeAcademicAttempt, attempt)) return;

        // Each result goes into exactly one of the two lists, by IsCorrect.
        List<CompletedQuestionResult> correct = attempt.QuestionResults.Where(q => q.IsCorrect).ToList();
        List<CompletedQuestionResult> incorrect = attempt.QuestionResults.Where(q => !q.IsCorrect).ToList();

        CorrectQuestionsControl.ItemsSource = correct;
        IncorrectQuestionsControl.ItemsSource = incorrect;
        NoCorrectQuestionsCard.Visibility = correct.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NoIncorrectQuestionsCard.Visibility = incorrect.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Newly bound lists start scrolled to the top.
        CorrectAnswerScroll.ChangeView(null, 0, null, disableAnimation: true);
        IncorrectAnswerScroll.ChangeView(null, 0, null, disableAnimation: true);
    }

    private static async Task EnsureQuestionResultsAsync(CompletedTestData data)
    {
        // Existing results are kept; if an earlier reconstruction produced nothing, it is tried
        // again on the next bind.
        if (data.QuestionResults.Count > 0) return;

        List<string>? correctHashes = data.CorrectlyAnsweredQuestionHashes;
        List<string>? incorrectHashes = data.IncorrectlyAnsweredQuestionHashes;
        // Null and empty hash lists both count as nothing to rebuild from.
        bool hasHashes = (correctHashes is { Count: > 0 }) || (incorrectHashes is { Count: > 0 });
        if (!hasHashes) return;

        // The await resumes on the captured context, so the following list changes and the
        // caller's ItemsSource assignments stay on the UI thread.
        try
        {
            (List<TestQuestion> correctQs, List<TestQuestion> incorrectQs) =
                await TestQuestionReconstructionService.Instance
                    .ReconstructQuestionsFromHashesAsync(data.CorrectlyAnsweredQuestionHashes, data.IncorrectlyAnsweredQuestionHashes, data.Subject)
                    .ConfigureAwait(true);

            // Correct questions are added before incorrect ones, so the combined list keeps that
            // order.
            data.QuestionResults.Clear();
            foreach (TestQuestion question in correctQs)
            {
                data.QuestionResults.Add(ToReviewResult(question, answeredCorrectly: true));
            }
            foreach (TestQuestion question in incorrectQs)
            {
                data.QuestionResults.Add(ToReviewResult(question, answeredCorrectly: false));
            }
        }
        catch (Exception)
        {
            // Reconstruction is best-effort: leave QuestionResults empty if it fails and let the card UI degrade.
        }
    }

    /// <summary>
    /// Synthesizes a <see cref="CompletedQuestionResult"/> for a reconstructed question
    /// whose full detail was lost when only hashes survived. Correct rows select the
    /// correct index; incorrect rows select none (-1, or -2 when the correct index is unknown).
    /// </summary>
    private static CompletedQuestionResult ToReviewResult(TestQuestion question, bool answeredCorrectly)
    {
        // With correct index 2, a correct row selects 2 and an incorrect row selects -1; with an
        // unknown correct index of -1, an incorrect row gets -2, so its selection never equals the
        // correct index.
        int correctIndex = question.GetCorrectAnswerIndex();
        int selectedIndex = answeredCorrectly
            ? correctIndex
            : (correctIndex == -1 ? -2 : -1);

        return new CompletedQuestionResult
        {
            QuestionId = question.TestQuestionID,
            QuestionText = question.QuestionText,
            Answers = question.Answers,
            CorrectAnswerIndex = correctIndex,
            SelectedAnswerIndex = selectedIndex,
            Explanation = question.Explanation,
            Difficulty = question.Difficulty,
        };
    }

    private static UIElement BuildAcademicCard(FullAfoqtResultLeg leg)
    {
        // A leg with no attempt gets a placeholder card instead of a SynopsisCard.
        if (leg.Attempt is null) return BuildMissingLegCard(leg.Subject);
        return new SynopsisCard
        {
            TestData = leg.Attempt,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
    }

    private static UIElement BuildSpecialDetailCard(FullAfoqtResultLeg leg)
    {
        if (leg.Attempt is null) return BuildMissingLegCard(leg.Subject);
        // Detail cards stretch across the lane, unlike the centred synopsis cards.
        return new SpecialTestCard
        {
            TestData = leg.Attempt,
            UseResultReviewLane = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(8, 4, 8, 4),
        };
    }

    private static Border BuildMissingLegCard(TestSubject subject)
    {
        // The heading comes from the run plan's component title for the subject, followed by a
        // fixed "not found" message.
        string title = FullAfoqtRunPlan.ComponentTitle(subject);
        return new Border
        {
            Background = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1A, 0x00, 0x00, 0x00)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(15),
            Padding = new Thickness(24, 20, 24, 24),
            Width = 420,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = $"{title}\n\nThis section was not found on this device.",
                FontFamily = new FontFamily("Times New Roman"),
                FontSize = 18,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            },
        };
    }

    // --- Tab handlers ---

    private void OnSynopsisPrimaryClick(object sender, RoutedEventArgs e)
    {
        // Returning to Synopsis keeps the last answer tab for the next Academics visit.
        _primary = PrimarySection.Synopsis;
        UpdateAllChrome();
    }

    private void OnAcademicsPrimaryClick(object sender, RoutedEventArgs e)
    {
        // Entering Academics always starts on the Correct list.
        _primary = PrimarySection.Academics;
        _answerSection = AnswerSection.Correct;
        UpdateAllChrome();
    }

    private void OnSpecialTestsPrimaryClick(object sender, RoutedEventArgs e)
    {
        _primary = PrimarySection.SpecialTests;
        UpdateAllChrome();
    }

    private void OnCorrectAnswerClick(object sender, RoutedEventArgs e)
    {
        // UpdateAllChrome rebinds the current subject's lanes before the list is shown.
        _answerSection = AnswerSection.Correct;
        UpdateAllChrome();
    }

    private void OnIncorrectAnswerClick(object sender, RoutedEventArgs e)
    {
        _answerSection = AnswerSection.Incorrect;
        UpdateAllChrome();
    }

    private void OnExplanationRequested(object? sender, CompletedQuestionResult question)
    {
        // Forward the selected question to the host shell, which navigates to its explanation.
        if (question is not null)
        {
            // A null question is ignored, so handlers always receive a row.
            NavigateToExplanationRequested?.Invoke(this, question);
        }
    }

    private void OnDoneClick(object sender, RoutedEventArgs e)
    {
        // The host decides what Done does; the view raises the event with no data.
        DoneRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// An event handler, so it is async void; any exception from the sheet is caught and dropped so
    /// it ends quietly.
    /// </summary>
    private async void OnReportNavClick(object sender, RoutedEventArgs e)
    {
        // Before Configure there is no snapshot, so the report button does nothing.
        if (_snapshot is null) return;
        try
        {
            await Feedback.ReportSheetPresenter.ShowFullAfoqtTestAsync(_snapshot, this.XamlRoot, _runSessionId);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The top-level tab currently shown; the default for a new run comes from
    /// ResolveDefaultPrimary.
    /// </summary>
    private enum PrimarySection
    {
        Synopsis,
        Academics,
        SpecialTests,
    }

    /// <summary>
    /// Which list of the selected Academic leg is shown; only used while on Academics.
    /// </summary>
    private enum AnswerSection
    {
        Correct,
        Incorrect,
    }
}
