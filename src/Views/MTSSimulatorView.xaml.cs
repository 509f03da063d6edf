/*
 * Hosts a multitask simulator that keeps one scene at a time in ScenePresenter, swapping between a
 * menu, a game, a break between full-mode rounds, and single or full result views. Each Show
 * method first detaches the current scene by unhooking its events and stopping a game. It then
 * builds the next view and subscribes the handlers whose events trigger the next swap. Full-mode
 * progress lives in the orchestrator, which decides after each round whether to break, finish or
 * fail, while practice runs save and show their result directly. Each start from the menu captures
 * the owning account and TBAS leg for saving and creates a fresh analytics run, which is later
 * completed or cancelled.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;
using AFOQTTBASPrep.Services.TBASRun;
using AFOQTTBASPrep.Views.Tests.TBAS;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// MTS simulator host that swaps between menu, game, break and result scenes.
/// </summary>
public sealed partial class MTSSimulatorView : UserControl
{
    /// <summary>
    /// Replaced on every start from the menu after the previous run is cancelled, so at most one
    /// run is live; null before the first start.
    /// </summary>
    private SimulatorAnalyticsRun? analyticsRun;
    private readonly Action? onNavigateBack;
    private readonly Action? onLeaveConfirmed;

    private readonly MTSDataService dataService = new();
    private readonly MTSFullModeOrchestrator fullModeOrchestrator = new();
    /// <summary>
    /// Makes session_end fire at most once per full session; it is reset only in
    /// StartFullModeSession.
    /// </summary>
    private bool fullSessionEndReported;
    /// <summary>
    /// Captured at start so the save is attributed to the account and leg that began the run even
    /// if the signed-in user changes mid-run; when null, the save captures the current session
    /// instead.
    /// </summary>
    private AccountSessionTracker.Snapshot? saveOwner;
    private TbasLegContext? saveLeg;

    public MTSSimulatorView(Action onNavigateBack, Action? onLeaveConfirmed = null)
    {
        this.InitializeComponent();
        this.onNavigateBack = onNavigateBack;
        this.onLeaveConfirmed = onLeaveConfirmed;
        // Without full access no scene is built; navigation back waits for the Loaded event
        // instead of running inside the constructor.
        if (!EntitlementService.Instance.HasFullAccess)
        {
            EntitlementService.Instance.RouteLockedContentAttempt();
            Loaded += NavigateBackAfterLockedLoad;
            return;
        }
        Loaded += OnLoaded;
        ShowMenuScene();
    }

    public void Stop()
    {
        // The "left" report must come before CancelSession, because it only fires while the
        // orchestrator still reports an active session.
        ReportFullSessionLeftIfNeeded();
        analyticsRun?.Cancel();
        fullModeOrchestrator.CancelSession();
        MTSProfileStore.Instance.EndRound();
        RestoreNormalMode();
        DetachCurrentScene();
    }

    // ===== Scene Management =====

    private void ShowMenuScene()
    {
        // Same teardown order as Stop, except that window mode is kept and a fresh menu replaces
        // the old scene.
        ReportFullSessionLeftIfNeeded();
        analyticsRun?.Cancel();
        fullModeOrchestrator.CancelSession();
        MTSProfileStore.Instance.EndRound();
        DetachCurrentScene();

        var menu = new MTSMenuView(OverlayContainer);
        menu.NavigateBackRequested += OnMenuBackRequested;
        menu.StartRequested += OnMenuStartRequested;
        ScenePresenter.Content = menu;
    }

    private void ShowGameScene(MTSGameSettings settings, string userCallsign, MTSEffectiveProfile? runProfile = null)
    {
        DetachCurrentScene();
        // Read after detaching but before building the game: a continuing full session or a
        // composite TBAS profile marks the game as a fixed full run.
        var continuingFull = fullModeOrchestrator.IsSessionActive;

        var game = new MTSGameView(settings, userCallsign, runProfile);
        game.IsFixedFullRun = continuingFull || FullTbasRunContext.UsesCompositeMtsProfile;
        game.NavigateBackRequested += OnGameBackRequested;
        game.SessionCompleted += OnGameSessionCompleted;
        ScenePresenter.Content = game;
    }

    private void ShowBreakScene()
    {
        DetachCurrentScene();
        // BeginBreak runs before the round number, count and labels are read for the break view.
        fullModeOrchestrator.BeginBreak();

        var breakView = new MTSFullBreakView(
            fullModeOrchestrator.CompletedRoundNumber(),
            fullModeOrchestrator.RoundCount,
            fullModeOrchestrator.NextRoundLabel(),
            OnBreakComplete,
            fullModeOrchestrator.NextRoundIncludesRadio(),
            fullModeOrchestrator.CallsignDisplay,
            fullModeOrchestrator.CallsignColor,
            () => fullModeOrchestrator.AccountStillOwnsRun(AuthService.Instance.CurrentUid));
        breakView.Interrupted += OnBreakInterrupted;
        ScenePresenter.Content = breakView;
    }

    private void OnBreakInterrupted(object? sender, EventArgs e)
    {
        // The handler is removed first; an interruption from a break view that is no longer
        // displayed is then ignored so it cannot reset the current scene.
        if (sender is MTSFullBreakView breakView)
            breakView.Interrupted -= OnBreakInterrupted;
        if (!ReferenceEquals(sender, ScenePresenter.Content))
            return;
        ShowMenuScene();
    }

    private void ShowResultScene(MTSSessionResult result)
    {
        DetachCurrentScene();

        var resultView = new MTSResultView(OverlayContainer);
        resultView.LoadResult(result);
        resultView.DoneRequested += OnResultDoneRequested;
        ScenePresenter.Content = resultView;
    }

    private void ShowFullResultScene(MTSFullModeData fullModeData)
    {
        DetachCurrentScene();

        var result = new MTSFullResultView(fullModeData, OverlayContainer);
        result.DoneRequested += OnResultDoneRequested;
        ScenePresenter.Content = result;
    }

    // ===== Event Handlers =====

    private async void OnGameSessionCompleted(object? sender, MTSSessionResult result)
    {
        // Full-mode rounds go to the orchestrator; only single runs are scored and saved here.
        if (fullModeOrchestrator.IsSessionActive)
        {
            HandleFullModeRoundCompletion(result);
            return;
        }

        // Analytics are completed only when the sender is the scene still shown, but the save
        // below runs either way.
        if (ReferenceEquals(sender, ScenePresenter.Content))
        {
            analyticsRun?.Complete(
                result.TotalSimulatorTime,
                SimulatorAnalyticsRun.MtsPoints(
                    result.MemorizationScore,
                    result.CalculationScore,
                    result.GaugeScore,
                    result.RadioScore,
                    result.SelectedSubtests?.Memorization == true,
                    result.SelectedSubtests?.Calculation == true,
                    result.SelectedSubtests?.Gauge == true,
                    result.SelectedSubtests?.Radio == true));
        }
        await SaveAndShowSingleResultAsync(result);
    }

    private void HandleFullModeRoundCompletion(MTSSessionResult roundResult)
    {
        // The orchestrator receives two callbacks: one completes analytics with full-mode time and
        // all four subtests counted, the other starts the save without awaiting it. The
        // FullModeData! access requires the final result to carry full-mode data.
        switch (fullModeOrchestrator.HandleRoundCompletion(
                    roundResult,
                    AuthService.Instance.CurrentUid,
                    finalResult => analyticsRun?.Complete(
                        finalResult.FullModeData!.TotalTimeUsed,
                        SimulatorAnalyticsRun.MtsPoints(
                            finalResult.MemorizationScore,
                            finalResult.CalculationScore,
                            finalResult.GaugeScore,
                            finalResult.RadioScore,
                            useMemory: true,
                            useCalculation: true,
                            useGauge: true,
                            useRadio: true)),
                    finalResult => _ = SaveAndShowFullResultAsync(finalResult)))
        {
            case MTSFullRoundOutcome.Break:
                ShowBreakScene();
                break;

            case MTSFullRoundOutcome.Finished:
                // The result scene is not shown here; the save callback shows it, or hands off to
                // the TBAS run, when saving ends.
                MTSProfileStore.Instance.EndRound();
                break;

            case MTSFullRoundOutcome.Failed:
                MTSProfileStore.Instance.EndRound();
                // A failed full session cancels analytics instead of completing it and returns to
                // the menu.
                analyticsRun?.Cancel();
                ShowMenuScene();
                break;

            default:
                ShowMenuScene();
                break;
        }
    }

    private void OnBreakComplete()
    {
        // If another account is now signed in, the session is abandoned, which the IsSessionActive
        // check then catches.
        fullModeOrchestrator.AbandonIfAccountChanged(AuthService.Instance.CurrentUid);
        if (!fullModeOrchestrator.IsSessionActive)
        {
            ShowMenuScene();
            return;
        }

        // The round advances before its settings are read, so the next game uses the new round's
        // settings.
        fullModeOrchestrator.AdvanceFromBreak();
        var nextSettings = fullModeOrchestrator.CurrentRoundSettings();
        ShowGameScene(nextSettings, fullModeOrchestrator.UserCallsign, fullModeOrchestrator.RunProfile);
    }

    private async System.Threading.Tasks.Task SaveAndShowSingleResultAsync(MTSSessionResult result)
    {
        await SaveOwnedResultAsync(result);
        // Runs even when the save fails, because SaveOwnedResultAsync returns false rather than
        // throwing.
        ShowResultScene(result);
    }

    private async System.Threading.Tasks.Task<bool> SaveOwnedResultAsync(MTSSessionResult result)
    {
        try
        {
            // The leg and owner captured at start decide where the row goes; the data service
            // write is wrapped so the host can report success.
            var saved = await TbasRunHost.SaveLegRowAsync(saveLeg, saveOwner ?? AuthService.Instance.Sessions.Capture(), async () =>
            {
                await dataService.SaveResultAsync(result);
                return true;
            });
            if (saved)
            {
                // Progress sync is fired without waiting, keyed by "mts" and the test's UUID.
                _ = ProgressSyncManager.Instance.RecordSimulatorSavedAsync("mts", result.TestUuid.ToString());
            }
            return saved;
        }
        catch (Exception)
        {
            // Any exception during saving is turned into a false result.
            return false;
        }
    }

    private async System.Threading.Tasks.Task SaveAndShowFullResultAsync(MTSSessionResult result)
    {
        // The leg is copied before the await, so a new start that reassigns saveLeg cannot change
        // which leg gets notified.
        var runLeg = saveLeg;
        var insideRun = runLeg != null || FullTbasRunContext.UsesCompositeMtsProfile;
        var saved = await SaveOwnedResultAsync(result);
        // Rounds completed falls back to 0 when the result has no full-mode data.
        ReportFullSessionEnd("completed", result.FullModeData, result.FullModeData?.RoundCount ?? 0);
        // Inside a TBAS run the outcome is reported back to the run context and no result scene is
        // shown.
        if (insideRun)
        {
            if (FullTbasRunContext.UsesCompositeMtsProfile)
                MTSProfileStore.Instance.EndRound();
            if (saved)
                FullTbasRunContext.NotifyLegSaved(FullTbasLeg.Mts, runLeg);
            else
                FullTbasRunContext.NotifyLegSaveFailed(FullTbasLeg.Mts, runLeg);
            return;
        }

        // Not inside a TBAS run — show the individual simulator result.
        if (result.FullModeData != null)
            ShowFullResultScene(result.FullModeData);
    }

    private void OnMenuBackRequested(object? sender, EventArgs e)
    {
        // During a TBAS run, leaving needs confirmation; otherwise the view stops and navigates
        // back at once.
        if (FullTbasRunContext.IsActive)
        {
            _ = ConfirmLeaveFromMenuAsync();
            return;
        }

        Stop();
        onNavigateBack?.Invoke();
    }

    private async System.Threading.Tasks.Task ConfirmLeaveFromMenuAsync()
    {
        // Nothing happens if the dialog is declined; the leave callback is preferred over plain
        // back navigation.
        if (!await TbasLeaveDialog.ShowAsync(XamlRoot, TbasLeaveDialogSimulator.Mts))
            return;
        var leave = onLeaveConfirmed ?? onNavigateBack;
        leave?.Invoke();
    }

    private void NavigateBackAfterLockedLoad(object sender, RoutedEventArgs e)
    {
        // The handler removes itself so the redirect happens only on the first load.
        Loaded -= NavigateBackAfterLockedLoad;
        onNavigateBack?.Invoke();
    }

    private void OnMenuStartRequested(object? sender, MTSMenuStartArgs e)
    {
        analyticsRun?.Cancel();
        saveOwner = AuthService.Instance.Sessions.Capture();
        saveLeg = FullTbasRunContext.LegContext;
        // Only "full" in any casing selects full mode; e.g. "FULL" gives "full", while any other
        // value gives "practice".
        var mode = string.Equals(e.SessionMode, "full", StringComparison.OrdinalIgnoreCase) ? "full" : "practice";
        analyticsRun = new SimulatorAnalyticsRun(
            "multitask",
            "mouse",
            (name, values) => UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(name, values),
            mode,
            FullTbasRunContext.TelemetryFor(FullTbasLeg.Mts));

        if (string.Equals(e.SessionMode, "full", StringComparison.OrdinalIgnoreCase))
        {
            StartFullModeSession(e);
            return;
        }

        // A practice start clears any full session still held by the orchestrator.
        fullModeOrchestrator.CancelSession();
        ShowGameScene(e.Settings, e.UserCallsign);
    }

    private void StartFullModeSession(MTSMenuStartArgs menuArgs)
    {
        fullSessionEndReported = false;
        // A null profile aborts the start and returns to the menu.
        var roundProfile = FullTbasRunContext.MtsProfileForRound(
            FullTbasRunContext.UsesCompositeMtsProfile,
            TbasRunHost.ActiveMtsProfile,
            MTSProfileStore.Instance.BeginRound);
        if (roundProfile == null)
        {
            ShowMenuScene();
            return;
        }

        fullModeOrchestrator.StartNewSession(
            menuArgs.UserCallsign,
            menuArgs.CallsignDisplay,
            menuArgs.CallsignColor,
            roundProfile,
            AuthService.Instance.CurrentUid);

        var roundSettings = fullModeOrchestrator.CurrentRoundSettings();
        ShowGameScene(roundSettings, menuArgs.UserCallsign, roundProfile);
    }

    private void OnGameBackRequested(object? sender, EventArgs e)
    {
        // Reported before the session is cancelled, for the same reason as in Stop.
        ReportFullSessionLeftIfNeeded();
        analyticsRun?.Cancel();
        if (fullModeOrchestrator.IsSessionActive)
        {
            fullModeOrchestrator.CancelSession();
            MTSProfileStore.Instance.EndRound();
        }

        // Inside a TBAS run, backing out of a game leaves the simulator instead of returning to
        // its menu.
        if (FullTbasRunContext.IsActive)
        {
            var leave = onLeaveConfirmed ?? onNavigateBack;
            leave?.Invoke();
            return;
        }

        ShowMenuScene();
    }

    private void OnResultDoneRequested(object? sender, EventArgs e)
    {
        ShowMenuScene();
    }

    // ===== Scene Cleanup =====

    private void DetachCurrentScene()
    {
        // Only handlers this class attached are removed; a running game is also stopped before it
        // is dropped.
        switch (ScenePresenter.Content)
        {
            case MTSMenuView menu:
                menu.NavigateBackRequested -= OnMenuBackRequested;
                menu.StartRequested -= OnMenuStartRequested;
                break;
            case MTSGameView game:
                game.NavigateBackRequested -= OnGameBackRequested;
                game.SessionCompleted -= OnGameSessionCompleted;
                game.Stop();
                break;
            case MTSResultView result:
                result.DoneRequested -= OnResultDoneRequested;
                break;
            case MTSFullResultView fullResult:
                fullResult.DoneRequested -= OnResultDoneRequested;
                break;
        }
        // Clearing the presenter leaves nothing shown until the caller sets the next scene.
        ScenePresenter.Content = null;
    }

    // ===== Lifecycle =====

    private void ReportFullSessionLeftIfNeeded()
    {
        if (!fullModeOrchestrator.IsSessionActive)
            return;
        ReportFullSessionEnd("left", null, fullModeOrchestrator.CompletedRoundCount);
    }

    private void ReportFullSessionEnd(string endReason, MTSFullModeData? data, int roundsCompleted)
    {
        // The flag is set before the event is built, so a repeat call for the same session sends
        // nothing.
        if (fullSessionEndReported || !SimulatorAnalyticsRun.TbasRunTelemetryEnabled)
            return;
        fullSessionEndReported = true;

        // Defaults cover an ended session with no data, e.g. "left", which reports zero percent,
        // not passed and zero decrements.
        var values = new Dictionary<string, object>
        {
            ["sim_type"] = "multitask",
            ["mode"] = "full",
            ["endReason"] = endReason,
            ["roundsCompleted"] = roundsCompleted,
            ["examRoundPercent"] = 0,
            ["examRoundPassed"] = false,
            ["decrementMemorization"] = 0,
            ["decrementCalculation"] = 0,
            ["decrementGauge"] = 0,
            ["decrementRadio"] = 0,
        };

        if (data != null)
        {
            var summary = MTSFullResults.Summarize(data);
            values["examRoundPercent"] = summary.ExamRoundPercent;
            values["examRoundPassed"] = summary.ExamRoundPassed;
            values["decrementMemorization"] = summary.DecrementMemorization;
            values["decrementCalculation"] = summary.DecrementCalculation;
            values["decrementGauge"] = summary.DecrementGauge;
            values["decrementRadio"] = summary.DecrementRadio;
        }

        // TBAS telemetry is merged last, so its keys overwrite any same-named keys set above.
        var tbasTelemetry = FullTbasRunContext.TelemetryFor(FullTbasLeg.Mts);
        if (tbasTelemetry != null)
        {
            foreach (var kv in tbasTelemetry)
            {
                values[kv.Key] = kv.Value;
            }
        }

        // Sent without awaiting, so a reporting failure does not block the scene flow.
        _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync("session_end", values);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ApplyTbasSimulatorMode();
    }

    private void ApplyTbasSimulatorMode()
    {
        if (App.CurrentWindow is MainWindow mainWindow)
            mainWindow.EnableTbasSimulatorMode();
    }

    private void RestoreNormalMode()
    {
        // While a TBAS run is active, the window stays in simulator mode for the rest of the run.
        if (FullTbasRunContext.IsActive)
            return;

        if (App.CurrentWindow is MainWindow mainWindow)
            mainWindow.DisableTbasSimulatorMode();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unloading runs the same full teardown as an explicit Stop.
        Stop();
    }
}
