/*
 * Runs the pause between scored rounds of MTS Full mode. An upward break stopwatch starts in the
 * constructor. Pressing CONTINUE stops it, swaps the break card for a 3-2-1 countdown with a beep
 * on each number, and then calls the supplied completion callback. On load the control attaches a
 * window interruption watcher and checks that the account still owns the run; a reported
 * interruption or a failed check stops both timers and raises Interrupted. Unloading stops the
 * timers, unhooks their handlers and disposes the watcher.
 */
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using Windows.UI;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// Between-round countdown overlay for MTS Full mode. Shows a stopwatch tracking break
/// duration; when CONTINUE is pressed the stopwatch stops and a 3-2-1 visual countdown runs.
/// </summary>
public sealed partial class MTSFullBreakView : UserControl
{
    public event EventHandler? Interrupted;

    private const int FinalCountdownStart = 3;

    private readonly Action onBreakComplete;
    private readonly DispatcherTimer stopwatchTimer;
    private readonly DispatcherTimer finalCountdownTimer;
    private readonly bool showCallsignDuringCountdown;
    private readonly string callsignDisplay;
    private readonly Color callsignColor;
    private readonly Func<bool>? accountStillOwnsRun;

    private MTSWindowInterruptionWatcher? interruptionWatcher;
    private int elapsedBreakSeconds;
    private int finalCountdownValue = FinalCountdownStart;
    /// <summary>
    /// Set by the first CONTINUE so that repeated clicks cannot restart the countdown; nothing
    /// clears it.
    /// </summary>
    private bool hasStartedFinalCountdown;

    public MTSFullBreakView(
        int completedRoundNumber,
        int roundCount,
        string upNextLabel,
        Action onBreakComplete,
        bool showCallsignDuringCountdown = false,
        string callsignDisplay = "",
        Color callsignColor = default,
        Func<bool>? accountStillOwnsRun = null)
    {
        InitializeComponent();
        this.accountStillOwnsRun = accountStillOwnsRun;
        this.onBreakComplete = onBreakComplete;
        this.showCallsignDuringCountdown = showCallsignDuringCountdown;
        this.callsignDisplay = callsignDisplay;
        this.callsignColor = callsignColor;

        stopwatchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        stopwatchTimer.Tick += OnStopwatchTick;

        finalCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        finalCountdownTimer.Tick += OnFinalCountdownTimerTick;

        // Keeps the shown round within 1..roundCount, so a round number of 0 displays as ROUND 1;
        // Math.Clamp throws if roundCount is below 1.
        var clampedRound = Math.Clamp(completedRoundNumber, 1, roundCount);
        CompletedRoundText.Text = $"ROUND {clampedRound} OF {roundCount} COMPLETE";
        UpNextText.Text = $"UP NEXT: {upNextLabel}";

        if (showCallsignDuringCountdown)
        {
            CallsignCountdownLabel.Text = callsignDisplay;
            CallsignCountdownLabel.Foreground = new SolidColorBrush(callsignColor);
        }

        UpdateStopwatchText();
        // The stopwatch starts here rather than on Loaded, so break time counts from construction.
        stopwatchTimer.Start();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control is re-added to the tree; the guard keeps a single
        // watcher and subscription.
        if (interruptionWatcher is not null)
        {
            return;
        }

        interruptionWatcher = new MTSWindowInterruptionWatcher();
        interruptionWatcher.Interrupted += OnInterrupted;
        interruptionWatcher.Attach(App.CurrentWindow);

        // A null delegate skips the check; otherwise losing ownership before load counts as an
        // immediate interruption.
        if (accountStillOwnsRun is not null && !accountStillOwnsRun())
        {
            OnInterrupted(this, EventArgs.Empty);
        }
    }

    private void OnInterrupted(object? sender, EventArgs e)
    {
        stopwatchTimer.Stop();
        finalCountdownTimer.Stop();
        Interrupted?.Invoke(this, EventArgs.Empty);
    }

    private void OnContinueButtonClick(object sender, RoutedEventArgs e) => StartFinalCountdown();

    private void OnStopwatchTick(object? sender, object e)
    {
        elapsedBreakSeconds++;
        UpdateStopwatchText();
    }

    private void OnFinalCountdownTimerTick(object? sender, object e)
    {
        // StartFinalCountdown already shows 3, so the ticks show 2 and then 1 with a beep each.
        // The third tick reaches 0, stops the timer and calls onBreakComplete, about three seconds
        // after CONTINUE.
        finalCountdownValue--;

        if (finalCountdownValue > 0)
        {
            FinalCountdownText.Text = finalCountdownValue.ToString();
            AudioService.Instance.PlayBeep();
            return;
        }

        finalCountdownTimer.Stop();
        onBreakComplete?.Invoke();
    }

    private void StartFinalCountdown()
    {
        if (hasStartedFinalCountdown) return;
        hasStartedFinalCountdown = true;

        stopwatchTimer.Stop();
        BreakCard.Visibility = Visibility.Collapsed;
        CountdownPanel.Visibility = Visibility.Visible;
        if (showCallsignDuringCountdown)
        {
            CallsignCountdownLabel.Visibility = Visibility.Visible;
        }

        // Reset so the sequence always begins at 3 and the first beep matches the first number
        // shown.
        finalCountdownValue = FinalCountdownStart;
        FinalCountdownText.Text = finalCountdownValue.ToString();
        AudioService.Instance.PlayBeep();
        finalCountdownTimer.Start();
    }

    private void UpdateStopwatchText()
    {
        // Splits the count into whole minutes and leftover seconds, so 125 seconds shows BREAK:
        // 02:05; beyond 99 minutes the minute part grows past two digits.
        var minutes = elapsedBreakSeconds / 60;
        var seconds = elapsedBreakSeconds % 60;
        BreakStopwatchText.Text = $"BREAK: {minutes:00}:{seconds:00}";
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        stopwatchTimer.Stop();
        finalCountdownTimer.Stop();
        // The watcher field is nulled after disposal, so a later Loaded creates a fresh watcher
        // instead of returning early.
        stopwatchTimer.Tick -= OnStopwatchTick;
        finalCountdownTimer.Tick -= OnFinalCountdownTimerTick;

        if (interruptionWatcher is not null)
        {
            interruptionWatcher.Interrupted -= OnInterrupted;
            interruptionWatcher.Dispose();
            interruptionWatcher = null;
        }
    }
}
