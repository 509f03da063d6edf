/*
 * Routes the Tests tab through Full AFOQT and Full TBAS runs, using six views it owns plus the
 * partial class's test and simulator views. A Full AFOQT entry passes the access gate and the
 * scope dialog, starts a run record, then opens each component with a reserved attempt; a finished
 * component is saved at its slot, and the run context's checkpoint shows the transition view,
 * whose Continue starts the next component or loads the results. Full TBAS follows the same path
 * one leg at a time through TbasRunHost, and its checkpoint and save-failure handlers run through
 * the dispatcher queue. Two entry guards prevent double starts: TryBeginEntry/EndEntry on the
 * AFOQT context and an interlocked flag for TBAS. InitializeFullRuns must run before any of this
 * so the events are hooked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.TBASRun;
using AFOQTTBASPrep.ViewModels;
using Microsoft.UI.Xaml.Controls;
using UAVSimulatorView = AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.UAVSimulatorView;

namespace AFOQTTBASPrep.Views
{
    /// <summary>
    /// The Full AFOQT and Full TBAS runs on the Tests tab: scope, pre-test screen, each component or leg in turn,
    /// the checkpoint screen between them, leave, resume and the results screen.
    /// </summary>
    public sealed partial class TestsView
    {
        /// <summary>
        /// Created once and reused for every run; Configure and ResetPresentation set them up again
        /// on each entry.
        /// </summary>
        private readonly FullAFOQTInstructionView fullAfoqtInstructionView = new FullAFOQTInstructionView();
        private readonly FullAFOQTTransitionView fullAfoqtTransitionView = new FullAFOQTTransitionView();
        private readonly FullAFOQTResultView fullAfoqtResultView = new FullAFOQTResultView();
        private readonly FullTBASInstructionView fullTbasInstructionView = new FullTBASInstructionView();
        private readonly FullTBASTransitionView fullTbasTransitionView = new FullTBASTransitionView();
        private readonly FullTBASResultView fullTbasResultView = new FullTBASResultView();

        /// <summary>The preset picked in the scope dialog, started by the pre-test screen's Continue.</summary>
        private string pendingFullAfoqtPreset = "all";
        /// <summary>
        /// Set only by the checkpoint handler; transition Continue resets the tab while this is
        /// null.
        /// </summary>
        private FullAfoqtCheckpointState lastFullAfoqtCheckpoint;
        private FullTbasCheckpointState lastFullTbasCheckpoint;
        /// <summary>
        /// The record captured at the TBAS terminal checkpoint; transition Continue reads it once
        /// and then clears it.
        /// </summary>
        private TbasRunRecord fullTbasResultRecord;
        /// <summary>Where Done on a Full results screen goes when it was opened from User Progress.</summary>
        private Action fullResultBackToUserProgress;
        /// <summary>
        /// 0 when idle and 1 while a Full TBAS start is being handled; it is changed only through
        /// Interlocked calls.
        /// </summary>
        private int fullTbasEntryInFlight;

        public bool IsFullAfoqtEntryInFlight => FullAfoqtRunContext.IsEntryInFlight;

        public bool IsFullTbasEntryInFlight => fullTbasEntryInFlight != 0;

        /// <summary>
        /// Subscribes to static run-context events and adds lambdas that cannot be removed later,
        /// so calling this more than once would make every handler run more than once.
        /// </summary>
        private void InitializeFullRuns()
        {
            this.ViewModel.FullAfoqtScopeRequested += this.OnFullAfoqtScopeRequested;
            this.ViewModel.PropertyChanged += this.OnFullRunRouteChanged;
            FullAfoqtRunContext.CheckpointReached += this.OnFullAfoqtCheckpointReached;
            FullTbasRunContext.CheckpointReached += this.OnFullTbasCheckpointReached;
            FullTbasRunContext.LegSaveFailed += this.OnFullTbasLegSaveFailed;
            this.fullAfoqtInstructionView.ContinueRequested += this.OnFullAfoqtInstructionContinue;
            this.fullAfoqtInstructionView.NavigateBackRequested += (_, _) => this.ResetToSelection();
            this.fullAfoqtTransitionView.ContinueRequested += this.OnFullAfoqtTransitionContinue;
            this.fullAfoqtResultView.DoneRequested += (_, _) => this.OnFullResultDone();
            this.fullAfoqtResultView.NavigateToExplanationRequested += this.OnFullAfoqtExplanationRequested;
            this.fullTbasInstructionView.StartTestRequested += this.OnFullTbasStartRequested;
            this.fullTbasInstructionView.NavigateBackRequested += (_, _) => this.ShowRoute(this.ViewModel.NavigateBackFromInstruction);
            this.fullTbasTransitionView.ContinueRequested += this.OnFullTbasTransitionContinue;
            this.fullTbasResultView.DoneRequested += (_, _) => this.OnFullResultDone();
        }

        /// <summary>
        /// Any route not listed, including FullTBASResult, falls to the TBAS result view, so a new
        /// full-run route needs its own arm here.
        /// </summary>
        private object ResolveFullRunView(TestsRoute route) => route switch
        {
            TestsRoute.FullAFOQTInstruction => this.fullAfoqtInstructionView,
            TestsRoute.FullAFOQTTransition => this.fullAfoqtTransitionView,
            TestsRoute.FullAFOQTResult => this.fullAfoqtResultView,
            TestsRoute.FullTBASInstruction => this.fullTbasInstructionView,
            TestsRoute.FullTBASTransition => this.fullTbasTransitionView,
            _ => this.fullTbasResultView,
        };

        private void OnFullRunRouteChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the switch to the TBAS start screen triggers a refresh; every other property
            // change is ignored.
            if (e.PropertyName != nameof(TestsViewModel.CurrentRoute)
                || this.ViewModel.CurrentRoute != TestsRoute.FullTBASInstruction)
            {
                return;
            }

            // The start shows only while the server's switch allows it; the switch is asked again on entry.
            this.fullTbasInstructionView.ResetPresentation(TbasRunHost.StartVisible);
            // Not awaited; the screen first shows the cached switch, and the refresh corrects it
            // later.
            _ = this.RefreshFullTbasStartAsync();
        }

        private async Task RefreshFullTbasStartAsync()
        {
            // A failed refresh leaves the screen as the cached switch set it.
            try { await TbasRunHost.Sender.RefreshConfigAsync(); }
            catch (Exception) { return; }
            // The route may have changed, or a start may have begun, while the refresh ran;
            // without this check a late refresh could reset a screen that is no longer current or
            // is in use.
            if (this.ViewModel.CurrentRoute == TestsRoute.FullTBASInstruction && fullTbasEntryInFlight == 0)
            {
                this.fullTbasInstructionView.ResetPresentation(TbasRunHost.StartVisible);
            }
        }

        /// <summary>Full runs need a signed-in email account with full access; a refusal goes to the locked-content flow.</summary>
        private static bool FullRunAllowed()
        {
            if (TbasRunHost.CheckAtTap() == TbasRunHost.GateResult.Allowed)
            {
                return true;
            }

            EntitlementService.Instance.RouteLockedContentAttempt();
            return false;
        }

        /// <summary>
        /// Order matters: the view model changes route first, then the compiled bindings are
        /// pushed, then shell navigation visibility is applied to the new route.
        /// </summary>
        private void ShowRoute(Action navigate)
        {
            navigate();
            this.Bindings.Update();
            this.ApplyShellNavigationVisibility();
        }

        // ---------------- Full AFOQT ----------------

        private async void OnFullAfoqtScopeRequested(object sender, EventArgs e)
        {
            // False while another entry is in progress; the finally block always releases the
            // entry, even on early returns.
            if (!FullAfoqtRunContext.TryBeginEntry())
            {
                return;
            }

            try
            {
                if (!FullRunAllowed())
                {
                    return;
                }

                // Null means the dialog was cancelled, and the tab stays where it was.
                var preset = await FullAfoqtScopeDialog.ShowAsync(this.XamlRoot);
                if (preset is null)
                {
                    return;
                }

                // Kept until the pre-test screen's Continue, which starts the run with it.
                this.pendingFullAfoqtPreset = preset;
                this.fullAfoqtInstructionView.Configure(preset);
                this.ShowRoute(this.ViewModel.NavigateToFullAfoqtInstruction);
            }
            finally
            {
                FullAfoqtRunContext.EndEntry();
            }
        }

        private void OnFullAfoqtInstructionContinue(object sender, EventArgs e)
        {
            if (!FullAfoqtRunContext.TryBeginEntry())
            {
                return;
            }

            try
            {
                // The gate is checked again here because time passes between the scope dialog and
                // Continue.
                if (!FullRunAllowed())
                {
                    return;
                }

                var owner = FullAfoqtRunDataService.Instance.SignedInOwner;
                var record = FullAfoqtRunDataService.Instance.StartRun(owner, this.pendingFullAfoqtPreset);
                // A failed start leaves the player on the pre-test screen with no run begun.
                if (record is null)
                {
                    return;
                }

                // The context must hold the run before the first component is reserved, since
                // reservation reads OwnerUid and RunSessionId from it.
                FullAfoqtRunContext.Begin(record.PresetId, record.RunId, owner);
                this.StartFullAfoqtComponent(0);
            }
            finally
            {
                FullAfoqtRunContext.EndEntry();
            }
        }

        /// <summary>Reserves the component's attempt, then opens it: standard subjects through their instruction
        /// screen, special tests straight into the test with the run's locked settings.</summary>
        private void StartFullAfoqtComponent(int index)
        {
            // An index outside the run's plan opens nothing.
            if (FullAfoqtRunContext.SubjectAt(index) is not TestSubject subject)
            {
                return;
            }

            var attemptId = FullAfoqtRunDataService.Instance.ReserveAttempt(
                FullAfoqtRunContext.OwnerUid, FullAfoqtRunContext.RunSessionId, index);
            // If no attempt can be reserved the run cannot record this component, so the tab goes
            // back to selection.
            if (attemptId is not Guid reserved)
            {
                this.ResetToSelection();
                return;
            }

            // The reserved id is stored on the context before the run is marked live, so the
            // completion save can find it through AttemptIdFor.
            FullAfoqtRunContext.SetComponent(index, reserved);
            FullAfoqtRunDataService.Instance.MarkRunLive(FullAfoqtRunContext.OwnerUid, FullAfoqtRunContext.RunSessionId);
            this.ViewModel.NavigateToFullAfoqtComponent(subject);
            // Standard subjects stop at their instruction screen; the shell refresh is done inline
            // because navigation has already happened above.
            if (!FullAfoqtRunPlan.IsSpecialTest(subject))
            {
                this.testInstructionView.SetSubject(subject);
                this.Bindings.Update();
                this.ApplyShellNavigationVisibility();
                return;
            }

            // Special tests take their question count, time limit and answer display from the
            // run's locks, not from their menus.
            var locks = FullAfoqtSpecialTestLocks.Resolve(subject);
            this.ShowRoute(this.ViewModel.NavigateToSpecialTest);
            // Set after the test view is shown; LeaveActiveFullRuns passes this flag to Leave.
            FullAfoqtRunContext.MarkCurrentLegPlayStarted();
            switch (subject)
            {
                case TestSubject.BlockCounting:
                    this.blockCountingTestView.StartTest(locks.QuestionCount, locks.TimeLimitSeconds, locks.ShowCorrectAnswer);
                    break;
                case TestSubject.TableReading:
                    this.tableReadingTestView.StartTest(locks.QuestionCount, locks.TimeLimitSeconds, locks.ShowCorrectAnswer);
                    break;
                case TestSubject.InstrumentComprehension:
                    this.instrumentComprehensionTestView.StartTest(locks.QuestionCount);
                    break;
            }
        }

        /// <summary>A finished component inside a run is saved at its slot instead of the history; the checkpoint
        /// follows. False outside a run.</summary>
        private bool TryCompleteFullAfoqtComponent(CompletedTestData completedTestData)
        {
            if (!FullAfoqtRunContext.IsActive || FullAfoqtRunContext.CurrentSubject is not TestSubject subject)
            {
                return false;
            }

            var index = FullAfoqtRunContext.CurrentIndex;
            var attemptId = FullAfoqtRunContext.AttemptIdFor(index);
            // The result takes the reserved attempt id, so the saved row matches the reservation
            // made when the component started.
            completedTestData.TestUUID = attemptId;
            bool saved;
            try
            {
                saved = FullAfoqtRunDataService.Instance.SaveLeg(
                    FullAfoqtRunContext.OwnerUid, FullAfoqtRunContext.RunSessionId, index, attemptId, completedTestData);
            }
            catch (Exception)
            {
                saved = false;
            }

            if (!saved)
            {
                // A component that could not be made durable ends the run as it was last saved.
                this.ResetToSelection();
                // True even on failure: the completion belongs to the run and is not saved as a
                // normal history entry.
                return true;
            }

            FullAfoqtRunContext.NotifyComponentSaved(subject, attemptId, completedTestData);
            return true;
        }

        private void OnFullAfoqtCheckpointReached(FullAfoqtCheckpointState state)
        {
            // Special test runners are stopped before the transition screen replaces the test.
            this.StopSpecialTestRunners();
            var shown = state;
            // A Results checkpoint marks the run complete and is shown as RunComplete with no next
            // subject, copying the counts from the original state.
            if (state.Kind == FullAfoqtCheckpointKind.Results)
            {
                FullAfoqtRunDataService.Instance.Complete(FullAfoqtRunContext.OwnerUid, FullAfoqtRunContext.RunSessionId);
                shown = new FullAfoqtCheckpointState
                {
                    Kind = FullAfoqtCheckpointKind.RunComplete,
                    CompletedCount = state.CompletedCount,
                    FinishedSubject = state.FinishedSubject,
                    NextSubject = null,
                    ComponentIndexFinished = state.ComponentIndexFinished,
                    TotalComponents = state.TotalComponents,
                };
            }

            this.lastFullAfoqtCheckpoint = shown;
            this.fullAfoqtTransitionView.Configure(shown);
            this.ShowRoute(this.ViewModel.NavigateToFullAfoqtTransition);
        }

        private void OnFullAfoqtTransitionContinue(object sender, EventArgs e)
        {
            if (!FullAfoqtRunContext.IsActive || this.lastFullAfoqtCheckpoint is null)
            {
                this.ResetToSelection();
                return;
            }

            // An index at or past TotalComponents means every component is done, so the results
            // are shown instead.
            var next = FullAfoqtRunContext.NextComponentIndex();
            if (next < FullAfoqtRunContext.TotalComponents)
            {
                this.StartFullAfoqtComponent(next);
                return;
            }

            var runId = FullAfoqtRunContext.RunSessionId;
            // The snapshot and Leave read the context's run id, preset and finished rows, so both
            // run before End.
            var snapshot = FullAfoqtResultLoader.Load(FullAfoqtRunContext.PresetKey, FullAfoqtRunContext.GetFinishedRows(), runId);
            FullAfoqtRunDataService.Instance.Leave(FullAfoqtRunContext.OwnerUid, runId, hasFinishedLeg: true);
            FullAfoqtRunContext.End();
            // A null back action makes Done reset to selection instead of returning to User
            // Progress.
            this.ShowFullAfoqtResult(snapshot, runId, null);
        }

        /// <summary>Leaving a run mid-component: the tab returns to test selection, which leaves the run. False
        /// outside a run.</summary>
        private bool TryLeaveFullAfoqtRun()
        {
            if (!FullAfoqtRunContext.IsActive)
            {
                return false;
            }

            this.ResetToSelection();
            return true;
        }

        /// <summary>Any run still on the tab when it resets is left: a Full AFOQT run is paused (discarded with no
        /// saved component), a Full TBAS run closed (paused, or abandoned with no saved leg).</summary>
        private void LeaveActiveFullRuns()
        {
            // The third argument is true once any component is saved; the summary ties it to
            // paused versus discarded.
            if (FullAfoqtRunContext.IsActive)
            {
                FullAfoqtRunDataService.Instance.Leave(
                    FullAfoqtRunContext.OwnerUid, FullAfoqtRunContext.RunSessionId,
                    FullAfoqtRunContext.CompletedComponentCount > 0, FullAfoqtRunContext.CurrentLegPlayStarted);
                FullAfoqtRunContext.End();
                App.NotifyUserProgressDataChanged();
            }

            if (FullTbasRunContext.IsActive)
            {
                TbasRunHost.CloseActiveRun();
                FullTbasRunContext.End();
                App.NotifyUserProgressDataChanged();
            }
        }

        /// <summary>Continues a paused run at its next unfinished component.</summary>
        public void ResumeFullAfoqtRun(FullAfoqtPausedRunCardData card)
        {
            var owner = FullAfoqtRunDataService.Instance.SignedInOwner;
            var record = FullAfoqtRunDataService.Instance.LoadRecord(owner, card.RunId);
            // A null owner means no one is signed in; completed or abandoned runs cannot be
            // resumed.
            if (owner is null || record is null || record.State is "completed" or "abandoned")
            {
                return;
            }

            // The tab resets before the resumed context is set, so any run already active is left
            // first.
            this.ResetToSelection();
            var results = FullAfoqtRunDataService.Instance.LoadResults(owner, record.RunId);
            // Only the attempts are used here; the second value of CardProgress is discarded.
            var (attempts, _) = Services.FullAfoqtRun.FullAfoqtRunStore.CardProgress(record, results);
            FullAfoqtRunContext.Resume(record.RunId, record.PresetId, attempts, results, owner);
            FullAfoqtRunDataService.Instance.MarkRunLive(owner, record.RunId);
            var next = FullAfoqtRunContext.NextComponentIndex();
            // If every component was already saved, the run is completed and its results are
            // shown, and no component is started.
            if (next >= FullAfoqtRunContext.TotalComponents)
            {
                FullAfoqtRunDataService.Instance.Complete(owner, record.RunId);
                FullAfoqtRunDataService.Instance.Leave(owner, record.RunId, hasFinishedLeg: true);
                FullAfoqtRunContext.End();
                this.ShowFullAfoqtResult(FullAfoqtResultLoader.Load(record.PresetId, results, record.RunId), record.RunId, null);
                return;
            }

            this.StartFullAfoqtComponent(next);
        }

        public void ShowFullAfoqtResult(FullAfoqtResultSnapshot snapshot, string runId, Action backToUserProgress)
        {
            this.fullResultBackToUserProgress = backToUserProgress;
            // A run id that does not parse as a Guid reaches the view as Guid.Empty.
            this.fullAfoqtResultView.Configure(snapshot, Guid.TryParse(runId, out var runGuid) ? runGuid : Guid.Empty);
            this.ShowRoute(this.ViewModel.NavigateToFullAfoqtResult);
        }

        private void OnFullAfoqtExplanationRequested(object sender, CompletedQuestionResult questionResult)
        {
            // Explanation opens only while the result view has an academic attempt active and a
            // question is given.
            var attempt = this.fullAfoqtResultView.ActiveAcademicAttemptForExplanation;
            if (questionResult is null || attempt is null)
            {
                return;
            }

            // The back callback goes back through the view model and refreshes the shell,
            // returning to the result screen.
            this.explanationView = LessonReviewExplanationView.CreateExplanationViewWithContext("TestReviewView", () =>
            {
                this.ViewModel.NavigateBackFromTestExplanation();
                this.Bindings.Update();
                this.ApplyShellNavigationVisibility();
            });
            this.explanationView.SetTestQuestionExplanationData(
                questionResult, attempt.Subject, ResolveQuestionNumber(attempt, questionResult), attempt.QuestionResults.Count);
            this.ShowRoute(() => this.ViewModel.NavigateToTestExplanation(TestsRoute.FullAFOQTResult));
        }

        private void OnFullResultDone()
        {
            // The back action runs at most once; it is cleared first, so later Done clicks reset
            // to selection.
            if (this.fullResultBackToUserProgress is { } back)
            {
                this.fullResultBackToUserProgress = null;
                back();
                return;
            }

            this.ResetToSelection();
        }

        // ---------------- Full TBAS ----------------

        private void OnFullTbasStartRequested(object sender, EventArgs e)
        {
            // Sets the flag to 1 only if it was 0; a second tap while a start is running returns
            // here.
            if (System.Threading.Interlocked.CompareExchange(ref this.fullTbasEntryInFlight, 1, 0) != 0)
            {
                return;
            }

            try
            {
                // A gate refusal or a null BeginRun restores the start screen to the current
                // switch.
                if (!FullRunAllowed() || TbasRunHost.BeginRun() is not { } record)
                {
                    this.fullTbasInstructionView.ResetPresentation(TbasRunHost.StartVisible);
                    return;
                }

                FullTbasRunContext.Begin(record.RunId, record.OwnerUid);
                // Not awaited, so the flag is cleared in finally once this call reaches its first
                // await, not when the leg finishes opening.
                _ = this.StartFullTbasLegAsync(TbasRunEngine.FirstUnfinished(record));
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref this.fullTbasEntryInFlight, 0);
            }
        }

        /// <summary>Reserves the leg on the run, then opens its simulator with the leave hook of the run.</summary>
        private async Task StartFullTbasLegAsync(int index)
        {
            if (FullTbasRunContext.LegFromIndex(index) is not FullTbasLeg leg)
            {
                return;
            }

            // If the leg cannot be started, the run is left and the tab resets.
            var start = await TbasRunHost.BeginLegAsync(FullTbasRunContext.KindOf(leg));
            if (start is null)
            {
                this.LeaveFullTbasRun();
                return;
            }

            FullTbasRunContext.SetLeg(leg, start.Context);
            // Any earlier simulator is stopped before its field is replaced.
            this.StopSimulatorViews();
            TestSubject subject;
            switch (leg)
            {
                case FullTbasLeg.Uav:
                    // Both constructor callbacks are the leave hook, so either one resets the tab
                    // and closes the run.
                    this.uavSimulatorView = new UAVSimulatorView(this.LeaveFullTbasRun, this.LeaveFullTbasRun);
                    subject = TestSubject.UAV;
                    break;
                case FullTbasLeg.Mts:
                    this.mtsSimulatorView = new MTSSimulatorView(this.LeaveFullTbasRun, this.LeaveFullTbasRun);
                    subject = TestSubject.MTS;
                    break;
                // Any leg other than UAV or MTS opens the RCS simulator.
                default:
                    this.rcsSimulatorView = new RCSSimulatorView(this.LeaveFullTbasRun, this.LeaveFullTbasRun);
                    subject = TestSubject.RCS;
                    break;
            }

            this.ShowRoute(() => this.ViewModel.NavigateToFullTbasLeg(subject));
            // A leg whose row was already saved before a close is taken in without playing it again.
            if (start.RowAlreadySaved)
            {
                FullTbasRunContext.NotifyLegSaved(leg, start.Context);
            }
        }

        private void StopSimulatorViews()
        {
            this.uavSimulatorView?.Stop();
            this.mtsSimulatorView?.Stop();
            this.rcsSimulatorView?.Stop();
        }

        private void OnFullTbasCheckpointReached(FullTbasCheckpointState state)
        {
            // The work is queued onto this view's dispatcher queue, so it runs on the UI thread
            // after the raiser returns.
            this.DispatcherQueue.TryEnqueue(async () =>
            {
                // The leg is completed before the simulators are stopped and the transition screen
                // is shown.
                await TbasRunHost.CompleteLegAsync(state.Leg);
                this.StopSimulatorViews();
                var shown = state;
                if (state.Kind == FullTbasCheckpointKind.TerminalPending)
                {
                    // The active record is captured before the run is closed, then reloaded from
                    // storage; if the reload finds nothing, the captured copy is used.
                    var record = TbasRunHost.ActiveRecord;
                    TbasRunHost.CloseActiveRun();
                    FullTbasRunContext.End();
                    this.fullTbasResultRecord = record is null ? null : TbasRunHost.LoadOwnRecord(record.RunId) ?? record;
                    // The screen shows RunComplete only when the reloaded record's state is
                    // "completed"; the completed count prefers the record's count over the
                    // checkpoint's.
                    shown = new FullTbasCheckpointState
                    {
                        Leg = state.Leg,
                        Kind = this.fullTbasResultRecord?.State == "completed"
                            ? FullTbasCheckpointKind.RunComplete
                            : FullTbasCheckpointKind.TerminalPending,
                        CompletedCount = this.fullTbasResultRecord?.CompletedLegCount ?? state.CompletedCount,
                        FinishedLeg = state.FinishedLeg,
                        NextLeg = null,
                    };
                }

                this.lastFullTbasCheckpoint = shown;
                this.fullTbasTransitionView.Configure(shown);
                this.ShowRoute(this.ViewModel.NavigateToFullTbasTransition);
                App.NotifyUserProgressDataChanged();
            });
        }

        private void OnFullTbasLegSaveFailed(FullTbasLeg leg)
        {
            // The leave hook is queued onto the dispatcher queue rather than called directly.
            this.DispatcherQueue.TryEnqueue(this.LeaveFullTbasRun);
        }

        private async void OnFullTbasTransitionContinue(object sender, EventArgs e)
        {
            var state = this.lastFullTbasCheckpoint;
            // A next leg is started only while the run is still active; otherwise Continue goes on
            // to the results.
            if (state is not null && state.NextLeg is FullTbasLeg next && FullTbasRunContext.IsActive)
            {
                await this.StartFullTbasLegAsync(FullTbasRunContext.IndexOf(next));
                return;
            }

            var record = this.fullTbasResultRecord;
            // Cleared before use, so a second Continue finds no record and resets to selection.
            this.fullTbasResultRecord = null;
            if (record is null)
            {
                this.ResetToSelection();
                return;
            }

            await this.ShowFullTbasResultAsync(FullTbasResultLegIds.From(record), record, null);
        }

        /// <summary>The leave hook of a run's simulator: the tab resets, which closes the run.</summary>
        private void LeaveFullTbasRun()
        {
            this.ResetToSelection();
        }

        /// <summary>Continues a paused run at its first unfinished leg.</summary>
        public async Task ResumeFullTbasRunAsync(TbasRunRecord run)
        {
            // The tab resets first, which leaves any other active run; if ContinueRun returns
            // null, the tab stays on selection.
            this.ResetToSelection();
            if (TbasRunHost.ContinueRun(run.RunId) is not { } record)
            {
                return;
            }

            FullTbasRunContext.Begin(record.RunId, record.OwnerUid);
            await this.StartFullTbasLegAsync(TbasRunEngine.FirstUnfinished(record));
        }

        private async Task ShowFullTbasResultAsync(FullTbasResultLegIds legIds, TbasRunRecord record, Action backToUserProgress)
        {
            var snapshot = await FullTbasResultLoader.LoadAsync(legIds, record);
            // A null record or an id that does not parse as a Guid gives Guid.Empty.
            this.ShowFullTbasResult(snapshot, Guid.TryParse(record?.RunId, out var runGuid) ? runGuid : Guid.Empty, backToUserProgress);
        }

        public void ShowFullTbasResult(FullTbasResultSnapshot snapshot, Guid runSessionId, Action backToUserProgress)
        {
            // A null back action makes Done reset to selection, as with Full AFOQT results.
            this.fullResultBackToUserProgress = backToUserProgress;
            this.fullTbasResultView.Configure(snapshot, runSessionId);
            this.ShowRoute(this.ViewModel.NavigateToFullTbasResult);
        }
    }
}
