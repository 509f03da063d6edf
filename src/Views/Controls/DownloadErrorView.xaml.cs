/*
 * Shows a download failure with a headline and a detail line, substituting default text when
 * either is null or blank. Initialize stores optional retry and cancel callbacks that the two
 * button handlers invoke, and does nothing if a callback was not given. A static helper maps a raw
 * error string to a friendlier title and body by keyword, and callers can feed its result in as
 * the message.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace AFOQTTBASPrep.Views.Controls
{
    public sealed partial class DownloadErrorView : UserControl
    {
        private Action? onRetry;
        private Action? onCancel;

        public DownloadErrorView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Must be called before the buttons do anything, since the callbacks start out null and
        /// clicks are ignored until set.
        /// </summary>
        public void Initialize(string errorMessage, string? detailMessage = null, Action? retryRequested = null, Action? cancelRequested = null)
        {
            ErrorMessageTextBlock.Text = string.IsNullOrWhiteSpace(errorMessage) ? "We encountered an issue while downloading your content." : errorMessage;
            DetailMessageTextBlock.Text = string.IsNullOrWhiteSpace(detailMessage) ? "Please check your internet connection and try again." : detailMessage;
            onRetry = retryRequested;
            onCancel = cancelRequested;
        }

        public static string GetFriendlyErrorMessage(string? errorMessage)
        {
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                return "Update Interrupted\n\nSomething went wrong during the download. Your current content is still available.";
            }

            // Lower-cased once so the ordinal checks below match keywords regardless of case.
            string normalized = errorMessage.ToLowerInvariant();

            // Checks run in order and the first match wins: "Connection timeout" contains
            // "connection" and returns the Connection Lost text, never reaching the timeout
            // branch.
            if (normalized.Contains("network", StringComparison.Ordinal) ||
                normalized.Contains("internet", StringComparison.Ordinal) ||
                normalized.Contains("offline", StringComparison.Ordinal) ||
                normalized.Contains("connection", StringComparison.Ordinal))
            {
                return "Connection Lost\n\nPlease make sure you are connected to the internet and try again. Your current content is still available.";
            }

            if (normalized.Contains("cancel", StringComparison.Ordinal))
            {
                return "Download Stopped\n\nThe update was cancelled. You can resume this process the next time the update prompt appears.";
            }

            if (normalized.Contains("timeout", StringComparison.Ordinal))
            {
                return "Connection Timeout\n\nThe download is taking longer than expected. Please check your connection and try again.";
            }

            // Unmatched messages get the same text as a null or blank message.
            return "Update Interrupted\n\nSomething went wrong during the download. Your current content is still available.";
        }

        private void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            onRetry?.Invoke();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            onCancel?.Invoke();
        }
    }
}
