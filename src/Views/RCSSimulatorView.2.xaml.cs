/*
 * Hosts the rear cockpit simulator by swapping one scene at a time (menu, game, break, single
 * result, full result) into ScenePresenter and routing each scene's events back through this
 * control. A single run goes from the menu straight to a game and then to a saved result. Full
 * mode is driven by the orchestrator, which keeps the session state across sections: each finished
 * section is recorded, a break scene sits between sections, and the combined data is saved and
 * shown at the end. Every Show method first detaches the previous scene, so only the scene
 * currently on screen can raise events here.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class RCSSimulatorView : UserControl
    {
        private readonly Action onNavigateBack;
        /// <summary>
        /// Persists finished sessions for both single and full-mode results.
        /// </summary>
        private readonly RCSDataService dataService = new();
        /// <summary>
        /// Holds the full-mode session state that the game, break and result handlers share, so
        /// they read the same session.
        /// </summary>
        private readonly RCSFullModeOrchestrator fullModeOrchestrator = new();

        public RCSSimulatorView(Action onNavigateBack)
        {
            this.InitializeComponent();
            this.onNavigateBack = onNavigateBack;

            // Without full access no scene is built and OnLoaded is never attached, so simulator
            // mode is not enabled; the view only routes the locked attempt and navigates back once
            // it has loaded.
            if (!EntitlementService.Instance.HasFullAccess)
            {
                EntitlementService.Instance.RouteLockedContentAttempt();
                Loaded += NavigateBackAfterLockedLoad;
                return;
            }

            Loaded += OnLoaded;

            ShowMenuScene();
        }

        /// <summary>
        /// Cancelling is harmless when no session is active, because the handlers below call it in
        /// that case too; the scene is detached last so the current menu or game view is stopped as
        /// well.
        /// </summary>
        public void Stop()
        {
            fullModeOrchestrator.CancelSession();
            RestoreNormalMode();
            DetachCurrentScene();
        }

        private void ShowMenuScene()
        {
            DetachCurrentScene();

            RCSMenuView menuView = new(OverlayContainer);
            menuView.NavigateBackRequested += OnMenuBackRequested;
            menuView.StartRequested += OnMenuStartRequested;
            ScenePresenter.Content = menuView;
        }

        private void ShowGameScene(RCSGameSettings settings)
        {
            DetachCurrentScene();

            RCSGameView gameView = new(settings);
            gameView.NavigateBackRequested += OnGameBackRequested;
            gameView.SessionCompleted += OnGameSessionCompleted;
            ScenePresenter.Content = gameView;
        }

        private void ShowBreakScene()
        {
            DetachCurrentScene();
            // BeginBreak runs before the section numbers are read, so the break view gets the
            // values the orchestrator reports after entering the break.
            fullModeOrchestrator.BeginBreak();

            RCSBreakView breakView = new(
                fullModeOrchestrator.CompletedSectionNumber(),
                fullModeOrchestrator.NextSectionAfterBreak(),
                OnBreakComplete);

            ScenePresenter.Content = breakView;
        }

        private void ShowResultScene(RCSGameData result)
        {
            _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "simulator_completed",
                new Dictionary<string, object>
                {
                    ["sim_type"] = "rear_cockpit",
                });

            DetachCurrentScene();

            RCSResultView resultView = new(OverlayContainer);
            resultView.LoadResult(result);
            resultView.DoneRequested += OnResultDoneRequested;
            ScenePresenter.Content = resultView;
        }

        private void ShowFullResultScene(RCSFullModeData fullModeData)
        {
            _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "simulator_completed",
                new Dictionary<string, object>
                {
                    ["sim_type"] = "rear_cockpit",
                });

            DetachCurrentScene();

            RCSFullResultView fullView = new(fullModeData, OverlayContainer);
            fullView.DoneRequested += OnResultDoneRequested;
            ScenePresenter.Content = fullView;
        }

        /// <summary>
        /// Full-mode sections are not saved one by one; the recording and any final save are only
        /// started here, and not awaited.
        /// </summary>
        private async void OnGameSessionCompleted(object? sender, RCSGameData result)
        {
            if (fullModeOrchestrator.IsSessionActive)
            {
                HandleFullModeSectionCompletion(result);
                return;
            }

            await SaveAndShowSingleResultAsync(result);
        }

        /// <summary>
        /// True from RecordCurrentSectionResult leads to a break before the next section. Otherwise
        /// the combined data is built and the session is closed; if that yields no full-mode data,
        /// the last section is saved and shown as a single result, so the run still ends on a
        /// result screen.
        /// </summary>
        private void HandleFullModeSectionCompletion(RCSGameData sectionResult)
        {
            if (fullModeOrchestrator.RecordCurrentSectionResult(sectionResult))
            {
                ShowBreakScene();
                return;
            }

            RCSGameData? finalResult = fullModeOrchestrator.BuildFinalGameData();
            fullModeOrchestrator.FinishSession();

            if (finalResult?.FullModeData != null)
            {
                _ = SaveAndShowFullResultAsync(finalResult);
            }
            else
            {
                _ = SaveAndShowSingleResultAsync(sectionResult);
            }
        }

        private void OnBreakComplete()
        {
            // Backing out of a game cancels the session, so a break callback that arrives for a
            // session that has ended just returns to the menu.
            if (!fullModeOrchestrator.IsSessionActive)
            {
                ShowMenuScene();
                return;
            }

            RCTrainingMode nextMode = fullModeOrchestrator.AdvanceFromBreak();
            // The next section reuses the controller and section length stored in the orchestrator
            // when the session started.
            RCSGameSettings settings = new()
            {
                TrainingMode = nextMode,
                ControllerType = fullModeOrchestrator.ControllerType,
                DurationSeconds = fullModeOrchestrator.SectionDurationSeconds,
            };
            ShowGameScene(settings);
        }

        private async Task SaveAndShowSingleResultAsync(RCSGameData result)
        {
            // A failed save is only logged; the result screen is still shown. Progress sync is
            // started only after a save succeeds, and it is not awaited.
            try
            {
                await dataService.SaveResultAsync(result);
                _ = ProgressSyncManager.Instance.RecordSimulatorSavedAsync("rc", result.TestUuid.ToString());
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(
                    $"RCSSimulatorView: Failed to save session result: {ex.Message}");
            }

            ShowResultScene(result);
        }

        private async Task SaveAndShowFullResultAsync(RCSGameData result)
        {
            try
            {
                await dataService.SaveResultAsync(result);
                _ = ProgressSyncManager.Instance.RecordSimulatorSavedAsync("rc", result.TestUuid.ToString());
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(
                    $"RCSSimulatorView: Failed to save full-mode session result: {ex.Message}");
            }

            // Callers pass only results that have full-mode data; without it no result scene is
            // shown.
            if (result.FullModeData != null)
            {
                ShowFullResultScene(result.FullModeData);
            }
        }

        private void OnMenuBackRequested(object? sender, EventArgs e)
        {
            if (fullModeOrchestrator.IsSessionActive)
            {
                fullModeOrchestrator.CancelSession();
            }

            Stop();
            onNavigateBack?.Invoke();
        }

        /// <summary>
        /// Unsubscribes itself so the back navigation fires only once, even if the control is
        /// loaded again.
        /// </summary>
        private void NavigateBackAfterLockedLoad(object sender, RoutedEventArgs e)
        {
            Loaded -= NavigateBackAfterLockedLoad;
            onNavigateBack?.Invoke();
        }

        private void OnMenuStartRequested(object? sender, RCSGameSettings settings)
        {
            _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "simulator_started",
                new Dictionary<string, object>
                {
                    ["sim_type"] = "rear_cockpit",
                    ["input_method"] = "keyboard",
                });

            if (settings.TrainingMode == RCTrainingMode.Full)
            {
                StartFullModeSession(settings);
                return;
            }

            // Clearing any leftover full-mode session makes OnGameSessionCompleted take the
            // single-result path for this run.
            fullModeOrchestrator.CancelSession();
            ShowGameScene(settings);
        }

        private void StartFullModeSession(RCSGameSettings menuSettings)
        {
            fullModeOrchestrator.StartNewSession(menuSettings);

            // When the new session reports no section mode, the session is cancelled and the menu
            // shown again instead of starting a game.
            if (fullModeOrchestrator.CurrentSectionMode is RCTrainingMode sectionMode)
            {
                RCSGameSettings gameSettings = new()
                {
                    TrainingMode = sectionMode,
                    ControllerType = menuSettings.ControllerType,
                    DurationSeconds = menuSettings.DurationSeconds,
                };
                ShowGameScene(gameSettings);
            }
            else
            {
                fullModeOrchestrator.CancelSession();
                ShowMenuScene();
            }
        }

        private void OnGameBackRequested(object? sender, EventArgs e)
        {
            // Going back from a game abandons the whole full-mode session and returns to the menu,
            // not out of the simulator.
            if (fullModeOrchestrator.IsSessionActive)
            {
                fullModeOrchestrator.CancelSession();
            }

            ShowMenuScene();
        }

        private void OnResultDoneRequested(object? sender, EventArgs e)
        {
            ShowMenuScene();
        }

        /// <summary>
        /// Unhooking the handlers keeps a scene that has been replaced from raising events into
        /// this control; menu and game views are also stopped, while result views only lose their
        /// Done handler.
        /// </summary>
        private void DetachCurrentScene()
        {
            object? currentContent = ScenePresenter.Content;

            if (currentContent is RCSMenuView currentMenu)
            {
                currentMenu.NavigateBackRequested -= OnMenuBackRequested;
                currentMenu.StartRequested -= OnMenuStartRequested;
                currentMenu.Stop();
            }
            else if (currentContent is RCSGameView currentGame)
            {
                currentGame.NavigateBackRequested -= OnGameBackRequested;
                currentGame.SessionCompleted -= OnGameSessionCompleted;
                currentGame.Stop();
            }
            else if (currentContent is RCSResultView currentResult)
            {
                currentResult.DoneRequested -= OnResultDoneRequested;
            }
            else if (currentContent is RCSFullResultView currentFullResult)
            {
                currentFullResult.DoneRequested -= OnResultDoneRequested;
            }

            ScenePresenter.Content = null;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyTbasSimulatorMode();
        }

        private void ApplyTbasSimulatorMode()
        {
            // Only a MainWindow can switch into simulator mode; with any other window, or none,
            // nothing changes.
            if (App.CurrentWindow is MainWindow mainWindow)
            {
                mainWindow.EnableTbasSimulatorMode();
            }
        }

        private void RestoreNormalMode()
        {
            if (App.CurrentWindow is MainWindow mainWindow)
            {
                mainWindow.DisableTbasSimulatorMode();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Stop();
        }
    }
} // namespace AFOQTTBASPrep.Views
