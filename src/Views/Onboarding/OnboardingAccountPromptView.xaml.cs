/*
 * Shows the title and message above an embedded account view during onboarding, choosing the
 * wording from two inputs: a gate-mode flag set by the host, and the sign-in or sign-up mode that
 * the embedded view reports through its event. Each change to either input, as well as loading and
 * a reset, runs ApplyCopy to rewrite both text blocks. A separate size handler shrinks the content
 * to fit small areas.
 */
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Account;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views.Onboarding;

/// <summary>
/// Reusable onboarding account prompt content.
/// </summary>
public sealed partial class OnboardingAccountPromptView : UserControl
{
    private bool _isAuthenticationGateMode;

    /// <summary>
    /// Setting this rewrites the text at once, so the host can switch it after loading without any
    /// other call.
    /// </summary>
    public bool IsAuthenticationGateMode
    {
        get => _isAuthenticationGateMode;
        set
        {
            _isAuthenticationGateMode = value;
            ApplyCopy();
        }
    }

    public OnboardingAccountPromptView()
    {
        InitializeComponent();
        // The embedded view is switched to its onboarding layout, and its mode changes are
        // followed here; the subscription is removed again on Unloaded.
        EmbeddedAccountView.UseOnboardingAuthLayout = true;
        EmbeddedAccountView.OnboardingAuthModeChanged += EmbeddedAccountView_OnboardingAuthModeChanged;
        Loaded += OnboardingAccountPromptView_Loaded;
        Unloaded += OnboardingAccountPromptView_Unloaded;
    }

    /// <summary>
    /// Returns to the neutral state: mode None, the embedded view's own temporary state cleared,
    /// and the default wording shown unless gate mode is on.
    /// </summary>
    public void ResetTransientAuthUiState()
    {
        _selectedAuthMode = AccountView.OnboardingAuthMode.None;
        EmbeddedAccountView?.ResetTransientAuthUiState();
        ApplyCopy();
    }

    private AccountView.OnboardingAuthMode _selectedAuthMode = AccountView.OnboardingAuthMode.None;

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
        // Leaves the text unchanged when either named text block is null, so ApplyCopy can be
        // called from any of its triggers without a check.
        if (TitleTextBlock == null || MessageTextBlock == null)
            return;

        // Gate mode wins over any selected mode. Its message uses the reason OnboardingManager
        // holds at the moment of this call, so a later change of reason shows only after the next
        // call.
        if (_isAuthenticationGateMode)
        {
            TitleTextBlock.Text = "Sign In Required";
            MessageTextBlock.Text = BuildGateMessage(OnboardingManager.Instance.CurrentAuthenticationGateReason);
        }
        else
        {
            switch (_selectedAuthMode)
            {
                case AccountView.OnboardingAuthMode.SignIn:
                    TitleTextBlock.Text = "Welcome Back";
                    MessageTextBlock.Text = "Sign in to continue your AFOQT preparation.";
                    break;
                case AccountView.OnboardingAuthMode.SignUp:
                    TitleTextBlock.Text = "Create Your Account";
                    MessageTextBlock.Text = "Create an account to sync your scores and progress across all your devices.";
                    break;
                default:
                    TitleTextBlock.Text = "Create Your Account";
                    MessageTextBlock.Text = "Sign in or create an account to continue. Guest access is not available.";
                    break;
            }
        }
    }

    /// <summary>
    /// Reasons without their own message fall back to the same text as the default non-gate copy.
    /// </summary>
    private static string BuildGateMessage(AuthenticationGateReason reason) =>
        reason switch
        {
            AuthenticationGateReason.AccountDeleted => "This account was deleted. Create a new account to continue.",
            AuthenticationGateReason.DeviceDeactivated => "This device was deactivated. Sign in again to continue.",
            AuthenticationGateReason.LoggedOut => "You were signed out. Sign in again to continue.",
            _ => "Sign in or create an account to continue. Guest access is not available."
        };

    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        const double designWidth = 920d;
        const double designHeight = 760d;

        // Scale is the smaller of the two axis ratios, capped at 1 and floored at 0.92. An 828 by
        // 760 area gives min(0.9, 1) = 0.9, raised to 0.92, while 1000 by 800 gives 1.05, cut to
        // 1, so content never grows and shrinks by at most 8%.
        var scaleX = e.NewSize.Width / designWidth;
        var scaleY = e.NewSize.Height / designHeight;

        var factor = Math.Max(0.92d, Math.Min(1d, Math.Min(scaleX, scaleY)));
        AccountPromptScaleTransform.ScaleX = factor;
        AccountPromptScaleTransform.ScaleY = factor;
    }
}
