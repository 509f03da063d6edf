using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Input;
using Windows.Foundation;
using Windows.Foundation.Collections;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views;

public sealed partial class MTSReportView : UserControl
{
    private static readonly SolidColorBrush HudGreenBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 241, 0));
    private static readonly SolidColorBrush RedBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 59, 48));

    public event EventHandler BackRequested;

    public string ReportTitle
    {
        get => (string)GetValue(ReportTitleProperty);
        set => SetValue(ReportTitleProperty, value);
    }

    public static readonly DependencyProperty ReportTitleProperty =
        DependencyProperty.Register(
            nameof(ReportTitle),
            typeof(string),
            typeof(MTSReportView),
            new PropertyMetadata("Report a Problem or Suggestion"));

    public string PromptText
    {
        get => (string)GetValue(PromptTextProperty);
        set => SetValue(PromptTextProperty, value);
    }

    public static readonly DependencyProperty PromptTextProperty =
        DependencyProperty.Register(
            nameof(PromptText),
            typeof(string),
            typeof(MTSReportView),
            new PropertyMetadata(
                "Found an issue or have a suggestion for the Multi-Tasking Simulator? Let us know here. " +
                "We value your feedback and will work to address it promptly. " +
                "Thank you for helping us improve. Your feedback matters."));

    public FeedbackManager.SimulatorType ReportSimulatorType { get; set; } = FeedbackManager.SimulatorType.MTS;

    public MTSReportView()
    {
        InitializeComponent();
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnDescriptionTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSendButtonVisibility();
    }

    private void UpdateSendButtonVisibility()
    {
        // The Send button is shown only while the box holds at least one non-whitespace character.
        bool hasText = !string.IsNullOrWhiteSpace(DescriptionTextBox.Text);
        SendButton.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnSubmitClick(object sender, RoutedEventArgs e)
    {
        // The text is trimmed before sending, so leading and trailing whitespace never reaches the
        // feedback call.
        string description = DescriptionTextBox.Text.Trim();

        // This guard also covers a submit that arrives while the box holds only whitespace.
        if (string.IsNullOrWhiteSpace(description))
        {
            StatusTextBlock.Text = "Please enter a description before submitting.";
            StatusTextBlock.Foreground = RedBrush;
            StatusTextBlock.Visibility = Visibility.Visible;
            return;
        }

        string email = FeedbackManager.ResolveSubmitterEmail();

        // An empty password is always passed to the submit call from this view.
        string password = string.Empty;

        // Sending disables the button, so a second click cannot submit the same text twice while
        // the call is pending.
        SendButton.IsEnabled = false;
        StatusTextBlock.Text = "Sending...";
        StatusTextBlock.Foreground = HudGreenBrush;
        StatusTextBlock.Visibility = Visibility.Visible;

        bool ok;
        try
        {
            // Every report from this screen is filed as a Suggestion, whatever the user describes.
            ok = await FeedbackManager.Instance.SubmitSimulatorFeedbackAsync(
                ReportSimulatorType,
                FeedbackManager.IssueCategory.Suggestion,
                description,
                email,
                password);
        }
        catch (Exception)
        {
            ok = false;
        }

        if (!ok)
        {
            StatusTextBlock.Text = "Could not send your feedback. Please try again.";
            StatusTextBlock.Foreground = RedBrush;
            StatusTextBlock.Visibility = Visibility.Visible;
            SendButton.IsEnabled = true;
            return;
        }

        StatusTextBlock.Text = "Thank you for your feedback!";
        StatusTextBlock.Foreground = HudGreenBrush;
        StatusTextBlock.Visibility = Visibility.Visible;

        // The two-second pause keeps the thank-you message readable before the form resets and the
        // view asks to close.
        await System.Threading.Tasks.Task.Delay(2000);

        // Clearing the box raises TextChanged, which collapses the Send button again; the explicit
        // collapse below gives the same end state either way.
        DescriptionTextBox.Text = string.Empty;
        StatusTextBlock.Visibility = Visibility.Collapsed;
        SendButton.Visibility = Visibility.Collapsed;
        SendButton.IsEnabled = true;

        BackRequested?.Invoke(this, EventArgs.Empty);
    }
}
