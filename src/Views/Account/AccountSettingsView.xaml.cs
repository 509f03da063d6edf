/*
 * Code-behind for an account settings panel that shows either guest sign-in/sign-up forms or a
 * signed-in profile with purchase tier, security actions and a registered-devices list. The host
 * pushes auth state in through ApplyAuthState, and user actions go back out as events rather than
 * being carried out here; the exceptions are device listing and deactivation, which call the
 * device management service directly. Entitlement and network singletons raise change
 * notifications that are marshalled onto the UI dispatcher and re-apply badges and enabled states.
 * Several flags are shared across methods: the current uid, whether devices were loaded for it,
 * whether the device panel is busy, and the last known network availability.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using Windows.ApplicationModel.DataTransfer;

namespace AFOQTTBASPrep.Views.Account;

public sealed partial class AccountSettingsView : UserControl
{
    /// <summary>
    /// Exposed through CurrentGuestAuthMode and GuestAuthModeChanged so the host can tell which
    /// guest form is showing; it maps onto _activeAuthTab, where 1 is SignUp and any other value is
    /// SignIn.
    /// </summary>
    public enum GuestAuthMode
    {
        SignIn,
        SignUp
    }

    /// <summary>
    /// View model for one entry in DevicesListView, built by BuildDeviceRows from a registered
    /// device. CanDeactivate stays false unless that method sets it, and ActionLabel's default is
    /// always replaced there.
    /// </summary>
    public sealed class DeviceListRow
    {
        public string DeviceId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string DetailsLine { get; set; } = string.Empty;
        public string LastSeenLine { get; set; } = string.Empty;
        public string ActionLabel { get; set; } = "Deactivate";
        public bool CanDeactivate { get; set; }
    }

    public event EventHandler? SendVerificationRequested;
    public event EventHandler? SignOutRequested;
    public event EventHandler? DeleteAccountRequested;
    public event EventHandler? ManageDevicesRequested;
    /// <summary>
    /// The payload carries the raw email text and password from the sign-in boxes, empty when a box
    /// is missing; nothing is trimmed or validated before the event is raised.
    /// </summary>
    public event EventHandler<(string Email, string Password)>? SignInRequested;
    public event EventHandler<(string Email, string Password)>? SignUpRequested;
    public event EventHandler<string>? ForgotPasswordRequested;
    public event EventHandler<GuestAuthMode>? GuestAuthModeChanged;

    private readonly DeviceManagementService _deviceManagementService;
    private readonly EntitlementService _entitlementService;
    private readonly NetworkConditionMonitor _networkConditionMonitor;
    /// <summary>
    /// Maps device id to the full registered-device record from the last successful load, so the
    /// deactivate handler can re-check a row's state from the button's id alone. The ordinal
    /// comparer makes ids case-sensitive.
    /// </summary>
    private readonly Dictionary<string, DeviceManagementService.RegisteredDevice> _registeredDeviceLookup = new(StringComparer.Ordinal);
    private const string AuthSupportEmail = "support@prep-help.example";
    /// <summary>
    /// Set for the whole duration of LoadDevicesAsync so that a second call made while a load is
    /// still running returns at once instead of starting a parallel fetch.
    /// </summary>
    private bool _isLoadingDevices;
    /// <summary>
    /// True while a device load or deactivation is running; UpdateDevicePanelInteractivity combines
    /// it with network availability to decide whether the refresh button and list are enabled.
    /// </summary>
    private bool _isDevicePanelBusy;
    /// <summary>
    /// Prevents ApplyAuthState from refetching devices on every auth update. It is cleared when the
    /// uid changes and when the devices panel is opened while online.
    /// </summary>
    private bool _hasLoadedDevicesForCurrentSession;
    private bool _useOnboardingAuthLayout;
    /// <summary>
    /// Makes the onboarding layout switch to the Sign Up tab only once per time the guest card
    /// appears, so a user who then picks Sign In is not switched back on the next auth update.
    /// </summary>
    private bool _hasAppliedOnboardingDefaultGuestTab;
    /// <summary>
    /// Starts as true so that, before the first ApplyAuthState call, badge and tier texts treat the
    /// user as a guest.
    /// </summary>
    private bool _currentAuthIsAnonymous = true;
    private int _activeAuthTab;
    /// <summary>
    /// Holds the button content that a progress ring replaced while busy, so SetAuthBusyState can
    /// put it back; null means nothing is waiting to be restored.
    /// </summary>
    private object? _signInButtonOriginalContent;
    private object? _signUpButtonOriginalContent;
    private string _currentUid = string.Empty;
    /// <summary>
    /// Cached from the network monitor by ApplyNetworkAwarePresentation and read by the auth,
    /// device and tier-text logic. It defaults to true so nothing is disabled before the first
    /// read.
    /// </summary>
    private bool _isInternetAvailable = true;

    public AccountSettingsView()
    {
        // Named controls exist only after InitializeComponent, so every control access and handler
        // hookup below has to follow it.
        this.InitializeComponent();
        _deviceManagementService = DeviceManagementService.Instance;
        _entitlementService = EntitlementService.Instance;
        _networkConditionMonitor = NetworkConditionMonitor.Instance;
        // These two subscriptions on long-lived singletons are removed in
        // AccountSettingsView_Unloaded; after that, the view no longer reacts to entitlement or
        // network changes.
        _entitlementService.EntitlementChanged += OnEntitlementChanged;
        _networkConditionMonitor.PropertyChanged += NetworkConditionMonitor_PropertyChanged;
        Unloaded += AccountSettingsView_Unloaded;
        SignInButton.Click += SignInButton_Click;
        SignUpButton.Click += SignUpButton_Click;
        ForgotPasswordButton.Click += ForgotPasswordButton_Click;
        SignInPasswordBox.KeyDown += SignInPasswordBox_KeyDown;
        SignUpPasswordBox.KeyDown += SignUpPasswordBox_KeyDown;
        SignUpConfirmPasswordBox.KeyDown += SignUpConfirmPasswordBox_KeyDown;
        // Initial presentation before any auth state arrives: help text for tab 0, the guest
        // badge, and the network state. The network call also sets _isInternetAvailable before
        // ApplyAuthState first reads it.
        UpdateNeedHelpButtonText();
        ApplyEntitlementTierToPurchaseBadge();
        ApplyNetworkAwarePresentation();
    }

    public GuestAuthMode CurrentGuestAuthMode => _activeAuthTab == 1
        ? GuestAuthMode.SignUp
        : GuestAuthMode.SignIn;

    public bool UseOnboardingAuthLayout
    {
        get => _useOnboardingAuthLayout;
        // Re-applies the guest presentation right away using the last known anonymity. Turning the
        // layout off clears the one-time flag, so enabling it again switches to Sign Up once more.
        set
        {
            _useOnboardingAuthLayout = value;
            if (!_useOnboardingAuthLayout)
            {
                _hasAppliedOnboardingDefaultGuestTab = false;
            }
            ApplyOnboardingGuestPresentation(_currentAuthIsAnonymous);
        }
    }

    /// <summary>
    /// Entry point the host calls whenever the auth state changes. It updates header texts and
    /// avatars, and shows or hides sections: guests see only the sign-in/sign-up section, and
    /// signed-in users see security, purchases and account actions. It may start a device load and
    /// an entitlement refresh, then re-applies badge, onboarding and network presentation. A blank
    /// email is shown as "Guest User", and a blank uid becomes empty, which LoadDevicesAsync treats
    /// as having no devices.
    /// </summary>
    public void ApplyAuthState(string email, string uid, bool isEmailVerified, bool isAnonymous)
    {
        var resolvedEmail = string.IsNullOrWhiteSpace(email) ? "Guest User" : email.Trim();
        var normalizedUid = string.IsNullOrWhiteSpace(uid) ? string.Empty : uid.Trim();
        _currentAuthIsAnonymous = isAnonymous;

        AccountSettingsTitleTextBlock.Text = resolvedEmail;

        // Both avatar controls must be present, because the anonymous and signed-in branches each
        // change the border and the glyph together.
        if (AccountSettingsAvatarBorderVisible != null && AccountSettingsAvatarGlyphVisible != null)
        {
            if (isAnonymous)
            {
                AccountSettingsAvatarBorderVisible.Background =
                    new SolidColorBrush(Windows.UI.Color.FromArgb(255, 124, 124, 124));
                AccountSettingsAvatarGlyphVisible.FontFamily = new FontFamily("Segoe MDL2 Assets");
                AccountSettingsAvatarGlyphVisible.FontSize = 20;
                AccountSettingsAvatarGlyphVisible.FontWeight = Microsoft.UI.Text.FontWeights.Normal;
                AccountSettingsAvatarGlyphVisible.Text = "\uE77B";
            }
            else
            {
                AccountSettingsAvatarBorderVisible.Background =
                    new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 46, 128));
                AccountSettingsAvatarGlyphVisible.FontFamily = new FontFamily("Segoe UI");
                AccountSettingsAvatarGlyphVisible.FontSize = 20;
                AccountSettingsAvatarGlyphVisible.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
                // resolvedEmail is never blank here, so for a signed-in user with no email the
                // initial comes from "Guest User" and shows "G".
                AccountSettingsAvatarGlyphVisible.Text = GetEmailInitial(resolvedEmail);
            }
        }

        if (AccountEmailTextBlock != null)
        {
            AccountEmailTextBlock.Text = resolvedEmail;
        }

        if (AccountTierTextBlock != null)
        {
            AccountTierTextBlock.Text = GetAccountTierText(isAnonymous);
        }

        if (SignInSignUpSection != null)
        {
            SignInSignUpSection.Visibility = isAnonymous ? Visibility.Visible : Visibility.Collapsed;
        }

        if (SecuritySection != null) SecuritySection.Visibility = isAnonymous ? Visibility.Collapsed : Visibility.Visible;
        if (PurchasesSection != null) PurchasesSection.Visibility = isAnonymous ? Visibility.Collapsed : Visibility.Visible;
        if (AccountActionsSection != null) AccountActionsSection.Visibility = isAnonymous ? Visibility.Collapsed : Visibility.Visible;
        // The warning only appears for signed-in accounts whose email is unverified; guests never
        // see it, whatever isEmailVerified says.
        if (VerificationWarningSection != null) VerificationWarningSection.Visibility = (!isAnonymous && !isEmailVerified) ? Visibility.Visible : Visibility.Collapsed;

        var showVerification = !isAnonymous && !isEmailVerified;
        if (SendVerificationButton != null) SendVerificationButton.Visibility = showVerification ? Visibility.Visible : Visibility.Collapsed;
        if (VerifySeparator != null) VerifySeparator.Visibility = showVerification ? Visibility.Visible : Visibility.Collapsed;

        if (AccountSettingsVerificationTextBlock != null)
        {
            AccountSettingsVerificationTextBlock.Text = "Email not verified";
        }

        if (VerificationDot != null)
        {
            VerificationDot.Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 245, 158, 11));
        }

        AccountSettingsAvatarBorder.Background = new SolidColorBrush(
            Windows.UI.Color.FromArgb(255, 0, 46, 128));
        AccountSettingsAvatarGlyph.FontFamily = new FontFamily("Segoe UI");
        AccountSettingsAvatarGlyph.FontSize = 20;
        AccountSettingsAvatarGlyph.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
        AccountSettingsAvatarGlyph.Text = isAnonymous ? "G" : GetEmailInitial(resolvedEmail);

        // The comparison has to come before _currentUid is overwritten below. Switching accounts,
        // for example from uid "a1" to "b2", forces the device list to reload for the new account.
        if (!string.Equals(normalizedUid, _currentUid, StringComparison.Ordinal))
        {
            _hasLoadedDevicesForCurrentSession = false;
        }

        _currentUid = normalizedUid;
        // _isInternetAvailable here is the value cached by the last presentation pass, not a fresh
        // read. Offline sign-ins skip the load, which then happens when the devices panel is
        // opened or on a later ApplyAuthState while the flag is still false.
        if (!isAnonymous && _isInternetAvailable && !_hasLoadedDevicesForCurrentSession)
        {
            // Fire-and-forget: LoadDevicesAsync catches its own exceptions, and its reentrancy
            // guard drops overlapping calls.
            _ = LoadDevicesAsync();
            _entitlementService.RefreshEntitlementAsync();
        }

        ApplyEntitlementTierToPurchaseBadge();
        ApplyOnboardingGuestPresentation(isAnonymous);
        // Runs last so the enabled state it sets for the auth controls wins over anything set
        // earlier in this method.
        ApplyNetworkAwarePresentation();
    }

    /// <summary>
    /// Turns the settings card into a bare, borderless sign-in card when the onboarding layout is
    /// on and the user is a guest, and otherwise restores the normal card with header, border,
    /// padding and rounded corners. MinWidth and MinHeight swap between the two modes, while
    /// MaxWidth stays 600 in both.
    /// </summary>
    private void ApplyOnboardingGuestPresentation(bool isAnonymous)
    {
        var showGuestSignInCard = _useOnboardingAuthLayout && isAnonymous;

        if (MainSettingsPanel != null)
        {
            MainSettingsPanel.MaxWidth = 600;
            MainSettingsPanel.MinWidth = showGuestSignInCard ? 500 : 0;
            MainSettingsPanel.MinHeight = showGuestSignInCard ? 0 : 360;
        }

        if (ProfileHeaderRow != null)
        {
            ProfileHeaderRow.Visibility = showGuestSignInCard ? Visibility.Collapsed : Visibility.Visible;
        }

        if (ProfileHeaderSeparator != null)
        {
            ProfileHeaderSeparator.Visibility = showGuestSignInCard ? Visibility.Collapsed : Visibility.Visible;
        }

        if (SettingsCardBorder != null)
        {
            SettingsCardBorder.Background = showGuestSignInCard
                ? new SolidColorBrush(Microsoft.UI.Colors.Transparent)
                : new SolidColorBrush(Microsoft.UI.Colors.White);
            SettingsCardBorder.BorderThickness = showGuestSignInCard
                ? new Thickness(0)
                : new Thickness(1);
            SettingsCardBorder.Padding = showGuestSignInCard
                ? new Thickness(0)
                : new Thickness(14, 8, 14, 14);
            SettingsCardBorder.CornerRadius = showGuestSignInCard
                ? new CornerRadius(0)
                : new CornerRadius(12);
        }

        // Defaults the onboarding guest card to the Sign Up tab once. SwitchAuthTab also raises
        // GuestAuthModeChanged, so the host is told about this automatic switch as well.
        if (showGuestSignInCard && !_hasAppliedOnboardingDefaultGuestTab)
        {
            SwitchAuthTab(1);
            _hasAppliedOnboardingDefaultGuestTab = true;
        }

        if (!showGuestSignInCard)
        {
            _hasAppliedOnboardingDefaultGuestTab = false;
        }
    }

    /// <summary>
    /// Detaches from the singletons so they do not keep this view alive or call into it after it
    /// leaves the tree. The handler also removes itself, so it runs only on the first unload.
    /// </summary>
    private void AccountSettingsView_Unloaded(object sender, RoutedEventArgs e)
    {
        _entitlementService.EntitlementChanged -= OnEntitlementChanged;
        _networkConditionMonitor.PropertyChanged -= NetworkConditionMonitor_PropertyChanged;
        Unloaded -= AccountSettingsView_Unloaded;
    }

    private void NetworkConditionMonitor_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null argument or a blank property name is let through, following the
        // INotifyPropertyChanged convention that all properties may have changed; any other named
        // property is ignored.
        if (e is not null &&
            !string.IsNullOrWhiteSpace(e.PropertyName) &&
            e.PropertyName != nameof(NetworkConditionMonitor.IsNetworkAvailable))
        {
            return;
        }

        if (DispatcherQueue is null)
        {
            ApplyNetworkAwarePresentation();
            return;
        }

        // The monitor may raise the event on a background thread, so the UI update is queued onto
        // this control's dispatcher. The enqueue result is ignored, and if queuing fails the
        // update is skipped.
        _ = DispatcherQueue.TryEnqueue(ApplyNetworkAwarePresentation);
    }

    /// <summary>
    /// Re-reads network availability and applies it everywhere: offline banners, the whole
    /// sign-in/sign-up section dimmed to 0.45 opacity, each auth input disabled, account action
    /// buttons disabled and dimmed, and the device panel. A missing monitor counts as online.
    /// </summary>
    private void ApplyNetworkAwarePresentation()
    {
        _isInternetAvailable = _networkConditionMonitor?.IsNetworkAvailable ?? true;
        var showOfflineState = !_isInternetAvailable;

        if (OfflineBannerBorder != null)
        {
            OfflineBannerBorder.Visibility = showOfflineState ? Visibility.Visible : Visibility.Collapsed;
        }

        if (DevicesOfflineBannerBorder != null)
        {
            DevicesOfflineBannerBorder.Visibility = showOfflineState ? Visibility.Visible : Visibility.Collapsed;
        }

        if (SignInSignUpSection != null)
        {
            SignInSignUpSection.Opacity = _isInternetAvailable ? 1.0 : 0.45;
        }

        // SetAuthBusyState writes IsEnabled on these same controls, so whichever of the two
        // methods runs last decides their state.
        if (SignInTabButton != null) SignInTabButton.IsEnabled = _isInternetAvailable;
        if (SignUpTabButton != null) SignUpTabButton.IsEnabled = _isInternetAvailable;
        if (SignInEmailTextBox != null) SignInEmailTextBox.IsEnabled = _isInternetAvailable;
        if (SignInPasswordBox != null) SignInPasswordBox.IsEnabled = _isInternetAvailable;
        if (ForgotPasswordButton != null) ForgotPasswordButton.IsEnabled = _isInternetAvailable;
        if (SignInButton != null) SignInButton.IsEnabled = _isInternetAvailable;
        if (SignUpEmailTextBox != null) SignUpEmailTextBox.IsEnabled = _isInternetAvailable;
        if (SignUpPasswordBox != null) SignUpPasswordBox.IsEnabled = _isInternetAvailable;
        if (SignUpConfirmPasswordBox != null) SignUpConfirmPasswordBox.IsEnabled = _isInternetAvailable;
        if (SignUpButton != null) SignUpButton.IsEnabled = _isInternetAvailable;

        SetInternetRequiredControlState(SendVerificationButton, _isInternetAvailable);
        SetInternetRequiredControlState(ManageDevicesButton, _isInternetAvailable);
        SetInternetRequiredControlState(SignOutButton, _isInternetAvailable);
        SetInternetRequiredControlState(DeleteAccountButton, _isInternetAvailable);
        UpdateDevicePanelInteractivity();
    }

    /// <summary>
    /// A null control is skipped. Otherwise the control is both disabled and dimmed to 0.45 opacity
    /// when offline, and restored to full opacity when online.
    /// </summary>
    private static void SetInternetRequiredControlState(Control? control, bool isInternetAvailable)
    {
        if (control is null)
        {
            return;
        }

        control.IsEnabled = isInternetAvailable;
        control.Opacity = isInternetAvailable ? 1.0 : 0.45;
    }

    /// <summary>
    /// Enablement needs both "not busy" and "online", but opacity follows only the network. A busy
    /// but online panel is therefore disabled at full opacity, and an offline one is disabled and
    /// dimmed.
    /// </summary>
    private void UpdateDevicePanelInteractivity()
    {
        var canInteract = !_isDevicePanelBusy && _isInternetAvailable;
        if (RefreshDevicesButton != null)
        {
            RefreshDevicesButton.IsEnabled = canInteract;
            RefreshDevicesButton.Opacity = _isInternetAvailable ? 1.0 : 0.45;
        }

        if (DevicesListView != null)
        {
            DevicesListView.IsEnabled = canInteract;
            DevicesListView.Opacity = _isInternetAvailable ? 1.0 : 0.45;
        }
    }

    /// <summary>
    /// The entitlement service may raise this from any thread, so the badge update is queued onto
    /// the dispatcher when one exists.
    /// </summary>
    private void OnEntitlementChanged()
    {
        if (DispatcherQueue is null)
        {
            ApplyEntitlementTierToPurchaseBadge();
            return;
        }

        _ = DispatcherQueue.TryEnqueue(() => ApplyEntitlementTierToPurchaseBadge());
    }

    /// <summary>
    /// Badge background has three states: full access, resolved without full access, and still
    /// unresolved. Text color has two states, because only HasFullAccess is checked for it. The
    /// account tier line is refreshed too, since its text depends on the same entitlement values.
    /// </summary>
    private void ApplyEntitlementTierToPurchaseBadge()
    {
        var hasFullAccess = _entitlementService.HasFullAccess;
        var entitlementResolved = _entitlementService.IsEntitlementResolved;
        var isAnonymous = _currentAuthIsAnonymous;

        if (PurchaseTierTextBlock != null && PurchaseTierBadgeBorder != null)
        {
            PurchaseTierTextBlock.Text = GetPurchaseTierText(isAnonymous);
            PurchaseTierTextBlock.Foreground = hasFullAccess
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 28, 78, 55))
                : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 107, 114, 128));

            PurchaseTierBadgeBorder.Background = hasFullAccess
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 220, 252, 231))
                : entitlementResolved
                    ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 243, 244, 246))
                    : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 254, 249, 195));
        }

        if (AccountTierTextBlock != null)
        {
            AccountTierTextBlock.Text = GetAccountTierText(isAnonymous);
        }
    }

    /// <summary>
    /// Guests are checked first, so they never see the entitlement-driven labels. While the
    /// entitlement is unresolved, the cached network flag decides between a pending label and an
    /// offline label.
    /// </summary>
    private string GetAccountTierText(bool isAnonymous)
    {
        if (isAnonymous)
        {
            return "Guest Account";
        }

        if (!_entitlementService.IsEntitlementResolved)
        {
            return _isInternetAvailable
                ? "Checking Account..."
                : "Account Check Offline";
        }

        return _entitlementService.HasFullAccess
            ? "Full Access Account"
            : "Free Account";
    }

    /// <summary>
    /// Shorter badge labels that follow the same decision order as GetAccountTierText: guest first,
    /// then unresolved (online or offline), then full access or free.
    /// </summary>
    private string GetPurchaseTierText(bool isAnonymous)
    {
        if (isAnonymous)
        {
            return "Guest";
        }

        if (!_entitlementService.IsEntitlementResolved)
        {
            return _isInternetAvailable
                ? "Syncing..."
                : "Sync Offline";
        }

        return _entitlementService.HasFullAccess
            ? "Full Access"
            : "Free";
    }

    private static string GetEmailInitial(string email)
    {
        if (string.IsNullOrWhiteSpace(email) || email == "(email unavailable)")
        {
            return "A";
        }

        var trimmed = email.Trim();
        return char.ToUpperInvariant(trimmed[0]).ToString();
    }

    /// <summary>
    /// Returns from the devices panel to the main settings panel. It does not reload or clear
    /// anything.
    /// </summary>
    public void ShowMainPanel()
    {
        if (MainSettingsPanel != null)
        {
            MainSettingsPanel.Visibility = Visibility.Visible;
        }
        if (DevicesPanel != null)
        {
            DevicesPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Meant for leaving or re-entering the guest flow: closes any device status bar, goes back to
    /// the main panel and blanks all five credential fields. The active tab and busy state are left
    /// unchanged.
    /// </summary>
    public void ResetTransientGuestAuthUiState()
    {
        if (DeviceStatusInfoBar != null)
        {
            DeviceStatusInfoBar.IsOpen = false;
        }

        ShowMainPanel();

        if (SignInEmailTextBox != null) SignInEmailTextBox.Text = string.Empty;
        if (SignInPasswordBox != null) SignInPasswordBox.Password = string.Empty;
        if (SignUpEmailTextBox != null) SignUpEmailTextBox.Text = string.Empty;
        if (SignUpPasswordBox != null) SignUpPasswordBox.Password = string.Empty;
        if (SignUpConfirmPasswordBox != null) SignUpConfirmPasswordBox.Password = string.Empty;
    }

    /// <summary>
    /// Disables every auth input and the help button while a request runs, then swaps a progress
    /// ring into the button named by isSignIn. Clearing busy puts back the saved content only when
    /// some was saved. The busy and idle calls need to pass the same isSignIn so that the right
    /// button gets its content back.
    /// </summary>
    public void SetAuthBusyState(bool isBusy, bool isSignIn)
    {
        var interactive = !isBusy;
        if (SignInTabButton != null) SignInTabButton.IsEnabled = interactive;
        if (SignUpTabButton != null) SignUpTabButton.IsEnabled = interactive;
        if (SignInEmailTextBox != null) SignInEmailTextBox.IsEnabled = interactive;
        if (SignInPasswordBox != null) SignInPasswordBox.IsEnabled = interactive;
        if (ForgotPasswordButton != null) ForgotPasswordButton.IsEnabled = interactive;
        if (SignInButton != null) SignInButton.IsEnabled = interactive;
        if (SignUpEmailTextBox != null) SignUpEmailTextBox.IsEnabled = interactive;
        if (SignUpPasswordBox != null) SignUpPasswordBox.IsEnabled = interactive;
        if (SignUpConfirmPasswordBox != null) SignUpConfirmPasswordBox.IsEnabled = interactive;
        if (SignUpButton != null) SignUpButton.IsEnabled = interactive;
        if (NeedHelpButton != null) NeedHelpButton.IsEnabled = interactive;

        if (isSignIn && SignInButton != null)
        {
            if (isBusy)
            {
                _signInButtonOriginalContent = SignInButton.Content;
                SignInButton.Content = new ProgressRing
                {
                    IsActive = true,
                    Width = 22,
                    Height = 22,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 179, 128, 13))
                };
            }
            else if (_signInButtonOriginalContent != null)
            {
                SignInButton.Content = _signInButtonOriginalContent;
                _signInButtonOriginalContent = null;
            }

            // The sign-in branch returns here so the sign-up branch below cannot also run for the
            // same call.
            return;
        }

        if (!isSignIn && SignUpButton != null)
        {
            if (isBusy)
            {
                _signUpButtonOriginalContent = SignUpButton.Content;
                SignUpButton.Content = new ProgressRing
                {
                    IsActive = true,
                    Width = 22,
                    Height = 22,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 179, 128, 13))
                };
            }
            else if (_signUpButtonOriginalContent != null)
            {
                SignUpButton.Content = _signUpButtonOriginalContent;
                _signUpButtonOriginalContent = null;
            }
        }
    }

    /// <summary>
    /// Shows the devices panel and, when online, clears the loaded flag and starts a fresh fetch
    /// each time the panel is opened. Offline, it keeps whatever list was loaded before.
    /// </summary>
    public void ShowDevicesPanel()
    {
        if (MainSettingsPanel != null)
        {
            MainSettingsPanel.Visibility = Visibility.Collapsed;
        }
        if (DevicesPanel != null)
        {
            DevicesPanel.Visibility = Visibility.Visible;
        }

        if (_isInternetAvailable)
        {
            _hasLoadedDevicesForCurrentSession = false;
            _ = LoadDevicesAsync();
        }
    }

    /// <summary>
    /// Only raises ManageDevicesRequested. Switching to the devices panel is left to whoever
    /// handles that event, for example by calling ShowDevicesPanel.
    /// </summary>
    private void ManageDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInternetAvailable)
        {
            return;
        }

        ManageDevicesRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SendVerificationButton_Click(object sender, RoutedEventArgs e)
    {
        SendVerificationRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        SignOutRequested?.Invoke(this, EventArgs.Empty);
    }

    private void DeleteAccountButton_Click(object sender, RoutedEventArgs e)
    {
        DeleteAccountRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Sends whatever is in the boxes, including blank values. Validation and busy handling are
    /// left to the SignInRequested handler.
    /// </summary>
    private void SignInButton_Click(object sender, RoutedEventArgs e)
    {
        var email = SignInEmailTextBox?.Text ?? string.Empty;
        var password = SignInPasswordBox?.Password ?? string.Empty;
        SignInRequested?.Invoke(this, (email, password));
    }

    /// <summary>
    /// Only the first password box is sent; the value in the confirm box is not part of the event
    /// payload.
    /// </summary>
    private void SignUpButton_Click(object sender, RoutedEventArgs e)
    {
        var email = SignUpEmailTextBox?.Text ?? string.Empty;
        var password = SignUpPasswordBox?.Password ?? string.Empty;
        SignUpRequested?.Invoke(this, (email, password));
    }

    /// <summary>
    /// Uses the sign-in email box as the address for the reset request, even if it is empty.
    /// </summary>
    private void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        var email = SignInEmailTextBox?.Text ?? string.Empty;
        ForgotPasswordRequested?.Invoke(this, email);
    }

    private void SignInPasswordBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            // Enter submits by calling the click handler directly, which raises SignInRequested
            // without going through the button.
            SignInButton_Click(sender, e);
        }
    }

    private void SignUpPasswordBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            // On the sign-up form, Enter in the first password box moves to the confirm box
            // instead of submitting.
            SignUpConfirmPasswordBox?.Focus(FocusState.Keyboard);
        }
    }

    private void SignUpConfirmPasswordBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            SignUpButton_Click(sender, e);
        }
    }

    private void SignInTabButton_Click(object sender, RoutedEventArgs e)
    {
        SwitchAuthTab(0);
    }

    private void SignUpTabButton_Click(object sender, RoutedEventArgs e)
    {
        SwitchAuthTab(1);
    }

    /// <summary>
    /// Tab 0 shows the sign-in panel and pill, and tab 1 shows sign-up; any other index hides both
    /// panels and both pills. The inactive tab uses the active color at alpha 128.
    /// GuestAuthModeChanged is raised on every call, even when the tab does not change.
    /// </summary>
    private void SwitchAuthTab(int tabIndex)
    {
        _activeAuthTab = tabIndex;

        if (SignInPanel != null) SignInPanel.Visibility = tabIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (SignUpPanel != null) SignUpPanel.Visibility = tabIndex == 1 ? Visibility.Visible : Visibility.Collapsed;

        if (SignInHighlightPill != null) SignInHighlightPill.Visibility = tabIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (SignUpHighlightPill != null) SignUpHighlightPill.Visibility = tabIndex == 1 ? Visibility.Visible : Visibility.Collapsed;

        var activeBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 46, 128));
        var inactiveBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(128, 0, 46, 128));
        if (SignInTabButton != null) SignInTabButton.Foreground = tabIndex == 0 ? activeBrush : inactiveBrush;
        if (SignUpTabButton != null) SignUpTabButton.Foreground = tabIndex == 1 ? activeBrush : inactiveBrush;

        UpdateNeedHelpButtonText();
        GuestAuthModeChanged?.Invoke(this, CurrentGuestAuthMode);
    }

    private void UpdateNeedHelpButtonText()
    {
        if (NeedHelpButton == null)
        {
            return;
        }

        NeedHelpButton.Content = _activeAuthTab == 1
            ? "Need Help Creating Account? Contact Developer"
            : "Need Help Signing In? Contact Developer";
    }

    /// <summary>
    /// Builds a mailto URI to the support address, with an escaped subject and a body template that
    /// includes the auth mode and the email typed on the active tab ("Not provided" when blank),
    /// then hands it to the system launcher.
    /// </summary>
    private async void NeedHelpButton_Click(object sender, RoutedEventArgs e)
    {
        var typedEmail = _activeAuthTab == 1
            ? SignUpEmailTextBox?.Text ?? string.Empty
            : SignInEmailTextBox?.Text ?? string.Empty;

        var normalizedEmail = string.IsNullOrWhiteSpace(typedEmail) ? "Not provided" : typedEmail.Trim();
        var authModeLabel = _activeAuthTab == 1 ? "Create Account" : "Sign In";

        // Uri.EscapeDataString percent-encodes the spaces, pipes and newlines, so the subject and
        // body survive as mailto query values.
        var subject = Uri.EscapeDataString("AFOQT Prep Auth Help | Windows | " + authModeLabel);
        var body = Uri.EscapeDataString(
            "Hello AFOQT Prep Team,\n\n" +
            "I am having trouble signing in or creating my account.\n\n" +
            "What happened:\n" +
            "[Please describe what you tried and what happened.]\n\n" +
            "---\n" +
            "Platform: Windows\n" +
            "Auth Mode: " + authModeLabel + "\n" +
            "Entered Email: " + normalizedEmail + "\n" +
            "---");

        var mailUri = new Uri($"mailto:{AuthSupportEmail}?subject={subject}&body={body}");

        await Windows.System.Launcher.LaunchUriAsync(mailUri);
    }

    /// <summary>
    /// Copies the support address to the clipboard, then briefly shows confirmation feedback: the
    /// icon and its color change and the button is disabled. A queued callback restores both after
    /// 1500 ms. If either control is missing, the copy still happens but there is no feedback.
    /// </summary>
    private void CopySupportEmailButton_Click(object sender, RoutedEventArgs e)
    {
        var dataPackage = new DataPackage();
        dataPackage.SetText(AuthSupportEmail);
        Clipboard.SetContent(dataPackage);

        if (CopyEmailIcon == null || CopySupportEmailButton == null)
        {
            return;
        }

        CopyEmailIcon.Glyph = "\uE73E";
        CopyEmailIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 22, 163, 74));
        CopySupportEmailButton.IsEnabled = false;

        // The delay runs inside a callback queued on the UI dispatcher, so this click handler
        // returns right away, and the restore touches the controls from that queued work.
        DispatcherQueue.TryEnqueue(async () =>
        {
            await Task.Delay(1500);

            if (CopyEmailIcon != null)
            {
                CopyEmailIcon.Glyph = "\uE8C8";
                CopyEmailIcon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 156, 163, 175));
            }

            if (CopySupportEmailButton != null)
            {
                CopySupportEmailButton.IsEnabled = true;
            }
        });
    }

    /// <summary>
    /// A manual refresh always reports the outcome in the status bar, passing true for both success
    /// and failure messages. When offline it shows an error instead of calling the service.
    /// </summary>
    private async void RefreshDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInternetAvailable)
        {
            ShowDeviceStatus("No internet connection. Device actions are unavailable.", isError: true);
            return;
        }

        await LoadDevicesAsync(showStatusOnFailure: true);
    }

    /// <summary>
    /// Deactivation runs only when every check passes: online, the button Tag holds a non-blank
    /// device id, the id is in the last loaded lookup, it is not this device, and the device is
    /// active. These are the same rules BuildDeviceRows uses for CanDeactivate, re-checked here
    /// against the cached record. Each failed check returns silently except the network check. The
    /// user must then confirm in a dialog.
    /// </summary>
    private async void DeactivateDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_isInternetAvailable)
        {
            ShowDeviceStatus("No internet connection. Device actions are unavailable.", isError: true);
            return;
        }

        if (sender is not Button button || button.Tag is not string deviceId || string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        if (!_registeredDeviceLookup.TryGetValue(deviceId, out var selectedDevice))
        {
            return;
        }

        if (string.Equals(selectedDevice.DeviceId, _deviceManagementService.CurrentDeviceId, StringComparison.Ordinal))
        {
            return;
        }

        if (!selectedDevice.IsActive)
        {
            return;
        }

        var confirmed = await ConfirmDeviceDeactivationAsync(selectedDevice.DeviceName, selectedDevice.Platform);
        if (!confirmed)
        {
            return;
        }

        SetDeviceLoadingState(true);
        try
        {
            var result = await _deviceManagementService.DeactivateDeviceAsync(deviceId);
            // The service's own message is preferred. When it is null, a fallback matching the
            // success flag is shown, and the bar's severity always follows IsSuccess.
            ShowDeviceStatus(result.UserMessage ?? (result.IsSuccess ? "Device deactivated." : "Unable to deactivate this device."), isError: !result.IsSuccess);

            if (result.IsSuccess)
            {
                // The nested load sets the busy flag again and clears it in its own finally, so
                // the panel becomes interactive just before the outer finally clears it once more.
                await LoadDevicesAsync();
            }
        }
        finally
        {
            SetDeviceLoadingState(false);
        }
    }

    /// <summary>
    /// Fetches the account's registered devices and rebuilds the lookup, list rows, empty-state
    /// text and active count. It does nothing while another load runs, and it clears everything
    /// when no uid is set. On failure it logs, optionally shows an error, and resets the count to
    /// zero but leaves the previously shown rows and lookup in place. The name of
    /// showStatusOnFailure is misleading: when it is true, a success message is shown as well.
    /// </summary>
    private async Task LoadDevicesAsync(bool showStatusOnFailure = false)
    {
        if (_isLoadingDevices)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(_currentUid))
        {
            _registeredDeviceLookup.Clear();
            DevicesListView.ItemsSource = null;
            NoDevicesTextBlock.Visibility = Visibility.Visible;
            UpdateDeviceCountDisplay(new List<DeviceManagementService.RegisteredDevice>());
            return;
        }

        _isLoadingDevices = true;
        SetDeviceLoadingState(true);

        try
        {
            var devices = await _deviceManagementService.GetRegisteredDevicesAsync(_currentUid);

            // The lookup is rebuilt from scratch so that devices removed on the server cannot be
            // deactivated from stale entries. Blank ids are skipped, and a duplicate id keeps the
            // last record.
            _registeredDeviceLookup.Clear();
            foreach (var info in devices)
            {
                if (!string.IsNullOrWhiteSpace(info.DeviceId))
                {
                    _registeredDeviceLookup[info.DeviceId] = info;
                }
            }

            // Rows come from the full device list, so a device with a blank id still gets a row
            // even though it is missing from the lookup.
            var rows = BuildDeviceRows(devices);
            DevicesListView.ItemsSource = rows;
            NoDevicesTextBlock.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateDeviceCountDisplay(devices);
            _hasLoadedDevicesForCurrentSession = true;

            if (showStatusOnFailure)
            {
                ShowDeviceStatus("Device list refreshed.", isError: false);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[AccountSettingsView.LoadDevicesAsync] Failed: {ex.Message}");
            if (showStatusOnFailure)
            {
                ShowDeviceStatus("Could not load registered devices right now.", isError: true);
            }

            UpdateDeviceCountDisplay(new List<DeviceManagementService.RegisteredDevice>());
        }
        finally
        {
            SetDeviceLoadingState(false);
            _isLoadingDevices = false;
        }
    }

    /// <summary>
    /// Turns service records into display rows: the name falls back to the device id, and details
    /// read "platform - model", for example "Windows - Surface" or "Unknown Platform" with no
    /// model. The last-seen time prefers LastActiveUtc over RegisteredAtUtc and is shown in local
    /// time in the short general format, or left empty when neither is set.
    /// </summary>
    private List<DeviceListRow> BuildDeviceRows(IReadOnlyList<DeviceManagementService.RegisteredDevice> devices)
    {
        var rows = new List<DeviceListRow>();
        var currentDeviceId = _deviceManagementService.CurrentDeviceId;

        foreach (var device in devices)
        {
            var displayName = string.IsNullOrWhiteSpace(device.DeviceName)
                ? device.DeviceId
                : device.DeviceName.Trim();

            var platform = string.IsNullOrWhiteSpace(device.Platform)
                ? "Unknown Platform"
                : device.Platform.Trim();
            var model = string.IsNullOrWhiteSpace(device.DeviceModel)
                ? string.Empty
                : $" - {device.DeviceModel.Trim()}";
            var detailsLine = $"{platform}{model}";

            var lastSeenUtc = device.LastActiveUtc ?? device.RegisteredAtUtc;
            var lastSeenLine = lastSeenUtc.HasValue
                ? $"Last active: {lastSeenUtc.Value.ToLocalTime():g}"
                : string.Empty;

            var isCurrentDevice = string.Equals(device.DeviceId, currentDeviceId, StringComparison.Ordinal);
            // Four labels come from two flags: current and active gives "This Device", current and
            // inactive gives "This Device (Inactive)", other and active gives "Deactivate", and
            // other and inactive gives "Inactive". Only the "Deactivate" case can be deactivated.
            var actionLabel = isCurrentDevice
                ? device.IsActive ? "This Device" : "This Device (Inactive)"
                : device.IsActive ? "Deactivate" : "Inactive";

            rows.Add(new DeviceListRow
            {
                DeviceId = device.DeviceId,
                DisplayName = displayName,
                DetailsLine = detailsLine,
                LastSeenLine = lastSeenLine,
                ActionLabel = actionLabel,
                CanDeactivate = !isCurrentDevice && device.IsActive
            });
        }

        return rows;
    }

    /// <summary>
    /// Returns true only when the primary button is pressed. The close button is the default, so
    /// pressing Enter cancels. XamlRoot must be set for a WinUI ContentDialog to be shown in this
    /// window.
    /// </summary>
    private async Task<bool> ConfirmDeviceDeactivationAsync(string? deviceName, string? platform)
    {
        var normalizedName = string.IsNullOrWhiteSpace(deviceName) ? "this device" : deviceName.Trim();
        // The platform is appended in parentheses only when present, for example "Deactivate
        // Laptop (Windows)?" versus "Deactivate Laptop?".
        var normalizedPlatform = string.IsNullOrWhiteSpace(platform) ? "" : $" ({platform.Trim()})";
        var dialog = new ContentDialog
        {
            Title = "Deactivate Device",
            Content = $"Deactivate {normalizedName}{normalizedPlatform}? This will sign out that device and free one device slot.",
            PrimaryButtonText = "Deactivate",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot
        };

        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Sets the busy flag before recomputing interactivity, then shows or hides the loading
    /// indicator. Each true call needs a matching false, which the callers make in their finally
    /// blocks.
    /// </summary>
    private void SetDeviceLoadingState(bool isLoading)
    {
        _isDevicePanelBusy = isLoading;
        UpdateDevicePanelInteractivity();
        DevicesLoadingProgressRing.IsActive = isLoading;
        DevicesLoadingStack.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Blank messages are ignored. Otherwise the bar is reopened with a title and severity chosen
    /// by isError, either error or success.
    /// </summary>
    private void ShowDeviceStatus(string message, bool isError)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        DeviceStatusInfoBar.Title = isError ? "Device Error" : "Device Management";
        DeviceStatusInfoBar.Message = message;
        DeviceStatusInfoBar.Severity = isError
            ? InfoBarSeverity.Error
            : InfoBarSeverity.Success;
        DeviceStatusInfoBar.IsOpen = true;
    }

    /// <summary>
    /// Counts only active devices and shows them against a fixed 3, for example two active devices
    /// out of four registered shows "(2/3)". An empty list shows "(0/3)".
    /// </summary>
    private void UpdateDeviceCountDisplay(IReadOnlyList<DeviceManagementService.RegisteredDevice> devices)
    {
        if (DeviceCountTextBlock == null)
        {
            return;
        }

        var activeCount = 0;
        foreach (var device in devices)
        {
            if (device.IsActive)
            {
                activeCount++;
            }
        }

        DeviceCountTextBlock.Text = $"({activeCount}/3)";
    }
}
