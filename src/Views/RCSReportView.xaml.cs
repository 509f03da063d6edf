/*
 * Rear cockpit simulator feedback form: the user types a description, and the submit button fades
 * in only while that text is non-blank. Submitting first logs a diagnostics entry through
 * ErrorReportingService, then sends the text as a Suggestion through FeedbackManager. On success
 * it fades in a thank-you message, pauses, and calls the host's success and close callbacks in
 * that order. A failed submission or an exception shows an error dialog, and the button is
 * re-enabled in every case.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using System.Collections.Generic;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class RCSReportView : UserControl
    {
        /// <summary>
        /// Runs both from the close button and after a successful submit; when null, the ?.Invoke
        /// calls simply do nothing.
        /// </summary>
        private readonly Action? _onClose;
        private readonly Action? _onSubmitSuccess;

        public RCSReportView(Action? onClose = null, Action? onSubmitSuccess = null)
        {
            this.InitializeComponent();
            _onClose = onClose;
            _onSubmitSuccess = onSubmitSuccess;
            // Loaded can fire again if the control is re-added to the visual tree, so the scroll
            // reset happens on each load, not just after construction.
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Reset scroll position to top every time the page loads
            ResetScrollPosition();
        }

        /// <summary>
        /// Resets the ScrollViewer to the top position
        /// </summary>
        private void ResetScrollPosition()
        {
            if (ContentScrollViewer != null)
            {
                // Force a layout update first to ensure the ScrollViewer content is measured
                ContentScrollViewer.UpdateLayout();
                
                // Scroll to the top
                ContentScrollViewer.ChangeView(0, 0, null, disableAnimation: true);
                
                // Additional method to ensure scroll position is reset
                ContentScrollViewer.ScrollToVerticalOffset(0);
            }
        }

        /// <summary>
        /// Exceptions from the host's close callback are swallowed so they cannot escape this async
        /// void handler, where they would go unobserved by any caller.
        /// </summary>
        private async void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            // Close the form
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
            // Disable submit button to prevent double-submission
            SubmitButton.IsEnabled = false;

            try
            {
                // Never assigned anything else, so HasUserName is always false and an empty name
                // is passed to the submission.
                string userName = string.Empty;
                string userEmail = FeedbackManager.ResolveSubmitterEmail();
                // The button is shown only for non-blank text, so after trimming this is normally
                // non-empty; inner whitespace is kept.
                string description = DescriptionInput.Text.Trim();

                // Log user feedback to Sentry for diagnostics
                try
                {
                    // Only flags saying whether a name or email exists are logged, not the values
                    // themselves.
                    var feedbackContext = new Dictionary<string, object>
                    {
                        ["SimulatorType"] = "Rear Cockpit Simulator",
                        ["Category"] = "User Feedback",
                        ["HasUserName"] = !string.IsNullOrWhiteSpace(userName),
                        ["HasUserEmail"] = !string.IsNullOrWhiteSpace(userEmail)
                    };
                    // Awaited before submission, so a slow log call delays the actual submit; any
                    // failure is caught just below.
                    await ErrorReportingService.Instance.LogFeedbackAsync(description, feedbackContext);
                }
                catch (Exception sentryEx)
                {
                    // Don't fail feedback submission if Sentry fails
                }

                // Submit feedback with Suggestion category
                bool submitted = await FeedbackManager.Instance.SubmitSimulatorFeedbackAsync(
                    FeedbackManager.SimulatorType.RCS,
                    FeedbackManager.IssueCategory.Suggestion,
                    description,
                    userEmail,
                    userName
                );

                // On success the fade takes 300 ms plus a 2000 ms pause, so the callbacks run
                // about 2.3 s after the result. The success callback fires before the close
                // callback.
                if (submitted)
                {
                    await ShowSuccessNotification();
                    await Task.Delay(2000);
                    _onSubmitSuccess?.Invoke();
                    _onClose?.Invoke();
                }
                else
                {
                    // A false result and a thrown exception both end in a dialog, with different
                    // messages.
                    await ShowErrorDialog("Failed to submit feedback. Please try again.");
                }
            }
            catch (Exception ex)
            {
                _ = ex;
                await ShowErrorDialog("An error occurred. Please try again.");
            }
            finally
            {
                // Runs even after a successful close, and even if the description was cleared
                // meanwhile, so it restores only IsEnabled, not Visibility.
                SubmitButton.IsEnabled = true;
            }
        }

        private async Task ShowErrorDialog(string message)
        {
            try
            {
                // In WinUI 3 a ContentDialog needs its XamlRoot set, so it borrows this control's
                // root.
                ContentDialog errorDialog = new ContentDialog
                {
                    Title = "Error",
                    Content = message,
                    PrimaryButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                // ShowAsync throws if another ContentDialog is already open; that exception is
                // swallowed here.
                await errorDialog.ShowAsync();
            }
            catch (Exception ex)
            {
                _ = ex;
            }
        }

        private async Task ShowSuccessNotification()
        {
            // Display success notification
            SuccessNotification.Text = "Thank you! Your feedback has been submitted successfully.";
            // Made visible before the fade, which starts at Opacity 0 so the text does not flash
            // at full opacity first.
            SuccessNotification.Visibility = Visibility.Visible;
            
            // Fade-in animation
            Storyboard fadeInStoryboard = new Storyboard();
            DoubleAnimation fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            
            Storyboard.SetTarget(fadeInAnimation, SuccessNotification);
            Storyboard.SetTargetProperty(fadeInAnimation, "Opacity");
            fadeInStoryboard.Children.Add(fadeInAnimation);
            fadeInStoryboard.Begin();
            
            // Begin does not block, so this delay matches the 300 ms duration and lets callers
            // wait until the fade finishes.
            await Task.Delay(300);
        }

        private void OnInputTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSubmitButtonVisibility();
        }

        private void UpdateSubmitButtonVisibility()
        {
            // Only check if description is filled in
            bool isFilled = !string.IsNullOrWhiteSpace(DescriptionInput.Text);

            // Animations start only on a Collapsed/Visible change, so further keystrokes while the
            // text stays non-blank do not restart the fade.
            if (isFilled)
            {
                // Show and animate in the submit button
                if (SubmitButton.Visibility == Visibility.Collapsed)
                {
                    SubmitButton.Visibility = Visibility.Visible;
                    AnimateSubmitButton(true);
                }
            }
            else
            {
                // Hide and animate out the submit button
                if (SubmitButton.Visibility == Visibility.Visible)
                {
                    // The button stays Visible during the 200 ms fade-out and is collapsed only
                    // when the storyboard completes.
                    AnimateSubmitButton(false);
                }
            }
        }

        private void AnimateSubmitButton(bool show)
        {
            // Create fade animation for submit button
            DoubleAnimation fadeAnimation = new DoubleAnimation
            {
                From = show ? 0 : 1,
                To = show ? 1 : 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(200)),
                EasingFunction = new CubicEase { EasingMode = show ? EasingMode.EaseOut : EasingMode.EaseIn }
            };

            // Create storyboard
            Storyboard storyboard = new Storyboard();
            storyboard.Children.Add(fadeAnimation);
            Storyboard.SetTarget(fadeAnimation, SubmitButton);
            Storyboard.SetTargetProperty(fadeAnimation, "Opacity");

            // If hiding, collapse the button after animation completes
            if (!show)
            {
                // Collapsing only after the fade keeps the button in layout until it is fully
                // transparent.
                storyboard.Completed += (s, e) =>
                {
                    SubmitButton.Visibility = Visibility.Collapsed;
                };
            }

            // Start animation
            storyboard.Begin();
        }
    }
}
