/*
 * Runs the Block Counting start menu. The user steps the question count between 2 and 95, and the
 * time limit is recomputed at 9 seconds per question. Start hides the menu, plays a five-beep
 * countdown, then raises StartGameRequested with the count, the limit in seconds and the switch
 * state. Help and Report each open a fresh overlay in OverlayContainer. The overlay's
 * BackRequested closes it, restores the menu and drops the handler.
 */
using System;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// Block Counting start menu: question-count stepper, Show Correct Answer switch, Help and
/// Report overlays, and a 5-second countdown before the session starts.
/// </summary>
public sealed partial class BCMenuView : UserControl
{
    /// <summary>
    /// The stepper keeps _questionCount within MinQuestions..MaxQuestions, starting at
    /// DefaultQuestionCount.
    /// </summary>
    const int DefaultQuestionCount = 30;
    const int MinQuestions = 2;
    // The bank holds 95 questions (BlockCountingQuestionService).
    const int MaxQuestions = 95;
    // 30 questions in 4.5 minutes.
    const int SecondsPerQuestion = 9;

    int _questionCount = DefaultQuestionCount;
    BCHelpView? _helpView;
    BCReportView? _reportView;

    public event EventHandler? NavigateBackRequested;
    public event EventHandler<BCMenuStartArgs>? StartGameRequested;

    public BCMenuView()
    {
        InitializeComponent();
        // Each Loaded resets the menu, so a view shown again after a countdown comes back with the
        // menu visible and Start enabled.
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        MenuContent.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Visible;
        TapToStartButton.IsEnabled = true;
        CountdownOverlay.Visibility = Visibility.Collapsed;

        UpdateLabels();
        // Not awaited: the menu shows at once and the three button images appear when they have
        // all loaded.
        LoadStaticImagesAsync();
    }

    private async Task LoadStaticImagesAsync()
    {
        // WhenAll returns results in argument order, so results[0..2] match the three paths above.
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
        // Disabled first so a second tap cannot start a second countdown; OnLoaded enables it
        // again.
        TapToStartButton.IsEnabled = false;

        MenuContent.Visibility = Visibility.Collapsed;
        BackButton.Visibility = Visibility.Collapsed;
        CountdownOverlay.Visibility = Visibility.Visible;

        // Counts 5, 4, 3, 2, 1 with a beep each, about five seconds in all before the session
        // starts.
        for (var i = 5; i >= 1; i--)
        {
            AudioService.Instance.PlayBeep();
            CountdownLabel.Text = i.ToString();

            await Task.Delay(1000);
        }

        CountdownOverlay.Visibility = Visibility.Collapsed;

        // The limit is count × 9 seconds, e.g. 30 questions → 270 seconds.
        StartGameRequested?.Invoke(this, new BCMenuStartArgs(
            _questionCount,
            _questionCount * SecondsPerQuestion,
            ShowCorrectAnswerToggle.IsOn));
    }

    private void OnIncreaseQuestions(object sender, RoutedEventArgs e)
    {
        // This guard keeps the upper limit even if the click arrives while the button is being
        // disabled.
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

    private void UpdateLabels()
    {
        QuestionsLabel.Text = $"{_questionCount} Questions";
        // Example: 30 questions → 270 s → "4:30"; 95 → 855 s → "14:15"; 2 → 18 s → "0:18".
        var limit = TimeSpan.FromSeconds(_questionCount * SecondsPerQuestion);
        TimeLimitLabel.Text = $"Time Limit: {(int)limit.TotalMinutes}:{limit.Seconds:00}";
        // Each stepper button is disabled at its limit, matching the guards in the click handlers.
        DecreaseQuestionsButton.IsEnabled = _questionCount > MinQuestions;
        IncreaseQuestionsButton.IsEnabled = _questionCount < MaxQuestions;
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        AudioService.Instance.PlayToggle();
        // A new help view is built on every click, so no state is kept between openings.
        _helpView = new BCHelpView
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        _helpView.BackRequested += OnOverlayBackRequested;
        ShowOverlay(_helpView);
    }

    private void OnSuggestionClick(object sender, RoutedEventArgs e)
    {
        AudioService.Instance.PlayToggle();
        _reportView = new BCReportView
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ReportSimulatorType = FeedbackManager.SimulatorType.BlockCounting
        };
        _reportView.BackRequested += OnOverlayBackRequested;
        ShowOverlay(_reportView);
    }

    /// <summary>
    /// Clearing first keeps at most one overlay in the container.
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
    /// Shared by both overlays; whichever view is still referenced is unsubscribed and released, so
    /// closed overlays do not keep the handler attached.
    /// </summary>
    private void OnOverlayBackRequested(object? sender, EventArgs e)
    {
        OverlayContainer.Visibility = Visibility.Collapsed;
        OverlayContainer.Children.Clear();
        MenuContent.Visibility = Visibility.Visible;
        BackButton.Visibility = Visibility.Visible;

        if (_helpView != null)
        {
            _helpView.BackRequested -= OnOverlayBackRequested;
            _helpView = null;
        }

        if (_reportView != null)
        {
            _reportView.BackRequested -= OnOverlayBackRequested;
            _reportView = null;
        }
    }
}

/// <summary>
/// The session settings chosen on the Block Counting menu.
/// </summary>
public sealed class BCMenuStartArgs : EventArgs
{
    /// <summary>
    /// Carries the chosen count, the limit already converted to seconds (count × 9), and the Show
    /// Correct Answer switch state.
    /// </summary>
    public BCMenuStartArgs(int questionCount, int timeLimitSeconds, bool showCorrectAnswer)
    {
        QuestionCount = questionCount;
        TimeLimitSeconds = timeLimitSeconds;
        ShowCorrectAnswer = showCorrectAnswer;
    }

    public int QuestionCount { get; }
    public int TimeLimitSeconds { get; }
    public bool ShowCorrectAnswer { get; }
}
