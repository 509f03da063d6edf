/*
 * Runs the simulator by putting one scene at a time into ScenePresenter: menu, game, break, single
 * result or full result. A menu start captures the session owner, the leg context and a new
 * analytics run. It then plays either one game or a multi-section session, which the orchestrator
 * drives by alternating game and break scenes until no sections remain. Finished results are saved
 * through the data service and then either shown or, inside a full TBAS run, reported to
 * FullTbasRunContext as a saved or failed leg. DetachCurrentScene runs before every scene swap, so
 * each old scene loses its handlers before the next appears.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;
using AFOQTTBASPrep.Services.TBASRun;
using AFOQTTBASPrep.Views.Tests.TBAS;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class RCSSimulatorView : UserControl
    {
        // MARK: - Fields
        private SimulatorAnalyticsRun? analyticsRun;

        // MARK: - Services and full mode state
        private readonly RCSDataService dataService = new RCSDataService();
        private readonly RCSFullModeOrchestrator fullModeOrchestrator = new RCSFullModeOrchestrator();
        private readonly Action? onNavigateBack;
        private readonly Action? onLeaveConfirmed;
        /// <summary>
        /// Session snapshot captured at menu start and used as the owner when a full result is
        /// saved; when null, a fresh capture is taken at save time.
        /// </summary>
        private AccountSessionTracker.Snapshot? saveOwner;
        /// <summary>
        /// Leg context captured at menu start; non-null marks the run as a TBAS leg, which changes
        /// finish routing and the save notifications.
        /// </summary>
        private TbasLegContext? saveLeg;

        // MARK: - Initializers
        public RCSSimulatorView(Action? onNavigateBack, Action? onLeaveConfirmed = null)
        {
            this.InitializeComponent();
            this.onNavigateBack = onNavigateBack;
            this.onLeaveConfirmed = onLeaveConfirmed;

            // On the locked path no scene is created and OnLoaded is never hooked, so the window
            // is not switched to simulator mode; going back is deferred until Loaded fires.
            if (!EntitlementService.Instance.HasFullAccess)
            {
                EntitlementService.Instance.RouteLockedContentAttempt();
                Loaded += NavigateBackAfterLockedLoad;
                return;
            }

            // The menu is shown right away, while the window switch into simulator mode waits for
            // Loaded.
            Loaded += OnLoaded;
            ShowMenuScene();
        }

        // MARK: - Public methods
        public void Stop()
        {
            // Tears everything down: analytics, any orchestrator session, the window mode (kept
            // while a full TBAS run is active) and the current scene, which is unhooked and
            // stopped.
            this.analyticsRun?.Cancel();
            fullModeOrchestrator.CancelSession();
            RestoreNormalMode();
            DetachCurrentScene();
        }

        // MARK: - Scene management
        private void ShowMenuScene()
        {
            // Any analytics run still open is cancelled whenever the menu comes back.
            analyticsRun?.Cancel();
            DetachCurrentScene();
            var menuView = new RCSMenuView(OverlayContainer);
            menuView.NavigateBackRequested += OnMenuBackRequested;
            menuView.StartRequested += OnMenuStartRequested;
            ScenePresenter.Content = menuView;
        }

        private void ShowGameScene(RCSGameSettings settings)
        {
            DetachCurrentScene();
            // && binds tighter than ||, so the composite profile alone makes the game a fixed full
            // run, even without an active orchestrator session.
            var gameView = new RCSGameView(settings)
            {
                IsFixedFullRun = fullModeOrchestrator.IsSessionActive && fullModeOrchestrator.IsFixedFull
                    || FullTbasRunContext.UsesCompositeRcsProfile,
            };
            gameView.NavigateBackRequested += OnGameBackRequested;
            gameView.SessionCompleted += OnGameSessionCompleted;
            ScenePresenter.Content = gameView;
        }

        private void ShowBreakScene()
        {
            DetachCurrentScene();
            // The break is begun on the orchestrator before the completed section number and next
            // mode are read for the break view; countdown beeps play only in fixed-full sessions.
            fullModeOrchestrator.BeginBreak();
            var breakView = new RCSBreakView(
                completedSectionNumber: fullModeOrchestrator.CompletedSectionNumber(),
                nextMode: fullModeOrchestrator.NextSectionAfterBreak(),
                onBreakComplete: OnBreakComplete,
                playCountdownBeeps: fullModeOrchestrator.IsFixedFull
            );
            ScenePresenter.Content = breakView;
        }

        private void ShowResultScene(RCSGameData result)
        {
            DetachCurrentScene();
            var resultView = new RCSResultView(OverlayContainer);
            resultView.LoadResult(result);
            resultView.DoneRequested += OnResultDoneRequested;
            ScenePresenter.Content = resultView;
        }

        private void ShowFullResultScene(RCSFullModeData fullModeData)
        {
            DetachCurrentScene();
            var fullResultView = new RCSFullResultView(fullModeData, OverlayContainer);
            fullResultView.DoneRequested += OnResultDoneRequested;
            ScenePresenter.Content = fullResultView;
        }

        // MARK: - Player events
        private async void OnGameSessionCompleted(object? sender, RCSGameData result)
        {
            // During a full session each finished game is one section, and analytics is settled
            // only when the last section ends.
            if (fullModeOrchestrator.IsSessionActive)
            {
                HandleFullModeSectionCompletion(result);
                return;
            }

            // Analytics is completed only when the event comes from the scene currently shown; the
            // save and result scene follow either way.
            if (sender == ScenePresenter.Content)
            {
                this.analyticsRun?.Complete(result.TimeUsed, SimulatorAnalyticsRun.PercentScore(
                    result.TimeOnTGTPercentageInteger));
            }

            await SaveAndShowSingleResultAsync(result);
        }

        private void HandleFullModeSectionCompletion(RCSGameData sectionResult)
        {
            // True while sections remain, in which case a break scene comes next and nothing is
            // saved yet.
            bool moreSections = fullModeOrchestrator.RecordCurrentSectionResult(sectionResult);
            if (moreSections) { ShowBreakScene(); return; }

            // The combined data is built before FinishSession ends the session.
            var completeData = fullModeOrchestrator.BuildFinalGameData();
            fullModeOrchestrator.FinishSession();
            // Inside a run means a captured leg or the composite profile. A full result
            // completes analytics and saves the combined result. CouldNotSave cancels analytics,
            // reports the failure and shows no scene. Any other route saves and shows only the
            // last section.
            var route = FullTbasRunContext.RouteFullFinish(saveLeg != null || FullTbasRunContext.UsesCompositeRcsProfile,
                completeData?.FullModeData != null);
            if (route == FullTbasFinishRoute.SaveFullResult)
            {
                this.analyticsRun?.Complete(completeData!.TimeUsed, SimulatorAnalyticsRun.PercentScore(
                    completeData.TimeOnTGTPercentageInteger));
                // Not awaited; the save method catches its own exceptions and decides which scene,
                // if any, follows.
                _ = SaveAndShowFullResultAsync(completeData!);
                return;
            }

            this.analyticsRun?.Cancel();
            if (route == FullTbasFinishRoute.CouldNotSave)
            {
                // No scene is shown here; what happens next is left to the run context.
                FullTbasRunContext.NotifyLegSaveFailed(FullTbasLeg.Rcs, saveLeg);
                return;
            }

            _ = SaveAndShowSingleResultAsync(sectionResult);
        }

        private void OnBreakComplete()
        {
            // The break can finish after the session was cancelled, for example by going back, and
            // then it returns to the menu.
            if (!fullModeOrchestrator.IsSessionActive) { ShowMenuScene(); return; }

            // The next mode comes from AdvanceFromBreak, while the controller and section length
            // come from the orchestrator instead of the menu.
            var nextMode = fullModeOrchestrator.AdvanceFromBreak();
            var gameSettings = new RCSGameSettings
            {
                TrainingMode = nextMode,
                ControllerType = fullModeOrchestrator.ControllerType,
                DurationSeconds = fullModeOrchestrator.SectionDurationSeconds
            };
            ShowGameScene(gameSettings);
        }

        private async System.Threading.Tasks.Task SaveAndShowSingleResultAsync(RCSGameData result)
        {
            // Any save failure is swallowed, and the result scene is shown either way; the sync
            // record is made only when the save succeeds.
            try
            {
                await dataService.SaveResultAsync(result);
                ProgressSyncManager.Instance.RecordSimulatorSavedAsync("rc", result.TestUuid.ToString());
            }
            catch (Exception)
            {
            }

            ShowResultScene(result);
        }

        private async System.Threading.Tasks.Task SaveAndShowFullResultAsync(RCSGameData result)
        {
            // The leg is read once before the await, so a later menu start that overwrites saveLeg
            // does not change which leg is reported.
            var runLeg = saveLeg;
            bool insideRun = runLeg != null || FullTbasRunContext.UsesCompositeRcsProfile;
            bool saved = false;

            try
            {
                // SaveLegRowAsync receives the leg, the owner and a callback that writes the
                // result; its return value becomes the saved flag, and an exception counts as not
                // saved.
                saved = await TbasRunHost.SaveLegRowAsync(runLeg, saveOwner ?? AuthService.Instance.Sessions.Capture(), async () =>
                {
                    await dataService.SaveResultAsync(result);
                    return true;
                });
                if (saved)
                {
                    ProgressSyncManager.Instance.RecordSimulatorSavedAsync("rc", result.TestUuid.ToString());
                }
            }
            catch (Exception)
            {
                saved = false;
            }

            // Inside a run, no result scene is shown; only the outcome is reported. Outside a run,
            // the full result scene appears whether or not the save succeeded, but only when
            // FullModeData exists.
            if (insideRun)
            {
                if (saved)
                    FullTbasRunContext.NotifyLegSaved(FullTbasLeg.Rcs, runLeg);
                else
                    FullTbasRunContext.NotifyLegSaveFailed(FullTbasLeg.Rcs, runLeg);
                return;
            }

            if (result.FullModeData != null)
            {
                ShowFullResultScene(result.FullModeData);
            }
        }

        private void OnMenuBackRequested(object? sender, EventArgs e)
        {
            // During a full TBAS run, the menu's back asks for confirmation through a dialog, and
            // Stop is not called on this path.
            if (FullTbasRunContext.IsActive)
            {
                _ = ConfirmLeaveFromMenuAsync();
                return;
            }
            if (fullModeOrchestrator.IsSessionActive)
            {
                fullModeOrchestrator.CancelSession();
            }

            Stop();
            onNavigateBack?.Invoke();
        }

        private async System.Threading.Tasks.Task ConfirmLeaveFromMenuAsync()
        {
            // A confirmed leave uses onLeaveConfirmed when given, otherwise onNavigateBack.
            if (await TbasLeaveDialog.ShowAsync(XamlRoot, TbasLeaveDialogSimulator.Rcs))
            {
                (onLeaveConfirmed ?? onNavigateBack)?.Invoke();
            }
        }

        private void NavigateBackAfterLockedLoad(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so a later Loaded does not navigate back a second time.
            Loaded -= NavigateBackAfterLockedLoad;
            onNavigateBack?.Invoke();
        }

        private void OnMenuStartRequested(object? sender, RCSGameSettings settings)
        {
            // A new start discards the previous analytics run and captures the owner and leg
            // before any section plays.
            analyticsRun?.Cancel();
            saveOwner = AuthService.Instance.Sessions.Capture();
            saveLeg = FullTbasRunContext.LegContext;
            // Maps the controller to the analytics label, for example X52 to "joystick"; unlisted
            // types give null.
            string? controllerName = settings.ControllerType switch
            {
                RCSControllerType.Keyboard => "keyboard",
                RCSControllerType.Xbox or RCSControllerType.PS5 => "controller",
                RCSControllerType.Thrustmaster or RCSControllerType.X52 => "joystick",
                _ => null
            };
            analyticsRun = new SimulatorAnalyticsRun(
                "rear_cockpit",
                controllerName,
                (eventName, values) => UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(eventName, values),
                runContext: FullTbasRunContext.TelemetryFor(FullTbasLeg.Rcs));
            // Either flag starts a full session; a plain run first cancels any leftover
            // orchestrator session.
            if (settings.IsFixedFull || settings.TrainingMode == RCTrainingMode.Full)
            {
                StartFullModeSession(settings);
            }
            else
            {
                fullModeOrchestrator.CancelSession();
                ShowGameScene(settings);
            }
        }

        private void StartFullModeSession(RCSGameSettings menuSettings)
        {
            fullModeOrchestrator.StartNewSession(menuSettings);
            // With no first section mode the session is cancelled and the menu returns.
            if (fullModeOrchestrator.CurrentSectionMode is RCTrainingMode firstSectionMode)
            {
                var gameSettings = new RCSGameSettings
                {
                    TrainingMode = firstSectionMode,
                    ControllerType = menuSettings.ControllerType,
                    DurationSeconds = fullModeOrchestrator.SectionDurationSeconds
                };
                ShowGameScene(gameSettings);
                return;
            }

            fullModeOrchestrator.CancelSession();
            ShowMenuScene();
        }

        private void OnGameBackRequested(object? sender, EventArgs e)
        {
            if (fullModeOrchestrator.IsSessionActive)
            {
                fullModeOrchestrator.CancelSession();
            }

            // Inside a full TBAS run, going back from a game leaves the simulator directly with no
            // dialog.
            if (FullTbasRunContext.IsActive)
            {
                (onLeaveConfirmed ?? onNavigateBack)?.Invoke();
                return;
            }
            ShowMenuScene();
        }

        private void OnResultDoneRequested(object? sender, EventArgs e) => ShowMenuScene();

        private void DetachCurrentScene()
        {
            // Unhooks the handlers so a replaced scene cannot raise events into this view; menu
            // and game scenes are also stopped, while result scenes are only unhooked.
            switch (ScenePresenter.Content)
            {
                case RCSMenuView menuView:
                    menuView.NavigateBackRequested -= OnMenuBackRequested;
                    menuView.StartRequested -= OnMenuStartRequested;
                    menuView.Stop();
                    break;
                case RCSGameView gameView:
                    gameView.NavigateBackRequested -= OnGameBackRequested;
                    gameView.SessionCompleted -= OnGameSessionCompleted;
                    gameView.Stop();
                    break;
                case RCSResultView resultView:
                    resultView.DoneRequested -= OnResultDoneRequested;
                    break;
                case RCSFullResultView fullResultView:
                    fullResultView.DoneRequested -= OnResultDoneRequested;
                    break;
            }

            ScenePresenter.Content = null;
        }

        private void OnLoaded(object sender, RoutedEventArgs e) => ApplyTbasSimulatorMode();

        private void ApplyTbasSimulatorMode()
        {
            if (App.CurrentWindow is MainWindow window)
            {
                window.EnableTbasSimulatorMode();
            }
        }

        private void RestoreNormalMode()
        {
            // While a full TBAS run is active, the window is left in simulator mode.
            if (FullTbasRunContext.IsActive)
            {
                return;
            }
            if (App.CurrentWindow is MainWindow window)
            {
                window.DisableTbasSimulatorMode();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e) => Stop();
    }
}
