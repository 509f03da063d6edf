/*
 * Shows the instruction screen for one test subject before it starts. SetSubject pulls the title,
 * instructions, icon, question count and time limit from TestConfiguration, stores them in plain
 * properties, then calls Bindings.Update so the x:Bind bindings refresh. The Start button is
 * enabled for standard question tests and three special subjects. Clicking it raises
 * NavigateToStandardTestRequested with the subject saved by SetSubject, and Back raises
 * NavigateBackRequested.
 */
using AFOQTTBASPrep.Converters;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;

namespace AFOQTTBASPrep.Views;

public sealed partial class TestInstructionView : UserControl
{
    public event EventHandler? NavigateBackRequested;
    public event EventHandler<TestSubject>? NavigateToStandardTestRequested;

    public string Title { get; private set; } = string.Empty;
    public string InstructionsText { get; private set; } = string.Empty;
    public string ComponentLine { get; private set; } = string.Empty;
    public string QuestionsSummary { get; private set; } = string.Empty;
    public string TimeLimitSummary { get; private set; } = string.Empty;
    
    /// <summary>
    /// Stays null until SetSubject runs, and OnStartClick does nothing while it is null.
    /// </summary>
    private TestSubject? currentSubject;
    
    public TestInstructionView()
    {
        InitializeComponent();
    }
    
    public void SetSubject(TestSubject subject)
    {
        SetSubject(subject, null, null);
    }
    
    /// <summary>
    /// componentIndex is zero-based. Index 0 with total 3 shows "Component 1 of 3". The line
    /// appears only when both values are given and the total is above zero.
    /// </summary>
    public void SetSubject(TestSubject subject, int? componentIndex, int? componentTotal)
    {
        currentSubject = subject;
        TestConfigurationInfo info = TestConfiguration.Get(subject);
        // Decides whether the subject can be started from here.
        bool isSupported = info.IsStandardQuestionTest || IsImplementedSpecialTest(subject);
        
        Title = info.Title;
        InstructionsText = info.Instructions;
        ApplySelectionCellIcon(TestConfiguration.GetSelectionCellIconVisual(subject));
        int count = ResolveQuestionCount(subject);
        int minutes = info.TimeLimitMinutes;
        
        QuestionsSummary = count.ToString();
        TimeLimitSummary = FormatTimeLimitLabel(minutes);

        if (componentIndex is int i && componentTotal is int t && t > 0)
        {
            ComponentLine = $"Component {i + 1} of {t}";
            ComponentLineTextBlock.Visibility = Visibility.Visible;
        }
        else
        {
            ComponentLine = string.Empty;
            ComponentLineTextBlock.Visibility = Visibility.Collapsed;
        }

        // A limit of zero or less hides both the time row and its divider, matching the empty
        // label.
        ApplyTimeLimitRowVisibility(minutes);

        StartTestButton.IsEnabled = isSupported;
        // An unsupported subject stays visible but is dimmed to 0.6 opacity.
        StartTestButton.Opacity = isSupported ? 1.0 : 0.6;

        // Scrolls back to the top when the view is reused for another subject.
        MainScrollViewer?.ScrollToVerticalOffset(0);

        // The properties raise no change notification, so the bound text updates only through this
        // call.
        Bindings.Update();
    }

    private static int ResolveQuestionCount(TestSubject subject)
    {
        TestConfigurationInfo info = TestConfiguration.Get(subject);
        // An active full run takes precedence. Otherwise the QA override is applied only to
        // standard question tests.
        if (FullAfoqtRunContext.IsActive)
        {
            return FullAfoqtRunPlan.QuestionCountInRun(subject);
        }

        if (info.IsStandardQuestionTest)
            return FullAfoqtModeQaOverrides.QuestionCountInRun(info.QuestionCount);

        return info.QuestionCount;
    }
    
    private void ApplyTimeLimitRowVisibility(int timeMinutes)
    {
        bool showRow = timeMinutes > 0;
        TimeLimitRow.Visibility = showRow ? Visibility.Visible : Visibility.Collapsed;
        TimeLimitDivider.Visibility = showRow ? Visibility.Visible : Visibility.Collapsed;
    }
    
    private static string FormatTimeLimitLabel(int minutes)
    {
        if (minutes <= 0)
            return string.Empty;
        // For example, 25 becomes "25 min".
        return $"{minutes} min";
    }

    private void ApplySelectionCellIcon(TestSelectionCellIconVisual visual)
    {
        CellHexToAppBrushConverter brushConverter = new();

        // Turns the plate's hex colour string into a brush through the converter.
        InstructionIconPlate.Background =
            (Brush)brushConverter.Convert(visual.PlateColorHex, typeof(Brush), null, string.Empty);
        PlatedInstructionIcon.Source = new BitmapImage(new Uri(visual.ImageUri));
    }
    
    private static bool IsImplementedSpecialTest(TestSubject subject)
    {
        if (subject == TestSubject.BlockCounting ||
            subject == TestSubject.InstrumentComprehension ||
            subject == TestSubject.TableReading)
            return true;
        return false;
    }
    
    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        NavigateBackRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnStartClick(object sender, RoutedEventArgs e)
    {
        if (currentSubject != null)
        {
            // The event carries the subject stored by the last SetSubject call.
            NavigateToStandardTestRequested?.Invoke(this, currentSubject.Value);
        }
    }
}
