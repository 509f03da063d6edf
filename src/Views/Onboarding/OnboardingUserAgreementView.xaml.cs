/*
 * Shows the user agreement document in an embedded WebView2 and, unless the view is read-only,
 * lets the user accept it through a checkbox-gated button. On each Loaded event the accept panel's
 * visibility follows IsReadOnly, and the document is navigated to only until one navigation
 * succeeds. If the OS is not Windows or WebView2 fails to start or navigate, the loading panel is
 * hidden and a fallback panel is shown instead. Acceptance is handed to the shared onboarding
 * manager.
 */
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using Windows.Storage;
using Windows.Storage.Pickers;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views.Onboarding
{
    public sealed partial class OnboardingUserAgreementView : UserControl
    {
        /// <summary>
        /// Read only in the Loaded handler, so a change after the control has loaded takes effect
        /// on its next Loaded event.
        /// </summary>
        public bool IsReadOnly { get; set; }
        public string InitialTab { get; set; } = "terms";

        private static readonly Uri AgreementUri = new Uri("https://www.iubenda.com/privacy-policy/00000000");
        /// <summary>
        /// Set only after a successful Navigate call, so a failed attempt is retried the next time
        /// the control loads.
        /// </summary>
        private bool _hasNavigatedAgreementDocument;

        public OnboardingUserAgreementView()
        {
            this.InitializeComponent();
            this.Loaded += OnboardingUserAgreementView_Loaded;
        }

        /// <summary>
        /// Loaded can fire again whenever the control re-enters the visual tree; panel visibility
        /// is reapplied every time, but navigation is skipped once it has succeeded.
        /// </summary>
        private async void OnboardingUserAgreementView_Loaded(object sender, RoutedEventArgs e)
        {
            if (AcceptActionPanel != null)
            {
                AcceptActionPanel.Visibility = IsReadOnly ? Visibility.Collapsed : Visibility.Visible;
            }

            if (_hasNavigatedAgreementDocument)
            {
                return;
            }

            await NavigateToDocumentAsync(AgreementUri);
        }

        private async Task NavigateToDocumentAsync(Uri uri)
        {
            // Only Windows has the WebView2 runtime; elsewhere the fallback panel stands in.
            if (!OperatingSystem.IsWindows())
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                BrowserFallbackPanel.Visibility = Visibility.Visible;
                return;
            }

            try
            {
                // CoreWebView2 is only usable after this completes; an exception here or from
                // Navigate lands in the catch and shows the fallback panel.
                await AgreementWebView.EnsureCoreWebView2Async();
                AgreementWebView.CoreWebView2.Navigate(uri.ToString());
                _hasNavigatedAgreementDocument = true;
                LoadingPanel.Visibility = Visibility.Collapsed;
                BrowserFallbackPanel.Visibility = Visibility.Collapsed;
            }
            catch
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                BrowserFallbackPanel.Visibility = Visibility.Visible;
            }
        }

        private void AgreementAcceptedCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so an indeterminate (null) state counts as not accepted and
            // keeps the button disabled.
            AgreeButton.IsEnabled = AgreementAcceptedCheckBox.IsChecked == true;
        }

        private void AgreeButton_Click(object sender, RoutedEventArgs e)
        {
            // Consent is checked again at click time, so the button's enabled state alone never
            // accepts the agreement.
            if (AgreementAcceptedCheckBox.IsChecked != true) return;

            // Keep the agreement action aligned with explicit checkbox consent semantics.
            OnboardingManager.Instance.AcceptUserAgreementAndContinue();
        }
    }
}
