/*
 * Runs the Table Reading start menu: the player picks a question count from 2 to 80, and the time
 * limit follows from it at 10.5 seconds per question. Tap to start hides the menu and counts down
 * from 5 with a beep each second, then raises StartGameRequested with the count, the limit and the
 * Show Correct Answer switch. The report overlay swaps the menu for a BCReportView and brings it
 * back when that view asks to go back. Loaded resets the menu each time, so the view can be shown
 * again after a countdown has hidden it.
 */
using System;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// Table Reading start menu: question-count stepper, Show Correct Answer switch, a Report
/// overlay, and a 5-second countdown before the session starts.
/// </summary>
public sealed partial class TRMenuView : UserControl
{
    /// <summary>
    /// The count starts at 40 and moves one at a time within MinQuestions..MaxQuestions.
    /// </summary>
    const int DefaultQuestionCount = 40;
    const int MinQuestions = 2;
    const int MaxQuestions = 80;
    // 40 questions in 7 minutes.
    const double SecondsPerQuestion = 10.5;

    /// <summary>
    /// The only state the stepper changes; UpdateLabels and the start args both read it.
    /// </summary>
    int _questionCount = DefaultQuestionCount;
    /// <summary>
    /// Held only while the report overlay is open, so its BackRequested handler can be removed when
    /// it closes.
    /// </summary>
    BCReportView? _reportView;

    public event EventHandler? NavigateBackRequested;
    public event EventHandler<TRMenuStartArgs>? StartGameRequested;

    public TRMenuView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Loaded can fire each time the view enters the tree, so this restores what OnTapToStartClick
    /// hid and re-enables the start button.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        MenuContent.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Visible;
        TapToStartButton.IsEnabled = true;
        CountdownOverlay.Visibility = Visibility.Collapsed;

        UpdateLabels();
        // Not awaited: the menu shows at once and the button images appear when all three loads
        // finish.
        LoadStaticImagesAsync();
    }

    /// <summary>
    /// Task.WhenAll returns results in argument order, so index 0 is the suggestion image, 1 the
    /// add image and 2 the subtract image.
    /// </summary>
    private async Task LoadStaticImagesAsync()
    {
        var results = await Task.WhenAll(
            SpecialAssetLoader.LoadPackagedImageAsync("ms-appx:///Assets/SpecialTestImages/BC/bc_report_suggestion_button.png"),
            SpecialAssetLoader.LoadPackagedImageAsync("ms-appx:///Assets/SpecialTestImages/BC/bc_test_add_question_button_image.png"),
            SpecialAssetLoader.LoadPackagedImageAsync("ms-appx:///Assets/SpecialTestImages/BC/bc_test_subtract_question_button_image.png"));

        SuggestionButtonImage.Source = results[0];
        AddQuestionsButtonImage.Source = results[1];
        SubtractQuestionsButtonImage.Source = results[2];
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        AudioService.Instance.PlayToggle();
        NavigateBackRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void OnTapToStartClick(object sender, RoutedEventArgs e)
    {
        // Disabled first so a second tap during the countdown cannot start another loop; OnLoaded
        // enables it again.
        TapToStartButton.IsEnabled = false;

        MenuContent.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Collapsed;
        CountdownOverlay.Visibility = Visibility.Visible;

        // Five beeps one second apart, so the game starts about 5 seconds after the tap.
        for (var i = 5; i >= 1; i--)
        {
            AudioService.Instance.PlayBeep();
            CountdownLabel.Text = i.ToString();

            await Task.Delay(1000);
        }

        CountdownOverlay.Visibility = Visibility.Collapsed;

        // Example: 40 questions give (int)(40 × 10.5) = 420 seconds; 41 give (int)430.5 = 430
        // seconds, since the cast truncates.
        StartGameRequested?.Invoke(this, new TRMenuStartArgs(
            _questionCount,
            (int)(_questionCount * SecondsPerQuestion),
            ShowCorrectAnswerToggle.IsOn));
    }

    private void OnIncreaseQuestions(object sender, RoutedEventArgs e)
    {
        // At 80 the click does nothing and makes no sound; UpdateLabels also disables this button
        // at the limit.
        if (_questionCount >= MaxQuestions)
            return;

        AudioService.Instance.PlayToggle();
        _questionCount++;
        UpdateLabels();
    }

    private void OnDecreaseQuestions(object sender, RoutedEventArgs e)
    {
        if (_questionCount <= MinQuestions)
            return;

        AudioService.Instance.PlayToggle();
        _questionCount--;
        UpdateLabels();
    }

    /// <summary>
    /// Example: 41 questions give 430 seconds, which shows as "Time Limit: 7:10"; 2 questions give
    /// 21 seconds, which shows as "0:21".
    /// </summary>
    private void UpdateLabels()
    {
        QuestionsLabel.Text = $"{_questionCount} Questions";
        var limit = TimeSpan.FromSeconds((int)(_questionCount * SecondsPerQuestion));
        TimeLimitLabel.Text = $"Time Limit: {(int)limit.TotalMinutes}:{limit.Seconds:00}";
        // The buttons are disabled at the limits, matching the early returns in the click
        // handlers.
        DecreaseQuestionsButton.IsEnabled = _questionCount > MinQuestions;
        IncreaseQuestionsButton.IsEnabled = _questionCount < MaxQuestions;
    }

    private void OnSuggestionClick(object sender, RoutedEventArgs e)
    {
        AudioService.Instance.PlayToggle();
        // Creates a new report view on every click; ShowOverlay clears any earlier overlay before
        // adding it.
        _reportView = new BCReportView
        {
            PromptText = "Found an issue or have a suggestion for the TR Test? Let us know here. We value your feedback and will work to address it promptly. Thank you for helping us improve. Your feedback matters.",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ReportSimulatorType = FeedbackManager.SimulatorType.TableReading
        };
        _reportView.BackRequested += OnOverlayBackRequested;
        ShowOverlay(_reportView);
    }

    /// <summary>
    /// Clearing before adding keeps only one overlay in the container at a time.
    /// </summary>
    private void ShowOverlay(UIElement overlay)
    {
        MenuContent.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Collapsed;
        OverlayContainer.Children.Clear();
        OverlayContainer.Children.Add(overlay);
        OverlayContainer.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Restores the menu and back button that ShowOverlay hid.
    /// </summary>
    private void OnOverlayBackRequested(object? sender, EventArgs e)
    {
        OverlayContainer.Visibility = Visibility.Collapsed;
        OverlayContainer.Children.Clear();
        MenuContent.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Visible;

        // The handler is removed and the reference dropped, so a closed report view cannot raise
        // this again.
        if (_reportView != null)
        {
            _reportView.BackRequested -= OnOverlayBackRequested;
            _reportView = null;
        }
    }
}

/// <summary>
/// The session settings chosen on the Table Reading menu.
/// </summary>
public sealed class TRMenuStartArgs : EventArgs
{
    public TRMenuStartArgs(int questionCount, int timeLimitSeconds, bool showCorrectAnswer)
    {
        QuestionCount = questionCount;
        TimeLimitSeconds = timeLimitSeconds;
        ShowCorrectAnswer = showCorrectAnswer;
    }

    public int QuestionCount { get; }
    public int TimeLimitSeconds { get; }
    public bool ShowCorrectAnswer { get; }
}
