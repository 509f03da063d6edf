/*
 * Runs an instrument comprehension quiz inside a WinUI user control, either untimed or with a
 * countdown. StartTest resets all state, generates the questions and shows the first one. Each
 * aircraft click records the answer and its time, colors the feedback overlays, waits briefly,
 * then moves to the next question. FinishTest runs after the last answer or when the countdown
 * reaches zero; it builds a summary, completes the analytics run and raises TestCompleted.
 * StopTest is the shared teardown: it clears the session flag, cancels any pending delay and stops
 * the timer, so late continuations find the session inactive and return.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Color = Windows.UI.Color;
using Image = Microsoft.UI.Xaml.Controls.Image;

namespace AFOQTTBASPrep.Views;

public sealed partial class InstrumentComprehensionTestView : UserControl
{
  private AFOQTTBASPrep.Services.Analytics.SimulatorAnalyticsRun? analyticsRun;
  private const string IcImageFolder = "IC";

  private readonly InstrumentComprehensionQuestionService questionService = new();
  private readonly DispatcherTimer timer = new();
  /// <summary>
  /// Maps question index to the chosen option index. Its Count is the answered total, and a missing
  /// key means the question was never answered.
  /// </summary>
  private readonly Dictionary<int, int> selectedAnswersByIndex = new();
  /// <summary>
  /// Seconds spent on each question, measured from questionStartUtc and written by RecordElapsed on
  /// an answer or on timeout.
  /// </summary>
  private readonly Dictionary<int, double> elapsedSecondsByIndex = new();
  /// <summary>
  /// Order matches option indices: the index parsed from a button's Tag selects both the button
  /// here and the option compared with CorrectOptionIndex.
  /// </summary>
  private readonly List<Button> aircraftButtons;
  private readonly List<Image> aircraftImages;

  private List<InstrumentComprehensionQuestion> questions = new();

  private int questionIndex;
  private bool timerEnabled;
  private TimeSpan remaining = TimeSpan.Zero;
  private DateTime testStartUtc;
  private DateTime questionStartUtc;
  /// <summary>
  /// Set before the first await in OnAircraftClick so clicks during the feedback delay are ignored.
  /// </summary>
  private bool processingAnswer;

  private bool _sessionActive;
  /// <summary>
  /// Cancelled by StopTest so a pending feedback delay ends at once instead of advancing a stopped
  /// test.
  /// </summary>
  private CancellationTokenSource? _answerDelayCts;

  public string QuestionProgressText { get; private set; } = "Question 0 of 0";
  public string TimerText { get; private set; } = "05:00";

  public event EventHandler? NavigateBackRequested;
  public event EventHandler<CompletedTestData>? TestCompleted;

  public InstrumentComprehensionTestView()
  {
    InitializeComponent();

    aircraftButtons =
    [
      AircraftButton0,
      AircraftButton1,
      AircraftButton2,
      AircraftButton3
    ];

    aircraftImages =
    [
      Aircraft0Image,
      Aircraft1Image,
      Aircraft2Image,
      Aircraft3Image
    ];

    timer.Interval = TimeSpan.FromSeconds(1);
    timer.Tick += OnTimerTick;
  }

  public void StartTest(int questionCount = 20, int timeLimitSeconds = 0)
  {
    // StopTest runs first so a restart mid-session cancels the previous delay, timer and analytics
    // run before new state is set.
    StopTest();

    _sessionActive = true;
    // A limit of zero or less means untimed: the label stays hidden and the timer is never
    // started.
    timerEnabled = timeLimitSeconds > 0;
    remaining = TimeSpan.FromSeconds(Math.Max(0, timeLimitSeconds));
    RunTimerLabel.Visibility = timerEnabled ? Visibility.Visible : Visibility.Collapsed;
    if (timerEnabled)
    {
      UpdateTimerText();
      UpdateTimerColor();
    }

    questions = questionService.GenerateQuestions(questionCount);
    selectedAnswersByIndex.Clear();
    elapsedSecondsByIndex.Clear();
    questionIndex = 0;
    processingAnswer = false;
    testStartUtc = DateTime.UtcNow;
    questionStartUtc = testStartUtc;
    // A fresh analytics run is created per start; StopTest above has already cancelled any earlier
    // one.
    analyticsRun = new SimulatorAnalyticsRun(
      "instrument_comp",
      null,
      (name, values) => UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(name, values),
      null,
      null);

    LoadCurrentQuestion();

    if (timerEnabled)
    {
      timer.Start();
    }
  }

  public void StopTest()
  {
    _sessionActive = false;
    _answerDelayCts?.Cancel();
    _answerDelayCts = null;
    analyticsRun?.Cancel();
    timer.Stop();
    timerEnabled = false;
    RunTimerLabel.Visibility = Visibility.Collapsed;
    processingAnswer = false;
  }

  private void OnTimerTick(object? sender, object e)
  {
    // Each one-second tick counts down. With a 300 second limit the label starts at "05:00" and
    // the 300th tick reaches zero. The current question's time is then recorded even though no
    // answer is stored for it.
    remaining -= TimeSpan.FromSeconds(1);
    if (remaining <= TimeSpan.Zero)
    {
      remaining = TimeSpan.Zero;
      UpdateTimerText();
      UpdateTimerColor();
      RecordElapsed();
      FinishTest();
      return;
    }

    UpdateTimerText();
    UpdateTimerColor();
  }

  private void UpdateTimerText()
  {
    // TotalMinutes is truncated, so 95 seconds shows "01:35". Bindings.Update refreshes the
    // compiled bindings that read TimerText.
    TimerText = $"{(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";
    Bindings.Update();
  }

  private void UpdateTimerColor()
  {
    // 60 seconds or more is green, 31 to 59 is orange and 30 or less is red; for example, 45 shows
    // orange and 30 shows red.
    var seconds = (int)remaining.TotalSeconds;
    if (seconds < 60 && seconds > 30)
    {
      RunTimerLabel.Foreground = (SolidColorBrush)Resources["IcTimerOrangeBrush"];
    }
    else if (seconds <= 30)
    {
      RunTimerLabel.Foreground = (SolidColorBrush)Resources["IcTimerRedBrush"];
    }
    else
    {
      RunTimerLabel.Foreground = (SolidColorBrush)Resources["IcGreenBrush"];
    }
  }

  private async void OnBackClick(object sender, RoutedEventArgs e)
  {
    // Confirmation is asked only while a session is active; if the user declines, the test
    // continues untouched.
    if (_sessionActive && !await FullAfoqtSpecialTestLeave.ShouldExitSubtestAsync(XamlRoot))
      return;
    StopTest();
    NavigateBackRequested?.Invoke(this, EventArgs.Empty);
  }

  private async void OnAircraftClick(object sender, RoutedEventArgs e)
  {
    if (processingAnswer)
    {
      return;
    }

    if (sender is not Button aircraftButton
      || aircraftButton.Tag is not string tag
      || !int.TryParse(tag, out var selectedIndex))
    {
      return;
    }

    if (questionIndex < 0 || questionIndex >= questions.Count)
    {
      return;
    }

    processingAnswer = true;
    RecordElapsed();

    var question = questions[questionIndex];
    // Stores the choice before the delay so an expiring timer still counts this answer.
    selectedAnswersByIndex[questionIndex] = selectedIndex;
    bool isCorrect = selectedIndex == question.CorrectOptionIndex;

    // Earlier overlays are cleared first. A correct answer paints only the chosen button green; a
    // wrong one paints the choice red and the correct option green.
    ResetAircraftFeedback();
    if (isCorrect)
    {
      AudioService.Instance.PlayCorrect();
      SetAircraftFeedback(aircraftButtons[selectedIndex], Color.FromArgb(255, 0, 204, 68));
    }
    else
    {
      AudioService.Instance.PlayIncorrect();
      SetAircraftFeedback(aircraftButtons[selectedIndex], Color.FromArgb(255, 221, 34, 34));
      SetAircraftFeedback(aircraftButtons[question.CorrectOptionIndex], Color.FromArgb(255, 0, 204, 68));
    }

    SetAircraftClickable(false);

    // Any earlier delay is cancelled before a new token source replaces it.
    _answerDelayCts?.Cancel();
    _answerDelayCts = new CancellationTokenSource();
    // Feedback stays visible for 1 second after a correct answer and 2 seconds after a wrong one.
    var delayMs = isCorrect ? 1000 : 2000;
    try
    {
      await Task.Delay(delayMs, _answerDelayCts.Token);
    }
    catch (TaskCanceledException)
    {
      processingAnswer = false;
      return;
    }

    // Returns if the session ended while the delay was completing, so a stopped test does not
    // advance.
    if (!_sessionActive)
    {
      processingAnswer = false;
      return;
    }

    // After the last question the test finishes; StopTest inside FinishTest clears
    // processingAnswer.
    if (questionIndex >= questions.Count - 1)
    {
      FinishTest();
      return;
    }

    questionIndex++;
    questionStartUtc = DateTime.UtcNow;
    LoadCurrentQuestion();
    processingAnswer = false;
  }

  private void LoadCurrentQuestion()
  {
    if (questions.Count == 0 || questionIndex < 0 || questionIndex >= questions.Count)
    {
      return;
    }

    var question = questions[questionIndex];
    QuestionProgressText = $"Question {questionIndex + 1} of {questions.Count}";

    _ = SetSpecialImageAsync(AttitudeImage, IcImageFolder, question.AttitudeImageBaseName);
    _ = SetSpecialImageAsync(CompassImage, IcImageFolder, question.CompassImageBaseName);

    // Indexes Options by image position, so each question needs at least as many options as there
    // are aircraft images. Image loads are not awaited and complete in the background.
    for (int i = 0; i < aircraftImages.Count; i++)
    {
      _ = SetSpecialImageAsync(aircraftImages[i], IcImageFolder, question.Options[i].F35ImageBaseName);
    }

    ResetAircraftFeedback();
    SetAircraftClickable(true);
    Bindings.Update();
  }

  private void RecordElapsed()
  {
    var elapsed = (DateTime.UtcNow - questionStartUtc).TotalSeconds;
    // Clamped so a negative clock difference is stored as zero.
    elapsedSecondsByIndex[questionIndex] = Math.Max(0, elapsed);
  }

  private void FinishTest()
  {
    // The session flag makes a second call, such as a timer tick after the final answer, do
    // nothing.
    if (!_sessionActive)
      return;
    // The run is taken and the field cleared before StopTest, because StopTest cancels whatever
    // analyticsRun still holds.
    var analytics = analyticsRun;
    analyticsRun = null;
    StopTest();
    // With no subscriber, no summary is built and the detached analytics run is never completed.
    if (TestCompleted is null)
      return;
    var completed = BuildCompletedTest();
    analytics?.Complete(completed.TimeUsed, SimulatorAnalyticsRun.QuestionScore(completed.QuestionsCorrect, completed.QuestionsAnswered));
    TestCompleted(this, completed);
  }

  /// <summary>
  /// TimeUsed is total wall time since start; the average divides it by answered questions only, so
  /// 120 seconds with 8 answered gives 15, and zero answered gives 0.
  /// </summary>
  private CompletedTestData BuildCompletedTest()
  {
    var testEndUtc = DateTime.UtcNow;
    var elapsedTotal = testEndUtc - testStartUtc;
    var timeUsed = elapsedTotal.TotalSeconds;
    var answered = selectedAnswersByIndex.Count;

    var completed = new CompletedTestData
    {
      Subject = TestSubject.InstrumentComprehension,
      QuestionsAnswered = answered,
      DateTaken = testEndUtc.ToLocalTime(),
      TimeUsed = Math.Max(0, timeUsed),
      AverageTimeToAnswerQuestions = answered == 0 ? 0 : Math.Max(0, timeUsed) / answered,
      SelectedSubjects = [TestSubject.InstrumentComprehension.ToString()]
    };

    var correct = 0;
    for (int i = 0; i < questions.Count; i++)
    {
      var question = questions[i];
      // Unanswered questions are reported with a selected index of -1.
      var selectedIndex = selectedAnswersByIndex.TryGetValue(i, out var selected) ? selected : -1;
      // D2 zero-pads the one-based position, giving IDs such as "IC-01" and "IC-12".
      var questionId = $"IC-{i + 1:D2}";

      var result = new CompletedQuestionResult
      {
        QuestionId = questionId,
        QuestionText = $"Heading {ToHeadingLabel(question.Direction)}, Bank {ToBankLabel(question.AngleOfBank)}, Pitch {ToPitchLabel(question.Pitch)}",
        Answers = question.Options.Select(o => o.Label).ToList(),
        CorrectAnswerIndex = question.CorrectOptionIndex,
        SelectedAnswerIndex = selectedIndex,
        Difficulty = QuestionDifficulty.Moderate
      };

      completed.QuestionResults.Add(result);
      if (result.IsCorrect)
      {
        correct++;
        completed.CorrectlyAnsweredQuestionHashes.Add(questionId);
        completed.ModerateQuestionsCorrect++;
      }
      else
      {
        completed.IncorrectlyAnsweredQuestionHashes.Add(questionId);
        completed.ModerateQuestionsIncorrect++;
      }

      // Questions never reached have no recorded time and get 0.
      completed.QuestionAnswerTimes[questionId] = elapsedSecondsByIndex.TryGetValue(i, out var elapsed) ? elapsed : 0;
    }

    completed.QuestionsCorrect = correct;
    return completed;
  }

  private void SetAircraftClickable(bool clickable)
  {
    foreach (var button in aircraftButtons)
    {
      button.IsEnabled = clickable;
    }
  }

  private void ResetAircraftFeedback()
  {
    foreach (var button in aircraftButtons)
    {
      var overlay = FindDescendant<Rectangle>(button, "FeedbackOverlay");
      if (overlay != null)
      {
        overlay.Visibility = Visibility.Collapsed;
        overlay.Stroke = new SolidColorBrush(Colors.Transparent);
      }
    }
  }

  private static void SetAircraftFeedback(Button button, Color color)
  {
    var overlay = FindDescendant<Rectangle>(button, "FeedbackOverlay");
    if (overlay != null)
    {
      overlay.Stroke = new SolidColorBrush(color);
      overlay.Visibility = Visibility.Visible;
    }
  }

  /// <summary>
  /// Depth-first search that checks each child before descending into it and returns the first
  /// element of type T whose Name matches, or null.
  /// </summary>
  private static T? FindDescendant<T>(DependencyObject? parent, string name) where T : FrameworkElement
  {
    if (parent is null)
    {
      return null;
    }

    var childCount = VisualTreeHelper.GetChildrenCount(parent);
    for (int i = 0; i < childCount; i++)
    {
      var child = VisualTreeHelper.GetChild(parent, i);
      if (child is T match && match.Name == name)
      {
        return match;
      }

      var nestedMatch = FindDescendant<T>(child, name);
      if (nestedMatch != null)
      {
        return nestedMatch;
      }
    }

    return null;
  }

  private static async Task SetSpecialImageAsync(Image imageControl, string subfolder, string baseName)
  {
    string url = $"ms-appx:///Assets/SpecialTestImages/{subfolder}/{baseName}.webp";
    imageControl.Source = await SpecialAssetLoader.LoadPackagedImageWithWebpFallbackAsync(url);
  }

  /// <summary>
  /// North is shown as "360" rather than "000", and any unlisted value also falls back to "360".
  /// </summary>
  private static string ToHeadingLabel(InstrumentDirection d) => d switch
  {
    InstrumentDirection.N => "360",
    InstrumentDirection.NE => "045",
    InstrumentDirection.E => "090",
    InstrumentDirection.SE => "135",
    InstrumentDirection.S => "180",
    InstrumentDirection.SW => "225",
    InstrumentDirection.W => "270",
    InstrumentDirection.NW => "315",
    _ => "360"
  };

  /// <summary>
  /// Unlisted bank values fall back to wings level, "00".
  /// </summary>
  private static string ToBankLabel(InstrumentAngleOfBank b) => b switch
  {
    InstrumentAngleOfBank.SixtyLeft => "60L",
    InstrumentAngleOfBank.FortyFiveLeft => "45L",
    InstrumentAngleOfBank.ThirtyLeft => "30L",
    InstrumentAngleOfBank.Zero => "00",
    InstrumentAngleOfBank.ThirtyRight => "30R",
    InstrumentAngleOfBank.FortyFiveRight => "45R",
    InstrumentAngleOfBank.SixtyRight => "60R",
    _ => "00"
  };

  /// <summary>
  /// Positive pitches carry an explicit plus sign, and unlisted values fall back to "0".
  /// </summary>
  private static string ToPitchLabel(InstrumentPitch p) => p switch
  {
    InstrumentPitch.NegativeThirty => "-30",
    InstrumentPitch.NegativeTwenty => "-20",
    InstrumentPitch.NegativeTen => "-10",
    InstrumentPitch.Zero => "0",
    InstrumentPitch.Ten => "+10",
    InstrumentPitch.Twenty => "+20",
    InstrumentPitch.Thirty => "+30",
    _ => "0"
  };
}
