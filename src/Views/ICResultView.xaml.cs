/*
 * Shows a finished test's result as correct over answered, and colors the ratio text and border
 * green at 90% or better and red otherwise. A help overlay and the result content swap visibility
 * in turn. The Done button raises an event so the hosting page can decide what follows.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Views;

public sealed partial class ICResultView: UserControl
{
    private static readonly SolidColorBrush SuccessBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 241, 0));
    private static readonly SolidColorBrush FailureBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 59, 48));

    public event EventHandler DoneRequested;

    public ICResultView()
    {
        this.InitializeComponent();
    }

    public void LoadResult(CompletedTestData data)
    {
        int correct = data.QuestionsCorrect;
        int total = data.QuestionsAnswered;

        RatioValue.Text = $"{correct}/{total}";

        // The total > 0 check avoids dividing by zero: 9/10 gives 0.9 and gets the success brush,
        // 8/10 gets the failure brush, and 0/0 shows red.
        SolidColorBrush brush = (total > 0 && (double)correct / total >= 0.9) ? SuccessBrush : FailureBrush;

        RatioTitle1.Foreground = brush;
        RatioTitle2.Foreground = brush;
        RatioTitle3.Foreground = brush;
        RatioValue.Foreground = brush;
        RatioBorder.BorderBrush = brush;
    }

    private void OnDoneClick(object sender, RoutedEventArgs e)
    {
        DoneRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        ResultContent.Visibility = Visibility.Collapsed;
        HelpOverlay.Visibility = Visibility.Visible;
    }

    private void OnHelpBackClick(object sender, RoutedEventArgs e)
    {
        HelpOverlay.Visibility = Visibility.Collapsed;
        ResultContent.Visibility = Visibility.Visible;
    }
}
