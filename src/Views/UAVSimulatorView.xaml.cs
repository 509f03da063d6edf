using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Input;
using Windows.UI.Core;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// UAV Simulator View - Main scene controller
/// Manages Menu -> Game -> Result -> Replay flow
/// </summary>
public sealed partial class UAVSimulatorView : UserControl
{
    /// <summary>
    /// Scenes are rebuilt on each transition, so these fields hold only the latest instance of
    /// each.
    /// </summary>
    private readonly Action onNavigateBack;
    private UAVMenuScene? menuScene;
    private UAVGameView? gameView;
    private Views.Tests.TBAS.UAVTest.UAVResultView? resultView;

    public UAVSimulatorView(Action onNavigateBack)
    {
        this.InitializeComponent();
        this.onNavigateBack = onNavigateBack;

        // Without full access, refuse to render the game scene and navigate back.
        if (!EntitlementService.Instance.HasFullAccess)
        {
            // Returning here leaves no scene and no simulator mode; navigation back waits for
            // Loaded so the host has finished attaching this view.
            EntitlementService.Instance.RouteLockedContentAttempt();
            this.Loaded += (_, _) => this.onNavigateBack?.Invoke();
            return;
        }

        // Simulator mode is applied on Loaded because the main window controls it and this view
        // must be in the tree first.
        this.Loaded += OnLoaded;

        // Start with menu scene
        ShowMenuScene();
    }

    /// <summary>
    /// Show menu scene with start game button
    /// </summary>
    private void ShowMenuScene()
    {
        menuScene = new UAVMenuScene(
            onNavigateBack: HandleBackNavigation,
            onStartGame: HandleStartGame,
            overlayHost: OverlayContainer
        );

        ScenePresenter.Content = menuScene;
    }

    /// <summary>
    /// Handle back navigation from menu
    /// </summary>
    private void HandleBackNavigation()
    {
        // Restore global controls when leaving the simulator
        RestoreNormalMode();
        // Normal mode is restored before leaving so global controls are back even if Unloaded is
        // delayed.
        onNavigateBack?.Invoke();
    }

    /// <summary>
    /// Handle start game button click
    /// </summary>
    private void HandleStartGame()
    {
        // Report simulator_started for the start/complete funnel.
        _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
            eventType: "simulator_started",
            payload: new Dictionary<string, object?>
            {
                ["sim_type"] = "uav_tbas",
                ["input_method"] = "keyboard"
            });

        ShowGameScene();
    }

    /// <summary>
    /// Show game scene with callback to return to menu and handle test completion
    /// </summary>
    private void ShowGameScene()
    {
        // A new game view is built for every start and replay, so no state carries over between
        // runs.
        gameView = new UAVGameView(
            onNavigateBack: ShowMenuScene,
            onTestComplete: HandleTestComplete
        );

        ScenePresenter.Content = gameView;
    }

    /// <summary>
    /// Handle test completion and show results
    /// </summary>
    private void HandleTestComplete(List<TargetData>? targetData)
    {
        try
        {
            // A null or empty result list leaves the game view showing and reports no completion
            // event.
            if (targetData == null)
            {
                return;
            }

            if (targetData.Count == 0)
            {
                return;
            }

            ShowResultScene(targetData);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Show result scene with test results
    /// </summary>
    private void ShowResultScene(List<TargetData> targetData)
    {
        // Report simulator_completed for the start/complete funnel.
        _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
            eventType: "simulator_completed",
            payload: new Dictionary<string, object?>
            {
                ["sim_type"] = "uav_tbas"
            });

        try
        {
            resultView = new Views.Tests.TBAS.UAVTest.UAVResultView(
                targetData,
                onBackToMenu: ShowMenuScene,
                onPlayAgain: HandlePlayAgain
            );

            ScenePresenter.Content = resultView;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Handle play again button click
    /// </summary>
    private void HandlePlayAgain()
    {
        ShowGameScene();
    }

    /// <summary>
    /// Apply simulator mode: hide global controls only
    /// </summary>
    private void ApplySimulatorMode()
    {
        // Try to access parent window
        if (App.CurrentWindow is MainWindow mainWindow)
        {
            mainWindow.EnableTbasSimulatorMode();
        }
    }

    /// <summary>
    /// Restore normal mode: show all global controls
    /// </summary>
    private void RestoreNormalMode()
    {
        // Try to access parent window
        if (App.CurrentWindow is MainWindow mainWindow)
        {
            mainWindow.DisableTbasSimulatorMode();
        }
    }

    /// <summary>
    /// Handle view loaded - activate simulator mode
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplySimulatorMode();
    }

    /// <summary>
    /// Handle view unloaded - ensure normal mode is restored
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Restoring on Unloaded, Stop and back navigation covers every exit path; repeated calls
        // are expected.
        RestoreNormalMode();
    }

    /// <summary>
    /// Public method to stop any ongoing processes
    /// </summary>
    public void Stop()
    {
        RestoreNormalMode();
    }
}
