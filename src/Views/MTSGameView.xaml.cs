/*
 * Runs one multitask training round inside a view. On load it sets four packaged images, takes a
 * profile (the snapshot passed in, or one from the shared profile store's BeginRound), builds the
 * game engine and starts it under a window interruption watcher that can pause or end the round.
 * Each engine StateChanged event redraws the memorization, calculation, gauge and radio panels
 * from the engine's State, and button clicks are forwarded to engine methods. Stop unhooks and
 * disposes the watcher and engine, and ends the store round when no snapshot was supplied. For
 * fixed full runs, Back pauses the engine and asks for confirmation through a leave dialog before
 * leaving.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using Microsoft.UI;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using System.Text.RegularExpressions;

namespace AFOQTTBASPrep.Views;

public sealed partial class MTSGameView : UserControl
{
    /// <summary>
    /// Static brushes are shared by every instance; SelectedRadioBrush also colors the gauge check
    /// mark.
    /// </summary>
    private static readonly SolidColorBrush SelectedRadioBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 71, 255, 62));
    private static readonly SolidColorBrush UnselectedRadioBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 216, 216, 216));
    private static readonly SolidColorBrush ActiveDigitBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 7, 179, 0));
    private static readonly SolidColorBrush InactiveDigitBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 0, 0));
    private static readonly SolidColorBrush IncorrectRedBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 201, 22, 0));
    private static readonly SolidColorBrush CorrectGreenBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 7, 179, 0));

    private readonly MTSGameSettings settings;
    private readonly string userCallsign;
    /// <summary>
    /// When non-null, the round runs on this profile and the store's BeginRound/EndRound are
    /// skipped; when null, OnLoaded begins a store round and Stop or session completion ends it.
    /// </summary>
    private readonly MTSEffectiveProfile? runProfileSnapshot;
    /// <summary>
    /// Null until OnLoaded builds it and again after Stop disposes it, so every handler guards with
    /// a null check.
    /// </summary>
    private MTSGameEngine? engine;
    /// <summary>
    /// Set by Stop, and by leaving before an engine exists; OnLoaded checks it after its image
    /// awaits so a view unloaded meanwhile never starts an engine, and the leave dialog polls it to
    /// cancel itself.
    /// </summary>
    private bool stopped;
    /// <summary>
    /// Kept so Stop can hide a leave dialog that is still open.
    /// </summary>
    private ContentDialog? activeLeaveDialog;
    /// <summary>
    /// Blocks a second dialog from opening and stops the watcher's unpause from resuming the engine
    /// while a dialog is up.
    /// </summary>
    private bool isLeaveRunDialogOpen;
    /// <summary>
    /// Cached on each state update; once it reaches 0, Back in a full run is ignored.
    /// </summary>
    private int lastRemainingSeconds;
    /// <summary>
    /// Used as a one-shot: each new gauge feedback restarts it, and its first tick hides the
    /// indicators, so feedback shows for about one second.
    /// </summary>
    private readonly DispatcherTimer gaugeFeedbackTimer;
    private MTSWindowInterruptionWatcher? interruptionWatcher;
    /// <summary>
    /// Only a change from this value restarts the one-second display, so repeated state events
    /// carrying the same feedback don't keep the indicator up.
    /// </summary>
    private string lastGaugeFeedback = string.Empty;

    public event EventHandler? NavigateBackRequested;
    public event EventHandler<MTSSessionResult>? SessionCompleted;

    public MTSGameView(MTSGameSettings settings, string userCallsign, MTSEffectiveProfile? runProfileSnapshot = null)
    {
        // Only wiring happens here; the engine is not created until Loaded fires.
        InitializeComponent();
        this.settings = settings;
        this.userCallsign = userCallsign;
        this.runProfileSnapshot = runProfileSnapshot;
        this.gaugeFeedbackTimer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
        this.gaugeFeedbackTimer.Tick += this.OnGaugeFeedbackTimerTick;

        this.Loaded += this.OnLoaded;
        this.Unloaded += this.OnUnloaded;
    }

    /// <summary>
    /// When true, Back goes through the confirmation dialog instead of leaving at once.
    /// </summary>
    public bool IsFixedFullRun { get; set; }

    private void OnGaugeFeedbackTimerTick(object? sender, object e)
    {
        // Stopping first makes the timer fire once per feedback.
        this.gaugeFeedbackTimer.Stop();
        this.GaugeFeedbackIndicator.Visibility = Visibility.Collapsed;
        this.GaugeLateIndicator.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Can run more than once: each step clears its field, so a later call finds watcher and engine
    /// null and returns early. The watcher is torn down even if no engine was ever built, but
    /// EndRound runs only when an engine existed.
    /// </summary>
    public void Stop()
    {
        this.stopped = true;
        this.activeLeaveDialog?.Hide();
        this.activeLeaveDialog = null;
        if (this.interruptionWatcher is not null)
        {
            this.interruptionWatcher.Interrupted -= this.OnRoundInterrupted;
            this.interruptionWatcher.PauseChanged -= this.OnRoundPauseChanged;
            this.interruptionWatcher.Dispose();
            this.interruptionWatcher = null;
        }

        if (this.engine is null)
        {
            return;
        }

        this.gaugeFeedbackTimer.Stop();
        this.engine.StateChanged -= this.OnEngineStateChanged;
        this.engine.SessionCompleted -= this.OnEngineSessionCompleted;
        this.engine.Dispose();
        this.engine = null;
        // Ends the store round only when this view began it in OnLoaded.
        if (this.runProfileSnapshot is null)
        {
            MTSProfileStore.Instance.EndRound();
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Images load before anything else; if Stop ran during these awaits, no engine or store
        // round is created.
        await this.LoadPackagedUiImagesAsync();
        if (this.stopped)
        {
            return;
        }

        MTSEffectiveProfile profile = this.runProfileSnapshot ?? MTSProfileStore.Instance.BeginRound();
        this.engine = new MTSGameEngine(this.settings, this.userCallsign, profile);
        this.engine.StateChanged += this.OnEngineStateChanged;
        this.engine.SessionCompleted += this.OnEngineSessionCompleted;
        this.ApplySubtestAvailability();
        // Any earlier watcher is disposed before a new one replaces it.
        this.interruptionWatcher?.Dispose();
        this.interruptionWatcher = new MTSWindowInterruptionWatcher();
        this.interruptionWatcher.Interrupted += this.OnRoundInterrupted;
        this.interruptionWatcher.PauseChanged += this.OnRoundPauseChanged;
        // Without a current window the watcher is left unattached.
        if (App.CurrentWindow is not null)
        {
            this.interruptionWatcher.Attach(App.CurrentWindow);
        }

        // The engine starts first and is then paused at once if the watcher already reports a
        // paused window, so no round time passes while paused.
        this.engine.Start();
        if (this.interruptionWatcher.IsPaused)
        {
            this.engine.Pause();
        }
    }

    /// <summary>
    /// An interruption ends the round and leaves the view.
    /// </summary>
    private void OnRoundInterrupted(object? sender, EventArgs e)
    {
        this.Stop();
        this.NavigateBackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Pauses are always applied; a resume is skipped while the leave dialog is open, so the dialog
    /// keeps the round paused until it closes.
    /// </summary>
    private void OnRoundPauseChanged(object? sender, bool paused)
    {
        if (this.engine is null)
        {
            return;
        }

        if (paused)
        {
            this.engine.Pause();
        }
        else if (!this.isLeaveRunDialogOpen)
        {
            this.engine.Resume();
        }
    }

    private async Task LoadPackagedUiImagesAsync()
    {
        await SetPackagedImageAsync(this.MemorizationCheckImage, "ms-appx:///Assets/TBAS/MTS/Buttons/mts_memorization_checkmark_button.png");
        await SetPackagedImageAsync(this.MemorizationXImage, "ms-appx:///Assets/TBAS/MTS/Buttons/mts_memorization_x_button.png");
        await SetPackagedImageAsync(this.GaugeBackgroundImage, "ms-appx:///Assets/TBAS/MTS/Gauge/mts_gauge_background.png");
        await SetPackagedImageAsync(this.GaugeNeedle, "ms-appx:///Assets/TBAS/MTS/Gauge/mts_gauge_needle.png");
    }

    /// <summary>
    /// If the asset loader returns null, the image falls back to a BitmapImage built straight from
    /// the URI.
    /// </summary>
    private static async Task SetPackagedImageAsync(Image? image, string msAppxUri)
    {
        if (image is null || string.IsNullOrWhiteSpace(msAppxUri))
        {
            return;
        }

        ImageSource? source = await SpecialAssetLoader.LoadPackagedImageAsync(msAppxUri);
        image.Source = source ?? new BitmapImage(new Uri(msAppxUri));
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        this.Stop();
    }

    /// <summary>
    /// Ends the store round (when this view began it) before raising the event.
    /// </summary>
    private void OnEngineSessionCompleted(object? sender, MTSSessionResult e)
    {
        if (this.runProfileSnapshot is null)
        {
            MTSProfileStore.Instance.EndRound();
        }

        this.SessionCompleted?.Invoke(this, e);
    }

    /// <summary>
    /// Redraws every panel from one State read; nothing is incremental except the gauge feedback
    /// display.
    /// </summary>
    private void OnEngineStateChanged(object? sender, EventArgs e)
    {
        if (this.engine is null)
        {
            return;
        }

        MTSGameState state = this.engine.State;

        this.lastRemainingSeconds = state.RemainingSeconds;
        this.SessionTimerLabel.Text = FormatTime(state.RemainingSeconds);

        // Update memorization panel
        this.MemorizationSequenceLabel.Text = state.MemorizationSequenceDisplay;
        this.MemorizationPromptLabel.Text = state.MemorizationCurrentCharacter;
        this.MemorizationScoreLabel.Text = state.MemorizationScore.ToString();
        this.MemorizationCheckButton.IsEnabled = state.MemorizationEnabled && state.MemorizationInputEnabled;
        this.MemorizationXButton.IsEnabled = state.MemorizationEnabled && state.MemorizationInputEnabled;
        // Only "✓" and "X" are shown; any other value clears the label and resets its color.
        if (state.MemorizationFeedback == "✓")
        {
            this.MemorizationFeedbackLabel.Text = "✓";
            this.MemorizationFeedbackLabel.Foreground = CorrectGreenBrush;
        }
        else if (state.MemorizationFeedback == "X")
        {
            this.MemorizationFeedbackLabel.Text = "X";
            this.MemorizationFeedbackLabel.Foreground = IncorrectRedBrush;
        }
        else
        {
            this.MemorizationFeedbackLabel.Text = string.Empty;
            this.MemorizationFeedbackLabel.Foreground = InactiveDigitBrush;
        }

        // Update calculation panel
        this.CalculationUpperLabel.Text = state.CalculationQuestionActive ? state.CalculationUpperNumber.ToString() : string.Empty;
        this.CalculationLowerLabel.Text = state.CalculationQuestionActive ? state.CalculationLowerNumber.ToString() : string.Empty;
        this.CalculationOperatorLabel.Text = state.CalculationOperator == "-" ? "−" : state.CalculationOperator;
        // Four slots are indexed straight into CalculationDigits; the slot equal to
        // CalculationActiveDigitIndex gets a green border and the rest transparent, e.g. index 2
        // outlines the third slot.
        Button[] calcDigitButtons = { this.CalcDigit0Button, this.CalcDigit1Button, this.CalcDigit2Button, this.CalcDigit3Button };
        Border[] calcDigitIndicators = { this.CalcDigit0Indicator, this.CalcDigit1Indicator, this.CalcDigit2Indicator, this.CalcDigit3Indicator };
        for (int i = 0; i < calcDigitButtons.Length; i++)
        {
            calcDigitButtons[i].Content = state.CalculationDigits[i].ToString();
            calcDigitButtons[i].IsEnabled = state.CalculationEnabled;
            calcDigitIndicators[i].BorderBrush = i == state.CalculationActiveDigitIndex ? ActiveDigitBrush : new SolidColorBrush(Colors.Transparent);
        }

        // When feedback clears, only the text is emptied; the foreground keeps its last color.
        if (state.CalculationFeedback == "✓")
        {
            this.CalculationInfoLabel.Text = "✓";
            this.CalculationInfoLabel.Foreground = CorrectGreenBrush;
        }
        else if (state.CalculationFeedback == "X")
        {
            this.CalculationInfoLabel.Text = "X";
            this.CalculationInfoLabel.Foreground = IncorrectRedBrush;
        }
        else
        {
            this.CalculationInfoLabel.Text = string.Empty;
        }

        this.CalculationScoreLabel.Text = state.CalculationScore.ToString();

        // Update gauge panel
        this.GaugeNeedleRotateTransform.Angle = state.GaugeNeedleAngleDegrees;
        this.GaugeInfoLabel.Text = BuildGaugeInfoText(state);
        this.GaugeScoreLabel.Text = state.GaugeScore.ToString();
        // Acts only when feedback differs from the last value drawn.
        if (state.GaugeFeedback != this.lastGaugeFeedback)
        {
            this.lastGaugeFeedback = state.GaugeFeedback;
            if (!string.IsNullOrEmpty(state.GaugeFeedback))
            {
                this.GaugeFeedbackIndicator.Visibility = Visibility.Visible;
                // "✓" shows a green check; any other non-empty value shows a red X, and "LATE"
                // also shows the late indicator.
                if (state.GaugeFeedback == "✓")
                {
                    this.GaugeFeedbackIndicator.Text = "✓";
                    this.GaugeFeedbackIndicator.Foreground = SelectedRadioBrush;
                    this.GaugeLateIndicator.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.GaugeFeedbackIndicator.Text = "X";
                    this.GaugeFeedbackIndicator.Foreground = IncorrectRedBrush;
                    this.GaugeLateIndicator.Visibility = state.GaugeFeedback == "LATE" ? Visibility.Visible : Visibility.Collapsed;
                }

                // Stop then Start restarts the full one-second interval for the new feedback.
                this.gaugeFeedbackTimer.Stop();
                this.gaugeFeedbackTimer.Start();
            }
            else
            {
                this.GaugeFeedbackIndicator.Visibility = Visibility.Collapsed;
                this.GaugeLateIndicator.Visibility = Visibility.Collapsed;
                this.gaugeFeedbackTimer.Stop();
            }
        }

        // Update radio panel
        Button[] radioButtons = { this.RadioButton1, this.RadioButton2, this.RadioButton3, this.RadioButton4 };
        for (int i = 0; i < radioButtons.Length; i++)
        {
            int channel = i + 1;
            radioButtons[i].Background = channel == state.CurrentRadioChannel ? SelectedRadioBrush : UnselectedRadioBrush;
            radioButtons[i].BorderBrush = InactiveDigitBrush;
            radioButtons[i].BorderThickness = new Thickness(2.5);
            radioButtons[i].IsEnabled = state.RadioEnabled;
        }

        this.RadioScoreLabel.Text = state.RadioScore.ToString();
    }

    /// <summary>
    /// Joins the two parts with "  |  " only when both are non-blank, e.g. (5, "LATE") gives
    /// "Timer: 5s  |  LATE", while (null, "LATE") gives "LATE".
    /// </summary>
    private static string BuildPenaltyAndFeedbackText(int? penaltyRemaining, string feedback)
    {
        string penaltyPart = penaltyRemaining.HasValue ? $"Timer: {penaltyRemaining.Value}s" : string.Empty;
        if (string.IsNullOrWhiteSpace(feedback))
        {
            return penaltyPart;
        }

        if (!string.IsNullOrWhiteSpace(penaltyPart))
        {
            return penaltyPart + "  |  " + feedback;
        }

        return feedback;
    }

    /// <summary>
    /// While the needle is still, shows the feedback or "Waiting..."; while moving, e.g. red zone
    /// with penalty 3 and no feedback gives "RED ZONE | Timer 3s", and outside it "TRACK | Timer
    /// -".
    /// </summary>
    private static string BuildGaugeInfoText(MTSGameState state)
    {
        if (!state.GaugeNeedleMoving)
        {
            if (!string.IsNullOrWhiteSpace(state.GaugeFeedback))
            {
                return state.GaugeFeedback;
            }

            return "Waiting...";
        }

        string zoneText = state.GaugeInRedZone ? "RED ZONE" : "TRACK";
        string timerText = state.GaugeInRedZone ? state.GaugePenaltyRemaining + "s" : "-";
        string feedback = string.IsNullOrWhiteSpace(state.GaugeFeedback)
            ? string.Empty
            : " | " + state.GaugeFeedback;
        return zoneText + " | Timer " + timerText + feedback;
    }

    /// <summary>
    /// Hides panels for disabled subtests; the memorization buttons' enabled state set here is
    /// replaced by the next state update.
    /// </summary>
    private void ApplySubtestAvailability()
    {
        this.MemorizationPanel.Visibility = this.settings.MemorizationEnabled ? Visibility.Visible : Visibility.Collapsed;
        this.CalculationPanel.Visibility = this.settings.CalculationEnabled ? Visibility.Visible : Visibility.Collapsed;
        this.GaugePanel.Visibility = this.settings.GaugeEnabled ? Visibility.Visible : Visibility.Collapsed;
        this.RadioPanel.Visibility = this.settings.RadioEnabled ? Visibility.Visible : Visibility.Collapsed;

        this.MemorizationCheckButton.IsEnabled = this.settings.MemorizationEnabled;
        this.MemorizationXButton.IsEnabled = this.settings.MemorizationEnabled;
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        if (this.IsFixedFullRun)
        {
            // Started without awaiting; HandleFullRunBackAsync catches dialog failures itself.
            _ = this.HandleFullRunBackAsync();
            return;
        }

        this.Stop();
        this.NavigateBackRequested?.Invoke(this, EventArgs.Empty);
    }

    private async Task HandleFullRunBackAsync()
    {
        // A second Back press while a dialog is open does nothing.
        if (this.isLeaveRunDialogOpen)
        {
            return;
        }

        // Before the engine exists there is nothing to pause or dispose, so a confirmed leave just
        // marks the view stopped and navigates.
        if (this.engine is null)
        {
            this.isLeaveRunDialogOpen = true;
            bool leaveWithoutEngine = false;
            try
            {
                leaveWithoutEngine = await this.ShowLeaveRunDialogAsync();
            }
            catch
            {
            }
            finally
            {
                this.isLeaveRunDialogOpen = false;
            }

            if (leaveWithoutEngine)
            {
                this.stopped = true;
                this.NavigateBackRequested?.Invoke(this, EventArgs.Empty);
            }

            return;
        }

        // With no time left, Back is ignored.
        if (this.lastRemainingSeconds <= 0)
        {
            return;
        }

        this.isLeaveRunDialogOpen = true;
        // Captured so the rule checks can tell whether the engine was cleared or replaced while
        // the dialog was awaited.
        MTSGameEngine running = this.engine;
        // Records whether this method did the pausing, so a round already paused (e.g. by the
        // watcher) is not resumed afterwards.
        bool pausedHere = false;
        if (!running.IsPaused)
        {
            running.Pause();
            pausedHere = true;
        }

        // The rule check runs after pausing; if it refuses, the flag is cleared and the method
        // returns without showing the dialog.
        if (!MTSLeaveDialogRules.MayOpenAfterPause(this.stopped, running, this.engine, this.lastRemainingSeconds))
        {
            this.isLeaveRunDialogOpen = false;
            return;
        }

        bool leave = false;
        try
        {
            // A dialog that throws counts as choosing to stay.
            leave = await this.ShowLeaveRunDialogAsync();
        }
        catch
        {
        }
        finally
        {
            this.isLeaveRunDialogOpen = false;
        }

        // A confirmed leave goes through Stop, so the engine and watcher are disposed before
        // navigation.
        if (leave)
        {
            this.Stop();
            this.NavigateBackRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (MTSLeaveDialogRules.MayResumeAfterDialog(pausedHere, this.stopped, running, this.engine))
        {
            running.Resume();
        }
    }

    /// <summary>
    /// Returns false, meaning stay, when there is no XamlRoot, the view is stopped, or the dialog
    /// throws. The callback records the dialog so Stop can hide it, and the stopped predicate lets
    /// the dialog cancel itself. The finally clears activeLeaveDialog only if it still refers to
    /// this dialog, so a newer one stays tracked.
    /// </summary>
    private async Task<bool> ShowLeaveRunDialogAsync()
    {
        if (this.XamlRoot is null || this.stopped)
        {
            return false;
        }

        ContentDialog? trackedDialog = null;
        try
        {
            return await TbasLeaveDialog.ShowAsync(
                this.XamlRoot,
                TbasLeaveDialogSimulator.Mts,
                dialog =>
                {
                    trackedDialog = dialog;
                    this.activeLeaveDialog = dialog;
                },
                () => this.stopped);
        }
        catch
        {
            return false;
        }
        finally
        {
            if (ReferenceEquals(this.activeLeaveDialog, trackedDialog))
            {
                this.activeLeaveDialog = null;
            }
        }
    }

    private void OnMemorizationCheckClick(object sender, RoutedEventArgs e)
    {
        // The check button submits true and the X button submits false.
        this.engine?.SubmitMemorization(true);
    }

    private void OnMemorizationXClick(object sender, RoutedEventArgs e)
    {
        this.engine?.SubmitMemorization(false);
    }

    private void OnCalculationDigitSlotClick(object sender, RoutedEventArgs e)
    {
        // The slot index comes from the button's Tag; a missing or non-numeric Tag makes TryParse
        // fail and the click is ignored.
        if (sender is not Button button || !int.TryParse(Convert.ToString(button.Tag), out int digitIndex))
        {
            return;
        }

        this.engine?.SetCalculationActiveDigit(digitIndex);
    }

    private void OnNumpadDigitClick(object sender, RoutedEventArgs e)
    {
        // The digit value is read from the Tag the same way as slot indexes.
        if (sender is not Button button || !int.TryParse(Convert.ToString(button.Tag), out int value))
        {
            return;
        }

        this.engine?.InputCalculationDigit(value);
    }

    private void OnCalculationSubmitClick(object sender, RoutedEventArgs e)
    {
        this.engine?.SubmitCalculationAnswer();
    }

    private void OnCalculationGreaterThanClick(object sender, RoutedEventArgs e)
    {
        this.engine?.SubmitCalculationGreaterThan();
    }

    private void OnGaugeClick(object sender, RoutedEventArgs e)
    {
        this.engine?.ClickGauge();
    }

    private void OnRadioChannelClick(object sender, RoutedEventArgs e)
    {
        // The Tag holds the 1-based channel number, matching CurrentRadioChannel.
        if (sender is not Button button || !int.TryParse(Convert.ToString(button.Tag), out int channelNumber))
        {
            return;
        }

        this.engine?.SelectRadioChannel(channelNumber);
    }

    /// <summary>
    /// Negative input clamps to 0; e.g. 125 gives "02:05", and minutes are not capped, so 6000
    /// gives "100:00".
    /// </summary>
    private static string FormatTime(int seconds)
    {
        int safe = Math.Max(0, seconds);
        return $"{safe / 60:00}:{safe % 60:00}";
    }

    private static string ToPrettyCallsign(string callsign)
    {
        // Takes the first letters-then-digits run anywhere in the string, e.g. "viper1" becomes
        // "Viper 1"; text around the match is dropped, and a string with no match is returned
        // unchanged.
        Match m = Regex.Match(callsign, "([a-zA-Z]+)([0-9]+)");
        if (!m.Success)
        {
            return callsign;
        }

        string prefix = m.Groups[1].Value;
        string suffix = m.Groups[2].Value;
        return $"{char.ToUpperInvariant(prefix[0])}{prefix.Substring(1)} {suffix}";
    }

    private static Windows.UI.Color ResolveCallsignColor(string callsign)
    {
        // Matching ignores case; any callsign not listed gets the 31,31,31 fallback color.
        return callsign.ToLowerInvariant() switch
        {
            "viper1" => Windows.UI.Color.FromArgb(255, 49, 95, 247),
            "viper2" => Windows.UI.Color.FromArgb(255, 2, 61, 254),
            "viper3" => Windows.UI.Color.FromArgb(255, 0, 45, 192),
            "viper4" => Windows.UI.Color.FromArgb(255, 0, 37, 158),
            "heat21" => Windows.UI.Color.FromArgb(255, 127, 255, 50),
            "heat22" => Windows.UI.Color.FromArgb(255, 86, 229, 1),
            "heat23" => Windows.UI.Color.FromArgb(255, 68, 181, 0),
            "heat24" => Windows.UI.Color.FromArgb(255, 52, 139, 0),
            "dagger31" => Windows.UI.Color.FromArgb(255, 247, 49, 49),
            "dagger32" => Windows.UI.Color.FromArgb(255, 215, 3, 3),
            "dagger33" => Windows.UI.Color.FromArgb(255, 188, 3, 3),
            "dagger34" => Windows.UI.Color.FromArgb(255, 157, 1, 1),
            "sniper11" => Windows.UI.Color.FromArgb(255, 233, 247, 49),
            "sniper12" => Windows.UI.Color.FromArgb(255, 209, 226, 0),
            "cobra11" => Windows.UI.Color.FromArgb(255, 190, 66, 249),
            "cobra12" => Windows.UI.Color.FromArgb(255, 175, 7, 255),
            "coil21" => Windows.UI.Color.FromArgb(255, 7, 164, 255),
            "coil22" => Windows.UI.Color.FromArgb(255, 0, 142, 225),
            _ => Windows.UI.Color.FromArgb(255, 31, 31, 31),
        };
    }
}
