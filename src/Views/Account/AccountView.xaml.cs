/*
 * Keeps an account panel in step with the shared auth service and passes user actions on to it. On
 * Loaded it subscribes to auth-state and network changes and refreshes. RefreshAuthUiAsync
 * reconciles the live identity, the service's last-known account and an identity remembered here.
 * It pushes the result into the child settings view and starts or stops a 4-second
 * email-verification poll. Requests raised by the child view call the service, report the outcome
 * in an InfoBar and usually refresh again. The host learns the title, the back-button visibility
 * and the onboarding mode through three events, and Unloaded detaches and stops polling.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI;

namespace AFOQTTBASPrep.Views.Account
{
    /// <summary>
    /// Reusable authentication/account settings panel.
    /// </summary>
    public sealed partial class AccountView : UserControl
    {
        /// <summary>
        /// Mode reported to the host through OnboardingAuthModeChanged. None is sent whenever the
        /// onboarding layout is off or the service is not anonymous, as well as for mode selection.
        /// </summary>
        public enum OnboardingAuthMode
        {
            None,
            SignIn,
            SignUp
        }

        private readonly AuthService _authService;
        private readonly NetworkConditionMonitor _networkConditionMonitor;
        /// <summary>
        /// Guard flags so that repeated Loaded or Unloaded events never attach a handler twice or
        /// detach one that was not attached.
        /// </summary>
        private bool _authStateSubscribed;
        private bool _networkStateSubscribed;
        /// <summary>
        /// Created lazily by UpdateEmailVerificationPollingState and set back to null by
        /// StopEmailVerificationPolling, so a non-null timer means polling is set up.
        /// </summary>
        private DispatcherQueueTimer? _emailVerificationPollingTimer;
        /// <summary>
        /// Set while a tick is awaiting the service, so a tick that fires during an earlier check
        /// returns at once instead of overlapping it.
        /// </summary>
        private bool _isEmailVerificationPollingInFlight;
        private bool _useOnboardingAuthLayout;
        /// <summary>
        /// Last signed-in identity seen by RefreshAuthUiAsync. It is the fallback shown when the
        /// service later reports anonymous but gives no last-known account email.
        /// </summary>
        private string _lastObservedSignedInEmail = string.Empty;
        private string _lastObservedSignedInUid = string.Empty;
        private bool _lastObservedSignedInEmailVerified;

        public event EventHandler<string>? PopupTitleChanged;
        public event EventHandler<bool>? BackButtonVisibilityChanged;
        public event EventHandler<OnboardingAuthMode>? OnboardingAuthModeChanged;

        /// <summary>
        /// The setter pushes the flag into the child view and re-applies the layout at once, so the
        /// host can switch modes at any time.
        /// </summary>
        public bool UseOnboardingAuthLayout
        {
            get => _useOnboardingAuthLayout;
            set
            {
                _useOnboardingAuthLayout = value;
                SignedInSettingsView.UseOnboardingAuthLayout = value;
                ApplyPresentationMode();
            }
        }

        public AccountView()
        {
            InitializeComponent();
            _authService = AuthService.Instance;
            _networkConditionMonitor = NetworkConditionMonitor.Instance;

            Loaded += AccountView_Loaded;
            Unloaded += AccountView_Unloaded;

            SignedInSettingsView.SendVerificationRequested += SignedInSettingsView_SendVerificationRequested;
            SignedInSettingsView.SignOutRequested += SignedInSettingsView_SignOutRequested;
            SignedInSettingsView.DeleteAccountRequested += SignedInSettingsView_DeleteAccountRequested;
            SignedInSettingsView.ManageDevicesRequested += SignedInSettingsView_ManageDevicesRequested;
            SignedInSettingsView.SignInRequested += SignedInSettingsView_SignInRequested;
            SignedInSettingsView.SignUpRequested += SignedInSettingsView_SignUpRequested;
            SignedInSettingsView.ForgotPasswordRequested += SignedInSettingsView_ForgotPasswordRequested;
            SignedInSettingsView.GuestAuthModeChanged += SignedInSettingsView_GuestAuthModeChanged;
            // Assigned through the property, not the field, so the child view and the presentation
            // mode are initialised together.
            UseOnboardingAuthLayout = false;
        }

        /// <summary>
        /// Returns from the devices panel: restores the main panel and its 8,6,8,12 margin, then
        /// tells the host to show the default title and hide the back button.
        /// </summary>
        public void NavigateBack()
        {
            SignedInSettingsView.ShowMainPanel();
            AccountViewStackPanel.Margin = new Thickness(8, 6, 8, 12);
            PopupTitleChanged?.Invoke(this, "Account Settings");
            BackButtonVisibilityChanged?.Invoke(this, false);
        }

        /// <summary>
        /// Same steps as NavigateBack, so the host can reset the panel without a user action.
        /// </summary>
        public void ResetNavigation()
        {
            SignedInSettingsView.ShowMainPanel();
            AccountViewStackPanel.Margin = new Thickness(8, 6, 8, 12);
            PopupTitleChanged?.Invoke(this, "Account Settings");
            BackButtonVisibilityChanged?.Invoke(this, false);
        }

        /// <summary>
        /// Stops polling and forgets the remembered identity, so the next refresh relies only on
        /// what the service reports. It also closes any status message and resets the child's guest
        /// sign-in/sign-up form state.
        /// </summary>
        public void ResetTransientAuthUiState()
        {
            StopEmailVerificationPolling();
            ClearLastObservedSignedInIdentity();
            if (StatusInfoBar is not null)
            {
                StatusInfoBar.IsOpen = false;
            }

            SignedInSettingsView?.ResetTransientGuestAuthUiState();
        }

        /// <summary>
        /// Switches to the devices panel with a zero bottom margin and shows the host's back
        /// button, which is expected to lead to NavigateBack.
        /// </summary>
        private void SignedInSettingsView_ManageDevicesRequested(object? sender, EventArgs e)
        {
            SignedInSettingsView.ShowDevicesPanel();
            AccountViewStackPanel.Margin = new Thickness(8, 4, 8, 0);
            PopupTitleChanged?.Invoke(this, "Manage Devices");
            BackButtonVisibilityChanged?.Invoke(this, true);
        }

        /// <summary>
        /// Subscribes before the awaited refresh so changes raised during it are not missed.
        /// Passing true forces a token-based verification check for a signed-in user each time the
        /// panel loads.
        /// </summary>
        private async void AccountView_Loaded(object sender, RoutedEventArgs e)
        {
            SubscribeToAuthState();
            SubscribeToNetworkState();
            await RefreshAuthUiAsync(refreshVerificationState: true);
        }

        /// <summary>
        /// Undoes the Loaded subscriptions and drops the poll timer so no ticks run off-screen; the
        /// next Loaded refresh restarts polling if it is still needed.
        /// </summary>
        private void AccountView_Unloaded(object sender, RoutedEventArgs e)
        {
            UnsubscribeFromAuthState();
            UnsubscribeFromNetworkState();
            StopEmailVerificationPolling();
        }

        private void SubscribeToNetworkState()
        {
            if (_networkStateSubscribed)
            {
                return;
            }

            _networkConditionMonitor.PropertyChanged += NetworkConditionMonitor_PropertyChanged;
            _networkStateSubscribed = true;
        }

        private void UnsubscribeFromNetworkState()
        {
            if (!_networkStateSubscribed)
            {
                return;
            }

            _networkConditionMonitor.PropertyChanged -= NetworkConditionMonitor_PropertyChanged;
            _networkStateSubscribed = false;
        }

        /// <summary>
        /// Returns only when a named property other than IsNetworkAvailable changed. Null args or
        /// an empty name follow the all-properties-changed convention and still trigger a refresh.
        /// The refresh is queued on the control's dispatcher when one exists, and otherwise runs
        /// directly.
        /// </summary>
        private void NetworkConditionMonitor_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs? e)
        {
            if (e is not null
                && !string.IsNullOrWhiteSpace(e.PropertyName)
                && !string.Equals(e.PropertyName, nameof(NetworkConditionMonitor.IsNetworkAvailable), StringComparison.Ordinal))
            {
                return;
            }

            if (DispatcherQueue is not null)
            {
                _ = DispatcherQueue.TryEnqueue(async () => await RefreshAuthUiAsync(refreshVerificationState: false));
            }
            else
            {
                _ = RefreshAuthUiAsync(refreshVerificationState: false);
            }
        }

        private void SubscribeToAuthState()
        {
            if (_authStateSubscribed)
            {
                return;
            }

            _authService.AuthStateChanged += AuthService_AuthStateChanged;
            _authStateSubscribed = true;
        }

        private void UnsubscribeFromAuthState()
        {
            if (!_authStateSubscribed)
            {
                return;
            }

            _authService.AuthStateChanged -= AuthService_AuthStateChanged;
            _authStateSubscribed = false;
        }

        /// <summary>
        /// Passes false so this refresh does not call RefreshEmailVerificationStatusAsync, which is
        /// asked to raise AuthStateChanged and would otherwise feed back into this handler.
        /// </summary>
        private void AuthService_AuthStateChanged()
        {
            _ = DispatcherQueue.TryEnqueue(async () => await RefreshAuthUiAsync(refreshVerificationState: false));
        }

        /// <summary>
        /// When the service is not anonymous, the live email, uid and verified flag are shown. When
        /// it is anonymous, the account shown is chosen in this order: the service's last-known
        /// account, then the identity remembered here, then the live email. If any of these is
        /// found, the panel is shown as signed in. Example: anonymous, last-known email "a@x",
        /// last-known uid empty, live uid "g1" gives email "a@x", uid "g1" and the last-known
        /// verified flag.
        /// </summary>
        private async Task RefreshAuthUiAsync(bool refreshVerificationState)
        {
            // The forced check runs before the snapshot below, so the values read afterwards
            // already reflect it. Anonymous sessions skip it.
            if (!_authService.IsAnonymous && refreshVerificationState)
            {
                _ = await _authService.RefreshEmailVerificationStatusAsync(
                    forceTokenRefresh: true,
                    raiseStateChanged: true);
            }

            bool isAnonymous = _authService.IsAnonymous;
            string currentEmail = (_authService.CurrentEmail ?? string.Empty).Trim();
            string currentUid = (_authService.CurrentUid ?? string.Empty).Trim();
            bool isEmailVerified = _authService.IsEmailVerified;

            // Only a real signed-in session with an email updates the remembered identity.
            if (!isAnonymous && !string.IsNullOrWhiteSpace(currentEmail))
            {
                _lastObservedSignedInEmail = currentEmail;
                _lastObservedSignedInUid = currentUid;
                _lastObservedSignedInEmailVerified = isEmailVerified;
            }

            string accountEmail = (_authService.LastKnownAccountEmail ?? string.Empty).Trim();
            string accountUid = (_authService.LastKnownAccountUid ?? string.Empty).Trim();
            bool accountVerified = _authService.LastKnownAccountIsEmailVerified;

            string liveSignedInEmail = (_authService.CurrentEmail ?? string.Empty).Trim();
            string liveSignedInUid = (_authService.CurrentUid ?? string.Empty).Trim();

            // The remembered identity is dropped only when both service sources are empty.
            // Otherwise it survives a drop to anonymous and can keep the signed-in view up.
            if (isAnonymous
                && string.IsNullOrWhiteSpace(accountEmail)
                && string.IsNullOrWhiteSpace(liveSignedInEmail))
            {
                ClearLastObservedSignedInIdentity();
            }

            // First fallback when the service has no last-known account: the identity remembered
            // from an earlier refresh.
            if (string.IsNullOrWhiteSpace(accountEmail)
                && !string.IsNullOrWhiteSpace(_lastObservedSignedInEmail))
            {
                accountEmail = _lastObservedSignedInEmail;
                accountUid = _lastObservedSignedInUid;
                accountVerified = _lastObservedSignedInEmailVerified;
            }

            // Last fallback: the live session email, using the live uid and verified flag.
            if (string.IsNullOrWhiteSpace(accountEmail) && !string.IsNullOrWhiteSpace(liveSignedInEmail))
            {
                accountEmail = liveSignedInEmail;
                accountUid = liveSignedInUid;
                accountVerified = _authService.IsEmailVerified;
            }

            // An anonymous session with a resolved account is shown as signed in. The live uid is
            // used only when the account uid is blank, and the result is remembered for later
            // refreshes.
            if (isAnonymous && !string.IsNullOrWhiteSpace(accountEmail))
            {
                isAnonymous = false;
                currentEmail = accountEmail;
                currentUid = ResolveFirstNonEmpty(accountUid, currentUid);
                isEmailVerified = accountVerified;
                _lastObservedSignedInEmail = currentEmail;
                _lastObservedSignedInUid = currentUid;
                _lastObservedSignedInEmailVerified = isEmailVerified;
            }

            // The child view gets the reconciled state first. Polling then uses the same
            // reconciled flags, and the layout is re-applied last.
            SignedInSettingsView.ApplyAuthState(currentEmail, currentUid, isEmailVerified, isAnonymous);
            UpdateEmailVerificationPollingState(isAnonymous, isEmailVerified);
            ApplyPresentationMode();
        }

        /// <summary>
        /// Unlike RefreshAuthUiAsync, this uses the service's IsAnonymous value directly, so a
        /// session promoted to signed-in for display still counts as anonymous here.
        /// </summary>
        private void ApplyPresentationMode()
        {
            BusyProgressRing.HorizontalAlignment = HorizontalAlignment.Left;

            bool isOnboardingLoginMode = UseOnboardingAuthLayout && _authService.IsAnonymous;
            if (AccountViewStackPanel is not null)
            {
                AccountViewStackPanel.MaxWidth = double.PositiveInfinity;
                // The 620 minimum width applies only to the onboarding login layout. A value of 0
                // otherwise lets the panel size to its content.
                AccountViewStackPanel.MinWidth = isOnboardingLoginMode ? 620 : 0;
            }

            if (!UseOnboardingAuthLayout || !_authService.IsAnonymous)
            {
                OnboardingAuthModeChanged?.Invoke(this, OnboardingAuthMode.None);
                return;
            }

            // Any guest mode other than SignUp is reported as SignIn.
            OnboardingAuthMode mode = SignedInSettingsView.CurrentGuestAuthMode == AccountSettingsView.GuestAuthMode.SignUp
                ? OnboardingAuthMode.SignUp
                : OnboardingAuthMode.SignIn;
            OnboardingAuthModeChanged?.Invoke(this, mode);
        }

        /// <summary>
        /// These helpers raise the event with a fixed mode and, unlike ApplyPresentationMode, check
        /// neither the layout flag nor the auth state.
        /// </summary>
        private void ShowOnboardingModeSelection()
        {
            OnboardingAuthModeChanged?.Invoke(this, OnboardingAuthMode.None);
        }

        private void ShowOnboardingSignIn()
        {
            OnboardingAuthModeChanged?.Invoke(this, OnboardingAuthMode.SignIn);
        }

        private void ShowOnboardingSignUp()
        {
            OnboardingAuthModeChanged?.Invoke(this, OnboardingAuthMode.SignUp);
        }

        /// <summary>
        /// Rules in order: no network stops polling; anonymous or already verified stops it;
        /// without a dispatcher the state is left unchanged; otherwise a timer is created once and
        /// started if idle. This makes repeated calls cheap and idempotent.
        /// </summary>
        private void UpdateEmailVerificationPollingState(bool isAnonymous, bool isEmailVerified)
        {
            if (_networkConditionMonitor?.IsNetworkAvailable == false)
            {
                StopEmailVerificationPolling();
                return;
            }

            if (isAnonymous || isEmailVerified)
            {
                StopEmailVerificationPolling();
                return;
            }

            if (DispatcherQueue is null)
            {
                return;
            }

            if (_emailVerificationPollingTimer is null)
            {
                _emailVerificationPollingTimer = DispatcherQueue.CreateTimer();
                // A new check is attempted every 4 seconds; ticks that land while one is in flight
                // are skipped.
                _emailVerificationPollingTimer.Interval = TimeSpan.FromSeconds(4);
                _emailVerificationPollingTimer.Tick += EmailVerificationPollingTimer_Tick;
            }

            if (!_emailVerificationPollingTimer.IsRunning)
            {
                _emailVerificationPollingTimer.Start();
            }
        }

        private void StopEmailVerificationPolling()
        {
            if (_emailVerificationPollingTimer is null)
            {
                return;
            }

            // Detaching and discarding the timer means the next start builds a fresh one. Clearing
            // the in-flight flag lets that timer's first tick proceed.
            _emailVerificationPollingTimer.Stop();
            _emailVerificationPollingTimer.Tick -= EmailVerificationPollingTimer_Tick;
            _emailVerificationPollingTimer = null;
            _isEmailVerificationPollingInFlight = false;
        }

        /// <summary>
        /// Re-reads the service rather than the reconciled display state, and stops when the
        /// session is anonymous or verified. Exceptions are swallowed so this async void handler
        /// keeps the poll alive. The refresh it awaits may itself stop the timer.
        /// </summary>
        private async void EmailVerificationPollingTimer_Tick(DispatcherQueueTimer sender, object args)
        {
            if (_isEmailVerificationPollingInFlight)
            {
                return;
            }

            if (_authService.IsAnonymous || _authService.IsEmailVerified)
            {
                StopEmailVerificationPolling();
                return;
            }

            try
            {
                _isEmailVerificationPollingInFlight = true;
                // forceTokenRefresh: false lets the service decide whether a new server check is due. The UI
                // refresh after it passes false to avoid a second request.
                _ = await _authService.RefreshEmailVerificationStatusAsync(
                    forceTokenRefresh: false,
                    raiseStateChanged: true);
                await RefreshAuthUiAsync(refreshVerificationState: false);
            }
            catch
            {
                // Continue with the next polling cycle.
            }
            finally
            {
                _isEmailVerificationPollingInFlight = false;
            }
        }

        /// <summary>
        /// Disables the whole child view and shows the ring. Sign-in and sign-up use the child's
        /// own SetAuthBusyState instead.
        /// </summary>
        private void SetBusyState(bool isBusy)
        {
            SignedInSettingsView.IsEnabled = !isBusy;
            BusyProgressRing.IsActive = isBusy;
            BusyProgressRing.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// An empty or whitespace message leaves the InfoBar as it was, so a result without a user
        /// message shows nothing. Errors get the error title and severity; anything else is shown
        /// as success.
        /// </summary>
        private void ShowStatus(string message, bool isError = false)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            StatusInfoBar.Title = isError ? "Account Error" : "Account";
            StatusInfoBar.Message = message;
            StatusInfoBar.Severity = isError ? InfoBarSeverity.Error : InfoBarSeverity.Success;
            StatusInfoBar.IsOpen = true;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed. For example, ("  ", "
        /// u1 ") gives "u1", and all-blank input gives an empty string.
        /// </summary>
        private static string ResolveFirstNonEmpty(params string?[] values)
        {
            foreach (string? value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        private void ClearLastObservedSignedInIdentity()
        {
            _lastObservedSignedInEmail = string.Empty;
            _lastObservedSignedInUid = string.Empty;
            _lastObservedSignedInEmailVerified = false;
        }

        /// <summary>
        /// On success the verification status is force-refreshed before the UI refresh, which
        /// passes false because that check has just been done. The finally block re-enables the
        /// view even if a call throws.
        /// </summary>
        private async void SignedInSettingsView_SendVerificationRequested(object? sender, EventArgs e)
        {
            try
            {
                SetBusyState(true);
                AuthService.AuthActionResult result = await _authService.SendAccountVerificationEmailAsync();
                ShowStatus(result.UserMessage, isError: !result.IsSuccess);

                if (result.IsSuccess)
                {
                    _ = await _authService.RefreshEmailVerificationStatusAsync(
                        forceTokenRefresh: true,
                        raiseStateChanged: true);
                    await RefreshAuthUiAsync(refreshVerificationState: false);
                }
            }
            finally
            {
                SetBusyState(false);
            }
        }

        private async void SignedInSettingsView_SignOutRequested(object? sender, EventArgs e)
        {
            try
            {
                SetBusyState(true);
                AuthService.AuthActionResult result = await _authService.SignOutAsync();
                if (result.IsSuccess)
                {
                    // Clearing before the refresh matters: the remembered email would otherwise
                    // keep showing the signed-in view when the service has no last-known account.
                    // A failed sign-out keeps the fallback.
                    ClearLastObservedSignedInIdentity();
                }
                ShowStatus(result.UserMessage, isError: !result.IsSuccess);
                await RefreshAuthUiAsync(refreshVerificationState: false);
            }
            finally
            {
                SetBusyState(false);
            }
        }

        /// <summary>
        /// Confirmation comes before any busy state, so cancelling leaves the UI untouched.
        /// </summary>
        private async void SignedInSettingsView_DeleteAccountRequested(object? sender, EventArgs e)
        {
            bool confirmed = await ConfirmDeleteAccountAsync();
            if (!confirmed)
            {
                return;
            }

            try
            {
                SetBusyState(true);
                AuthService.AuthActionResult result = await _authService.DeleteAccountAsync();
                if (result.IsSuccess)
                {
                    ClearLastObservedSignedInIdentity();
                }
                ShowStatus(result.UserMessage, isError: !result.IsSuccess);
                await RefreshAuthUiAsync(refreshVerificationState: false);
            }
            finally
            {
                SetBusyState(false);
            }
        }

        private async Task<bool> ConfirmDeleteAccountAsync()
        {
            // Close is the default button so Enter cancels. XamlRoot must be set for a
            // ContentDialog to show in this control's window.
            var dialog = new ContentDialog
            {
                Title = "Delete Account",
                Content = "This will permanently delete your account and cloud data. This action cannot be undone.",
                PrimaryButtonText = "Delete",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };

            ContentDialogResult result = await dialog.ShowAsync();
            // Only the Delete button confirms; Cancel or dismissing the dialog returns false.
            return result == ContentDialogResult.Primary;
        }

        private static bool IsLocalValidationAuthCode(string? errorCode)
        {
            // Errors caught by local input checks are not reported as sign-in failures.
            return errorCode is "invalid_email" or "missing_password" or "missing_api_key";
        }

        private static string SignInFailedAnalyticsCode(string? errorCode)
        {
            // Matching is trimmed and case-insensitive; null or unmatched codes map to "unknown",
            // and operation_not_allowed does too.
            return (errorCode ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "email_not_found" => "auth_user_not_found",
                "invalid_password" => "auth_wrong_password",
                "invalid_credentials" => "auth_invalid_credential",
                "user_disabled" => "auth_user_disabled",
                "too_many_attempts" => "auth_too_many_requests",
                "operation_not_allowed" => "unknown",
                _ => "unknown",
            };
        }

        private async void SignedInSettingsView_SignInRequested(object? sender, (string Email, string Password) credentials)
        {
            try
            {
                SignedInSettingsView.SetAuthBusyState(isBusy: true, isSignIn: true);
                AuthService.AuthActionResult result = await _authService.SignInWithEmailPasswordAsync(credentials.Email, credentials.Password);
                // Device-limit and cooldown errors are reported to analytics as a sign-in, while
                // the status still shows them as errors. Analytics calls are fire-and-forget.
                bool slotLimit = string.Equals(result.ErrorCode, "device_limit_reached", StringComparison.Ordinal)
                    || string.Equals(result.ErrorCode, "device_cooldown_active", StringComparison.Ordinal);
                if (result.IsSuccess || slotLimit)
                {
                    _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                        "sign_in",
                        new Dictionary<string, object?>
                        {
                            ["method"] = "email",
                            ["is_new_account"] = false
                        });
                }
                else if (!IsLocalValidationAuthCode(result.ErrorCode))
                {
                    _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                        "sign_in_failed",
                        new Dictionary<string, object?>
                        {
                            ["method"] = "email",
                            ["error_code"] = SignInFailedAnalyticsCode(result.ErrorCode)
                        });
                }
                ShowStatus(result.UserMessage, isError: !result.IsSuccess);
                // The forced verification check runs only after a successful sign-in.
                await RefreshAuthUiAsync(refreshVerificationState: result.IsSuccess);
            }
            finally
            {
                SignedInSettingsView.SetAuthBusyState(isBusy: false, isSignIn: true);
            }
        }

        private async void SignedInSettingsView_SignUpRequested(object? sender, (string Email, string Password) credentials)
        {
            // The confirmation is read straight from the child's password box and compared
            // ordinally. A mismatch stops before the busy state or any service call.
            string confirmPassword = SignedInSettingsView.SignUpConfirmPasswordBox?.Password ?? string.Empty;
            if (!string.Equals(credentials.Password, confirmPassword, StringComparison.Ordinal))
            {
                ShowStatus("Passwords do not match.", isError: true);
                return;
            }

            try
            {
                SignedInSettingsView.SetAuthBusyState(isBusy: true, isSignIn: false);
                AuthService.AuthActionResult result = await _authService.SignUpWithEmailPasswordAsync(credentials.Email, credentials.Password);
                ShowStatus(result.UserMessage, isError: !result.IsSuccess);
                if (result.IsSuccess)
                {
                    // Refreshes only on success, with a forced verification check, so polling can
                    // start for the new unverified account.
                    await RefreshAuthUiAsync(refreshVerificationState: true);
                }
            }
            finally
            {
                SignedInSettingsView.SetAuthBusyState(isBusy: false, isSignIn: false);
            }
        }

        private async void SignedInSettingsView_ForgotPasswordRequested(object? sender, string email)
        {
            // Blank input is rejected locally. Otherwise the email is passed to the service as
            // entered, without trimming.
            if (string.IsNullOrWhiteSpace(email))
            {
                ShowStatus("Enter your email first, then tap Forgot Password.", isError: true);
                return;
            }

            try
            {
                SetBusyState(true);
                AuthService.AuthActionResult result = await _authService.SendPasswordResetEmailAsync(email);
                ShowStatus(result.UserMessage, isError: !result.IsSuccess);
            }
            finally
            {
                SetBusyState(false);
            }
        }

        private void SignedInSettingsView_GuestAuthModeChanged(object? sender, AccountSettingsView.GuestAuthMode mode)
        {
            // Forwards the child's mode only in the onboarding layout while the service is
            // anonymous, using the same SignUp-else-SignIn mapping as ApplyPresentationMode.
            if (!UseOnboardingAuthLayout || !_authService.IsAnonymous)
            {
                return;
            }

            OnboardingAuthMode originalMode = mode == AccountSettingsView.GuestAuthMode.SignUp
                ? OnboardingAuthMode.SignUp
                : OnboardingAuthMode.SignIn;
            OnboardingAuthModeChanged?.Invoke(this, originalMode);
        }


    }
}
