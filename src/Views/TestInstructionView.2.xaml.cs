/*
 * Shows one test subject's instructions and lets the user start that test. SetSubject must run
 * first: it fills the bound properties from the subject's configuration and enables Start only for
 * launchable tests, and clicking Start then raises an event carrying the stored subject.
 */
using AFOQTTBASPrep.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using System;

namespace AFOQTTBASPrep.Views;

public sealed partial class TestInstructionView : UserControl
{
    private TestSubject? currentSubject;

    public string Title { get; private set; } = string.Empty;
    public string InstructionsText { get; private set; } = string.Empty;
    public string IconPath { get; private set; } = string.Empty;

    public event EventHandler? NavigateBackRequested;
    public event EventHandler<TestSubject>? NavigateToStandardTestRequested;

    public TestInstructionView()
    {
        InitializeComponent();
    }

    public void SetSubject(TestSubject subject)
    {
        currentSubject = subject;

        TestConfigurationInfo config = TestConfiguration.Get(subject);
        // Start is available for standard question tests and for the special tests listed in
        // IsImplementedSpecialTest; any other subject shows its instructions with Start disabled.
        bool isLaunchable = config.IsStandardQuestionTest || IsImplementedSpecialTest(subject);

        Title = config.Title;
        IconPath = config.InstructionIconPath;
        InstructionsText = config.Instructions;

        StartTestButton.IsEnabled = isLaunchable;
        StartTestButton.Opacity = isLaunchable ? 1.0 : 0.6;

        if (MainScrollViewer != null)
        {
            // Returns to the top so a newly set subject doesn't open at the previous scroll
            // position.
            MainScrollViewer.ScrollToVerticalOffset(0);
        }

        // These properties raise no change notifications, so compiled bindings are refreshed by
        // hand after all three are set.
        Bindings.Update();
    }

    private static bool IsImplementedSpecialTest(TestSubject subject)
    {
        return subject is TestSubject.BlockCounting
                       or TestSubject.InstrumentComprehension
                       or TestSubject.TableReading;
    }

    private void OnStartClick(object sender, RoutedEventArgs e)
    {
        // Clicks before SetSubject has run are ignored.
        if (!currentSubject.HasValue)
        {
            return;
        }

        NavigateToStandardTestRequested?.Invoke(this, currentSubject.Value);
    }
}
