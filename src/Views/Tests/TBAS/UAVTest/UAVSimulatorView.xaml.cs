using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Threading.Tasks;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest;

/// <summary>
/// Root container for the UAV TBAS test.
/// Uses a scene-based navigation system with UAVMenuScene as the root container.
/// Scenes:
/// - Menu: Main menu with welcome message, Take Test button, instructions
/// - Game: Test scenario (UAVGameView)
/// - Result: Test results display
/// </summary>
public sealed partial class UAVSimulatorView : UserControl
{
    /// <summary>
    /// One run per game attempt. It is cancelled whenever the user leaves the menu, the game, or
    /// the whole view.
    /// </summary>
    private AFOQTTBASPrep.Services.Analytics.SimulatorAnalyticsRun? analyticsRun;
    private readonly Action onNavigateBack;
    private readonly Action? onLeaveConfirmed;

    // Scene references
    private UAVMenuScene? menuScene;
    private UAVGameView? gameView;
    private UAVResultView? resultView;

    public UAVSimulatorView(Action onNavigateBack, Action? onLeaveConfirmed = null)
    {
        InitializeComponent();
        
        this.onNavigateBack = onNavigateBack;
        this.onLeaveConfirmed = onLeaveConfirmed;

        // Block access without full entitlement
        if (!AFOQTTBASPrep.Services.EntitlementService.Instance.HasFullAccess)
        {
            // Without full access, no scene is built and OnLoaded is never hooked, so simulator
            // mode is never enabled.
            AFOQTTBASPrep.Services.EntitlementService.Instance.RouteLockedContentAttempt();
            // The exit is deferred until Loaded rather than raised from inside the constructor.
            Loaded += (_, _) => onNavigateBack?.Invoke();
            return;
        }
        
        Loaded += OnLoaded;
        
        // Start with the menu scene
        ShowMenuScene();
    }

    /// <summary>
    /// Shows the menu scene with Take Test button, instructions, and scores.
    /// </summary>
    private void ShowMenuScene()
    {
        // Returning to the menu abandons any unfinished analytics run.
        analyticsRun?.Cancel();
        // Pass overlay container for the score panel
        menuScene = new UAVMenuScene(HandleBackNavigation, HandleStartGame, OverlayContainer);
        ScenePresenter.Content = menuScene;
    }

    /// <summary>
    /// Handles back navigation from the menu.
    /// </summary>
    private void HandleBackNavigation()
    {
        // During a full TBAS run, back becomes "leave the run" — confirm,
        // then abandon the whole attempt rather than just this leg.
        if (AFOQTTBASPrep.Services.FullTbasRunContext.IsActive)
        {
            // The dialog is awaited on its own task; back navigation returns at once.
            _ = ConfirmLeaveFromMenuAsync();
            return;
        }

        RestoreNormalMode();
        onNavigateBack?.Invoke();
    }

    private async Task ConfirmLeaveFromMenuAsync()
    {
        // When no leave callback was given, a confirmed leave falls back to plain back navigation.
        if (await AFOQTTBASPrep.Views.Tests.TBAS.TbasLeaveDialog.ShowAsync(
                XamlRoot, AFOQTTBASPrep.Views.Tests.TBAS.TbasLeaveDialogSimulator.Uav))
        {
            (onLeaveConfirmed ?? onNavigateBack)?.Invoke();
        }
    }

    /// <summary>
    /// Handles back navigation from the game scene.
    /// </summary>
    private void HandleGameBackNavigation()
    {
        // Cancelled before either exit so an abandoned game is never reported as complete.
        analyticsRun?.Cancel();
        // Back from inside a full run should end the whole attempt, not
        // return to the standalone menu scene.
        if (AFOQTTBASPrep.Services.FullTbasRunContext.IsActive)
        {
            (onLeaveConfirmed ?? onNavigateBack)?.Invoke();
            return;
        }
        ShowMenuScene();
    }

    /// <summary>
    /// Handles starting the game from the menu.
    /// </summary>
    private void HandleStartGame()
    {
        ShowGameScene();
    }

    /// <summary>
    /// Shows the game scene for the UAV test.
    /// </summary>
    private void ShowGameScene()
    {
        analyticsRun?.Cancel();
        analyticsRun = new AFOQTTBASPrep.Services.Analytics.SimulatorAnalyticsRun("uav_tbas", "keyboard", (n, v) => AFOQTTBASPrep.Services.Analytics.UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(n, v), runContext: AFOQTTBASPrep.Services.FullTbasRunContext.TelemetryFor(AFOQTTBASPrep.Services.FullTbasLeg.Uav));
        // Held in a local so this game's completion reports to its own run, even after a later
        // ShowGameScene replaces the field.
        AFOQTTBASPrep.Services.Analytics.SimulatorAnalyticsRun currentRun = analyticsRun;
        // Owner and leg are captured at start, so the save targets the account and leg active when
        // the attempt began, not when it finished.
        var saveOwner = AFOQTTBASPrep.Services.AuthService.Instance.Sessions.Capture();
        var saveLeg = AFOQTTBASPrep.Services.FullTbasRunContext.LegContext;
        gameView = new UAVGameView(HandleGameBackNavigation, (targets) =>
        {
            // Report the completed run to analytics; guarded so a failure here
            // never blocks the completion handling below.
            try
            {
                // An empty or null result is not reported to analytics.
                if (targets is not null && targets.Count > 0)
                {
                    var result = UAVTestResult.CreateFromTargetData(targets);
                    currentRun.Complete(
                        result.TotalDuration,
                        AFOQTTBASPrep.Services.Analytics.SimulatorAnalyticsRun.QuestionScore(
                            result.CorrectAnswers, result.TotalQuestions));
                }
            }
            catch (Exception) { }

            // Outside the try, so completion handling always runs even when analytics throws.
            HandleTestComplete(targets, saveOwner, saveLeg);
        });
        ScenePresenter.Content = gameView;
    }

    /// <summary>
    /// Handles test completion.
    /// </summary>
    private async void HandleTestComplete(System.Collections.Generic.List<AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.TargetData>? targetData, AFOQTTBASPrep.Services.AccountSessionTracker.Snapshot saveOwner, AFOQTTBASPrep.Services.TBASRun.TbasLegContext? saveLeg)
    {
        try
        {
            // With no targets nothing is saved and no result scene appears; the game view stays
            // shown.
            if (targetData == null) return;
            if (targetData.Count == 0) return;

            // Determine if this was a full test (all presets selected)
            // If UAVSessionModes.IsFull is true, it means all presets were selected
            bool isFullRun = AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.UAVSessionModes.IsFull || AFOQTTBASPrep.Services.FullTbasRunContext.UsesCompositeUavProfile;

            // Inside a full run the saved leg is handed back to the run context.
            bool insideRun = saveLeg != null || AFOQTTBASPrep.Services.FullTbasRunContext.UsesCompositeUavProfile;

            // Save the leg over THIS attempt's row (not "today's newest"). Then
            // either hand off to the run coordinator (completes the run) or
            // animate onward standalone.
            bool saved = await AFOQTTBASPrep.Services.TBASRun.TbasRunHost.SaveLegRowAsync(
                saveLeg, saveOwner,
                () => AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services.UAVRunSaver.SaveCompletedRunAsync(
                    targetData, isFullRun));

            // Inside a full run the run context takes over after the save, and no result scene is
            // shown.
            if (insideRun)
            {
                // The save outcome is reported either way so the run coordinator can continue or
                // handle the failure.
                if (saved)
                    AFOQTTBASPrep.Services.FullTbasRunContext.NotifyLegSaved(AFOQTTBASPrep.Services.FullTbasLeg.Uav, saveLeg);
                else
                    AFOQTTBASPrep.Services.FullTbasRunContext.NotifyLegSaveFailed(AFOQTTBASPrep.Services.FullTbasLeg.Uav, saveLeg);
                return;
            }

            ShowResultScene(targetData);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Shows the result scene.
    /// </summary>
    private void ShowResultScene(System.Collections.Generic.List<AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.TargetData> targetData)
    {
        try
        {
            // From results, the menu callback cancels analytics, and play again starts a fresh
            // run.
            resultView = new UAVResultView(targetData, 
                ShowMenuScene, 
                HandlePlayAgain);
            ScenePresenter.Content = resultView;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Handles play again from the results.
    /// </summary>
    private void HandlePlayAgain()
    {
        ShowGameScene();
    }

    private void ApplySimulatorMode()
    {
        if (App.CurrentWindow is MainWindow mainWindow)
        {
            mainWindow.EnableTbasSimulatorMode();
        }
    }

    /// <summary>
    /// Inside a full run the simulator mode must persist for the next leg.
    /// </summary>
    private void RestoreNormalMode()
    {
        // Inside a full run the simulator mode must persist for the next leg.
        if (AFOQTTBASPrep.Services.FullTbasRunContext.IsActive) return;
        if (App.CurrentWindow is MainWindow mainWindow)
        {
            mainWindow.DisableTbasSimulatorMode();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplySimulatorMode();
    }

    /// <summary>
    /// Wired from XAML, so it also runs for the locked-access path. RestoreNormalMode then only
    /// disables the mode outside a full run.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        RestoreNormalMode();
    }

    /// <summary>
    /// Stop the test and clean up (called when navigating away).
    /// </summary>
    public void Stop()
    {
        analyticsRun?.Cancel();
        RestoreNormalMode();
    }
}
