/*
 * Collects a free-text UAV simulator suggestion, submits it through FeedbackManager, and shows
 * either a success banner or an error dialog. The close callback runs when the close button is
 * pressed and also after a successful submit. The success callback runs just before that close
 * step. Typing shows the submit button, and clearing the text fades it out, so submitting is
 * offered only once the description has non-whitespace text. Show and the Loaded handler both put
 * the scroll position back at the top.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views;

public sealed partial class UAVReportErrorsSuggestionsView : UserControl
{
    private readonly Action? _onClose;
    private readonly Action? _onSubmitSuccess;

    public UAVReportErrorsSuggestionsView(Action? onClose = null, Action? onSubmitSuccess = null)
    {
        this.InitializeComponent();

        _onClose = onClose;
        _onSubmitSuccess = onSubmitSuccess;

        // Scrolling on Loaded rather than in the constructor lets the reset run once the
        // ScrollViewer is in the visual tree.
        this.Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ResetScrollPosition();
    }

    private void ResetScrollPosition()
    {
        if (ContentScrollViewer != null)
        {
            // The layout pass makes the viewer's extent current before the offset is set.
            // ChangeView with animation disabled jumps straight to the top.
            ContentScrollViewer.UpdateLayout();
            ContentScrollViewer.ChangeView(0, 0, null, true);
            ContentScrollViewer.ScrollToVerticalOffset(0);
        }
    }

    private async void OnCloseButtonClick(object sender, RoutedEventArgs e)
    {
        await CloseWithAnimation();
    }

    private async Task CloseWithAnimation()
    {
        try
        {
            _onClose?.Invoke();
        }
        catch (Exception)
        {
        }

        await Task.CompletedTask;
    }

    private async void OnSubmitButtonClick(object sender, RoutedEventArgs e)
    {
        // Disabling the button blocks a second submit while the request and the success delay are
        // pending. The finally block re-enables it after success, failure or an exception.
        SubmitButton.IsEnabled = false;

        try
        {
            string userName = string.Empty;
            string userEmail = FeedbackManager.ResolveSubmitterEmail();
            string description = DescriptionTextBox.Text.Trim();

            bool success = await SubmitSimulatorFeedbackAsync(userName, userEmail, description);

            if (success)
            {
                await ShowSuccessNotification();
                // Adding the 300 ms fade, the banner shows for about 2.3 seconds before the
                // success callback and then the close callback run.
                await Task.Delay(2000);

                _onSubmitSuccess?.Invoke();

                await CloseWithAnimation();
            }
            else
            {
                // A false result covers both a rejected submission and any exception from the
                // service call, because SubmitSimulatorFeedbackAsync turns exceptions into false.
                ShowErrorDialog("Failed to submit feedback. Please try again.");
            }
        }
        catch (Exception)
        {
            ShowErrorDialog("An error occurred. Please try again.");
        }
        finally
        {
            SubmitButton.IsEnabled = true;
        }
    }

    private async Task ShowSuccessNotification()
    {
        // The banner is made visible first because a collapsed element is not rendered while its
        // opacity animates from 0 to 1.
        SuccessNotification.Visibility = Visibility.Visible;

        var fadeIn = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(300)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        var storyboard = new Storyboard();
        storyboard.Children.Add(fadeIn);
        Storyboard.SetTarget(fadeIn, SuccessNotification);
        Storyboard.SetTargetProperty(fadeIn, "Opacity");

        storyboard.Begin();

        await Task.Delay(300);
    }

    private async Task<bool> SubmitSimulatorFeedbackAsync(string userName, string userEmail, string description)
    {
        try
        {
            return await FeedbackManager.Instance.SubmitSimulatorFeedbackAsync(
                FeedbackManager.SimulatorType.UAV,
                FeedbackManager.IssueCategory.Suggestion,
                description,
                userEmail,
                userName);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void OnDescriptionTextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateSubmitButtonVisibility();
    }

    private void UpdateSubmitButtonVisibility()
    {
        bool hasText = !string.IsNullOrWhiteSpace(DescriptionTextBox.Text);

        // Checking the current visibility stops repeated keystrokes from restarting the animation.
        // For example, typing "a" then "b" animates only on "a".
        if (hasText && SubmitButton.Visibility == Visibility.Collapsed)
        {
            SubmitButton.Visibility = Visibility.Visible;
            AnimateSubmitButton(true);
        }
        else if (!hasText && SubmitButton.Visibility == Visibility.Visible)
        {
            AnimateSubmitButton(false);
        }
    }

    private void AnimateSubmitButton(bool show)
    {
        var animation = new DoubleAnimation
        {
            From = show ? 0 : 1,
            To = show ? 1 : 0,
            Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromMilliseconds(200)),
            EasingFunction = new CubicEase { EasingMode = show ? EasingMode.EaseOut : EasingMode.EaseIn }
        };

        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        Storyboard.SetTarget(animation, SubmitButton);
        Storyboard.SetTargetProperty(animation, "Opacity");

        if (!show)
        {
            // Collapsing waits for Completed so the button stays rendered while it fades out over
            // 200 ms.
            storyboard.Completed += (s, e) => SubmitButton.Visibility = Visibility.Collapsed;
        }

        storyboard.Begin();
    }

    private async void ShowErrorDialog(string message)
    {
        var dialog = new ContentDialog
        {
            Title = "Error",
            Content = message,
            PrimaryButtonText = "OK",
            XamlRoot = this.XamlRoot,
            RequestedTheme = ElementTheme.Dark
        };
        if (dialog.Content is FrameworkElement errContent)
            errContent.RequestedTheme = dialog.RequestedTheme;

        await dialog.ShowAsync();
    }

    public void Show()
    {
        this.Visibility = Visibility.Visible;
        ResetScrollPosition();
    }

    public async Task Hide()
    {
        this.Visibility = Visibility.Collapsed;
        await Task.CompletedTask;
    }
}
