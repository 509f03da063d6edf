/*
 * Hosts the app's main window. It switches the visible content view from the view model's
 * navigation index and drives a four-level syllabus drill-down. Over that content it layers three
 * kinds of overlay: a global modal routed by the onboarding and auth-gate singletons, account and
 * help popups with animated open and close, and a single-slot global popup used for the update
 * prompt. Singleton events are queued onto the window's DispatcherQueue before any element is
 * touched. The show and hide paths for these overlays end in RefreshNavigationLockState, which
 * dims and disables the navigation panel while any overlay is up. The update prompt waits on a
 * gate built from the same overlay flags before it checks for an update and shows one.
 */
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using WinRT.Interop;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.Analytics;
using AFOQTTBASPrep.ViewModels;
using AFOQTTBASPrep.Views;
using AFOQTTBASPrep.Views.Account;
using AFOQTTBASPrep.Views.Controls;
using AFOQTTBASPrep.Views.Onboarding;
using Sentry;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AFOQTTBASPrep
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Gets the ViewModel for this window
        /// </summary>
        public MainViewModel ViewModel { get; } = new MainViewModel();

        // Views for Syllabus section
        private FlashcardView? flashcardView;
        /// <summary>
        /// Created on the first lesson review by EnsureLessonReviewViewCreated and added to
        /// MainContentGrid; null until then, so every use outside that path is null-checked.
        /// </summary>
        private LessonReviewView? lessonReviewView;
        /// <summary>
        /// Built in the constructor with NavigateToFlashcardView as its callback, so choosing a
        /// subject in the selection view routes back into this window.
        /// </summary>
        private readonly FlashcardSelectionViewModel flashcardSelectionViewModel;
        /// <summary>
        /// Non-null while a flashcard deck is open. UpdateViewVisibility uses it on the Flashcards
        /// tab to choose between the selection view and the flashcard host.
        /// NavigateBackToFlashcardSelection clears it, and switching tabs does not, so returning to
        /// the tab shows the same open deck.
        /// </summary>
        private FlashcardViewModel? currentFlashcardViewModel;
        /// <summary>
        /// Which of the four syllabus layers is shown while the Syllabus tab is selected;
        /// UpdateSyllabusLayerVisibility maps each value to exactly one visible layer.
        /// </summary>
        private SyllabusNavigationLevel currentSyllabusLevel = SyllabusNavigationLevel.TrackGrid;
        /// <summary>
        /// Remembered so the back methods can rebuild a layer; when it is null they fall back one
        /// level further up the drill-down.
        /// </summary>
        private SyllabusTrack? currentSyllabusTrack;
        private SyllabusLesson? currentSyllabusLesson;
        /// <summary>
        /// True while GlobalModalHostControl is showing content. While it is set, navigation clicks
        /// are ignored, the account and help popups refuse to open, and the update prompt stops at
        /// once.
        /// </summary>
        private bool _isGlobalModalActive;
        /// <summary>
        /// Cached so that repeated AuthGate applies hand the same view back to the host, keeping
        /// any sign-in progress the user has entered.
        /// </summary>
        private OnboardingAccountPromptView? _authGateAccountPromptView;
        /// <summary>
        /// Cached across onboarding re-syncs in the same way as the auth-gate prompt view.
        /// </summary>
        private OnboardingUserAgreementView? _onboardingUserAgreementView;
        /// <summary>
        /// The route last shown by ApplyGlobalModalState. It is compared with the incoming route to
        /// detect the first entry into the auth gate, and it is reset to None whenever the host is
        /// hidden.
        /// </summary>
        private AuthGateManager.ModalRoute _lastAppliedGlobalModalRoute = AuthGateManager.ModalRoute.None;
        /// <summary>
        /// Set for the whole length of an open or close animation. It blocks a second show or hide
        /// from starting mid-animation, and the update prompt gate treats it the same as a visible
        /// popup.
        /// </summary>
        private bool _isAccountPopupAnimating = false;
        private bool _isHelpSupportPopupAnimating = false;

        public MainWindow()
        {
            // Must run first, because every later step touches named XAML elements or
            // this.Content, and this call creates them.
            this.InitializeComponent();
            
            // Initialize FlashcardSelectionViewModel
            flashcardSelectionViewModel = new FlashcardSelectionViewModel(NavigateToFlashcardView);
            FlashcardSelectionView.SetViewModel(flashcardSelectionViewModel);
            
            // Configure TestsView
            TestsView.SetMainViewModel(ViewModel);
            
            // Initialize window size helper for resizable mode
            WindowSizeHelper.Configure(this);
            // Hooks F11 on the root content, which InitializeComponent has already set;
            // MainWindow_Closed removes the hook.
            AttachGlobalKeyboardShortcuts();
            this.Closed += MainWindow_Closed;
            
            // Set window title
            this.Title = "AFOQT TBAS Prep";
            
            // Set window icon
            ApplyWindowIcon();
            
            // Set up ViewModel binding
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            
            // Initialize visibility
            UpdateViewVisibility();
            // Subscribes to the modal sources and syncs once right away, so an onboarding or auth
            // gate that is already pending appears at startup without waiting for an event.
            WireGlobalModalRouting();
            WireAccountPopupEvents();
            // The refresh is queued on the DispatcherQueue, so the header's elements are updated
            // on the window's thread whatever thread raises AuthStateChanged.
            AuthService.Instance.AuthStateChanged += () =>
                DispatcherQueue.TryEnqueue(RefreshNavigationAccountHeader);
            // Paints the header once for the current auth state, before any change event has
            // arrived.
            RefreshNavigationAccountHeader();
            
            // Customize title bar colors
            CustomizeTitleBar();
        }

        /// <summary>
        /// Removes the key hook and then this handler itself, so a closed window keeps neither
        /// subscription.
        /// </summary>
        private void MainWindow_Closed(object sender, WindowEventArgs args)
        {
            DetachGlobalKeyboardShortcuts();
            this.Closed -= MainWindow_Closed;
        }

        /// <summary>
        /// Enables Simulator mode window sizing.
        /// </summary>
        public void EnableTbasSimulatorMode()
        {
            // The F11 full-screen toggle below acts only while
            // WindowSizeHelper.IsTbasSimulatorMode reports true.
            WindowSizeHelper.SetTbasSimulatorMode(this);
        }

        /// <summary>
        /// Disables Simulator mode - restores window to normal mode.
        /// </summary>
        public void DisableTbasSimulatorMode()
        {
            WindowSizeHelper.RestoreNormalMode(this);
        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription even if this runs twice. If
        /// Content is not a FrameworkElement, no shortcut is attached.
        /// </summary>
        private void AttachGlobalKeyboardShortcuts()
        {
            if (this.Content is FrameworkElement root)
            {
                root.PreviewKeyDown -= MainWindowRoot_PreviewKeyDown;
                root.PreviewKeyDown += MainWindowRoot_PreviewKeyDown;
            }
        }

        private void DetachGlobalKeyboardShortcuts()
        {
            if (this.Content is FrameworkElement root)
            {
                root.PreviewKeyDown -= MainWindowRoot_PreviewKeyDown;
            }
        }

        /// <summary>
        /// PreviewKeyDown tunnels from the root downward, so F11 is seen here before the focused
        /// control receives it. Every other key, and F11 outside simulator mode, passes through
        /// untouched.
        /// </summary>
        private void MainWindowRoot_PreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key != Windows.System.VirtualKey.F11)
            {
                return;
            }

            if (!WindowSizeHelper.IsTbasSimulatorMode)
            {
                return;
            }

            WindowSizeHelper.ToggleFullScreen(this);
            // Marking the event handled keeps F11 from also reaching the focused control after the
            // toggle.
            e.Handled = true;
        }

        /// <summary>
        /// The icon path is resolved under AppContext.BaseDirectory. A missing file is skipped, and
        /// any exception from SetIcon is swallowed, so the window still opens with the default
        /// icon.
        /// </summary>
        private void ApplyWindowIcon()
        {
            try
            {
                var appWindow = this.AppWindow;
                
                if (appWindow != null)
                {
                    // Set icon from file path
                    var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon", "AFOQTTBASPrep.ico");
                    if (System.IO.File.Exists(iconPath))
                    {
                        appWindow.SetIcon(iconPath);
                    }
                }
            }
            catch (Exception)
            {
                // Icon setting can fail, but don't crash the app
            }
        }

        /// <summary>
        /// Each source event below only queues work on the DispatcherQueue. The final sync call
        /// makes the host reflect the current state immediately rather than waiting for the first
        /// event.
        /// </summary>
        private void WireGlobalModalRouting()
        {
            AuthGateManager.Instance.ModalStateChanged += AuthGateManager_ModalStateChanged;
            OnboardingManager.Instance.StateChanged += OnboardingManager_StateChanged;
            DeviceManagementService.Instance.DeviceDeactivated += DeviceManagementService_DeviceDeactivated;
            GlobalModalHostControl.DismissRequested += GlobalModalHostControl_DismissRequested;
            SyncGlobalOverlayFromOnboardingState();
        }

        private void OnboardingManager_StateChanged()
        {
            // The onboarding singleton may raise this from any thread, so the sync is queued onto
            // this window's thread before it reads state or touches the host.
            DispatcherQueue.TryEnqueue(SyncGlobalOverlayFromOnboardingState);
        }

        private void AuthGateManager_ModalStateChanged(AuthGateManager.ModalState state)
        {
            // The state object is captured and applied later on the UI thread; a newer state that
            // arrives in between is applied after it, in queue order.
            DispatcherQueue.TryEnqueue(() => ApplyGlobalModalState(state));
        }

        private void DeviceManagementService_DeviceDeactivated()
        {
            // The onboarding gate state is refreshed before the auth gate is requested, and both
            // steps run together inside one queued callback.
            DispatcherQueue.TryEnqueue(() =>
            {
                OnboardingManager.Instance.RefreshGateState();
                AuthGateManager.Instance.ShowAuthGate();
            });
        }

        /// <summary>
        /// The host is not collapsed here; its visibility changes only through
        /// ApplyGlobalModalState, so the manager's state decides whether the host actually hides.
        /// </summary>
        private void GlobalModalHostControl_DismissRequested()
        {
            AuthGateManager.Instance.Dismiss();
        }

        /// <summary>
        /// Resolves which global modal should be showing, in priority order. Active onboarding
        /// wins, then an active authentication gate. If neither is active but the manager still
        /// holds an Onboarding or AuthGate route, that stale route is dismissed. For example, once
        /// onboarding finishes with no gate pending and the route is still Onboarding, Dismiss is
        /// called. Any other route, such as UpgradeMessage or None, is simply reapplied.
        /// </summary>
        private void SyncGlobalOverlayFromOnboardingState()
        {
            var onboardingManager = OnboardingManager.Instance;
            if (onboardingManager.IsOnboardingActive)
            {
                AuthGateManager.Instance.ShowOnboarding();
                return;
            }

            if (onboardingManager.IsAuthenticationGateActive)
            {
                AuthGateManager.Instance.ShowAuthGate();
                return;
            }

            var route = AuthGateManager.Instance.CurrentState.Route;
            if (route == AuthGateManager.ModalRoute.Onboarding ||
                route == AuthGateManager.ModalRoute.AuthGate)
            {
                AuthGateManager.Instance.Dismiss();
                return;
            }

            // Reapplying makes the host match the manager even when no route changed; a route of
            // None collapses the host here.
            ApplyGlobalModalState(AuthGateManager.Instance.CurrentState);
        }

        /// <summary>
        /// Renders a manager state into GlobalModalHostControl and records the route. Worked
        /// example: last route None and incoming AuthGate makes isFirstAuthGateShow true, so the
        /// prompt is reset. A second AuthGate apply while the gate is still up gives false, and the
        /// prompt keeps its state.
        /// </summary>
        private void ApplyGlobalModalState(AuthGateManager.ModalState state)
        {
            var route = state.Route;
            var isFirstAuthGateShow = route == AuthGateManager.ModalRoute.AuthGate &&
                                      _lastAppliedGlobalModalRoute != AuthGateManager.ModalRoute.AuthGate;

            // A None route clears and hides the host and resets the remembered route. The next
            // AuthGate apply then counts as a first show again.
            if (route == AuthGateManager.ModalRoute.None)
            {
                GlobalModalHostControl.ClearModal();
                GlobalModalHostControl.Visibility = Visibility.Collapsed;
                _isGlobalModalActive = false;
                _lastAppliedGlobalModalRoute = AuthGateManager.ModalRoute.None;
                RefreshNavigationLockState();
                return;
            }

            // Null content comes only from routes without a case in BuildModalContentForRoute, and
            // it is handled exactly like None.
            var modalContent = BuildModalContentForRoute(route);
            if (modalContent == null)
            {
                GlobalModalHostControl.ClearModal();
                GlobalModalHostControl.Visibility = Visibility.Collapsed;
                _isGlobalModalActive = false;
                _lastAppliedGlobalModalRoute = AuthGateManager.ModalRoute.None;
                RefreshNavigationLockState();
                return;
            }

            // Any open account or help popup is dropped without animation before the modal
            // appears, which also clears its animating flag so it can open again later.
            CloseAccountPopupImmediately();
            CloseHelpSupportPopupImmediately();

            // First time entering the auth gate: present the account prompt in its default state.
            // Re-sync calls while the gate remains visible do not reset authentication progress.
            if (isFirstAuthGateShow)
            {
                (modalContent as OnboardingAccountPromptView)?.ResetTransientAuthUiState();
            }

            // AuthGate, UpgradeMessage and every onboarding step except the user agreement use the
            // host's onboarding presentation, which takes no title. The else branch is reached
            // only by Onboarding while the user agreement is showing, because other routes already
            // returned. That branch gets its title from GetModalTitleForRoute, which is an empty
            // string for that step.
            if (route == AuthGateManager.ModalRoute.AuthGate ||
                route == AuthGateManager.ModalRoute.UpgradeMessage ||
                (route == AuthGateManager.ModalRoute.Onboarding &&
                 OnboardingManager.Instance.CurrentState != OnboardingState.ShowingUserAgreement))
            {
                // Dismissal is allowed exactly when the state is not dismiss-locked; the same flag
                // drives both branches.
                GlobalModalHostControl.ShowOnboarding(modalContent, isDismissEnabled: !state.IsDismissLocked);
            }
            else
            {
                GlobalModalHostControl.ShowModal(
                    modalContent,
                    GetModalTitleForRoute(route),
                    isDismissEnabled: !state.IsDismissLocked);
            }

            GlobalModalHostControl.Visibility = Visibility.Visible;
            _isGlobalModalActive = true;
            // Recorded only after the host is shown, so the next call's first-show test compares
            // against what is actually on screen.
            _lastAppliedGlobalModalRoute = route;
            RefreshNavigationLockState();
        }

        /// <summary>
        /// Collapses the account popup with no animation and puts its backdrop, card and scale back
        /// to the values ShowAccountPopup animates from (opacity 0, scale 0.96). The next open
        /// therefore starts from a known pose. It does not refresh the navigation lock; both
        /// callers do that afterward.
        /// </summary>
        private void CloseAccountPopupImmediately()
        {
            if (AccountPopupOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            AccountPopupOverlay.Visibility = Visibility.Collapsed;
            AccountPopupBackdrop.Opacity = 0;
            AccountPopupCard.Opacity = 0;
            AccountPopupScale.ScaleX = 0.96;
            AccountPopupScale.ScaleY = 0.96;
            _isAccountPopupAnimating = false;
        }

        /// <summary>
        /// Same immediate reset as CloseAccountPopupImmediately, applied to the help and support
        /// popup's elements and flag.
        /// </summary>
        private void CloseHelpSupportPopupImmediately()
        {
            if (HelpSupportPopupOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            HelpSupportPopupOverlay.Visibility = Visibility.Collapsed;
            HelpSupportPopupBackdrop.Opacity = 0;
            HelpSupportPopupCard.Opacity = 0;
            HelpSupportPopupScale.ScaleX = 0.96;
            HelpSupportPopupScale.ScaleY = 0.96;
            _isHelpSupportPopupAnimating = false;
        }

        /// <summary>
        /// Maps a route to the view the host should show. Onboarding content depends on the current
        /// onboarding step. Routes without a case return null, which ApplyGlobalModalState treats
        /// as None.
        /// </summary>
        private UIElement? BuildModalContentForRoute(AuthGateManager.ModalRoute route)
        {
            return route switch
            {
                AuthGateManager.ModalRoute.Onboarding => BuildOnboardingContentForState(OnboardingManager.Instance.CurrentState),
                AuthGateManager.ModalRoute.AuthGate => BuildAuthenticationGateContent(),
                AuthGateManager.ModalRoute.UpgradeMessage => new UpgradeMessageView(),
                _ => null
            };
        }

        /// <summary>
        /// The welcome, feature-tour, account-prompt and tooltip steps get a new view on every
        /// call, so each re-sync rebuilds them. The user agreement comes from a cached instance.
        /// Any other state shows a plain text placeholder.
        /// </summary>
        private UIElement BuildOnboardingContentForState(OnboardingState state)
        {
            return state switch
            {
                OnboardingState.ShowingWelcome => new OnboardingWelcomeView(),
                OnboardingState.ShowingFeatureTour => new OnboardingFeatureTourView(),
                OnboardingState.ShowingAccountPrompt => new OnboardingAccountPromptView
                {
                    IsAuthenticationGateMode = false
                },
                OnboardingState.ShowingUserAgreement => BuildOnboardingUserAgreementContent(),
                OnboardingState.ShowingMenuTooltip => new OnboardingMenuTooltipView(),
                _ => new TextBlock
                {
                    Text = "Preparing onboarding...",
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 90, 90, 90))
                }
            };
        }

        /// <summary>
        /// Returns the one cached prompt view for the auth gate. The gate-mode flag is set again on
        /// every call, so the view is in gate mode whenever the host receives it.
        /// </summary>
        private UIElement BuildAuthenticationGateContent()
        {
            if (_authGateAccountPromptView == null)
            {
                _authGateAccountPromptView = new OnboardingAccountPromptView
                {
                    IsAuthenticationGateMode = true
                };
            }
            else
            {
                _authGateAccountPromptView.IsAuthenticationGateMode = true;
            }

            return _authGateAccountPromptView;
        }

        /// <summary>
        /// Reuses the cached agreement view and sets IsReadOnly to false on every use, so
        /// onboarding never shows it with IsReadOnly left true.
        /// </summary>
        private UIElement BuildOnboardingUserAgreementContent()
        {
            if (_onboardingUserAgreementView == null)
            {
                _onboardingUserAgreementView = new OnboardingUserAgreementView();
            }

            _onboardingUserAgreementView.IsReadOnly = false;
            return _onboardingUserAgreementView;
        }

        /// <summary>
        /// Supplies the title for the ShowModal branch of ApplyGlobalModalState. In the shown
        /// routing only the user-agreement step reaches that branch, and it yields an empty string.
        /// </summary>
        private string GetModalTitleForRoute(AuthGateManager.ModalRoute route)
        {
            return route switch
            {
                AuthGateManager.ModalRoute.Onboarding => GetOnboardingModalTitle(),
                AuthGateManager.ModalRoute.AuthGate => "Sign In Required",
                AuthGateManager.ModalRoute.UpgradeMessage => "Unlock Full Access",
                _ => "Modal"
            };
        }

        private string GetOnboardingModalTitle()
        {
            return OnboardingManager.Instance.CurrentState switch
            {
                OnboardingState.ShowingWelcome => "Welcome",
                OnboardingState.ShowingFeatureTour => "Feature Tour",
                OnboardingState.ShowingAccountPrompt => "Account Required",
                OnboardingState.ShowingUserAgreement => string.Empty,
                OnboardingState.ShowingMenuTooltip => "Navigation Tip",
                _ => "Onboarding"
            };
        }

        /// <summary>
        /// The null check lets this run safely before the panel element exists. When locked, the
        /// panel stops taking pointer input and is dimmed to 0.6 opacity.
        /// </summary>
        private void SetNavigationLockForGlobalOverlay(bool shouldLock)
        {
            if (NavigationPanelRoot == null)
            {
                return;
            }

            NavigationPanelRoot.IsHitTestVisible = !shouldLock;
            NavigationPanelRoot.Opacity = shouldLock ? 0.6 : 1.0;
        }

        private void RefreshNavigationLockState()
        {
            // Locks navigation while any of four overlays is up: the global modal, the account
            // popup, the help popup or the global popup. It unlocks only when all four are down.
            var shouldLock = _isGlobalModalActive ||
                             IsElementVisible(AccountPopupOverlay) ||
                             IsElementVisible(HelpSupportPopupOverlay) ||
                             IsElementVisible(GlobalPopupOverlay);

            SetNavigationLockForGlobalOverlay(shouldLock);
        }

        /// <summary>
        /// Null counts as not visible, so overlays that do not exist yet never lock navigation.
        /// </summary>
        private static bool IsElementVisible(UIElement? element)
        {
            return element != null && element.Visibility == Visibility.Visible;
        }

        /// <summary>
        /// The global popup holds one piece of content at a time: existing children are cleared
        /// before the new content is added. The account and help popups are closed first without
        /// animation, so the two kinds of overlay are never open together.
        /// </summary>
        public void ShowGlobalPopup(UIElement popupContent)
        {
            if (popupContent == null || GlobalPopupOverlay == null)
            {
                return;
            }

            CloseAccountPopupImmediately();
            CloseHelpSupportPopupImmediately();

            GlobalPopupOverlay.Children.Clear();
            GlobalPopupOverlay.Children.Add(popupContent);
            GlobalPopupOverlay.Visibility = Visibility.Visible;
            RefreshNavigationLockState();
        }

        /// <summary>
        /// Clearing the children drops the popup's content, so the next ShowGlobalPopup always
        /// supplies new content.
        /// </summary>
        public void HideGlobalPopup()
        {
            if (GlobalPopupOverlay == null)
            {
                return;
            }

            GlobalPopupOverlay.Children.Clear();
            GlobalPopupOverlay.Visibility = Visibility.Collapsed;
            RefreshNavigationLockState();
        }

        // Env-gated (AFOQT_UPDATE_DIAG=1) diagnostic trail for the update prompt.
        // Completely inert when the variable is unset.
        private static void UpdateDiag(string message)
        {
            try
            {
                // Only the exact value "1" enables logging; any other value, or none, returns
                // before any path or file work is done.
                if (Environment.GetEnvironmentVariable("AFOQT_UPDATE_DIAG") != "1")
                    return;

                // Each entry is appended to a file in the user's local application data folder,
                // prefixed with a time of day to the millisecond, followed by two spaces and the
                // message.
                var directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var path = System.IO.Path.Combine(directory, "afoqt-update-diag.log");
                var entry = $"{DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}";
                System.IO.File.AppendAllText(path, entry);
            }
            catch
            {
                // Diagnostic only -- never let it affect startup or the UI.
            }
        }

        /// <summary>
        /// Captures, in the order UpdatePromptGateState's constructor takes them: onboarding
        /// completion, the global modal, an active content download, the global popup, the account
        /// popup, the help popup and navigation visibility. A popup counts while it is animating as
        /// well as while it is visible, so an opening or closing popup blocks the prompt.
        /// </summary>
        private UpdatePromptGateState SnapshotPromptGateState()
        {
            return new UpdatePromptGateState(
                OnboardingManager.Instance.CurrentState == OnboardingState.Completed,
                _isGlobalModalActive,
                DownloadProgressTracker.Instance.IsDownloadActive,
                IsElementVisible(GlobalPopupOverlay),
                _isAccountPopupAnimating || IsElementVisible(AccountPopupOverlay),
                _isHelpSupportPopupAnimating || IsElementVisible(HelpSupportPopupOverlay),
                ViewModel.IsNavigationVisible);
        }

        /// <summary>
        /// Shows an update prompt once the window is free. Two conditions stop it at once:
        /// unfinished onboarding and an active global modal. Other blockers reported by
        /// UpdatePromptGate are waited out by polling. The gate is checked before the update check
        /// and again after it, because state can change during the await. Every exception is
        /// swallowed, so a failed check never disturbs the window.
        /// </summary>
        public async Task CheckAndShowAppUpdateNotificationAsync(int delayMs = 0)
        {
            try
            {
                UpdateDiag($"ENTER delayMs={delayMs}");
                if (delayMs > 0)
                {
                    await Task.Delay(delayMs);
                }

                // These two checks do not wait; an unfinished onboarding or an active modal ends
                // this attempt outright.
                if (OnboardingManager.Instance.CurrentState != OnboardingState.Completed)
                {
                    UpdateDiag($"STOP onboarding={OnboardingManager.Instance.CurrentState}");
                    return;
                }
                if (_isGlobalModalActive)
                {
                    UpdateDiag("STOP globalModalActive");
                    return;
                }

                // Bounded patience for transient gate blockers (startup modal handoff,
                // layout animations).
                var promptPoll = TimeSpan.FromSeconds(2);
                // Polling every 2 seconds with a 10-minute cap allows up to 300 waits. The cap is
                // tested before each delay, so the loop gives up once 600 accumulated seconds have
                // passed.
                var promptWaitCap = TimeSpan.FromMinutes(10);
                var promptWaited = TimeSpan.Zero;
                // Only a change of blocker writes a new diagnostic line, so a blocker that holds
                // for many polls logs once.
                string? lastLoggedBlocker = null;

                // promptWaited lives outside this local function, so both gate waits draw on one
                // shared 10-minute budget. For example, if the first wait uses 8 minutes, the
                // second has 2 minutes left.
                async Task<bool> WaitForPromptGateAsync()
                {
                    while (true)
                    {
                        // A null blocker means nothing is in the way and the prompt may proceed.
                        var blocker = UpdatePromptGate.GetBlocker(SnapshotPromptGateState());
                        if (blocker == null)
                        {
                            return true;
                        }

                        // Hitting the cap reports a suppression event tagged with the cached
                        // target version, or "unknown", and returns false so the caller abandons
                        // the prompt.
                        if (promptWaited >= promptWaitCap)
                        {
                            // The gate kept blocking for the whole wait: log once and stop waiting.
                            UpdateDiag($"STOP blockedAfterCap blocker={blocker}");
                            UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                                "update_prompt_suppressed",
                                new System.Collections.Generic.Dictionary<string, object>
                                {
                                    ["reason"] = "gate_timeout",
                                    ["target_version"] = AppUpdateManager.Instance.CachedUpdateInfo?.LatestVersion
                                                         ?? "unknown",
                                });
                            return false;
                        }

                        // Records a new blocker name along with the seconds waited so far.
                        if (blocker != lastLoggedBlocker)
                        {
                            UpdateDiag($"holding blocker={blocker} waited={promptWaited.TotalSeconds:F0}s");
                            lastLoggedBlocker = blocker;
                        }
                        await Task.Delay(promptPoll);
                        promptWaited += promptPoll;
                    }
                }

                UpdateDiag((
                    $"gate contentDownloadActive={DownloadProgressTracker.Instance.IsDownloadActive} " +
                    $"sessionStatus={DownloadProgressTracker.Instance.CurrentSession?.Status}"));
                // The first wait comes before the network check, so no check runs while the window
                // is busy.
                if (!await WaitForPromptGateAsync())
                {
                    return;
                }
                UpdateDiag("gates passed - performing the update check");

                var appUpdateManager = AppUpdateManager.Instance;
                // The result is used only for the diagnostic line; whether anything is shown is
                // decided by GetDisplayableUpdateInfo below.
                var result = await appUpdateManager.CheckForUpdateIfNeededAsync();
                UpdateDiag(
                    $"check: result={(result == null ? "<null>" : $"latest={result.LatestVersion} current={result.CurrentVersion} available={result.IsUpdateAvailable} success={result.IsSuccess} err='{result.ErrorMessage}'")}");
                var updateInfo = appUpdateManager.GetDisplayableUpdateInfo();
                // Null means there is no update to offer; the install provenance is logged to
                // explain why.
                if (updateInfo == null)
                {
                    UpdateDiag($"STOP displayableNull provenance={InstallProvenanceService.Current}");
                    return;
                }

                // The gate is checked again because a modal or popup may have opened while the
                // update check was awaited.
                if (!await WaitForPromptGateAsync())
                {
                    return;
                }

                UpdateDiag($"SHOWING popup for {updateInfo.LatestVersion} (provenance={InstallProvenanceService.Current})");
                var notificationView = new AppUpdateNotificationView();
                // Downloading marks the version as dismissed, adds a breadcrumb, reports the
                // choice and closes the popup.
                notificationView.DownloadRequested += (_, downloadUrl) =>
                {
                    appUpdateManager.MarkVersionDismissed(updateInfo.LatestVersion);
                    SentrySdk.AddBreadcrumb(
                        $"App update download clicked ({updateInfo.CurrentVersion} -> {updateInfo.LatestVersion})",
                        "app_update");
                    _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                        "update_prompt_choice",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["choice"] = "download",
                            ["target_version"] = updateInfo.LatestVersion ?? "unknown",
                        });
                    HideGlobalPopup();
                };
                // Closing also marks the version as dismissed, like a download.
                notificationView.Dismissed += (_, _) =>
                {
                    appUpdateManager.MarkVersionDismissed(updateInfo.LatestVersion);
                    SentrySdk.AddBreadcrumb(
                        $"App update prompt closed for {updateInfo.LatestVersion}",
                        "app_update");
                    _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                        "update_prompt_choice",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["choice"] = "close",
                            ["target_version"] = updateInfo.LatestVersion ?? "unknown",
                        });
                    HideGlobalPopup();
                };
                // Remind-later does not mark the version as dismissed, unlike the other two
                // choices.
                notificationView.RemindLaterRequested += (_, _) =>
                {
                    SentrySdk.AddBreadcrumb(
                        $"App update prompt snoozed for {updateInfo.LatestVersion}",
                        "app_update");
                    _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                        "update_prompt_choice",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["choice"] = "remind_later",
                            ["target_version"] = updateInfo.LatestVersion ?? "unknown",
                        });
                    HideGlobalPopup();
                };

                // If the view declines to show this info, the method returns before the popup
                // appears and before anything is marked shown or reported.
                if (!notificationView.Show(updateInfo))
                {
                    return;
                }

                // The popup is placed first, and only then is the version recorded as shown, a
                // breadcrumb added and the event reported.
                ShowGlobalPopup(notificationView);
                appUpdateManager.MarkNotificationShown(updateInfo.LatestVersion);
                SentrySdk.AddBreadcrumb(
                    $"App update prompt shown ({updateInfo.CurrentVersion} -> {updateInfo.LatestVersion})",
                    "app_update");
                // The report carries both versions, each defaulting to "unknown", and the
                // provenance key from AnalyticsProvenanceKey.
                _ = UserSessionAnalyticsReporter.Instance.ReportSchemaEventAsync(
                    "update_prompt_shown",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["current_version"] = updateInfo.CurrentVersion ?? "unknown",
                        ["target_version"] = updateInfo.LatestVersion ?? "unknown",
                        ["provenance"] = AnalyticsProvenanceKey(InstallProvenanceService.Current),
                    });
            }
            catch (Exception)
            {
                // update prompt check failed (harmless)
            }
        }

        /// <summary>
        /// Turns the install provenance into the key sent with analytics. Any value without a case,
        /// including new enum members, maps to "unknown".
        /// </summary>
        private static string AnalyticsProvenanceKey(InstallProvenance provenance) =>
            provenance switch
            {
                InstallProvenance.Enrolled => "enrolled",
                InstallProvenance.BareMsix => "bare_msix",
                InstallProvenance.Unpackaged => "unpackaged",
                _ => "unknown",
            };

        private void WireAccountPopupEvents()
        {
            // Both updates from the account view are queued onto the UI thread. A null title falls
            // back to "Account".
            AccountPopupView.PopupTitleChanged += (_, title) =>
                DispatcherQueue.TryEnqueue(() =>
                    AccountPopupTitleText.Text = title ?? "Account");

            // The back button is shown or collapsed exactly as the account view requests.
            AccountPopupView.BackButtonVisibilityChanged += (_, visible) =>
                DispatcherQueue.TryEnqueue(() =>
                    AccountPopupBackButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>
        /// Draws the navigation account avatar. A non-anonymous user with an email gets the accent
        /// brush (or a fixed fallback colour if the resource is not a SolidColorBrush) and the
        /// first letter of the email, upper-cased: an address starting with "m" shows "M". The
        /// verification hint shows only while that email is unverified. Otherwise a grey avatar
        /// with an icon-font glyph is drawn, and the hint is always shown.
        /// </summary>
        private void RefreshNavigationAccountHeader()
        {
            var auth = AuthService.Instance;
            if (!auth.IsAnonymous && !string.IsNullOrEmpty(auth.CurrentEmail))
            {
                AccountNavAvatarBorder.Background = Application.Current.Resources["AfoqtAccentBlueBrush"]
                                                  as SolidColorBrush
                                                 ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 43, 66, 166));
                // Indexing the first character is safe because the check above ruled out a null or
                // empty email.
                AccountNavAvatarGlyph.Text = auth.CurrentEmail[0].ToString().ToUpperInvariant();
                AccountNavAvatarGlyph.FontFamily = new FontFamily("Segoe UI");
                AccountNavAvatarGlyph.FontSize = 15;
                AccountNavAvatarGlyph.FontWeight = new Windows.UI.Text.FontWeight { Weight = 600 };
                AccountNavVerificationHintPanel.Visibility = auth.IsEmailVerified ? Visibility.Collapsed : Visibility.Visible;
                return;
            }

            AccountNavAvatarBorder.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 124, 124, 124));
            AccountNavAvatarGlyph.Text = "\uE77B";
            AccountNavAvatarGlyph.FontFamily = new FontFamily("Segoe MDL2 Assets");
            AccountNavAvatarGlyph.FontSize = 16;
            AccountNavAvatarGlyph.FontWeight = new Windows.UI.Text.FontWeight { Weight = 400 };
            AccountNavVerificationHintPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Refuses to open while a modal is active, while either animation of this popup is
        /// running, or when the popup is already open. The popup view's navigation is reset so each
        /// open starts at its first page.
        /// </summary>
        private void ShowAccountPopup()
        {
            if (_isGlobalModalActive || _isAccountPopupAnimating || AccountPopupOverlay.Visibility == Visibility.Visible)
            {
                return;
            }

            _isAccountPopupAnimating = true;
            AccountPopupView.ResetNavigation();
            AccountPopupOverlay.Visibility = Visibility.Visible;
            AccountPopupBackdrop.Opacity = 0;
            AccountPopupCard.Opacity = 0;
            AccountPopupScale.ScaleX = 0.96;
            AccountPopupScale.ScaleY = 0.96;

            // The backdrop fades from 0 to 0.55 over 220 ms. The card fades in and scales from
            // 0.96 to 1 over 260 ms starting at 20 ms, so the whole open ends at 280 ms.
            var backdropAnimation = new DoubleAnimation
            {
                From = 0,
                To = 0.55,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var cardFadeAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260),
                BeginTime = TimeSpan.FromMilliseconds(20),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var scaleXAnimation = new DoubleAnimation
            {
                From = 0.96,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260),
                BeginTime = TimeSpan.FromMilliseconds(20),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var scaleYAnimation = new DoubleAnimation
            {
                From = 0.96,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260),
                BeginTime = TimeSpan.FromMilliseconds(20),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var storyboard = new Storyboard();
            Storyboard.SetTarget(backdropAnimation, AccountPopupBackdrop);
            Storyboard.SetTargetProperty(backdropAnimation, "Opacity");

            Storyboard.SetTarget(cardFadeAnimation, AccountPopupCard);
            Storyboard.SetTargetProperty(cardFadeAnimation, "Opacity");

            Storyboard.SetTarget(scaleXAnimation, AccountPopupScale);
            Storyboard.SetTargetProperty(scaleXAnimation, "ScaleX");

            Storyboard.SetTarget(scaleYAnimation, AccountPopupScale);
            Storyboard.SetTargetProperty(scaleYAnimation, "ScaleY");

            storyboard.Children.Add(backdropAnimation);
            storyboard.Children.Add(cardFadeAnimation);
            storyboard.Children.Add(scaleXAnimation);
            storyboard.Children.Add(scaleYAnimation);
            // The animating flag is cleared only when the storyboard finishes; until then a close
            // request is ignored.
            storyboard.Completed += (_, _) => _isAccountPopupAnimating = false;
            storyboard.Begin();

            // Navigation is locked as soon as the overlay becomes visible, without waiting for the
            // animation.
            RefreshNavigationLockState();
        }

        /// <summary>
        /// Animates each property from its current value back to the closed pose over 180 ms. It is
        /// skipped while any animation of this popup is running or when the popup is not open.
        /// </summary>
        private async Task HideAccountPopupAsync()
        {
            if (_isAccountPopupAnimating || AccountPopupOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            _isAccountPopupAnimating = true;

            var backdropOut = new DoubleAnimation
            {
                From = AccountPopupBackdrop.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var cardOut = new DoubleAnimation
            {
                From = AccountPopupCard.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var scaleXOut = new DoubleAnimation
            {
                From = AccountPopupScale.ScaleX,
                To = 0.96,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var scaleYOut = new DoubleAnimation
            {
                From = AccountPopupScale.ScaleY,
                To = 0.96,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var storyboard = new Storyboard();
            Storyboard.SetTarget(backdropOut, AccountPopupBackdrop);
            Storyboard.SetTargetProperty(backdropOut, "Opacity");

            Storyboard.SetTarget(cardOut, AccountPopupCard);
            Storyboard.SetTargetProperty(cardOut, "Opacity");

            Storyboard.SetTarget(scaleXOut, AccountPopupScale);
            Storyboard.SetTargetProperty(scaleXOut, "ScaleX");

            Storyboard.SetTarget(scaleYOut, AccountPopupScale);
            Storyboard.SetTargetProperty(scaleYOut, "ScaleY");

            storyboard.Children.Add(backdropOut);
            storyboard.Children.Add(cardOut);
            storyboard.Children.Add(scaleXOut);
            storyboard.Children.Add(scaleYOut);
            storyboard.Begin();

            // The 200 ms wait outlasts the 180 ms animations, so the overlay is collapsed only
            // after the fade has finished, and only then are the flag cleared and the navigation
            // lock refreshed.
            await Task.Delay(200);
            AccountPopupOverlay.Visibility = Visibility.Collapsed;
            _isAccountPopupAnimating = false;
            RefreshNavigationLockState();
        }

        private void AccountPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The task is discarded; the guards inside HideAccountPopupAsync make repeated clicks
            // harmless.
            _ = HideAccountPopupAsync();
        }

        private void AccountPopupBackButton_Click(object sender, RoutedEventArgs e)
        {
            // Navigates back inside the account view, which then reports its new title and
            // back-button visibility through the events wired in WireAccountPopupEvents.
            AccountPopupView.NavigateBack();
        }

        /// <summary>
        /// Navigation index 6 calls this, so one button both opens and closes the help popup.
        /// </summary>
        private void ToggleHelpSupportPopup()
        {
            if (HelpSupportPopupOverlay.Visibility == Visibility.Visible)
            {
                _ = HideHelpSupportPopupAsync();
                return;
            }

            ShowHelpSupportPopup();
        }

        /// <summary>
        /// Same guards, timings and end-of-storyboard flag reset as ShowAccountPopup, applied to
        /// the help popup's elements; there is no navigation reset step.
        /// </summary>
        private void ShowHelpSupportPopup()
        {
            if (_isGlobalModalActive || _isHelpSupportPopupAnimating || HelpSupportPopupOverlay.Visibility == Visibility.Visible)
            {
                return;
            }

            _isHelpSupportPopupAnimating = true;
            HelpSupportPopupOverlay.Visibility = Visibility.Visible;
            HelpSupportPopupBackdrop.Opacity = 0;
            HelpSupportPopupCard.Opacity = 0;
            HelpSupportPopupScale.ScaleX = 0.96;
            HelpSupportPopupScale.ScaleY = 0.96;

            var backdropAnimation = new DoubleAnimation
            {
                From = 0,
                To = 0.55,
                Duration = TimeSpan.FromMilliseconds(220),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var cardFadeAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260),
                BeginTime = TimeSpan.FromMilliseconds(20),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var scaleXAnimation = new DoubleAnimation
            {
                From = 0.96,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260),
                BeginTime = TimeSpan.FromMilliseconds(20),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var scaleYAnimation = new DoubleAnimation
            {
                From = 0.96,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260),
                BeginTime = TimeSpan.FromMilliseconds(20),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            var storyboard = new Storyboard();
            Storyboard.SetTarget(backdropAnimation, HelpSupportPopupBackdrop);
            Storyboard.SetTargetProperty(backdropAnimation, "Opacity");

            Storyboard.SetTarget(cardFadeAnimation, HelpSupportPopupCard);
            Storyboard.SetTargetProperty(cardFadeAnimation, "Opacity");

            Storyboard.SetTarget(scaleXAnimation, HelpSupportPopupScale);
            Storyboard.SetTargetProperty(scaleXAnimation, "ScaleX");

            Storyboard.SetTarget(scaleYAnimation, HelpSupportPopupScale);
            Storyboard.SetTargetProperty(scaleYAnimation, "ScaleY");

            storyboard.Children.Add(backdropAnimation);
            storyboard.Children.Add(cardFadeAnimation);
            storyboard.Children.Add(scaleXAnimation);
            storyboard.Children.Add(scaleYAnimation);
            storyboard.Completed += (_, _) => _isHelpSupportPopupAnimating = false;
            storyboard.Begin();

            RefreshNavigationLockState();
        }

        /// <summary>
        /// Same 180 ms fade and 200 ms wait as HideAccountPopupAsync, for the help popup.
        /// </summary>
        private async Task HideHelpSupportPopupAsync()
        {
            if (_isHelpSupportPopupAnimating || HelpSupportPopupOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            _isHelpSupportPopupAnimating = true;

            var backdropOut = new DoubleAnimation
            {
                From = HelpSupportPopupBackdrop.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var cardOut = new DoubleAnimation
            {
                From = HelpSupportPopupCard.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var scaleXOut = new DoubleAnimation
            {
                From = HelpSupportPopupScale.ScaleX,
                To = 0.96,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var scaleYOut = new DoubleAnimation
            {
                From = HelpSupportPopupScale.ScaleY,
                To = 0.96,
                Duration = TimeSpan.FromMilliseconds(180),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            var storyboard = new Storyboard();
            Storyboard.SetTarget(backdropOut, HelpSupportPopupBackdrop);
            Storyboard.SetTargetProperty(backdropOut, "Opacity");

            Storyboard.SetTarget(cardOut, HelpSupportPopupCard);
            Storyboard.SetTargetProperty(cardOut, "Opacity");

            Storyboard.SetTarget(scaleXOut, HelpSupportPopupScale);
            Storyboard.SetTargetProperty(scaleXOut, "ScaleX");

            Storyboard.SetTarget(scaleYOut, HelpSupportPopupScale);
            Storyboard.SetTargetProperty(scaleYOut, "ScaleY");

            storyboard.Children.Add(backdropOut);
            storyboard.Children.Add(cardOut);
            storyboard.Children.Add(scaleXOut);
            storyboard.Children.Add(scaleYOut);
            storyboard.Begin();

            await Task.Delay(200);
            HelpSupportPopupOverlay.Visibility = Visibility.Collapsed;
            _isHelpSupportPopupAnimating = false;
            RefreshNavigationLockState();
        }

        private void HelpSupportPopupCloseButton_Click(object sender, RoutedEventArgs e)
        {
            _ = HideHelpSupportPopupAsync();
        }

        /// <summary>
        /// Gets the SolidColorBrush for a navigation button based on selection state.
        /// </summary>
        public SolidColorBrush? GetButtonForeground(int buttonIndex, int currentIndex)
        {
            // If the resource under either key is not a SolidColorBrush, the cast gives null.
            if (buttonIndex == currentIndex)
            {
                return Application.Current.Resources["NavigationButtonSelectedBrush"] as SolidColorBrush;
            }
            else
            {
                return Application.Current.Resources["NavigationButtonUnselectedBrush"] as SolidColorBrush;
            }
        }

        /// <summary>
        /// Gets the column width for navigation based on visibility.
        /// </summary>
        public GridLength GetNavigationColumnWidth(bool isNavigationVisible)
        {
            // The navigation column is 220 pixels wide while the panel is visible and collapses to
            // zero width when it is hidden.
            return isNavigationVisible ? new GridLength(220) : new GridLength(0);
        }

        /// <summary>
        /// Gets the column width for separator based on visibility.
        /// </summary>
        public GridLength GetSeparatorColumnWidth(bool isNavigationVisible)
        {
            // The 2-pixel separator collapses together with the navigation column.
            return isNavigationVisible ? new GridLength(2) : new GridLength(0);
        }

        /// <summary>
        /// Gets the visibility for navigation based on visibility.
        /// </summary>
        public Visibility GetNavigationVisibility(bool isNavigationVisible)
        {
            return isNavigationVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void NavigationButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while a global modal is up; the panel is also made
            // non-hit-testable then.
            if (_isGlobalModalActive)
            {
                return;
            }

            // The button Tag may be an int or a numeric string: Tag "2" parses to 2 and goes to
            // NavigateToOption(2). A Tag of any other type, or a string that does not parse, is
            // ignored.
            if (sender is Button button && button.Tag != null)
            {
                int index;
                if (button.Tag is int intTag)
                {
                    index = intTag;
                }
                else if (button.Tag is string stringTag && int.TryParse(stringTag, out var parsed))
                {
                    index = parsed;
                }
                else
                {
                    return;
                }

                // Indices 5 and 6 open overlays instead of changing the view model's navigation
                // index.
                if (index == 5)
                {
                    ShowAccountPopup();
                    return;
                }

                if (index == 6)
                {
                    ToggleHelpSupportPopup();
                    return;
                }

                ViewModel.NavigateToOption(index);
            }
        }

        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of CurrentNavigationIndex re-lays out the views; other property
            // changes are ignored here.
            if (e.PropertyName == nameof(MainViewModel.CurrentNavigationIndex))
            {
                UpdateViewVisibility();
            }
        }

        /// <summary>
        /// Makes exactly one content area visible for the navigation index: 0 Syllabus, 1
        /// Flashcards, 2 Tests, 3 User Progress, anything else the placeholder. Every branch except
        /// Syllabus resets the syllabus drill-down, so returning to Syllabus starts at the track
        /// grid. Every branch except Tests sends the tests view back to its selection screen.
        /// </summary>
        private void UpdateViewVisibility()
        {
            switch (ViewModel.CurrentNavigationIndex)
            {
                case 0: // Syllabus
                    // Syllabus state is not reset here, so its current level is shown; switching
                    // to another tab is what resets it.
                    UpdateSyllabusLayerVisibility();
                    FlashcardSelectionView.Visibility = Visibility.Collapsed;
                    FlashcardViewHost.Visibility = Visibility.Collapsed;
                    TestsView.Visibility = Visibility.Collapsed;
                    TestsView.ResetToSelection();
                    UserProgressView.Visibility = Visibility.Collapsed;
                    PlaceholderContent.Visibility = Visibility.Collapsed;
                    break;
                    
                case 1: // Flashcards
                    ResetSyllabusNavigationState();
                    SyllabusView.Visibility = Visibility.Collapsed;
                    LessonSelectionView.Visibility = Visibility.Collapsed;
                    LessonView.Visibility = Visibility.Collapsed;
                    // An open deck is shown again on return; with no deck open the selection view
                    // is shown.
                    FlashcardSelectionView.Visibility = currentFlashcardViewModel == null ? Visibility.Visible : Visibility.Collapsed;
                    FlashcardViewHost.Visibility = currentFlashcardViewModel == null ? Visibility.Collapsed : Visibility.Visible;
                    TestsView.Visibility = Visibility.Collapsed;
                    TestsView.ResetToSelection();
                    UserProgressView.Visibility = Visibility.Collapsed;
                    PlaceholderContent.Visibility = Visibility.Collapsed;
                    break;
                    
                case 2: // Tests
                    ResetSyllabusNavigationState();
                    SyllabusView.Visibility = Visibility.Collapsed;
                    LessonSelectionView.Visibility = Visibility.Collapsed;
                    LessonView.Visibility = Visibility.Collapsed;
                    FlashcardSelectionView.Visibility = Visibility.Collapsed;
                    FlashcardViewHost.Visibility = Visibility.Collapsed;
                    TestsView.Visibility = Visibility.Visible;
                    UserProgressView.Visibility = Visibility.Collapsed;
                    PlaceholderContent.Visibility = Visibility.Collapsed;
                    break;
                    
                case 3: // User Progress
                    ResetSyllabusNavigationState();
                    SyllabusView.Visibility = Visibility.Collapsed;
                    LessonSelectionView.Visibility = Visibility.Collapsed;
                    LessonView.Visibility = Visibility.Collapsed;
                    FlashcardSelectionView.Visibility = Visibility.Collapsed;
                    FlashcardViewHost.Visibility = Visibility.Collapsed;
                    TestsView.Visibility = Visibility.Collapsed;
                    TestsView.ResetToSelection();
                    UserProgressView.Visibility = Visibility.Visible;
                    // Progress is reloaded each time this tab is selected.
                    UserProgressView.RefreshAsync();
                    PlaceholderContent.Visibility = Visibility.Collapsed;
                    break;
                    
                default:
                    // Placeholder content for unimplemented sections
                    ResetSyllabusNavigationState();
                    SyllabusView.Visibility = Visibility.Collapsed;
                    LessonSelectionView.Visibility = Visibility.Collapsed;
                    LessonView.Visibility = Visibility.Collapsed;
                    FlashcardSelectionView.Visibility = Visibility.Collapsed;
                    FlashcardViewHost.Visibility = Visibility.Collapsed;
                    TestsView.Visibility = Visibility.Collapsed;
                    TestsView.ResetToSelection();
                    UserProgressView.Visibility = Visibility.Collapsed;
                    PlaceholderContent.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Opens a completed test's review inside TestsView from the progress page. The progress
        /// page's navigation state is saved first and the navigation bar is hidden.
        /// NavigateBackToUserProgressPreservingState is passed as the return callback. A null
        /// testData does nothing. If any step throws, the progress page and navigation bar are put
        /// back.
        /// </summary>
        public void NavigateToTestReviewFromUserProgress(AFOQTTBASPrep.Models.CompletedTestData testData, string reviewTitle = "")
        {
            if (testData == null)
            {
                return;
            }

            try
            {
                UserProgressView.ViewModel.SaveNavigationStateForTestReview();
                UserProgressView.Visibility = Visibility.Collapsed;
                TestsView.Visibility = Visibility.Visible;
                TestsView.ResetToSelection();
                ViewModel.HideNavigationBar();

                TestsView.NavigateToTestReviewFromUserProgress(testData, reviewTitle, NavigateBackToUserProgressPreservingState);
            }
            catch (Exception)
            {
                TestsView.Visibility = Visibility.Collapsed;
                UserProgressView.Visibility = Visibility.Visible;
                ViewModel.ShowNavigationBar();
                // Failed to display completed test review
            }
        }

        /// <summary>
        /// Returns to the progress page without calling RefreshAsync, unlike choosing the tab from
        /// navigation. The tests view is reset to its selection screen on the way out.
        /// </summary>
        private void NavigateBackToUserProgressPreservingState()
        {
            try
            {
                TestsView.Visibility = Visibility.Collapsed;
                TestsView.ResetToSelection();

                UserProgressView.Visibility = Visibility.Visible;
                ViewModel.ShowNavigationBar();
            }
            catch (Exception)
            {
                // Failed to navigate back to user progress
            }
        }

        /// <summary>
        /// Puts the drill-down back to the track grid with no track or lesson, and removes review
        /// overlays.
        /// </summary>
        private void ResetSyllabusNavigationState()
        {
            currentSyllabusLevel = SyllabusNavigationLevel.TrackGrid;
            currentSyllabusTrack = null;
            currentSyllabusLesson = null;
            HideAllReviewAuxiliaryViews();
        }

        /// <summary>
        /// Outside the Syllabus tab every syllabus layer is collapsed. Inside it, only the layer
        /// matching currentSyllabusLevel is visible. The review view takes part only once it has
        /// been created.
        /// </summary>
        private void UpdateSyllabusLayerVisibility()
        {
            if (ViewModel.CurrentNavigationIndex != 0)
            {
                SyllabusView.Visibility = Visibility.Collapsed;
                LessonSelectionView.Visibility = Visibility.Collapsed;
                LessonView.Visibility = Visibility.Collapsed;
                if (lessonReviewView != null)
                {
                    lessonReviewView.Visibility = Visibility.Collapsed;
                }
                return;
            }

            SyllabusView.Visibility = currentSyllabusLevel == SyllabusNavigationLevel.TrackGrid
                ? Visibility.Visible
                : Visibility.Collapsed;
            LessonSelectionView.Visibility = currentSyllabusLevel == SyllabusNavigationLevel.LessonList
                ? Visibility.Visible
                : Visibility.Collapsed;
            LessonView.Visibility = currentSyllabusLevel == SyllabusNavigationLevel.LessonContent
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (lessonReviewView != null)
            {
                lessonReviewView.Visibility = currentSyllabusLevel == SyllabusNavigationLevel.LessonReview
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Navigates to the flashcard selection view and shows the FlashcardView for the specified subject.
        /// </summary>
        public void NavigateToFlashcardView(int subjectIndex)
        {
            // A locked flashcard set is routed to the entitlement flow before any view or view
            // model is created.
            if (EntitlementService.Instance.IsFlashcardLocked())
            {
                EntitlementService.Instance.RouteLockedContentAttempt();
                return;
            }
            EnsureFlashcardViewCreated();

            // A new view model is built for each opened subject, with
            // NavigateBackToFlashcardSelection as its back callback.
            currentFlashcardViewModel = new FlashcardViewModel(
                DatabaseService.Instance,
                subjectIndex,
                NavigateBackToFlashcardSelection,
                true);

            // The null-forgiving operator holds because EnsureFlashcardViewCreated ran just above.
            flashcardView!.SetViewModel(currentFlashcardViewModel);

            FlashcardSelectionView.Visibility = Visibility.Collapsed;
            FlashcardViewHost.Visibility = Visibility.Visible;
            ViewModel.HideNavigationBar();
        }

        /// <summary>
        /// Navigate from track grid to lesson list.
        /// </summary>
        public void NavigateToLessonList(SyllabusTrack track)
        {
            // Entering a track clears any remembered lesson. The navigation bar is hidden from
            // here on; it comes back only in NavigateBackToSyllabusGrid.
            currentSyllabusTrack = track;
            currentSyllabusLesson = null;
            currentSyllabusLevel = SyllabusNavigationLevel.LessonList;

            LessonSelectionView.SetTrack(track);
            ViewModel.HideNavigationBar();
            UpdateSyllabusLayerVisibility();
        }

        public void NavigateToLessonSelection(SyllabusTrack track)
        {
            // Same as NavigateToLessonList; both names lead to the same path.
            NavigateToLessonList(track);
        }

        /// <summary>
        /// Navigate from lesson list to lesson content.
        /// </summary>
        public void NavigateToLessonContent(SyllabusTrack track, SyllabusLesson lesson)
        {
            // The lesson is found by a case-insensitive LessonId match within the track. Its
            // position is what the entitlement check receives.
            var lessonIndex = track.Lessons.FindIndex(item =>
                string.Equals(item.LessonId, lesson.LessonId, StringComparison.OrdinalIgnoreCase));

            // A lesson that is not in the track leaves the user on the lesson list.
            if (lessonIndex < 0)
            {
                NavigateToLessonList(track);
                return;
            }

            // Either the lesson's own lock flag or the entitlement check blocks entry, and the
            // blocked attempt is handed to the entitlement flow. In that case no navigation state
            // changes.
            if (lesson.IsLocked || EntitlementService.Instance.IsLessonLocked(track.TrackId, lesson.LessonId, lessonIndex))
            {
                EntitlementService.Instance.RouteLockedContentAttempt();
                return;
            }

            currentSyllabusTrack = track;
            currentSyllabusLesson = lesson;
            currentSyllabusLevel = SyllabusNavigationLevel.LessonContent;
            // The level is already LessonContent at this point, so this call also collapses the
            // review view while removing review overlays.
            HideAllReviewAuxiliaryViews();

            LessonView.SetLesson(track, lesson);
            UpdateSyllabusLayerVisibility();
        }

        /// <summary>
        /// Navigate from lesson content to lesson review.
        /// </summary>
        public void NavigateToLessonReview(SyllabusTrack track, SyllabusLesson lesson)
        {
            try
            {
                // The level is set to LessonReview before HideAllReviewAuxiliaryViews runs, so
                // that call removes old overlays but leaves the review view itself visible.
                currentSyllabusTrack = track;
                currentSyllabusLesson = lesson;
                currentSyllabusLevel = SyllabusNavigationLevel.LessonReview;

                EnsureLessonReviewViewCreated();
                HideAllReviewAuxiliaryViews();

                lessonReviewView!.LoadLessonReview(
                    track.TrackId,
                    lesson.LessonId,
                    lesson.Title,
                    lesson.ReviewQuestions,
                    NavigateBackToLessonContent);

                UpdateSyllabusLayerVisibility();
            }
            catch (Exception)
            {
                // On failure the drill-down drops back to the lesson content layer and the review
                // view is collapsed.
                currentSyllabusLevel = SyllabusNavigationLevel.LessonContent;
                HideAllReviewAuxiliaryViews();
                UpdateSyllabusLayerVisibility();
            }
        }

        public void NavigateBackToLessonListFromReview()
        {
            // Refresh syllabus progress display before navigating back
            SyllabusView.SyllabusViewModel.RefreshProgressAsync();
            NavigateBackToLessonList();
        }

        /// <summary>
        /// Navigate back to lesson content.
        /// </summary>
        public void NavigateBackToLessonContent()
        {
            // Without a remembered track and lesson there is nothing to reload, so the method
            // falls back to the lesson list, or further to the grid.
            if (currentSyllabusTrack == null || currentSyllabusLesson == null)
            {
                NavigateBackToLessonList();
                return;
            }

            currentSyllabusLevel = SyllabusNavigationLevel.LessonContent;
            HideAllReviewAuxiliaryViews();
            LessonView.SetLesson(currentSyllabusTrack, currentSyllabusLesson);
            UpdateSyllabusLayerVisibility();

            // Refresh syllabus progress display to show updated lesson completion status
            SyllabusView.SyllabusViewModel.RefreshProgressAsync();
        }

        /// <summary>
        /// Navigate back to lesson list.
        /// </summary>
        public void NavigateBackToLessonList()
        {
            // Without a remembered track this falls back to the grid, which also restores the
            // navigation bar.
            if (currentSyllabusTrack == null)
            {
                NavigateBackToSyllabusGrid();
                return;
            }

            currentSyllabusLevel = SyllabusNavigationLevel.LessonList;
            currentSyllabusLesson = null;
            HideAllReviewAuxiliaryViews();

            LessonSelectionView.SetTrack(currentSyllabusTrack);
            UpdateSyllabusLayerVisibility();
        }

        /// <summary>
        /// Navigate back to track grid and restore main navigation visibility.
        /// </summary>
        public void NavigateBackToSyllabusGrid()
        {
            // The grid is the only syllabus level that shows the navigation bar again.
            ResetSyllabusNavigationState();
            ViewModel.ShowNavigationBar();
            UpdateSyllabusLayerVisibility();

            // Refresh syllabus progress display to show updated overall progress
            SyllabusView.SyllabusViewModel.RefreshProgressAsync();
        }

        /// <summary>
        /// Navigates back from flashcard view to flashcard selection.
        /// </summary>
        public void NavigateBackToFlashcardSelection()
        {
            // Clearing the view model makes the Flashcards tab show the selection view the next
            // time UpdateViewVisibility runs.
            currentFlashcardViewModel = null;
            ViewModel.ShowNavigationBar();
            FlashcardViewHost.Visibility = Visibility.Collapsed;
            FlashcardSelectionView.Visibility = Visibility.Visible;
        }

        #region Deferred View Creation

        /// <summary>
        /// The flashcard view is created on first use and placed in FlashcardViewHost. Later calls
        /// reuse it.
        /// </summary>
        private void EnsureFlashcardViewCreated()
        {
            if (flashcardView is not null)
            {
                return;
            }

            flashcardView = new FlashcardView();
            FlashcardViewHost.Content = flashcardView;
        }

        /// <summary>
        /// Created collapsed and added to MainContentGrid once. It stays there, and later layouts
        /// only toggle its visibility.
        /// </summary>
        private void EnsureLessonReviewViewCreated()
        {
            if (lessonReviewView is not null)
            {
                return;
            }

            lessonReviewView = new LessonReviewView
            {
                Visibility = Visibility.Collapsed
            };

            MainContentGrid.Children.Add(lessonReviewView);
        }

        /// <summary>
        /// Removes review overlays. The review view cleans up its own overlays first. Any
        /// explanation or finished views still in MainContentGrid are then removed; ToList takes a
        /// copy first, so removing children does not change the collection being looped over. The
        /// review view itself is collapsed unless the current level is LessonReview.
        /// </summary>
        private void HideAllReviewAuxiliaryViews()
        {
            lessonReviewView?.CleanupOverlayViews();

            foreach (var explanationView in MainContentGrid.Children
                         .OfType<LessonReviewExplanationView>()
                         .ToList())
            {
                MainContentGrid.Children.Remove(explanationView);
            }

            foreach (var finishedView in MainContentGrid.Children
                         .OfType<LessonReviewFinishedView>()
                         .ToList())
            {
                MainContentGrid.Children.Remove(finishedView);
            }

            if (lessonReviewView != null && currentSyllabusLevel != SyllabusNavigationLevel.LessonReview)
            {
                lessonReviewView.Visibility = Visibility.Collapsed;
            }
        }

        #endregion

        /// <summary>
        /// Levels of the syllabus drill-down, from the track grid down to a lesson's review.
        /// </summary>
        private enum SyllabusNavigationLevel
        {
            TrackGrid,
            LessonList,
            LessonContent,
            LessonReview
        }

        /// <summary>
        /// Customizes the title bar colors to match the app theme.
        /// </summary>
        private void CustomizeTitleBar()
        {
            // Sets fixed grey title bar and caption-button colours for the active, hover, pressed
            // and inactive states. Nothing is changed when the window or its title bar is
            // unavailable.
            var appWindow = this.AppWindow;

            if (appWindow?.TitleBar != null)
            {
                // Title bar background - light gray
                appWindow.TitleBar.BackgroundColor = Windows.UI.Color.FromArgb(255, 200, 200, 200);
                
                // Title bar text color - dark gray
                appWindow.TitleBar.ForegroundColor = Windows.UI.Color.FromArgb(255, 50, 50, 50);
                
                // Button backgrounds (min, max, close buttons) - matching light gray
                appWindow.TitleBar.ButtonBackgroundColor = Windows.UI.Color.FromArgb(255, 200, 200, 200);
                
                // Button foreground - dark gray
                appWindow.TitleBar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 80, 80, 80);
                
                // Button hover background - slightly darker gray
                appWindow.TitleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 180, 180, 180);
                
                // Button hover foreground
                appWindow.TitleBar.ButtonHoverForegroundColor = Windows.UI.Color.FromArgb(255, 40, 40, 40);
                
                // Button pressed background
                appWindow.TitleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(255, 160, 160, 160);
                
                // Button pressed foreground
                appWindow.TitleBar.ButtonPressedForegroundColor = Windows.UI.Color.FromArgb(255, 30, 30, 30);
                
                // Inactive window colors (when window loses focus)
                appWindow.TitleBar.InactiveBackgroundColor = Windows.UI.Color.FromArgb(255, 220, 220, 220);
                appWindow.TitleBar.InactiveForegroundColor = Windows.UI.Color.FromArgb(255, 140, 140, 140);
                
                // Inactive button colors
                appWindow.TitleBar.ButtonInactiveBackgroundColor = Windows.UI.Color.FromArgb(255, 220, 220, 220);
                appWindow.TitleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255, 120, 120, 120);
            }
        }

    }
}
