/*
 * Menu screen for the simulator: it lets the user pick a question count, runs a five-second
 * countdown, then hands the count to the host through StartGameRequested. On load it reads the
 * saved count from UserSettingsService, resets the menu to its visible state, loads its images and
 * starts a pulsing tap-to-start label. The help and report screens are created on demand inside
 * OverlayContainer. While one is shown, the menu is hidden and the pulse is paused until that
 * screen's BackRequested event brings them back. The guard in each Show method keeps one overlay
 * at a time, and HideOverlay detaches whichever one is held.
 */
using System;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace AFOQTTBASPrep.Views;

public sealed partial class ICMenuView : Microsoft.UI.Xaml.Controls.UserControl
{
    /// <summary>
    /// Count used until OnLoaded replaces it with the saved setting.
    /// </summary>
    const int DefaultQuestionCount = 20;

    /// <summary>
    /// These bounds are enforced only by the increase and decrease handlers and UpdateLabels; a
    /// value loaded from settings is used as stored.
    /// </summary>
    const int MinQuestions = 2;

    const int MaxQuestions = 42;

    int _questionCount = DefaultQuestionCount;
    /// <summary>
    /// Null when no pulse runs; StopPulseAnimation clears it, so the Pause and Resume calls in the
    /// overlay code do nothing after a start.
    /// </summary>
    Storyboard? _pulseStoryboard;
    /// <summary>
    /// At most one of these two is non-null, matching the overlay currently in OverlayContainer.
    /// </summary>
    ICHelpView? _helpView;
    BCReportView? _reportView;

    public event EventHandler? NavigateBackRequested;
    public event EventHandler<ICMenuStartArgs>? StartGameRequested;

    public ICMenuView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    #region Lifecycle

    /// <summary>
    /// Resets the visibility and button state that OnTapToStartClick changes, so the menu is usable
    /// again if the control is loaded again. LoadStaticImagesAsync is started without awaiting, so
    /// the images can appear after the menu is already shown.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var settings = UserSettingsService.Instance;

        _questionCount = settings.ICQuestionCount;

        MenuContent.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Visible;
        TapToStartButton.IsEnabled = true;
        CountdownOverlay.Visibility = Visibility.Collapsed;

        UpdateLabels();
        LoadStaticImagesAsync();
        StartPulseAnimation();
    }

    private async Task LoadStaticImagesAsync()
    {
        // Order in this array fixes the indices read from results below; adding or moving an entry
        // means updating every assignment after the await.
        var allTasks = new[]
        {
            SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/SpecialTestImages/IC/ic_simulator_logo.png"),
            SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/SpecialTestImages/BC/bc_report_suggestion_button.png"),
            SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/SpecialTestImages/BC/bc_test_add_question_button_image.png"),
            SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/SpecialTestImages/BC/bc_test_subtract_question_button_image.png"),

            SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/SpecialTestImages/IC/ic_attitude_-60_-20.png"),
            SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/SpecialTestImages/IC/ic_compass_135.png"),
            SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/SpecialTestImages/IC/f35_model_image_135_-60_20.png"),
            SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/SpecialTestImages/IC/f35_model_image_090_00_00.png"),
            SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/SpecialTestImages/IC/f35_model_image_315_-45_00.png"),
            SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/SpecialTestImages/IC/f35_model_image_360_-45_30.png")
        };

        // All loads run concurrently, and sources are assigned only once every one completes; a
        // failure in any task fails the whole await.
        var results = await Task.WhenAll(allTasks);

        LogoImage.Source = results[0];

        SuggestionButtonImage.Source = results[1];
        AddQuestionsButtonImage.Source = results[2];
        SubtractQuestionsButtonImage.Source = results[3];

        ExampleAttitudeImage.Source = results[4];
        ExampleCompassImage.Source = results[5];

        ExampleF35Image0.Source = results[6];
        ExampleF35Image1.Source = results[7];
        ExampleF35Image2.Source = results[8];
        ExampleF35Image3.Source = results[9];
    }

    /// <summary>
    /// Stops the forever-repeating pulse when the control leaves the tree.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        StopPulseAnimation();
    }

    #endregion

    #region Navigation Handlers

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        AudioService.Instance.PlayToggle();
        StopPulseAnimation();
        NavigateBackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Order matters: the button is disabled first so a second tap cannot start another countdown,
    /// and the count is saved before the countdown so it is kept even if no handler starts a game.
    /// </summary>
    private async void OnTapToStartClick(object sender, RoutedEventArgs e)
    {
        StopPulseAnimation();

        TapToStartButton.IsEnabled = false;

        var settings = UserSettingsService.Instance;
        
        settings.ICQuestionCount = _questionCount;

        await settings.SaveAsync();

        MenuContent.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Collapsed;
        CountdownOverlay.Visibility = Visibility.Visible;

        // Runs i = 5, 4, 3, 2, 1 with one beep and a one-second delay each, about five seconds
        // before StartGameRequested fires.
        for (var i = 5; i >= 1; i--)
        {
            AudioService.Instance.PlayBeep();
            CountdownLabel.Text = i.ToString();

            await Task.Delay(1000);
        }

        CountdownOverlay.Visibility = Visibility.Collapsed;

        StartGameRequested?.Invoke(this, new ICMenuStartArgs(_questionCount));
    }

    private void OnSuggestionClick(object sender, RoutedEventArgs e)
    {
        AudioService.Instance.PlayToggle();
        ShowReportOverlay();
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        AudioService.Instance.PlayToggle();
        ShowHelpOverlay();
    }

    /// <summary>
    /// At 42 the handler returns without the toggle sound; UpdateLabels also disables the button
    /// there, so going from 41 to 42 turns IncreaseQuestionsButton off.
    /// </summary>
    private void OnIncreaseQuestions(object sender, RoutedEventArgs e)
    {
        if (_questionCount >= MaxQuestions)
            return;

        AudioService.Instance.PlayToggle();

        _questionCount++;

        UpdateLabels();
    }

    /// <summary>
    /// Mirror of the increase handler: going from 3 to 2 disables DecreaseQuestionsButton, and
    /// further clicks at 2 return early.
    /// </summary>
    private void OnDecreaseQuestions(object sender, RoutedEventArgs e)
    {
        if (_questionCount <= MinQuestions)
            return;

        AudioService.Instance.PlayToggle();

        _questionCount--;
        
        UpdateLabels();
    }

    #endregion

    #region UI Helpers

    private void UpdateLabels()
    {
        QuestionsLabel.Text = $"{_questionCount} Questions";
        DecreaseQuestionsButton.IsEnabled = _questionCount > MinQuestions;
        IncreaseQuestionsButton.IsEnabled = _questionCount < MaxQuestions;
    }

    #endregion

    #region Animation

    /// <summary>
    /// Animates TapToStartLabel.Opacity from 1.0 to 0.25 over 820 ms and back, so one full pulse
    /// takes 1640 ms and repeats until stopped.
    /// </summary>
    private void StartPulseAnimation()
    {
        _pulseStoryboard = new Storyboard();

        var pulseAnimation = new DoubleAnimation
        {
            From = 1.0,
            To = 0.25,
            Duration = TimeSpan.FromMilliseconds(820),
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
            EasingFunction = new SineEase
            {
                EasingMode = EasingMode.EaseInOut
            }
        };

        Storyboard.SetTarget(pulseAnimation, TapToStartLabel);
        Storyboard.SetTargetProperty(pulseAnimation, "Opacity");

        _pulseStoryboard.Children.Add(pulseAnimation);
        _pulseStoryboard.Begin();
    }

    private void StopPulseAnimation()
    {
        _pulseStoryboard?.Stop();
        _pulseStoryboard = null;
        
        // Sets opacity back to full so the label is not left dimmed after the pulse stops.
        TapToStartLabel.Opacity = 1.0;
    }

    #endregion

    #region Overlay Logic

    private void ShowHelpOverlay()
    {
        // Keeps a second overlay from being stacked while one is shown.
        if (OverlayContainer.Visibility == Visibility.Visible)
            return;

        // Paused rather than stopped so HideOverlay can resume the same pulse.
        _pulseStoryboard?.Pause();

        MenuContent.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Collapsed;
        
        _helpView = new ICHelpView
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        _helpView.BackRequested += OnHelpBackRequested;

        OverlayContainer.Children.Clear();
        OverlayContainer.Children.Add(_helpView);
        OverlayContainer.Visibility = Visibility.Visible;
    }

    private void OnHelpBackRequested(object? sender, EventArgs e)
    {
        HideOverlay();
    }

    private void ShowReportOverlay()
    {
        if (OverlayContainer.Visibility == Visibility.Visible)
            return;

        _pulseStoryboard?.Pause();

        MenuContent.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Collapsed;

        _reportView = new BCReportView
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ReportTitle = "Report a Problem or Suggestion",
            PromptText = "Found an issue or have a suggestion for the IC Test? Let us know here. We value your feedback and will work to address it promptly. Thank you for helping us improve. Your feedback matters.",
            ReportSimulatorType = FeedbackManager.SimulatorType.InstrumentComprehension
        };

        _reportView.BackRequested += OnReportBackRequested;

        OverlayContainer.Children.Clear();
        OverlayContainer.Children.Add(_reportView);
        OverlayContainer.Visibility = Visibility.Visible;
    }

    private void OnReportBackRequested(object? sender, EventArgs e)
    {
        HideOverlay();
    }

    /// <summary>
    /// Detaches the handler of whichever overlay was shown and drops its reference, then resumes
    /// the pulse that was paused when the overlay opened.
    /// </summary>
    private void HideOverlay()
    {
        OverlayContainer.Visibility = Visibility.Collapsed;
        OverlayContainer.Children.Clear();

        MenuContent.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Visible;

        if (_helpView != null)
        {
            _helpView.BackRequested -= OnHelpBackRequested;
            _helpView = null;
        }

        if (_reportView != null)
        {
            _reportView.BackRequested -= OnReportBackRequested;
            _reportView = null;
        }

        _pulseStoryboard?.Resume();
    }

    #endregion
}

/// <summary>
/// Carries the question count chosen on the menu to StartGameRequested handlers.
/// </summary>
public sealed class ICMenuStartArgs : EventArgs
{
    public ICMenuStartArgs(int questionCount)
    {
        QuestionCount = questionCount;
    }

    public int QuestionCount { get; }
}
