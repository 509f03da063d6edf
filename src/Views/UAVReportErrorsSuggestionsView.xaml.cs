/*
 * Collects a free-text UAV simulator suggestion and submits it through FeedbackManager, with the
 * submitter email resolved there and an empty user name. The Submit button fades in only once the
 * description holds non-whitespace text and fades out when it is cleared. A successful submit
 * shows a fading notification, waits two seconds, then runs the success callback before the close
 * callback. A failed submit shows a dark error dialog and leaves the view open. Closing is left
 * entirely to the host's callback.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class UAVReportErrorsSuggestionsView : UserControl
    {
        /// <summary>
        /// Both callbacks are optional; each is invoked with ?. so a null one is simply skipped.
        /// </summary>
        private readonly Action? _onClose;
        private readonly Action? _onSubmitSuccess;

        public UAVReportErrorsSuggestionsView(Action? onClose = null, Action? onSubmitSuccess = null)
        {
            InitializeComponent();
            _onClose = onClose;
            _onSubmitSuccess = onSubmitSuccess;

            // Reset scroll position when view is loaded
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs on every Loaded, so a view that is reattached opens at the top rather than
            // where it was last scrolled.
            ResetScrollPosition();
        }

        private void ResetScrollPosition()
        {
            if (ContentScrollViewer != null)
            {
                // Layout is updated first so the scroll calls act on current extents.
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
            // Call the close action which handles the fade-out animation
            try
            {
                // Exceptions from the host's close callback are swallowed so a failing close
                // cannot surface from the click handler.
                _onClose?.Invoke();
            }
            catch (Exception)
            {
            }

            // The method has no real await of its own, so the returned task is already complete
            // when the callback returns.
            await Task.CompletedTask;
        }

        private async void OnSubmitButtonClick(object sender, RoutedEventArgs e)
        {
            // Disabling blocks a second submit while the request and the success delays are
            // running.
            SubmitButton.IsEnabled = false;

            try
            {
                // Get all other data
                string userName = string.Empty;
                // The name is left empty; only the resolved email and the trimmed description
                // identify the report.
                string userEmail = FeedbackManager.ResolveSubmitterEmail();
                string description = DescriptionTextBox.Text.Trim();

                // Submit feedback
                bool success = await SubmitSimulatorFeedbackAsync(userName, userEmail, description);

                // On success the order is fade-in (300 ms), a 2000 ms pause, the success callback,
                // then close, so the notification is visible for about 2.3 s before the host takes
                // over.
                if (success)
                {
                    // Show success notification
                    await ShowSuccessNotification();

                    // Wait a bit before closing
                    await Task.Delay(2000);

                    // Call the success callback to show settings menu
                    _onSubmitSuccess?.Invoke();

                    // Close with animation
                    await CloseWithAnimation();
                }
                else
                {
                    // Show error dialog
                    ShowErrorDialog("Failed to submit feedback. Please try again.");
                }
            }
            catch (Exception)
            {
                // Covers exceptions from the notification, delay or callbacks; submit errors
                // themselves arrive as false from SubmitSimulatorFeedbackAsync and get the "Failed
                // to submit" message instead.
                ShowErrorDialog("An error occurred. Please try again.");
            }
            finally
            {
                // Re-enable submit button
                SubmitButton.IsEnabled = true;
            }
        }

        private async Task ShowSuccessNotification()
        {
            SuccessNotification.Visibility = Visibility.Visible;

            // Fade in animation
            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var storyboard = new Storyboard();
            storyboard.Children.Add(fadeIn);
            Storyboard.SetTarget(fadeIn, SuccessNotification);
            Storyboard.SetTargetProperty(fadeIn, "Opacity");
            storyboard.Begin();

            // The delay matches the 300 ms animation, so the caller's next step starts once the
            // fade-in has finished.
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
                // Turning exceptions into false lets the caller treat network and service errors
                // like a rejected submit.
                return false;
            }
        }

        private void OnDescriptionTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSubmitButtonVisibility();
        }

        private void UpdateSubmitButtonVisibility()
        {
            bool hasDescription = !string.IsNullOrWhiteSpace(DescriptionTextBox.Text);

            // The Visibility checks make this a toggle: it only animates when the state actually
            // changes, so typing more text does not restart the fade.
            if (hasDescription && SubmitButton.Visibility == Visibility.Collapsed)
            {
                // Show button with animation
                SubmitButton.Visibility = Visibility.Visible;
                AnimateSubmitButton(true);
            }
            else if (!hasDescription && SubmitButton.Visibility == Visibility.Visible)
            {
                // Hide button with animation
                AnimateSubmitButton(false);
            }
        }

        private void AnimateSubmitButton(bool show)
        {
            var animation = new DoubleAnimation
            {
                From = show ? 0 : 1,
                To = show ? 1 : 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = show ? EasingMode.EaseOut : EasingMode.EaseIn }
            };

            var storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            Storyboard.SetTarget(animation, SubmitButton);
            Storyboard.SetTargetProperty(animation, "Opacity");

            if (!show)
            {
                // Collapsing waits for the fade-out to finish, so the button stays visible while
                // its opacity drops to 0.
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

            // Apply dark theme to content
            if (dialog.Content is FrameworkElement contentElement)
            {
                // The dialog is dark on its own, and content that is an element gets the dark
                // theme as well.
                contentElement.RequestedTheme = ElementTheme.Dark;
            }

            // ContentDialog in WinUI needs the XamlRoot set above to find the window it is shown
            // in.
            await dialog.ShowAsync();
        }

        public void Show()
        {
            Visibility = Visibility.Visible;
            // Matches OnLoaded, so reopening an already loaded instance also starts at the top.
            ResetScrollPosition();
        }

        public async Task Hide()
        {
            Visibility = Visibility.Collapsed;
            // Hiding is immediate with no animation; the Task return only lets callers await it
            // like other views.
            await Task.CompletedTask;
        }

    }
}
