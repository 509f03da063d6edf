/*
 * Runs one multitask session view by wrapping an MTSGameEngine and mirroring its state onto four
 * subtest panels: memorization, calculation, gauge and radio. On Loaded it loads packaged images,
 * creates the engine from the settings and callsign, subscribes to its events, applies panel
 * visibility and starts it. Each StateChanged event redraws every panel from the engine's current
 * State, while button handlers forward input to the engine. Stop unsubscribes, disposes and clears
 * the engine, so later clicks and events do nothing. A one-second timer hides gauge feedback after
 * it appears.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace AFOQTTBASPrep.Views;

public sealed partial class MTSGameView : UserControl
{
    /// <summary>
    /// Shared by every instance of the view; OnEngineStateChanged reuses these instead of
    /// allocating brushes on each update, except for the transparent digit border.
    /// </summary>
    private static readonly SolidColorBrush SelectedRadioBrush = new(Windows.UI.Color.FromArgb(0xFF, 0x47, 0xFF, 0x3E));
    private static readonly SolidColorBrush UnselectedRadioBrush = new(Windows.UI.Color.FromArgb(0xFF, 0xD8, 0xD8, 0xD8));
    private static readonly SolidColorBrush ActiveDigitBrush = new(Windows.UI.Color.FromArgb(0xFF, 0x07, 0xB3, 0x00));
    private static readonly SolidColorBrush InactiveDigitBrush = new(Windows.UI.Color.FromArgb(0xFF, 0x00, 0x00, 0x00));
    private static readonly SolidColorBrush IncorrectRedBrush = new(Windows.UI.Color.FromArgb(0xFF, 0xC9, 0x16, 0x00));
    private static readonly SolidColorBrush CorrectGreenBrush = new(Windows.UI.Color.FromArgb(0xFF, 0x07, 0xB3, 0x00));

    private readonly MTSGameSettings settings;
    private readonly string userCallsign;
    private MTSGameEngine? engine;
    private readonly DispatcherTimer gaugeFeedbackTimer;
    /// <summary>
    /// Holds the gauge feedback string last shown, so the indicator is re-shown and its timer
    /// restarted only when the engine reports a different value, not on every state update.
    /// </summary>
    private string lastGaugeFeedback = string.Empty;

    public event EventHandler? NavigateBackRequested;
    public event EventHandler<MTSSessionResult>? SessionCompleted;

    public MTSGameView(MTSGameSettings settings, string userCallsign)
    {
        InitializeComponent();
        this.settings = settings;
        this.userCallsign = userCallsign;
        // Acts as a one-shot delay, because its Tick handler stops it before hiding the
        // indicators.
        this.gaugeFeedbackTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        this.gaugeFeedbackTimer.Tick += OnGaugeFeedbackTimerTick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Ends the one-second gauge feedback display by hiding both the result mark and the late
    /// marker.
    /// </summary>
    private void OnGaugeFeedbackTimerTick(object sender, object e)
    {
        this.gaugeFeedbackTimer.Stop();
        GaugeFeedbackIndicator.Visibility = Visibility.Collapsed;
        GaugeLateIndicator.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Can be called more than once, for example by the Back click and then by Unloaded. The null
    /// guard makes repeat calls no-ops. Handlers are removed before Dispose so no engine event
    /// reaches the view during teardown, and clearing the field turns every input handler into a
    /// no-op.
    /// </summary>
    public void Stop()
    {
        if (this.engine == null)
        {
            return;
        }

        this.gaugeFeedbackTimer.Stop();
        this.engine.StateChanged -= OnEngineStateChanged;
        this.engine.SessionCompleted -= OnEngineSessionCompleted;
        this.engine.Dispose();
        this.engine = null;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Images are assigned before the engine exists, so the first state update already draws
        // over the loaded gauge and button images.
        await LoadPackagedUiImagesAsync();
        this.engine = new MTSGameEngine(this.settings, this.userCallsign);
        // Subscriptions and panel visibility are set before Start so the engine's first state
        // change is not missed.
        this.engine.StateChanged += OnEngineStateChanged;
        this.engine.SessionCompleted += OnEngineSessionCompleted;
        ApplySubtestAvailability();
        this.engine.Start();
    }

    private async Task LoadPackagedUiImagesAsync()
    {
        await SetPackagedImageAsync(MemorizationCheckImage, "ms-appx:///Assets/TBAS/MTS/Buttons/mts_memorization_checkmark_button.png");
        await SetPackagedImageAsync(MemorizationXImage, "ms-appx:///Assets/TBAS/MTS/Buttons/mts_memorization_x_button.png");
        await SetPackagedImageAsync(GaugeBackgroundImage, "ms-appx:///Assets/TBAS/MTS/Gauge/mts_gauge_background.png");
        await SetPackagedImageAsync(GaugeNeedle, "ms-appx:///Assets/TBAS/MTS/Gauge/mts_gauge_needle.png");
    }

    /// <summary>
    /// Skips a missing image element or blank URI. When the asset loader returns null, it falls
    /// back to a BitmapImage built straight from the ms-appx URI.
    /// </summary>
    private static async Task SetPackagedImageAsync(Image? image, string msAppxUri)
    {
        if (image == null || string.IsNullOrWhiteSpace(msAppxUri))
        {
            return;
        }

        var loaded = await SpecialAssetLoader.LoadPackagedImageAsync(msAppxUri, default);
        image.Source = loaded ?? new BitmapImage(new Uri(msAppxUri));
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Stop();
    }

    private void OnEngineSessionCompleted(object? sender, MTSSessionResult e)
    {
        SessionCompleted?.Invoke(this, e);
    }

    private void OnEngineStateChanged(object? sender, EventArgs e)
    {
        // Drops state events that arrive after Stop has cleared the engine.
        if (this.engine == null)
        {
            return;
        }

        var state = this.engine.State;
        SessionTimerLabel.Text = FormatTime(state.RemainingSeconds);
        MemorizationSequenceLabel.Text = state.MemorizationSequenceDisplay;
        MemorizationPromptLabel.Text = state.MemorizationCurrentCharacter;
        MemorizationScoreLabel.Text = state.MemorizationScore.ToString();
        // The memorization buttons need both the subtest enabled and input currently accepted.
        MemorizationCheckButton.IsEnabled = state.MemorizationEnabled && state.MemorizationInputEnabled;
        MemorizationXButton.IsEnabled = state.MemorizationEnabled && state.MemorizationInputEnabled;
        // Only the exact strings "✓" and "X" show a mark; any other value clears the label and
        // resets its color.
        if (state.MemorizationFeedback == "✓")
        {
            MemorizationFeedbackLabel.Text = "✓";
            MemorizationFeedbackLabel.Foreground = CorrectGreenBrush;
        }
        else if (state.MemorizationFeedback == "X")
        {
            MemorizationFeedbackLabel.Text = "X";
            MemorizationFeedbackLabel.Foreground = IncorrectRedBrush;
        }
        else
        {
            MemorizationFeedbackLabel.Text = string.Empty;
            MemorizationFeedbackLabel.Foreground = InactiveDigitBrush;
        }

        CalculationUpperLabel.Text = state.CalculationQuestionActive ? state.CalculationUpperNumber.ToString() : string.Empty;
        CalculationLowerLabel.Text = state.CalculationQuestionActive ? state.CalculationLowerNumber.ToString() : string.Empty;
        // Swaps the ASCII hyphen for a typographic minus sign; every other operator string is
        // shown as given.
        CalculationOperatorLabel.Text = state.CalculationOperator == "-" ? "−" : state.CalculationOperator;

        var digitButtons = new[] { CalcDigit0Button, CalcDigit1Button, CalcDigit2Button, CalcDigit3Button };
        var digitIndicators = new[] { CalcDigit0Indicator, CalcDigit1Indicator, CalcDigit2Indicator, CalcDigit3Indicator };
        // Reads CalculationDigits by index 0 to 3, so the state must supply at least four digits.
        // Only the slot matching CalculationActiveDigitIndex gets the active border.
        for (var i = 0; i < digitButtons.Length; i++)
        {
            digitButtons[i].Content = state.CalculationDigits[i].ToString();
            digitButtons[i].IsEnabled = state.CalculationEnabled;
            digitIndicators[i].BorderBrush = i == state.CalculationActiveDigitIndex ? ActiveDigitBrush : new SolidColorBrush(Colors.Transparent);
        }

        if (state.CalculationFeedback == "✓")
        {
            CalculationInfoLabel.Text = "✓";
            CalculationInfoLabel.Foreground = CorrectGreenBrush;
        }
        else if (state.CalculationFeedback == "X")
        {
            CalculationInfoLabel.Text = "X";
            CalculationInfoLabel.Foreground = IncorrectRedBrush;
        }
        else
        {
            CalculationInfoLabel.Text = string.Empty;
        }

        CalculationScoreLabel.Text = state.CalculationScore.ToString();

        GaugeNeedleRotateTransform.Angle = state.GaugeNeedleAngleDegrees;
        GaugeInfoLabel.Text = BuildGaugeInfoText(state);
        GaugeScoreLabel.Text = state.GaugeScore.ToString();

        // Each change of the feedback string counts once. If "✓" stays set across many updates, it
        // shows for one second and then stays hidden until the value changes, for example to empty
        // and back.
        if (state.GaugeFeedback != this.lastGaugeFeedback)
        {
            this.lastGaugeFeedback = state.GaugeFeedback;
            if (!string.IsNullOrEmpty(state.GaugeFeedback))
            {
                GaugeFeedbackIndicator.Visibility = Visibility.Visible;
                if (state.GaugeFeedback == "✓")
                {
                    GaugeFeedbackIndicator.Text = "✓";
                    GaugeFeedbackIndicator.Foreground = SelectedRadioBrush;
                    GaugeLateIndicator.Visibility = Visibility.Collapsed;
                }
                else
                {
                    GaugeFeedbackIndicator.Text = "X";
                    GaugeFeedbackIndicator.Foreground = IncorrectRedBrush;
                    GaugeLateIndicator.Visibility = state.GaugeFeedback == "LATE" ? Visibility.Visible : Visibility.Collapsed;
                }

                // Stop then Start restarts the one-second window from the newest feedback instead
                // of keeping the earlier deadline.
                this.gaugeFeedbackTimer.Stop();
                this.gaugeFeedbackTimer.Start();
            }
            else
            {
                GaugeFeedbackIndicator.Visibility = Visibility.Collapsed;
                GaugeLateIndicator.Visibility = Visibility.Collapsed;
                this.gaugeFeedbackTimer.Stop();
            }
        }

        var radioButtons = new[] { RadioButton1, RadioButton2, RadioButton3, RadioButton4 };
        for (var i = 0; i < radioButtons.Length; i++)
        {
            // Channels are numbered from 1, so button index 0 is channel 1 and is highlighted when
            // CurrentRadioChannel is 1.
            var channel = i + 1;
            radioButtons[i].Background = channel == state.CurrentRadioChannel ? SelectedRadioBrush : UnselectedRadioBrush;
            radioButtons[i].BorderBrush = InactiveDigitBrush;
            radioButtons[i].BorderThickness = new Thickness(2.5);
            radioButtons[i].IsEnabled = state.RadioEnabled;
        }

        RadioScoreLabel.Text = state.RadioScore.ToString();
    }

    /// <summary>
    /// Joins an optional penalty countdown with feedback text. For example, (5, "X") gives "Timer:
    /// 5s  |  X", (null, "X") gives "X", and (5, "") gives "Timer: 5s".
    /// </summary>
    private static string BuildPenaltyAndFeedbackText(int? penaltyRemaining, string feedback)
    {
        var penaltyPart = penaltyRemaining.HasValue ? $"Timer: {penaltyRemaining.Value}s" : string.Empty;
        if (string.IsNullOrWhiteSpace(feedback))
        {
            return penaltyPart;
        }

        return string.IsNullOrWhiteSpace(penaltyPart)
            ? feedback
            : $"{penaltyPart}  |  {feedback}";
    }

    /// <summary>
    /// While the needle is still, it shows the feedback or "Waiting...". While it moves, a red-zone
    /// state with 3 seconds left and feedback "✓" gives "RED ZONE | Timer 3s | ✓", and tracking
    /// with no feedback gives "TRACK | Timer -".
    /// </summary>
    private static string BuildGaugeInfoText(MTSGameState state)
    {
        if (!state.GaugeNeedleMoving)
        {
            return string.IsNullOrWhiteSpace(state.GaugeFeedback)
                ? "Waiting..."
                : state.GaugeFeedback;
        }

        var zone = state.GaugeInRedZone ? "RED ZONE" : "TRACK";
        var penalty = state.GaugeInRedZone ? $"{state.GaugePenaltyRemaining}s" : "-";
        var feedbackPart = string.IsNullOrWhiteSpace(state.GaugeFeedback) ? string.Empty : $" | {state.GaugeFeedback}";
        return $"{zone} | Timer {penalty}{feedbackPart}";
    }

    /// <summary>
    /// Sets only the starting state: the button enabling here is replaced by the engine's flags on
    /// the next state update.
    /// </summary>
    private void ApplySubtestAvailability()
    {
        MemorizationPanel.Visibility = this.settings.MemorizationEnabled ? Visibility.Visible : Visibility.Collapsed;
        CalculationPanel.Visibility = this.settings.CalculationEnabled ? Visibility.Visible : Visibility.Collapsed;
        GaugePanel.Visibility = this.settings.GaugeEnabled ? Visibility.Visible : Visibility.Collapsed;
        RadioPanel.Visibility = this.settings.RadioEnabled ? Visibility.Visible : Visibility.Collapsed;
        MemorizationCheckButton.IsEnabled = this.settings.MemorizationEnabled;
        MemorizationXButton.IsEnabled = this.settings.MemorizationEnabled;
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        // Stops the engine before raising the event, so it is already disposed when a listener
        // navigates away.
        Stop();
        NavigateBackRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnMemorizationCheckClick(object sender, RoutedEventArgs e)
    {
        this.engine?.SubmitMemorization(true);
    }

    private void OnMemorizationXClick(object sender, RoutedEventArgs e)
    {
        this.engine?.SubmitMemorization(false);
    }

    private void OnCalculationDigitSlotClick(object sender, RoutedEventArgs e)
    {
        // Convert.ToString lets the Tag be a string or a number; a missing or non-numeric Tag
        // ignores the click. The slot index is passed on without a range check.
        if (sender is not Button button || !int.TryParse(Convert.ToString(button.Tag), out var slotIndex))
        {
            return;
        }

        this.engine?.SetCalculationActiveDigit(slotIndex);
    }

    private void OnNumpadDigitClick(object sender, RoutedEventArgs e)
    {
        // The numpad digit comes from the button Tag in the same way as the slot index.
        if (sender is not Button button || !int.TryParse(Convert.ToString(button.Tag), out var digit))
        {
            return;
        }

        this.engine?.InputCalculationDigit(digit);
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
        // Tags hold 1-based channel numbers, matching CurrentRadioChannel in the redraw loop.
        if (sender is not Button button || !int.TryParse(Convert.ToString(button.Tag), out var channel))
        {
            return;
        }

        this.engine?.SelectRadioChannel(channel);
    }

    /// <summary>
    /// Negative values clamp to zero. 125 seconds gives "02:05", and 6000 gives "100:00", because
    /// the minutes field widens past two digits.
    /// </summary>
    private static string FormatTime(int seconds)
    {
        var normalized = Math.Max(0, seconds);
        var mins = normalized / 60;
        var secs = normalized % 60;
        return $"{mins:00}:{secs:00}";
    }

    private static string ToPrettyCallsign(string callsign)
    {
        // The pattern is not anchored, so it takes the first letters-then-digits run. "viper1"
        // becomes "Viper 1", and "abc12def" becomes "Abc 12". Input without such a run is returned
        // unchanged. prefix[0] is always valid because the letter group needs at least one
        // character.
        var match = Regex.Match(callsign, "([a-zA-Z]+)([0-9]+)");
        if (!match.Success)
        {
            return callsign;
        }

        var prefix = match.Groups[1].Value;
        var postfix = match.Groups[2].Value;
        return $"{char.ToUpperInvariant(prefix[0])}{prefix[1..]} {postfix}";
    }

    private static Windows.UI.Color ResolveCallsignColor(string callsign)
    {
        // Lowercasing first makes the lookup case-insensitive, so "Viper1" and "VIPER1" match the
        // same entry. Any callsign not listed gets the final default color.
        return callsign.ToLowerInvariant() switch
        {
            "viper1" => Windows.UI.Color.FromArgb(0xFF, 0x31, 0x5F, 0xF7),
            "viper2" => Windows.UI.Color.FromArgb(0xFF, 0x02, 0x3D, 0xFE),
            "viper3" => Windows.UI.Color.FromArgb(0xFF, 0x00, 0x2D, 0xC0),
            "viper4" => Windows.UI.Color.FromArgb(0xFF, 0x00, 0x25, 0x9E),
            "heat21" => Windows.UI.Color.FromArgb(0xFF, 0x7F, 0xFF, 0x32),
            "heat22" => Windows.UI.Color.FromArgb(0xFF, 0x56, 0xE5, 0x01),
            "heat23" => Windows.UI.Color.FromArgb(0xFF, 0x44, 0xB5, 0x00),
            "heat24" => Windows.UI.Color.FromArgb(0xFF, 0x34, 0x8B, 0x00),
            "dagger31" => Windows.UI.Color.FromArgb(0xFF, 0xF7, 0x31, 0x31),
            "dagger32" => Windows.UI.Color.FromArgb(0xFF, 0xD7, 0x03, 0x03),
            "dagger33" => Windows.UI.Color.FromArgb(0xFF, 0xBC, 0x03, 0x03),
            "dagger34" => Windows.UI.Color.FromArgb(0xFF, 0x9D, 0x01, 0x01),
            "sniper11" => Windows.UI.Color.FromArgb(0xFF, 0xE9, 0xF7, 0x31),
            "sniper12" => Windows.UI.Color.FromArgb(0xFF, 0xD1, 0xE2, 0x00),
            "cobra11" => Windows.UI.Color.FromArgb(0xFF, 0xBE, 0x42, 0xF9),
            "cobra12" => Windows.UI.Color.FromArgb(0xFF, 0xAF, 0x07, 0xFF),
            "coil21" => Windows.UI.Color.FromArgb(0xFF, 0x07, 0xA4, 0xFF),
            "coil22" => Windows.UI.Color.FromArgb(0xFF, 0x00, 0x8E, 0xE1),
            _ => Windows.UI.Color.FromArgb(0xFF, 0x1F, 0x1F, 0x1F)
        };
    }
}
