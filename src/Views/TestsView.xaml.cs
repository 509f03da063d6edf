/*
 * Hosts the tests area as one user control. It builds and keeps an instance of each selection,
 * menu, runner, result and review screen, wires their events to handlers, and ResolveCurrentView
 * returns the instance that matches the route held in TestsViewModel. Most handlers follow the
 * same pattern: change the route on the view model, push data into the target view, then call
 * Bindings.Update and ApplyShellNavigationVisibility so the shown view and the shell's navigation
 * bar follow the route. A finished test is either passed to TryCompleteFullAfoqtComponent or saved
 * through StandardTestDataService and then shown on a result or review screen. SetMainViewModel
 * must be called before the navigation bar can be shown or hidden.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.ViewModels;
using UAVSimulatorView = AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.UAVSimulatorView;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class TestsView : UserControl
    {
        /// <summary>
        /// The simulator views stay null until the matching subject is picked in
        /// OnSecondaryOptionSelected, so ResolveCurrentView returns null for their routes before
        /// then.
        /// </summary>
        private UAVSimulatorView uavSimulatorView;
        private MTSSimulatorView mtsSimulatorView;
        private RCSSimulatorView rcsSimulatorView;
        /// <summary>
        /// Rebuilt each time an explanation is opened from the review. While it is null, the
        /// TestExplanation route falls back to the review view.
        /// </summary>
        private LessonReviewExplanationView explanationView;
        /// <summary>
        /// The review session used to number questions on explanation pages. It is set when a
        /// review opens after a saved run or from User Progress.
        /// </summary>
        private CompletedTestData activeTestReviewData;
        private readonly TestSelectionView testSelectionView = new TestSelectionView();
        private readonly SecondaryTestSelectionView secondaryTestSelectionView = new SecondaryTestSelectionView();
        private readonly TestInstructionView testInstructionView = new TestInstructionView();
        private readonly BCMenuView bcMenuView = new BCMenuView();
        private readonly BCResultView bcResultView = new BCResultView();
        private readonly TRMenuView trMenuView = new TRMenuView();
        private readonly TRResultView trResultView = new TRResultView();
        private readonly ICMenuView icMenuView = new ICMenuView();
        private readonly ICResultView icResultView = new ICResultView();
        private readonly StandardTestView standardTestView;
        private readonly TestReviewView testReviewView = new TestReviewView();
        private readonly BlockCountingTestView blockCountingTestView = new BlockCountingTestView();
        private readonly TableReadingTestView tableReadingTestView = new TableReadingTestView();
        private readonly InstrumentComprehensionTestView instrumentComprehensionTestView = new InstrumentComprehensionTestView();
        private readonly TestSelectionViewModel testSelectionViewModel = new TestSelectionViewModel();
        private readonly SecondaryTestSelectionViewModel secondaryTestSelectionViewModel = new SecondaryTestSelectionViewModel();
        /// <summary>
        /// Shared by the standard test view and by the save calls in the completion handlers, so
        /// runs and saves go through one service instance.
        /// </summary>
        private readonly StandardTestDataService standardTestDataService = new StandardTestDataService();
        /// <summary>
        /// Stays null until SetMainViewModel is called. While it is null,
        /// ApplyShellNavigationVisibility does nothing.
        /// </summary>
        private MainViewModel mainViewModel;
        /// <summary>
        /// Called when shell back from the test review should return to User Progress.
        /// </summary>
        private Action navigateBackFromUserProgress;

        /// <summary>
        /// Holds the current route and the selections. Changes to its CurrentRoute refresh the
        /// bindings and the shell bar through OnTestsViewModelPropertyChanged.
        /// </summary>
        public TestsViewModel ViewModel { get; } = new TestsViewModel();

        public TestsView()
        {
            // Built in the constructor rather than in a field initializer, because a C# field
            // initializer cannot refer to another instance field such as the data service.
            this.standardTestView = new StandardTestView(this.standardTestDataService);

            this.InitializeComponent();

            // The primary grid gets its options once here. RefreshTestSelectionLocks assigns them
            // again after an entitlement change.
            this.testSelectionView.TestCellOptions = this.testSelectionViewModel.TestCellOptions;
            this.testSelectionView.TestCellClicked += this.OnPrimaryTestSelected;
            this.secondaryTestSelectionView.NavigateBackRequested += this.OnSecondaryBackRequested;
            this.secondaryTestSelectionView.OptionSelected += this.OnSecondaryOptionSelected;
            this.testInstructionView.NavigateBackRequested += this.OnInstructionBackRequested;
            this.testInstructionView.NavigateToStandardTestRequested += this.OnStartStandardTestRequested;
            this.bcMenuView.NavigateBackRequested += this.OnBCMenuBackRequested;
            this.bcMenuView.StartGameRequested += this.OnBCMenuStartGameRequested;
            this.bcResultView.DoneRequested += this.OnBCResultDone;
            this.trMenuView.NavigateBackRequested += this.OnTRMenuBackRequested;
            this.trMenuView.StartGameRequested += this.OnTRMenuStartGameRequested;
            this.trResultView.DoneRequested += this.OnTRResultDone;
            this.icMenuView.NavigateBackRequested += this.OnICMenuBackRequested;
            this.icMenuView.StartGameRequested += this.OnICMenuStartGameRequested;
            this.icResultView.DoneRequested += this.OnICResultDone;
            this.standardTestView.NavigateBackRequested += this.OnStandardTestBackRequested;
            this.standardTestView.NavigateToTestReviewRequested += this.OnNavigateToTestReviewRequested;
            // All three special runners share the same back and completion handlers, which then
            // branch on the type of the sender.
            this.blockCountingTestView.NavigateBackRequested += this.OnSpecialTestBackRequested;
            this.blockCountingTestView.TestCompleted += this.OnSpecialTestCompleted;
            this.tableReadingTestView.NavigateBackRequested += this.OnSpecialTestBackRequested;
            this.tableReadingTestView.TestCompleted += this.OnSpecialTestCompleted;
            this.instrumentComprehensionTestView.NavigateBackRequested += this.OnSpecialTestBackRequested;
            this.instrumentComprehensionTestView.TestCompleted += this.OnSpecialTestCompleted;
            this.testReviewView.NavigateBackRequested += this.OnTestReviewBackRequested;
            this.testReviewView.NavigateToExplanationRequested += this.OnNavigateToExplanationFromTestReview;
            this.ViewModel.PropertyChanged += this.OnTestsViewModelPropertyChanged;
            this.InitializeFullRuns();
            // Subscribes to a singleton service. OnUnloaded removes this handler so the service
            // stops calling into the control after it unloads.
            EntitlementService.Instance.EntitlementChanged += OnEntitlementChanged;
            this.Unloaded += this.OnUnloaded;
        }

        /// <summary>
        /// Stores the shell and at once brings the navigation bar in line with the current route.
        /// </summary>
        public void SetMainViewModel(MainViewModel shellViewModel)
        {
            this.mainViewModel = shellViewModel;
            this.ApplyShellNavigationVisibility();
        }

        /// <summary>
        /// Leaves any full runs and stops every runner before the route resets, so no timer or
        /// simulator from the last session keeps going. It also clears the User Progress callback
        /// so that back from a later review returns to selection.
        /// </summary>
        public void ResetToSelection()
        {
            this.LeaveActiveFullRuns();
            this.StopAllTestRunners();
            this.navigateBackFromUserProgress = null;
            this.ViewModel.ResetToSelection();
            // Refreshes the compiled x:Bind bindings so the content shows the view for the reset
            // route.
            this.Bindings.Update();
            this.ApplyShellNavigationVisibility();
        }

        /// <summary>
        /// Opens the standard Test Review screen for a completed session from User Progress badge detail.
        /// Shell back from review returns to User Progress via <paramref name="onBack"/>.
        /// </summary>
        public void NavigateToTestReviewFromUserProgress(CompletedTestData completedTestData, string reviewTitle, Action onBack)
        {
            // OnTestReviewBackRequested checks this callback first, and when it is set it replaces
            // the normal back navigation.
            this.navigateBackFromUserProgress = onBack;
            // Needed so explanations opened from this review number their questions against this
            // session.
            this.SetActiveTestReviewData(completedTestData);
            this.ViewModel.NavigateToReview(completedTestData);
            this.testReviewView.LoadTestResult(completedTestData);
            this.Bindings.Update();
            this.ApplyShellNavigationVisibility();
        }

        /// <summary>
        /// Maps a route to one of the held view instances. The selection route and any route not
        /// listed fall through to testSelectionView. The full-run routes are passed to
        /// ResolveFullRunView, and the special-test route picks a runner by the selected subject.
        /// </summary>
        public object ResolveCurrentView(TestsRoute route)
        {
            return route switch
            {
                TestsRoute.SecondaryTestSelection => this.secondaryTestSelectionView,
                TestsRoute.TestInstruction => this.testInstructionView,
                TestsRoute.BCMenu => this.bcMenuView,
                TestsRoute.BCResult => this.bcResultView,
                TestsRoute.TRMenu => this.trMenuView,
                TestsRoute.TRResult => this.trResultView,
                TestsRoute.ICMenu => this.icMenuView,
                TestsRoute.ICResult => this.icResultView,
                TestsRoute.UAVMenu => this.uavSimulatorView,
                TestsRoute.MTSMenu => this.mtsSimulatorView,
                TestsRoute.RCSMenu => this.rcsSimulatorView,
                TestsRoute.StandardTest => this.standardTestView,
                TestsRoute.SpecialTest => this.ResolveSpecialTestView(),
                TestsRoute.TestReview => this.testReviewView,
                TestsRoute.TestExplanation => this.explanationView ?? (object)this.testReviewView,
                TestsRoute.FullAFOQTInstruction or TestsRoute.FullAFOQTTransition or TestsRoute.FullAFOQTResult
                    or TestsRoute.FullTBASInstruction or TestsRoute.FullTBASTransition or TestsRoute.FullTBASResult
                    => this.ResolveFullRunView(route),
                _ => this.testSelectionView
            };
        }

        /// <summary>
        /// Only route changes trigger a refresh here. Changes to any other property of the view
        /// model are ignored.
        /// </summary>
        private void OnTestsViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TestsViewModel.CurrentRoute))
            {
                this.Bindings.Update();
                this.ApplyShellNavigationVisibility();
            }
        }

        /// <summary>
        /// Also removes itself from Unloaded, so this cleanup runs once.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            EntitlementService.Instance.EntitlementChanged -= OnEntitlementChanged;
            this.Unloaded -= this.OnUnloaded;
        }

        /// <summary>
        /// When the control has a DispatcherQueue, the refresh is queued onto it. The TryEnqueue
        /// result is discarded, so a failed enqueue skips the refresh. Without a queue, the refresh
        /// runs on the calling thread.
        /// </summary>
        private void OnEntitlementChanged()
        {
            if (DispatcherQueue != null)
            {
                _ = DispatcherQueue.TryEnqueue(new DispatcherQueueHandler(RefreshTestSelectionLocks));
                return;
            }

            RefreshTestSelectionLocks();
        }

        /// <summary>
        /// Recomputes the lock state and assigns the options to the grid again. If the secondary
        /// list is on screen, it is rebuilt for the stored primary index so its options show the
        /// new locks in place.
        /// </summary>
        private void RefreshTestSelectionLocks()
        {
            this.testSelectionViewModel.RefreshLockState();
            this.testSelectionView.TestCellOptions = this.testSelectionViewModel.TestCellOptions;
            if (this.ViewModel.CurrentRoute == TestsRoute.SecondaryTestSelection)
            {
                // SelectedPrimaryTestIndex is nullable. With no primary selection, the secondary
                // list is left unchanged.
                if (this.ViewModel.SelectedPrimaryTestIndex is int primaryIndex)
                {
                    this.ApplySecondaryOptions(primaryIndex);
                }
            }

            this.Bindings.Update();
        }

        /// <summary>
        /// The view model picks the next route from the index. This handler then fills in the view
        /// for that route: the secondary list, or the subject on the instruction view. Any other
        /// route only gets a bindings refresh.
        /// </summary>
        private void OnPrimaryTestSelected(object sender, int selectedIndex)
        {
            this.ViewModel.SelectPrimaryTest(selectedIndex);
            if (this.ViewModel.CurrentRoute == TestsRoute.SecondaryTestSelection)
            {
                this.ApplySecondaryOptions(selectedIndex);
            }
            else if (this.ViewModel.CurrentRoute == TestsRoute.TestInstruction)
            {
                if (this.ViewModel.SelectedSubject is TestSubject selectedSubject)
                {
                    this.testInstructionView.SetSubject(selectedSubject);
                }
            }

            this.Bindings.Update();
        }

        /// <summary>
        /// Takes the title from the primary cell at the same index. ElementAtOrDefault yields null
        /// for an out-of-range index, so the title falls back to "Test". For example, a cell titled
        /// "Sample" gives "Sample Test Selection", and a missing cell gives "Test Test Selection".
        /// </summary>
        private void ApplySecondaryOptions(int selectedIndex)
        {
            var options = this.secondaryTestSelectionViewModel.GetOptionsForPrimaryIndex(selectedIndex);
            var selectedTitle = this.testSelectionViewModel.TestCellOptions.ElementAtOrDefault(selectedIndex)?.Title ?? "Test";
            this.secondaryTestSelectionView.SetOptions($"{selectedTitle} Test Selection", options);
        }

        /// <summary>
        /// The full-run check comes first. When TryLeaveFullAfoqtRun returns true, it has handled
        /// the back step and the normal navigation is skipped.
        /// </summary>
        private void OnInstructionBackRequested(object sender, System.EventArgs e)
        {
            if (this.TryLeaveFullAfoqtRun())
            {
                return;
            }

            this.ViewModel.NavigateBackFromInstruction();
            this.Bindings.Update();
            this.ApplyShellNavigationVisibility();
        }

        private void OnBCMenuBackRequested(object sender, System.EventArgs e)
        {
            this.ViewModel.NavigateBackFromBCMenu();
            this.Bindings.Update();
            this.ApplyShellNavigationVisibility();
        }

        /// <summary>
        /// The route switch and bindings refresh happen before StartTest, so the game view is the
        /// one displayed when the runner begins.
        /// </summary>
        private void OnBCMenuStartGameRequested(object sender, BCMenuStartArgs args)
        {
            this.ViewModel.NavigateFromBCMenuToGame();
            this.Bindings.Update();
            this.blockCountingTestView.StartTest(
                args.QuestionCount,
                args.TimeLimitSeconds,
                args.ShowCorrectAnswer);
        }

        private void OnSecondaryBackRequested(object sender, System.EventArgs e)
        {
            this.ViewModel.NavigateBackFromSecondary();
            this.Bindings.Update();
        }

        /// <summary>
        /// For UAV, MTS and RCS, any previous simulator is stopped and a new one is created with a
        /// back callback, so each selection starts a fresh simulator. The listed subjects skip
        /// SetSubject on the instruction view. Every other subject gets its subject set before the
        /// bindings refresh.
        /// </summary>
        private void OnSecondaryOptionSelected(object sender, TestSubject subject)
        {
            if (subject == TestSubject.UAV)
            {
                this.uavSimulatorView?.Stop();
                // The callback has no event source, so the back handler receives a null sender and
                // empty arguments.
                this.uavSimulatorView = new UAVSimulatorView(() => this.OnUAVMenuBackRequested(null, EventArgs.Empty));
            }
            else if (subject == TestSubject.MTS)
            {
                this.mtsSimulatorView?.Stop();
                this.mtsSimulatorView = new MTSSimulatorView(() => this.OnMTSMenuBackRequested(null, EventArgs.Empty));
            }
            else if (subject == TestSubject.RCS)
            {
                this.rcsSimulatorView?.Stop();
                this.rcsSimulatorView = new RCSSimulatorView(() => this.OnRCSMenuBackRequested(null, EventArgs.Empty));
            }

            this.ViewModel.SelectSecondaryTest(subject);
            if (subject != TestSubject.TableReading
                && subject != TestSubject.InstrumentComprehension
                && subject != TestSubject.UAV
                && subject != TestSubject.MTS
                && subject != TestSubject.RCS)
            {
                this.testInstructionView.SetSubject(subject);
            }

            this.Bindings.Update();
        }

        private void OnMTSMenuBackRequested(object sender, System.EventArgs e)
        {
            this.ViewModel.NavigateBackFromMTSMenu();
            this.Bindings.Update();
            this.ApplyShellNavigationVisibility();
        }


        private void OnUAVMenuBackRequested(object sender, System.EventArgs e)
        {
            this.ViewModel.NavigateBackFromUAVMenu();
            this.Bindings.Update();
            this.ApplyShellNavigationVisibility();
        }

        private void OnRCSMenuBackRequested(object sender, System.EventArgs e)
        {
            this.ViewModel.NavigateBackFromRCSMenu();
            this.Bindings.Update();
            this.ApplyShellNavigationVisibility();
        }

        /// <summary>
        /// Standard question tests go to StandardTestView. Other subjects go on only if
        /// IsImplementedSpecialTest accepts them, and then the special-test route is set. The
        /// switch starts only BlockCounting and TableReading, passing the configured question
        /// count, a time limit converted from minutes to seconds, and true for showing the correct
        /// answer.
        /// </summary>
        private async void OnStartStandardTestRequested(object sender, TestSubject subject)
        {
            var config = TestConfiguration.Get(subject);

            if (config.IsStandardQuestionTest)
            {
                this.ViewModel.NavigateToStandardTest();
                this.Bindings.Update();

                // Yielding on the UI thread lets the route change and the bindings update be
                // processed before the standard test starts loading.
                await System.Threading.Tasks.Task.Yield();
                await this.standardTestView.StartTestAsync(subject);
                return;
            }

            if (!IsImplementedSpecialTest(subject))
            {
                return;
            }

            this.ViewModel.NavigateToSpecialTest();
            this.Bindings.Update();

            switch (subject)
            {
                case TestSubject.BlockCounting:
                    // Minutes become seconds here. For example, a 15-minute limit is passed as
                    // 900.
                    this.blockCountingTestView.StartTest(
                        config.QuestionCount,
                        config.TimeLimitMinutes * 60,
                        true);
                    break;

                case TestSubject.TableReading:
                    this.tableReadingTestView.StartTest(
                        config.QuestionCount,
                        config.TimeLimitMinutes * 60,
                        true);
                    break;
            }
        }

        private void OnStandardTestBackRequested(object sender, System.EventArgs e)
        {
            // The standard test is stopped before any navigation decision, so it stops whether or
            // not a full run takes over the back step.
            this.standardTestView.StopCurrentTest();
            if (this.TryLeaveFullAfoqtRun())
            {
                return;
            }

            this.ViewModel.NavigateBackFromStandard();
            this.Bindings.Update();
        }

        /// <summary>
        /// Clears the User Progress callback, since this review follows a fresh run. A full-run
        /// component is handed to TryCompleteFullAfoqtComponent and is neither saved nor reviewed
        /// here. Otherwise the save is awaited before the review opens, and the task from the sync
        /// record call is not awaited.
        /// </summary>
        private async void OnNavigateToTestReviewRequested(object sender, CompletedTestData completedTestData)
        {
            this.navigateBackFromUserProgress = null;
            if (this.TryCompleteFullAfoqtComponent(completedTestData))
            {
                return;
            }

            await this.standardTestDataService.SaveTestResultAsync(completedTestData);
            ProgressSyncManager.Instance.RecordAcademicTestSavedAsync();

            // Assigned directly, with the same effect as SetActiveTestReviewData.
            this.activeTestReviewData = completedTestData;
            this.ViewModel.NavigateToReview(completedTestData);
            this.testReviewView.LoadTestResult(completedTestData);
            this.Bindings.Update();
        }

        /// <summary>
        /// Sets the active test review data for question number resolution.
        /// </summary>
        private void SetActiveTestReviewData(CompletedTestData completedTestData)
        {
            this.activeTestReviewData = completedTestData;
        }

        /// <summary>
        /// Resolves the question number for a given question result within the active test review data.
        /// Returns 1-based index of the question within the test session, or 0 if not found.
        /// </summary>
        private static int ResolveQuestionNumber(CompletedTestData testData, CompletedQuestionResult questionResult)
        {
            // A null session, a null question list or a null question yields 0.
            if (testData?.QuestionResults == null || questionResult == null)
            {
                return 0;
            }

            // Matches on QuestionId ignoring case, and the first match wins for duplicate ids. For
            // example, a match at index 2 returns question number 3.
            var index = testData.QuestionResults.FindIndex(result =>
                string.Equals(result.QuestionId, questionResult.QuestionId, StringComparison.OrdinalIgnoreCase));

            return index >= 0 ? index + 1 : 0;
        }

        private void OnSpecialTestBackRequested(object sender, System.EventArgs e)
        {
            // All three special runners are stopped whatever the sender, before the full-run check
            // and the back route are chosen.
            this.StopSpecialTestRunners();
            if (this.TryLeaveFullAfoqtRun())
            {
                return;
            }

            if (sender is BlockCountingTestView)
            {
                this.ViewModel.NavigateBackFromBCGameToBCMenu();
            }
            else if (sender is TableReadingTestView)
            {
                this.ViewModel.NavigateBackFromTRGameToTRMenu();
            }
            else if (sender is InstrumentComprehensionTestView)
            {
                this.ViewModel.NavigateBackFromICGameToICMenu();
            }
            else
            {
                // A sender that is none of the three runner types uses the generic back from the
                // special test.
                this.ViewModel.NavigateBackFromSpecialTest();
            }

            this.Bindings.Update();
        }

        /// <summary>
        /// Stops the runners and clears the User Progress callback before deciding where the result
        /// goes. Full-run components are handed off without saving. Otherwise the result is saved,
        /// and the task from the sync record call is not awaited, before the result screen opens.
        /// </summary>
        private async void OnSpecialTestCompleted(object sender, CompletedTestData completedTestData)
        {
            this.StopSpecialTestRunners();
            this.navigateBackFromUserProgress = null;
            if (this.TryCompleteFullAfoqtComponent(completedTestData))
            {
                return;
            }

            await this.standardTestDataService.SaveTestResultAsync(completedTestData);
            ProgressSyncManager.Instance.RecordAcademicTestSavedAsync();

            // Each runner type has its own result screen. LoadResult runs before the route change,
            // so the screen holds the data when it is shown.
            if (sender is BlockCountingTestView)
            {
                this.bcResultView.LoadResult(completedTestData);
                this.ViewModel.NavigateToBCResult(completedTestData);
            }
            else if (sender is TableReadingTestView)
            {
                this.trResultView.LoadResult(completedTestData);
                this.ViewModel.NavigateToTRResult(completedTestData);
            }
            else if (sender is InstrumentComprehensionTestView)
            {
                this.icResultView.LoadResult(completedTestData);
                this.ViewModel.NavigateToICResult(completedTestData);
            }
            else
            {
                // A sender of any other type goes to the generic review screen and becomes the
                // active review session.
                this.SetActiveTestReviewData(completedTestData);
                this.ViewModel.NavigateToReview(completedTestData);
                this.testReviewView.LoadTestResult(completedTestData);
            }

            this.Bindings.Update();
        }

        private void OnBCResultDone(object sender, System.EventArgs e)
        {
            this.ViewModel.NavigateBackFromBCResultToBCMenu();
            this.Bindings.Update();
        }

        private void OnTRMenuBackRequested(object sender, System.EventArgs e)
        {
            this.ViewModel.NavigateBackFromTRMenu();
            this.Bindings.Update();
            this.ApplyShellNavigationVisibility();
        }

        private void OnTRMenuStartGameRequested(object sender, TRMenuStartArgs args)
        {
            this.ViewModel.NavigateFromTRMenuToGame();
            this.Bindings.Update();
            this.tableReadingTestView.StartTest(
                args.QuestionCount,
                args.TimeLimitSeconds,
                args.ShowCorrectAnswer);
        }

        private void OnTRResultDone(object sender, System.EventArgs e)
        {
            this.ViewModel.NavigateBackFromTRResultToTRMenu();
            this.Bindings.Update();
        }

        private void OnICMenuBackRequested(object sender, System.EventArgs e)
        {
            this.ViewModel.NavigateBackFromICMenu();
            this.Bindings.Update();
            this.ApplyShellNavigationVisibility();
        }

        private void OnICMenuStartGameRequested(object sender, ICMenuStartArgs args)
        {
            this.ViewModel.NavigateFromICMenuToGame();
            this.Bindings.Update();
            this.instrumentComprehensionTestView.StartTest(args.QuestionCount);
        }

        private void OnICResultDone(object sender, System.EventArgs e)
        {
            this.ViewModel.NavigateBackFromICResultToICMenu();
            this.Bindings.Update();
        }

        private void OnTestReviewBackRequested(object sender, System.EventArgs e)
        {
            // Used once: the callback is cleared before it is invoked, so a later back from a
            // review opened another way does not reuse it.
            if (this.navigateBackFromUserProgress is { } backFromUserProgress)
            {
                this.navigateBackFromUserProgress = null;
                backFromUserProgress();
                return;
            }

            this.ViewModel.NavigateBackFromReviewToSelection();
            this.Bindings.Update();
            this.ApplyShellNavigationVisibility();
        }

        private void OnNavigateToExplanationFromTestReview(object sender, CompletedQuestionResult questionResult)
        {
            // A null question opens nothing.
            if (questionResult == null)
            {
                return;
            }

            // A new explanation view is created for each call. Its back callback leaves the
            // explanation route and updates the bindings and the shell bar again.
            explanationView = LessonReviewExplanationView.CreateExplanationViewWithContext("TestReviewView", () =>
            {
                this.ViewModel.NavigateBackFromTestExplanation();
                this.Bindings.Update();
                this.ApplyShellNavigationVisibility();
            });

            int questionNumber = ResolveQuestionNumber(this.activeTestReviewData, questionResult);
            // With no active review session, the question number and the total are both 0 and the
            // subject defaults to MathKnowledge.
            var totalQuestionsInTest = activeTestReviewData?.QuestionResults.Count ?? 0;
            var testSubject = activeTestReviewData?.Subject ?? TestSubject.MathKnowledge;

            explanationView.SetTestQuestionExplanationData(
                questionResult,
                testSubject,
                questionNumber,
                totalQuestionsInTest);

            this.ViewModel.NavigateToTestExplanation(TestsRoute.TestReview);
            this.Bindings.Update();
            this.ApplyShellNavigationVisibility();
        }

        /// <summary>
        /// Does nothing until a shell is set. Otherwise it hides the bar on routes the view model
        /// flags and shows it on every other route.
        /// </summary>
        private void ApplyShellNavigationVisibility()
        {
            if (this.mainViewModel == null)
            {
                return;
            }

            if (this.ViewModel.IsNavigationHiddenForCurrentRoute)
            {
                this.mainViewModel.HideNavigationBar();
                return;
            }

            this.mainViewModel.ShowNavigationBar();
        }

        /// <summary>
        /// Picks a runner from the selected subject. With no subject, or any other subject, it
        /// falls back to the instruction view.
        /// </summary>
        private object ResolveSpecialTestView()
        {
            if (this.ViewModel.SelectedSubject is TestSubject subject)
            {
                switch (subject)
                {
                    case TestSubject.BlockCounting:
                        return this.blockCountingTestView;

                    case TestSubject.TableReading:
                        return this.tableReadingTestView;

                    case TestSubject.InstrumentComprehension:
                        return this.instrumentComprehensionTestView;
                }
            }

            return this.testInstructionView;
        }

        /// <summary>
        /// Only these three subjects let OnStartStandardTestRequested move to the special-test
        /// route.
        /// </summary>
        private static bool IsImplementedSpecialTest(TestSubject subject)
        {
            switch (subject)
            {
                case TestSubject.BlockCounting:
                case TestSubject.TableReading:
                case TestSubject.InstrumentComprehension:
                    return true;
                default:
                    return false;
            }
        }

        private void StopSpecialTestRunners()
        {
            // Each runner is told to stop, whether or not it is the active one.
            this.blockCountingTestView.StopTest();
            this.tableReadingTestView.StopTest();
            this.instrumentComprehensionTestView.StopTest();
        }

        /// <summary>
        /// Stops the standard test, the special runners, and then each simulator that exists.
        /// Simulators that were never created are skipped through the null checks.
        /// </summary>
        private void StopAllTestRunners()
        {
            this.standardTestView.StopCurrentTest();
            this.StopSpecialTestRunners();
            this.uavSimulatorView?.Stop();
            this.mtsSimulatorView?.Stop();
            this.rcsSimulatorView?.Stop();
        }
    }
}
