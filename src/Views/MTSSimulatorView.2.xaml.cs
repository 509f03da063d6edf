/*
 * Hosts the multitask simulator as a sequence of scenes: a menu, then a game, then a result
 * screen, then back to the menu. Each scene is placed in ScenePresenter, and DetachCurrentScene
 * removes the previous one first, unsubscribing its events and stopping a running game. A finished
 * game's result is saved before the result scene appears. Without full access, no scene is built
 * and the control navigates back once loaded. Loading switches the main window into simulator
 * mode, and Stop switches it back.
 */
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using System;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class MTSSimulatorView : UserControl
    {
        /// <summary>
        /// Called to leave the simulator: from the menu's Back or, without full access, right after
        /// loading.
        /// </summary>
        private readonly Action onNavigateBack;
        private readonly MTSDataService dataService = new();

        public MTSSimulatorView(Action onNavigateBack)
        {
            this.InitializeComponent();
            this.onNavigateBack = onNavigateBack;
            // Returns before any scene or the OnLoaded handler is attached, so a locked user never
            // sees the menu.
            if (!EntitlementService.Instance.HasFullAccess)
            {
                EntitlementService.Instance.RouteLockedContentAttempt();
                // Going back is deferred until Loaded, once the control is in the tree.
                this.Loaded += NavigateBackAfterLockedLoad;
                return;
            }
            this.Loaded += this.OnLoaded;
            // The menu is built here, so on first load OnLoaded finds content and does not build a
            // second menu.
            this.ShowMenuScene();
        }

        /// <summary>
        /// Leaves simulator mode and tears down the current scene, including stopping a running
        /// game.
        /// </summary>
        public void Stop()
        {
            this.RestoreNormalMode();
            this.DetachCurrentScene();
        }

        private void ShowMenuScene()
        {
            // Detach first, so only one scene at a time holds handlers on this view.
            this.DetachCurrentScene();

            // The menu receives the same OverlayContainer that a result view later uses for its
            // help screen.
            var menuView = new MTSMenuView(this.OverlayContainer);
            menuView.NavigateBackRequested += this.OnMenuBackRequested;
            menuView.StartRequested += this.OnMenuStartRequested;

            this.ScenePresenter.Content = menuView;
        }

        private void ShowGameScene(MTSGameSettings settings, string userCallsign)
        {
            this.DetachCurrentScene();

            var gameView = new MTSGameView(settings, userCallsign);
            gameView.NavigateBackRequested += this.OnGameBackRequested;
            gameView.SessionCompleted += this.OnGameSessionCompleted;

            this.ScenePresenter.Content = gameView;
        }

        private void ShowResultScene(MTSSessionResult result)
        {
            // The analytics call is not awaited, so reporting does not delay showing the result.
            UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "simulator_completed", new Dictionary<string, object>
                {
                    ["sim_type"] = "multitask",
                });
            this.DetachCurrentScene();

            var resultView = new MTSResultView(this.OverlayContainer);
            resultView.LoadResult(result);
            resultView.DoneRequested += this.OnResultDoneRequested;

            this.ScenePresenter.Content = resultView;
        }

        /// <summary>
        /// Any exception from the awaited save is swallowed, so the result scene is still shown
        /// when saving fails.
        /// </summary>
        private async void OnGameSessionCompleted(object? sender, MTSSessionResult result)
        {
            try
            {
                await this.dataService.SaveResultAsync(result);
                // The sync task is discarded rather than awaited, so its later failures are not
                // caught here.
                _ = ProgressSyncManager.Instance.RecordSimulatorSavedAsync(
                    "mts", result.TestUuid.ToString());
            }
            catch (Exception)
            {
            }

            this.ShowResultScene(result);
        }

        private void OnMenuBackRequested(object? sender, EventArgs e)
        {
            this.Stop();
            this.onNavigateBack?.Invoke();
        }

        private void NavigateBackAfterLockedLoad(object sender, RoutedEventArgs e)
        {
            // Unsubscribes itself, so a later reload does not navigate back again.
            this.Loaded -= NavigateBackAfterLockedLoad;
            this.onNavigateBack?.Invoke();
        }

        private void OnMenuStartRequested(
            object? sender,
            MTSMenuStartArgs e)
        {
            UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                "simulator_started", new Dictionary<string, object>
                {
                    ["sim_type"] = "multitask",
                    ["input_method"] = "keyboard",
                });
            this.ShowGameScene(e.Settings, e.UserCallsign);
        }

        private void OnGameBackRequested(object? sender, EventArgs e)
        {
            this.ShowMenuScene();
        }

        private void OnResultDoneRequested(object? sender, EventArgs e)
        {
            this.ShowMenuScene();
        }

        private void DetachCurrentScene()
        {
            // Matches the current scene's type to remove exactly the handlers that the matching
            // Show method added.
            switch (this.ScenePresenter.Content)
            {
                case MTSMenuView menuView:
                    menuView.NavigateBackRequested -= this.OnMenuBackRequested;
                    menuView.StartRequested -= this.OnMenuStartRequested;
                    break;

                case MTSGameView gameView:
                    gameView.NavigateBackRequested -= this.OnGameBackRequested;
                    gameView.SessionCompleted -= this.OnGameSessionCompleted;
                    // The game is stopped as well, not only unsubscribed.
                    gameView.Stop();
                    break;

                case MTSResultView resultView:
                    resultView.DoneRequested -= this.OnResultDoneRequested;
                    break;
            }

            // Clearing the content lets OnLoaded tell that Stop emptied the presenter and a menu
            // must be rebuilt.
            this.ScenePresenter.Content = null;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Content is null after Stop has detached the scene, for example when the control is
            // loaded again.
            if (this.ScenePresenter.Content == null)
            {
                this.ShowMenuScene();
            }
            this.ApplyTbasSimulatorMode();
        }

        private void ApplyTbasSimulatorMode()
        {
            // The simulator mode is applied only when the current window is a MainWindow;
            // otherwise nothing changes.
            if (App.CurrentWindow is MainWindow main)
            {
                main.EnableTbasSimulatorMode();
            }
        }

        private void RestoreNormalMode()
        {
            if (App.CurrentWindow is MainWindow main)
            {
                main.DisableTbasSimulatorMode();
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            this.Stop();
        }
    }
}
