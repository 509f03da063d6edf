/*
 * Shows the title and message above an embedded account view during onboarding, and picks that
 * text in one of two ways. Normally the text follows the sign-in or sign-up mode that the embedded
 * view reports. In authentication-gate mode it follows the gate reason read from
 * OnboardingManager. The constructor switches the embedded view to its onboarding layout and
 * subscribes to its mode event. The gate-mode setter, Loaded, mode changes and
 * ResetTransientAuthUiState all end in ApplyCopy, and Unloaded detaches the mode handler.
 */
namespace AFOQTTBASPrep.Views.Onboarding
{
    using System;
    using AFOQTTBASPrep.Services;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.UI.Xaml.Media;
    using Views.Account;

    public sealed partial class OnboardingAccountPromptView : UserControl
    {
        /// <summary>
        /// When true, ApplyCopy ignores _selectedAuthMode and shows gate copy instead.
        /// </summary>
        private bool _isAuthenticationGateMode;
        private AccountView.OnboardingAuthMode _selectedAuthMode;

        public bool IsAuthenticationGateMode
        {
            get => _isAuthenticationGateMode;
            set
            {
                _isAuthenticationGateMode = value;
                // The text is rewritten as soon as the flag changes, so the caller needs no
                // separate refresh.
                ApplyCopy();
            }
        }

        public OnboardingAccountPromptView()
        {
            this.InitializeComponent();
            EmbeddedAccountView.UseOnboardingAuthLayout = true;
            EmbeddedAccountView.OnboardingAuthModeChanged += EmbeddedAccountView_OnboardingAuthModeChanged;
            Loaded += OnboardingAccountPromptView_Loaded;
            Unloaded += OnboardingAccountPromptView_Unloaded;
        }

        /// <summary>
        /// Setting the mode back to None makes the non-gate copy fall back to the generic "Create
        /// Your Account" prompt.
        /// </summary>
        public void ResetTransientAuthUiState()
        {
            _selectedAuthMode = AccountView.OnboardingAuthMode.None;
            EmbeddedAccountView?.ResetTransientAuthUiState();
            ApplyCopy();
        }

        private void OnboardingAccountPromptView_Unloaded(object sender, RoutedEventArgs e)
        {
            EmbeddedAccountView.OnboardingAuthModeChanged -= EmbeddedAccountView_OnboardingAuthModeChanged;
        }

        private void EmbeddedAccountView_OnboardingAuthModeChanged(object? sender, AccountView.OnboardingAuthMode mode)
        {
            _selectedAuthMode = mode;
            ApplyCopy();
        }

        private void OnboardingAccountPromptView_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyCopy();
        }

        private void ApplyCopy()
        {
            // If either named text block is missing, ApplyCopy does nothing rather than throwing.
            if (TitleTextBlock == null || MessageTextBlock == null)
            {
                return;
            }

            // SignUp, None and any unlisted mode share the sign-up title; only SignIn changes it
            // to "Welcome Back".
            if (!_isAuthenticationGateMode)
            {
                TitleTextBlock.Text = _selectedAuthMode switch
                {
                    AccountView.OnboardingAuthMode.SignIn => "Welcome Back",
                    AccountView.OnboardingAuthMode.SignUp => "Create Your Account",
                    AccountView.OnboardingAuthMode.None => "Create Your Account",
                    _ => "Create Your Account"
                };

                MessageTextBlock.Text = _selectedAuthMode switch
                {
                    AccountView.OnboardingAuthMode.SignIn => "Sign in to continue your AFOQT preparation.",
                    AccountView.OnboardingAuthMode.SignUp => "Create an account to sync your scores and progress across all your devices.",
                    AccountView.OnboardingAuthMode.None => "Sign in or create an account to continue. Guest access is not available.",
                    _ => "Sign in or create an account to continue. Guest access is not available."
                };

                return;
            }

            TitleTextBlock.Text = "Sign In Required";
            // The gate reason is read from the singleton only when ApplyCopy runs, so a later
            // change to it shows only after the next call.
            MessageTextBlock.Text = BuildGateMessage(OnboardingManager.Instance.CurrentAuthenticationGateReason);
        }

        /// <summary>
        /// Any reason not listed, including a default one, gets the same generic text as the None
        /// mode.
        /// </summary>
        private static string BuildGateMessage(AuthenticationGateReason reason)
        {
            return reason switch
            {
                AuthenticationGateReason.AccountDeleted =>
                    "This account was deleted. Create a new account to continue.",
                AuthenticationGateReason.DeviceDeactivated =>
                    "This device was deactivated. Sign in again to continue.",
                AuthenticationGateReason.LoggedOut =>
                    "You were signed out. Sign in again to continue.",
                _ => "Sign in or create an account to continue. Guest access is not available."
            };
        }

        /// <summary>
        /// Scales both axes by one factor: the smaller of width/920 and height/760, clamped to
        /// 0.92–1.0. A 690×760 size gives 0.75 and 1.0, so min 0.75, clamped to 0.92. A 1200×900
        /// size gives 1.0, so the content is never enlarged.
        /// </summary>
        private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            const double targetWidth = 920;
            const double targetHeight = 760;

            var widthRatio = e.NewSize.Width / targetWidth;
            var heightRatio = e.NewSize.Height / targetHeight;
            var scale = Math.Max(0.92, Math.Min(1.0, Math.Min(widthRatio, heightRatio)));

            AccountPromptScaleTransform.ScaleX = scale;
            AccountPromptScaleTransform.ScaleY = scale;
        }
    }
}
