/*
 * Runs the menu for the RCS test: it loads saved choices, lets the user change training mode, time
 * limit, input method and practice/full session mode, saves each change, and after a five-second
 * countdown raises StartRequested with the chosen RCSGameSettings. The constructor builds five
 * DispatcherTimers, reads settings, hooks controller-change events, starts a 500 ms poll and
 * animates numbered rings drifting down a background canvas. The Loaded handler then builds the
 * rows of LSK buttons and loads the packaged images. Mapping, help and report pages open in the
 * host-supplied overlay grid, and the grid's visibility keeps more than one from opening at a
 * time. The host must call Stop to halt the timers and release the controller manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RCSInputMethod = AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models.RCSControllerType;
using Windows.System;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class RCSMenuView : UserControl
    {
        /// <summary>
        /// Holds one entry per controller that controllerIntegration reports as connected. Only the
        /// first entry's ProfileType is used. It sets both the profile name and controllerType
        /// while a controller is present.
        /// </summary>
        private sealed class DetectedControllerInfo
        {
            public string DisplayName { get; init; } = string.Empty;
            public RCSControllerType ProfileType { get; init; }
        }
        public event EventHandler? NavigateBackRequested;
        /// <summary>
        /// Raised once, when the countdown reaches zero. The settings it carries come from this
        /// view's fields at that moment.
        /// </summary>
        public event EventHandler<RCSGameSettings>? StartRequested;

        /// <summary>
        /// The fixed design size that the hard-coded margins and the background-target bounds
        /// assume. FIXED_HEIGHT also feeds the target speed divisor in CreateMainTGT.
        /// </summary>
        private const double FIXED_WIDTH = 1600;
        private const double FIXED_HEIGHT = 1000;

        /// <summary>
        /// A button strip of n buttons spans n * BASE_BUTTON_SIZE + (n - 1) * BUTTON_SPACING
        /// pixels. SetupBorderButtonsAsync sizes the counts with this rule.
        /// </summary>
        private const double BASE_BUTTON_SIZE = 55;
        private const double BORDER_OFFSET_DISTANCE = 10.0;
        private const double BUTTON_SPACING = 65;
        private const double CENTER_ICON_SIZE = 450;
        private const double TOP_BORDER_HEIGHT = 50;
        private const double LEFT_BORDER_WIDTH = 47;
        private const double RIGHT_BORDER_WIDTH = 47;

        /// <summary>
        /// All five timers are created in InitializeTimers from the constructor. The null-forgiving
        /// uses elsewhere rely on that running first.
        /// </summary>
        private DispatcherTimer? countdownTimer;
        private DispatcherTimer? fadeTimer;
        private DispatcherTimer? controllerCheckTimer;
        private DispatcherTimer? backgroundAnimationTimer;
        private DispatcherTimer? backgroundTargetCreationTimer;

        /// <summary>
        /// While true, nearly every click handler returns early. The back button is the exception:
        /// it cancels the countdown.
        /// </summary>
        private bool isCountdownRunning;
        private int countdownValue = 5;

        /// <summary>
        /// Starts at 300 seconds but is replaced by the stored value in LoadSettings. The +/-
        /// handlers move it in 30-second steps clamped to 90..600.
        /// </summary>
        private int durationSeconds = 300;
        private const int MinDuration = 90;
        private const int MaxDuration = 600;

        private RCTrainingMode trainingMode = RCTrainingMode.ATT;

        /// <summary>When true, the full TBAS mode chain is run. Controls disabled.</summary>
        private bool isFixedFull = false;

        /// <summary>
        /// Opacity given to the timer and training-mode controls when full session mode locks them.
        /// </summary>
        private const double LockedControlOpacity = 0.4;
        /// <summary>
        /// Left margin of the timer text panel. Full mode uses a smaller margin because its label
        /// text differs from the mm:ss practice label.
        /// </summary>
        private const double PracticeTimerTextMarginLeft = 125;
        private const double FullTimerTextMarginLeft = 105;

        /// <summary>
        /// The value sent in RCSGameSettings. It follows the first detected controller while one is
        /// connected, and otherwise follows useKeyboard.
        /// </summary>
        private RCSControllerType controllerType = RCSControllerType.Keyboard;
        /// <summary>
        /// The keyboard/mouse toggle itself. It is also what gets persisted, so a detected
        /// controller type is never written to user settings.
        /// </summary>
        private bool useKeyboard = true;

        /// <summary>
        /// Direction of the Start button's opacity pulse: true while brightening, false while
        /// dimming.
        /// </summary>
        private bool fadeIn = true;

        private string activeControllerProfileName = "Keyboard/Mouse";
        private bool isControllerConnected = false;
        /// <summary>
        /// Makes RegisterControllerEvents and UnregisterControllerEvents idempotent, so the manager
        /// never holds the handler twice.
        /// </summary>
        private bool controllerEventsRegistered = false;

        private readonly List<DetectedControllerInfo> detectedControllers = new();

        private readonly RCSSoundPlayer soundPlayer = new();
        private readonly RCSControllerIntegration controllerIntegration = new();

        /// <summary>
        /// Rings currently drifting on BackgroundTargetsCanvas. Each entry pairs a UI element with
        /// its own position and velocity.
        /// </summary>
        private readonly List<AnimatedTarget> backgroundTargets = new();
        private readonly Random random = new();
        /// <summary>
        /// Label for the next ring. It counts 1..50 and wraps back to 1.
        /// </summary>
        private int backgroundTGTNumber = 1;
        /// <summary>
        /// Seconds between new background rings. The constructor assigns it to the creation timer.
        /// </summary>
        private const double BackgroundTargetCreationInterval = 10.0;
        private double timeBetweenTGTs = 13.5;

        private readonly List<Button> topLSKButtonsList = new();
        private readonly List<Button> leftLSKButtonsList = new();
        private readonly List<Button> rightLSKButtonsList = new();

        /// <summary>
        /// Supplied by the host and shared by the mapping, help and report pages. Its Visibility
        /// doubles as the "an overlay is open" flag checked by each Show method.
        /// </summary>
        private readonly Grid overlayContainer;

        private RCSMappingView? mappingView;
        /// <summary>
        /// Guards ShowControllerProfileRequiredDialog so a second click cannot open another
        /// ContentDialog while one is showing.
        /// </summary>
        private bool hudDialogOpen;
        private RCSHelpView? helpView;
        private RCSReportView? reportView;

        /// <summary>
        /// Order matters here. Timers must exist before controllerCheckTimer and the animation
        /// timers are started. Settings are loaded before any image is chosen, because the image
        /// choice depends on useKeyboard and trainingMode.
        /// </summary>
        public RCSMenuView(Grid overlayContainer)
        {
            InitializeComponent();
            this.overlayContainer = overlayContainer;

            // Button templates, image loading and the final layout pass run on Loaded. The button
            // template and the XAML resources are needed there.
            Loaded += OnLoaded;

            InitializeTimers();
            LoadSettings();
            RegisterControllerEvents();
            RefreshConnectedControllers();
            // Polls every 500 ms in addition to the ControllersChanged event. Both paths call
            // RefreshConnectedControllers.
            controllerCheckTimer!.Start();
            UpdateInputMethodImage();

            StartFadeAnimation();
            SetupFixedLayout();

            // Spawn initial targets
            RCSControllerManager.Instance.Activate(DispatcherQueue);
            backgroundAnimationTimer!.Start();
            // One ring is created immediately, so the canvas is not empty during the first
            // 10-second creation interval.
            CreateRandomTGT();
            backgroundTargetCreationTimer!.Interval = TimeSpan.FromSeconds(BackgroundTargetCreationInterval);
            backgroundTargetCreationTimer.Start();
        }

        /// <summary>
        /// async void because it is an event handler, so exceptions from the awaited loads are not
        /// observed by any caller. The button strips are built before the static images load.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await SetupBorderButtonsAsync();
            await LoadStaticImagesAsync();

            // Re-apply fixed geometry once image sources / container layout are active
            SetupFixedLayout();
        }

        // Cleanup
        public void Stop()
        {
            // Stops all five timers, unhooks the controller event and deactivates the shared
            // controller manager. Nothing in this class calls it, so the host is responsible for
            // doing so.
            fadeTimer?.Stop();
            countdownTimer?.Stop();
            controllerCheckTimer?.Stop();
            backgroundAnimationTimer?.Stop();
            backgroundTargetCreationTimer?.Stop();
            UnregisterControllerEvents();
            RCSControllerManager.Instance.Deactivate();
        }

        /// <summary>
        /// Intervals: countdown 1 s, fade pulse 50 ms, controller poll 500 ms, background animation
        /// 30 ms (about 33 ticks per second). The target creation interval is assigned in the
        /// constructor instead.
        /// </summary>
        private void InitializeTimers()
        {
            countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            countdownTimer.Tick += OnCountdownTick;

            fadeTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            fadeTimer.Tick += OnFadeTick;

            controllerCheckTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            controllerCheckTimer.Tick += OnControllerCheckTick;

            backgroundAnimationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(30)
            };
            backgroundAnimationTimer.Tick += OnBackgroundAnimationTick;

            backgroundTargetCreationTimer = new DispatcherTimer();
            backgroundTargetCreationTimer.Tick += OnBackgroundTargetCreationTick;
        }

        /// <summary>
        /// Clears the strips and lists first, so a repeated Loaded event rebuilds the buttons
        /// rather than appending a second set. All buttons share the one image loaded below.
        /// </summary>
        private async Task SetupBorderButtonsAsync()
        {
            TopLSKButtons.Items.Clear();
            LeftLSKButtons.Items.Clear();
            RightLSKButtons.Items.Clear();
            topLSKButtonsList.Clear();
            leftLSKButtonsList.Clear();
            rightLSKButtonsList.Clear();

            var lskImageSource = await SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/MFD/MFDLSKButton.png");

            double baseSize = BASE_BUTTON_SIZE;
            double spacing = BUTTON_SPACING;

            // Space available for the top strip in design pixels. With unitStep 120, (1486 + 65) /
            // 120 = 12.9, which truncates to 12 buttons spanning 12 * 55 + 11 * 65 = 1375 px.
            double topAvailableWidth = 1486;

            double unitStep = baseSize + spacing;
            // Adding one spacing to the available width accounts for the last button having no
            // trailing gap. Math.Max keeps at least one button even if the width were too small.
            int topButtonCount = Math.Max(1, (int)((topAvailableWidth + spacing) / unitStep));
            for (int i = 0; i < topButtonCount; i++)
            {
                // Only the last button drops its gap, so the strip ends flush. Top buttons space
                // horizontally through the right margin.
                double bottomMargin = (i < topButtonCount - 1) ? spacing : 0;
                var button = new Button
                {
                    Style = (Microsoft.UI.Xaml.Style)this.Resources["MFDLSKButtonStyle"],
                    Width = baseSize,
                    Height = baseSize,
                    Margin = new Thickness(0, 0, bottomMargin, 0),
                    RenderTransform = new RotateTransform { Angle = -90, CenterX = baseSize / 2, CenterY = baseSize / 2 }
                };
                SetButtonImageSource(button, lskImageSource);
                topLSKButtonsList.Add(button);
                TopLSKButtons.Items.Add(button);
            }

            // (930 + 65) / 120 = 8.29, which gives 8 buttons per side spanning 8 * 55 + 7 * 65 =
            // 895 px. The left and right strips share this count.
            double sideAvailableHeight = 930;
            int sideButtonCount = Math.Max(1, (int)((sideAvailableHeight + spacing) / unitStep));

            for (int i = 0; i < sideButtonCount; i++)
            {
                double bottomMargin = (i < sideButtonCount - 1) ? spacing : 0;
                var button = new Button
                {
                    Style = (Microsoft.UI.Xaml.Style)this.Resources["MFDLSKButtonStyle"],
                    Width = baseSize,
                    Height = baseSize,
                    Margin = new Thickness(0, 0, 0, bottomMargin),
                    RenderTransform = new RotateTransform { Angle = 180, CenterX = baseSize / 2, CenterY = baseSize / 2 }
                };
                SetButtonImageSource(button, lskImageSource);
                leftLSKButtonsList.Add(button);
                LeftLSKButtons.Items.Add(button);
            }

            for (int i = 0; i < sideButtonCount; i++)
            {
                double bottomMargin = (i < sideButtonCount - 1) ? spacing : 0;
                var button = new Button
                {
                    Style = (Microsoft.UI.Xaml.Style)this.Resources["MFDLSKButtonStyle"],
                    Width = baseSize,
                    Height = baseSize,
                    Margin = new Thickness(0, 0, 0, bottomMargin)
                };
                SetButtonImageSource(button, lskImageSource);
                rightLSKButtonsList.Add(button);
                RightLSKButtons.Items.Add(button);
            }
        }

        /// <summary>
        /// Does nothing when the image failed to load (null source). The button then keeps whatever
        /// its template shows.
        /// </summary>
        private static void SetButtonImageSource(Button button, ImageSource? imageSource)
        {
            if (button == null || imageSource == null)
                return;

            // Forces the style's template to be applied now, so the Image inside it exists before
            // the search. That is needed because the button is not yet in the visual tree.
            button.ApplyTemplate();
            var iconImage = FindVisualChild<Image>(button);
            if (iconImage != null)
                iconImage.Source = imageSource;
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T. It checks each child
        /// before descending into it, and returns null when nothing matches or the parent is null.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null)
                return null;

            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, index);
                if (child is T match)
                    return match;

                T? descendant = FindVisualChild<T>(child);
                if (descendant != null)
                    return descendant;
            }

            return null;
        }

        /// <summary>
        /// Applies hard-coded margins for the 1600x1000 design. It is called from the constructor
        /// and again after Loaded. The assignments are plain overwrites, so running it twice gives
        /// the same result.
        /// </summary>
        private void SetupFixedLayout()
        {
            TopBorder.Height = TOP_BORDER_HEIGHT;
            TopBorder.Margin = new Thickness(46, 0, 46, 0);

            LeftBorder.Width = LEFT_BORDER_WIDTH;
            LeftBorderInner.Margin = new Thickness(0, 47, 0, 0);

            RightBorder.Width = RIGHT_BORDER_WIDTH;
            RightBorderInner.Margin = new Thickness(0, 47, 0, 0);

            double topButtonsMarginTop = -15;
            TopLSKButtons.Margin = new Thickness(57, topButtonsMarginTop, 0, 0);

            double sideButtonsMarginLeft = -18;
            double sideButtonsMarginTop = 60;

            LeftLSKButtons.Margin = new Thickness(sideButtonsMarginLeft, sideButtonsMarginTop, 0, 0);
            RightLSKButtons.Margin = new Thickness(1563, sideButtonsMarginTop, 0, 0);

            // RCLogo is a XAML-named element, so this null check only matters if the method runs
            // before the element exists.
            if (RCLogo != null)
            {
                RCLogo.Width = CENTER_ICON_SIZE;
                RCLogo.Height = CENTER_ICON_SIZE;
            }
        }

        /// <summary>
        /// Reads the stored RCS choices into fields and then refreshes the visuals that depend on
        /// them. It only saves back when the session-mode bridge reports it changed something.
        /// </summary>
        private void LoadSettings()
        {
            var settings = RCSSettings.Instance;

            durationSeconds = settings.DurationSeconds;
            trainingMode = settings.TrainingMode;
            controllerType = settings.ControllerType;
            // Computed before controllerType is coerced below. A stored value other than Mouse,
            // for example a gamepad type, yields useKeyboard true and controllerType Keyboard.
            useKeyboard = controllerType != RCSInputMethod.Mouse;

            if (controllerType != RCSInputMethod.Keyboard && controllerType != RCSInputMethod.Mouse)
                controllerType = RCSInputMethod.Keyboard;

            var userSettings = UserSettingsService.Instance;
            bool didMigrateBridge = userSettings.ApplyRcsSessionModeBridge();

            // The session string is compared against "full", and any other value means practice. A
            // composite full-TBAS run forces full mode regardless of what is stored.
            isFixedFull = userSettings.RCSSessionMode == "full";
            if (FullTbasRunContext.UsesCompositeRcsProfile)
                isFixedFull = true;

            UpdateTrainingModeImage();
            ApplySessionModeVisuals();

            if (didMigrateBridge)
                _ = userSettings.SaveAsync();
        }

        /// <summary>
        /// Writes the current menu choices to UserSettingsService and returns the save task. When a
        /// full TBAS run suppresses persistence, it returns a completed task and writes nothing.
        /// </summary>
        private Task PersistMenuSettingsAsync()
        {
            if (FullTbasRunContext.SuppressMenuPersistence)
                return Task.CompletedTask;

            var u = UserSettingsService.Instance;
            u.RCSDurationSeconds = durationSeconds;
            u.RCSTrainingMode = trainingMode.ToString();
            // Persisted from useKeyboard, not controllerType, so only Keyboard or Mouse is ever
            // stored here.
            u.RCSControllerType = (useKeyboard ? RCSInputMethod.Keyboard : RCSInputMethod.Mouse).ToString();
            // Uses the same "full"/"practice" strings that LoadSettings compares against.
            u.RCSSessionMode = isFixedFull ? "full" : "practice";
            return u.SaveAsync();
        }

        private void UpdateTrainingModeImage()
        {
            // Discards the task so synchronous callers such as click handlers can trigger the
            // image swap without awaiting it.
            _ = UpdateTrainingModeImageAsync();
        }

        private async Task UpdateTrainingModeImageAsync()
        {
            if (TrainingModeImage == null)
                return;

            await SetPackagedImageAsync(TrainingModeImage, GetTrainingModeImageAsset());
        }

        /// <summary>
        /// Skipped in full mode, because ApplySessionModeVisuals sets a fixed label there. For
        /// example, 300 seconds shows 05:00 and 90 seconds shows 01:30.
        /// </summary>
        private void UpdateTimerLabel()
        {
            if (TimerLabel == null)
                return;

            if (isFixedFull)
                return;

            int minutes = durationSeconds / 60;
            int seconds = durationSeconds % 60;
            TimerLabel.Text = $"{minutes:00}:{seconds:00}";
        }

        private void ApplyModeRowLock(bool modeToggleLocked)
        {
            TbasMenuModeRowLock.Apply(
                Resources,
                SessionModeButton,
                modeToggleLocked,
                new UIElement[] { SessionModeImage, SessionModeTextImage, SessionModeRowPanel });
        }

        /// <summary>
        /// In full mode this disables and dims the timer and training-mode controls and shows the
        /// full-chain timer label and caption. In practice mode it restores everything and
        /// reformats the mm:ss label.
        /// </summary>
        private void ApplySessionModeVisuals()
        {
            bool fixedModes = isFixedFull;
            double lockOpacity = fixedModes ? LockedControlOpacity : 1.0;

            if (IncreaseTimerButton != null)
            {
                IncreaseTimerButton.IsEnabled = !fixedModes;
                IncreaseTimerButton.Opacity = lockOpacity;
            }

            if (DecreaseTimerButton != null)
            {
                DecreaseTimerButton.IsEnabled = !fixedModes;
                DecreaseTimerButton.Opacity = lockOpacity;
            }

            if (TrainingModeButton != null)
            {
                TrainingModeButton.IsEnabled = !fixedModes;
                TrainingModeButton.Opacity = lockOpacity;
            }

            if (TrainingModeTextImage != null)
                TrainingModeTextImage.Opacity = lockOpacity;

            if (TimerTextPanel != null)
            {
                double marginLeft = fixedModes ? FullTimerTextMarginLeft : PracticeTimerTextMarginLeft;
                TimerTextPanel.Margin = new Thickness(marginLeft, 0, 0, 0);
            }

            if (fixedModes)
            {
                // Tells the label formatters whether the menu is running inside the composite
                // full-TBAS scene rather than the standalone full section.
                bool sceneFullOnly = FullTbasRunContext.UsesCompositeRcsProfile;
                if (TimerLabel != null)
                    TimerLabel.Text = TbasFullModeQaOverrides.FormatRcsFullTotalTimerLabel(sceneFullOnly);
                if (TimeLimitCaption != null)
                {
                    TimeLimitCaption.Text = TbasFullModeQaOverrides.FormatRcsFullChainCaption(sceneFullOnly);
                    TimeLimitCaption.FontSize = 16;
                }
            }
            else
            {
                if (TimeLimitCaption != null)
                {
                    TimeLimitCaption.Text = "Time Limit";
                    TimeLimitCaption.FontSize = 18;
                }

                UpdateTimerLabel();
            }

            _ = UpdateSessionModeImageAsync();
            ApplyModeRowLock(FullTbasRunContext.LockMenuModeToggle);
        }

        private async Task UpdateSessionModeImageAsync()
        {
            if (SessionModeImage == null)
                return;

            // Shows the full-mode image whenever the toggle is locked, even if isFixedFull were
            // false.
            string imageUri = (isFixedFull || FullTbasRunContext.LockMenuModeToggle)
                ? "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Training/rc_menu_scene_mode_full_image.png"
                : "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Training/rc_menu_scene_mode_practice_image.png";

            await SetPackagedImageAsync(SessionModeImage, imageUri);
            ApplyModeRowLock(FullTbasRunContext.LockMenuModeToggle);
        }

        private void RegisterControllerEvents()
        {
            if (controllerEventsRegistered)
                return;

            RCSControllerManager.Instance.ControllersChanged += OnSDLControllersChanged;
            controllerEventsRegistered = true;
        }

        private void UnregisterControllerEvents()
        {
            if (!controllerEventsRegistered)
                return;

            RCSControllerManager.Instance.ControllersChanged -= OnSDLControllersChanged;
            controllerEventsRegistered = false;
        }

        /// <summary>
        /// Rebuilds the detected list from scratch on every poll and event, then updates both
        /// status areas. With no controllers the profile name falls back to "Keyboard/Mouse".
        /// </summary>
        private void RefreshConnectedControllers()
        {
            detectedControllers.Clear();

            var connected = controllerIntegration.GetConnectedControllers();
            foreach (var controller in connected)
            {
                detectedControllers.Add(new DetectedControllerInfo
                {
                    DisplayName = controller.Name,
                    ProfileType = controller.ControllerType
                });
            }

            isControllerConnected = detectedControllers.Count > 0;
            activeControllerProfileName = isControllerConnected ? GetProfileDisplayName(detectedControllers[0].ProfileType) : "Keyboard/Mouse";
            UpdateControllerStatusUI();
            UpdateProfileStatusUI();
        }

        private void OnSDLControllersChanged(object? sender, EventArgs e)
        {
            // Marshal to the UI thread before touching any WinUI controls.
            DispatcherQueue.TryEnqueue(RefreshConnectedControllers);
        }

        private void OnControllerCheckTick(object? sender, object e)
        {
            RefreshConnectedControllers();
        }

        /// <summary>
        /// async void, so the controllerType assignment below only runs after the image load
        /// completes and resumes on the UI thread. It is called on every 500 ms poll, so the status
        /// image is reloaded each time.
        /// </summary>
        private async void UpdateControllerStatusUI()
        {
            string imageUri = isControllerConnected
                ? "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Controllers/rc_simulator_controller_connected_yes_button.png"
                : "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Controllers/rc_simulator_controller_connected_no_button.png";
            var image = await SpecialAssetLoader.LoadPackagedImageAsync(imageUri);
            if (image != null)
                ControllerConnectedStatusImage.Source = image;

            // The keyboard/mouse toggle is hidden while a controller is connected, because the
            // controller then decides controllerType.
            InputMethodRow.Visibility = isControllerConnected ? Visibility.Collapsed : Visibility.Visible;

            if (isControllerConnected)
            {
                controllerType = detectedControllers[0].ProfileType;
            }
            else
            {
                controllerType = useKeyboard ? RCSInputMethod.Keyboard : RCSInputMethod.Mouse;
            }
        }

        /// <summary>
        /// Shows one of three states when a controller is connected: an active, fully compatible
        /// profile by name; no compatible profile at all; or a count of compatible profiles to
        /// choose from. With three compatible profiles the name line reads "3 Compatible Profiles".
        /// </summary>
        private void UpdateProfileStatusUI()
        {
            if (ProfileStatusPanel == null)
                return;

            if (!isControllerConnected)
            {
                ProfileStatusPanel.Visibility = Visibility.Collapsed;
                return;
            }

            ProfileStatusPanel.Visibility = Visibility.Visible;

            var activeProfile = RCSControllerManager.Instance.ActiveProfile;
            if (activeProfile != null && RCSControllerManager.Instance.IsProfileFullyCompatible(activeProfile))
            {
                ProfileStatusLabel.Text = "Active Controller Profile";
                ProfileNameLabel.Text = activeProfile.Name;
                ProfileActionLabel.Text = "Modify in Mapping Settings";
                return;
            }

            int compatibleCount = RCSControllerManager.Instance.Profiles
                .Where(RCSControllerManager.Instance.IsProfileFullyCompatible)
                .ToList()
                .Count;

            if (compatibleCount == 0)
            {
                ProfileStatusLabel.Text = "Controller Profile Required";
                ProfileNameLabel.Text = "No Compatible Profile Found";
                ProfileActionLabel.Text = "Configure Controls in Mapping Settings";
                return;
            }

            ProfileStatusLabel.Text = "Select Controller Profile";
            ProfileNameLabel.Text = compatibleCount == 1
                ? "1 Compatible Profile"
                : $"{compatibleCount} Compatible Profiles";
            ProfileActionLabel.Text = "Tap Mapping Settings to Select Profile";
        }

        /// <summary>
        /// Maps a controller type to its menu label. Any type not listed, including Keyboard and
        /// Mouse, becomes "Generic Profile".
        /// </summary>
        private static string GetProfileDisplayName(RCSControllerType controllerProfile)
        {
            return controllerProfile switch
            {
                RCSControllerType.X52 => "X52 Profile",
                RCSControllerType.Thrustmaster => "Thrustmaster Profile",
                RCSControllerType.PS5 => "PS5 Profile",
                RCSControllerType.Xbox => "Xbox Profile",
                _ => "Generic Profile"
            };
        }

        /// <summary>
        /// async void with an early return when the image element is missing. If the asset loader
        /// returns null, the previous image stays.
        /// </summary>
        private async void UpdateInputMethodImage()
        {
            if (InputMethodImage == null) return;

            string imageUri = useKeyboard
                ? "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/rc_simulator_menu_keyboard_button.png"
                : "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/rc_simulator_menu_mouse_button.png";
            var image = await SpecialAssetLoader.LoadPackagedImageAsync(imageUri);
            if (image != null)
                InputMethodImage.Source = image;
        }

        /// <summary>
        /// Images load one after another in this order. The session and training images use the
        /// same helpers that the mode toggles call later.
        /// </summary>
        private async Task LoadStaticImagesAsync()
        {
            await SetPackagedImageAsync(RCLogo, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/f35b_top_down_drawing.png");
            await SetPackagedImageAsync(ReportErrorsButtonImage, "ms-appx:///Assets/SpecialTestImages/BC/bc_report_suggestion_button.png");
            await SetPackagedImageAsync(IncreaseTimerButtonImage, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/rc_simulator_add_time_button_image.png");
            await SetPackagedImageAsync(DecreaseTimerButtonImage, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/rc_simulator_subtract_time_button_image.png");
            await SetPackagedImageAsync(TrainingModeTextImage, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Training/rc_menu_scene_training_mode_text_image.png");
            await SetPackagedImageAsync(SessionModeTextImage, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Training/rc_menu_scene_mode_text_image.png");
            await UpdateSessionModeImageAsync();
            await SetPackagedImageAsync(ControllerConnectedTextImage, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Controllers/rc_simulator_menu_scene_controller_connected_text_image.png");
            await UpdateTrainingModeImageAsync();
            UpdateInputMethodImage();
            UpdateControllerStatusUI();
        }

        /// <summary>
        /// Tries the packaged-asset loader first. If it returns null or throws, it falls back to a
        /// BitmapImage built directly from the ms-appx URI, so the target always gets a source
        /// unless its arguments are empty.
        /// </summary>
        private static async Task SetPackagedImageAsync(Image target, string msAppxUri)
        {
            if (target == null || string.IsNullOrWhiteSpace(msAppxUri))
                return;

            try
            {
                ImageSource? image = await SpecialAssetLoader.LoadPackagedImageAsync(msAppxUri);
                target.Source = image ?? new BitmapImage(new Uri(msAppxUri));
            }
            catch (Exception)
            {
                target.Source = new BitmapImage(new Uri(msAppxUri));
            }
        }

        private void StartFadeAnimation()
        {
            fadeTimer?.Start();
        }

        /// <summary>
        /// Pulses the Start button between 0.3 and 1.0 opacity in 0.05 steps every 50 ms. One rise
        /// from 0.3 to 1.0 takes about 14 ticks, or 0.7 s.
        /// </summary>
        private void OnFadeTick(object sender, object e)
        {
            if (StartGameButton == null) return;

            double opacity = StartGameButton.Opacity;

            if (fadeIn)
            {
                opacity += 0.05;
                // Clamping before flipping direction keeps opacity inside 0.3..1.0 even when
                // floating-point steps overshoot.
                if (opacity >= 1.0)
                {
                    opacity = 1.0;
                    fadeIn = false;
                }
            }
            else
            {
                opacity -= 0.05;
                if (opacity <= 0.3)
                {
                    opacity = 0.3;
                    fadeIn = true;
                }
            }

            StartGameButton.Opacity = opacity;
        }

        /// <summary>
        /// The countdown starts at 5 in StartCountdown. Ticks at 4, 3, 2 and 1 update the label and
        /// beep. The tick that reaches 0 stops the timer and starts the game, so the game starts
        /// about five seconds after the click.
        /// </summary>
        private void OnCountdownTick(object sender, object e)
        {
            countdownValue--;

            if (countdownValue > 0)
            {
                if (CountdownLabel != null)
                    CountdownLabel.Text = countdownValue.ToString();
                soundPlayer.PlayCountdownBeep();
            }
            else
            {
                countdownTimer!.Stop();
                isCountdownRunning = false;

                CountdownOverlay.Visibility = Visibility.Collapsed;
                MainMenuContent.Visibility = Visibility.Visible;

                StartRequested?.Invoke(this, new RCSGameSettings
                {
                    TrainingMode = trainingMode,
                    ControllerType = controllerType,
                    DurationSeconds = isFixedFull ? TbasFullModeQaOverrides.RcsStandaloneFullSectionSeconds : durationSeconds,
                    IsFixedFull = isFixedFull
                });
            }
        }

        /// <summary>
        /// During a countdown it cancels back to the menu and resumes the pulse. Otherwise it stops
        /// the pulse, awaits the settings save and then raises NavigateBackRequested, so the save
        /// finishes before the host navigates away.
        /// </summary>
        private async void OnNavigationBackButtonClick(object sender, RoutedEventArgs e)
        {
            soundPlayer.PlayLskClick();

            if (isCountdownRunning)
            {
                countdownTimer!.Stop();
                isCountdownRunning = false;

                CountdownOverlay.Visibility = Visibility.Collapsed;
                MainMenuContent.Visibility = Visibility.Visible;

                fadeTimer!.Start();
            }
            else
            {
                fadeTimer!.Stop();
                await PersistMenuSettingsAsync();
                NavigateBackRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        private async void OnSessionModeButtonClick(object sender, RoutedEventArgs e)
        {
            // Ignored while counting down or when a full TBAS run locks the toggle. Visuals update
            // before the click sound and the save.
            if (isCountdownRunning || FullTbasRunContext.LockMenuModeToggle)
                return;

            isFixedFull = !isFixedFull;
            ApplySessionModeVisuals();

            soundPlayer.PlayLskClick();

            await PersistMenuSettingsAsync();
        }

        private async void OnTrainingModeButtonClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning || isFixedFull)
                return;

            // Cycles ATT, HTT, Combo, Full and back to ATT. Any other stored value also restarts
            // at ATT.
            trainingMode = trainingMode switch
            {
                RCTrainingMode.ATT => RCTrainingMode.HTT,
                RCTrainingMode.HTT => RCTrainingMode.Combo,
                RCTrainingMode.Combo => RCTrainingMode.Full,
                _ => RCTrainingMode.ATT
            };

            UpdateTrainingModeImage();
            soundPlayer.PlayLskClick();

            await PersistMenuSettingsAsync();
        }

        private async void OnIncreaseTimerClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning || isFixedFull)
                return;

            // Example: 590 + 30 = 620 is clamped to 600, and at 600 further clicks keep 600.
            durationSeconds = Math.Clamp(durationSeconds + 30, MinDuration, MaxDuration);
            UpdateTimerLabel();
            soundPlayer.PlayLskClick();

            await PersistMenuSettingsAsync();
        }

        private async void OnDecreaseTimerClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning || isFixedFull)
                return;

            // Example: 100 - 30 = 70 is clamped up to 90, the minimum.
            durationSeconds = Math.Clamp(durationSeconds - 30, MinDuration, MaxDuration);
            UpdateTimerLabel();
            soundPlayer.PlayLskClick();

            await PersistMenuSettingsAsync();
        }

        private async void OnInputMethodButtonClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning)
                return;

            useKeyboard = !useKeyboard;
            // Set directly for immediate use. While a controller is connected, the next refresh
            // replaces it with the controller's type.
            controllerType = useKeyboard ? RCSInputMethod.Keyboard : RCSInputMethod.Mouse;

            UpdateInputMethodImage();
            soundPlayer.PlayLskClick();

            await PersistMenuSettingsAsync();
        }

        private void OnControllerSettingsButtonClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning) return;
            soundPlayer.PlayLskClick();
            ShowMappingPage();
        }

        /// <summary>
        /// Returns at once if any overlay is already showing. The mapping page's back callback
        /// routes to OnOverlayBackRequested, which restores the menu.
        /// </summary>
        private void ShowMappingPage()
        {
            if (overlayContainer.Visibility == Visibility.Visible)
                return;

            mappingView = new RCSMappingView(() => OnOverlayBackRequested(null!, EventArgs.Empty))
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            fadeTimer?.Stop();

            HideMenuUIElements();
            overlayContainer.Children.Clear();
            overlayContainer.Children.Add(mappingView);
            overlayContainer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// With a controller connected, starting requires an active, fully compatible profile.
        /// Otherwise the dialog is shown and no countdown starts. The keyboard/mouse path skips the
        /// check.
        /// </summary>
        private async void OnStartGameButtonClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning)
                return;

            if (isControllerConnected && !HasCompatibleActiveProfile())
            {
                soundPlayer.PlayLskClick();
                await ShowControllerProfileRequiredDialog();
                return;
            }

            soundPlayer.PlayLskClick();
            await PersistMenuSettingsAsync();
            StartCountdown();
        }

        private void OnHelpButtonClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning) return;
            soundPlayer.PlayLskClick();
            ShowHelpPage();
        }

        private void OnReportErrorsButtonClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning) return;
            AudioService.Instance.PlayToggle();
            ShowReportPage();
        }

        /// <summary>
        /// Builds a three-row HUD dialog with an accent bar, icon and message, and an OK button.
        /// The OK button closes it. Returns without showing anything if a dialog is already open or
        /// the control has no XamlRoot yet.
        /// </summary>
        private async Task ShowControllerProfileRequiredDialog()
        {
            if (hudDialogOpen || XamlRoot == null)
                return;

            hudDialogOpen = true;

            var root = new Grid();
            root.HorizontalAlignment = HorizontalAlignment.Stretch;

            var accentBar = new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x4D, 0x4B, 0xF1, 0x00)),
                Height = 4,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(12, 12, 0, 0)
            };

            string title = "Controller Profile Required";
            string message = "A controller is connected but no profile is ACTIVE.\nPlease select or create a profile in Controller Settings.";

            var content = new Border
            {
                Padding = new Thickness(16, 16, 16, 8),
                Child = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 12,
                    Children =
                    {
                        new Grid
                        {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Width = 44,
                            Height = 44,
                            Children =
                            {
                                new Border
                                {
                                    Width = 44,
                                    Height = 44,
                                    CornerRadius = new CornerRadius(22),
                                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1A, 0x4B, 0xF1, 0x00)),
                                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x66, 0x4B, 0xF1, 0x00)),
                                    BorderThickness = new Thickness(1)
                                },
                                new TextBlock
                                {
                                    Text = "\uE7BA",
                                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                                    FontSize = 20,
                                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x4B, 0xF1, 0x00)),
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center
                                }
                            }
                        },
                        new TextBlock
                        {
                            Text = message,
                            FontFamily = new FontFamily("Segoe UI"),
                            FontSize = 16,
                            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x4B, 0xF1, 0x00)),
                            TextWrapping = TextWrapping.Wrap,
                            TextAlignment = TextAlignment.Center,
                            LineHeight = 22
                        }
                    }
                }
            };

            // Three auto-height rows: row 0 holds the accent bar, row 1 the message content, row 2
            // the OK button added below.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid.SetRow(accentBar, 0);
            Grid.SetRow(content, 1);

            root.Children.Add(accentBar);
            root.Children.Add(content);
            var dialog = new ContentDialog
            {
                Title = title,
                Content = root,
                XamlRoot = this.XamlRoot,
                Style = (Style)this.Resources["HudContentDialogStyle"]
            };

            var okButton = new Button
            {
                Content = "OK",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 0),
                Style = (Style)this.Resources["HudDialogButtonStyle"]
            };
            okButton.Click += (s, e) =>
            {
                soundPlayer.PlayLskClick();
                dialog?.Hide();
            };
            Grid.SetRow(okButton, 2);
            root.Children.Add(okButton);

            // Exceptions from ShowAsync are swallowed. The finally block always clears
            // hudDialogOpen so later clicks can show the dialog again.
            try
            {
                await dialog.ShowAsync();
            }
            catch (Exception)
            {
            }
            finally
            {
                hudDialogOpen = false;
            }
        }

        /// <summary>
        /// Resets the count to 5, swaps the menu for the countdown overlay and stops the pulse.
        /// OnCountdownTick does the rest once per second.
        /// </summary>
        private void StartCountdown()
        {
            isCountdownRunning = true;
            countdownValue = 5;

            CountdownLabel.Text = countdownValue.ToString();
            CountdownOverlay.Visibility = Visibility.Visible;
            MainMenuContent.Visibility = Visibility.Collapsed;

            fadeTimer!.Stop();
            countdownTimer!.Start();
        }

        /// <summary>
        /// Same test as the first branch of UpdateProfileStatusUI: an active profile exists and the
        /// manager deems it fully compatible.
        /// </summary>
        private static bool HasCompatibleActiveProfile()
        {
            var manager = RCSControllerManager.Instance;
            var profile = manager.ActiveProfile;
            return profile != null && manager.IsProfileFullyCompatible(profile);
        }

        /// <summary>
        /// Same pattern as ShowMappingPage: refuse if an overlay is open, stop the pulse, hide the
        /// menu frame and place the page alone in the overlay grid.
        /// </summary>
        private void ShowHelpPage()
        {
            if (overlayContainer.Visibility == Visibility.Visible)
                return;

            helpView = new RCSHelpView(() => OnOverlayBackRequested(null!, EventArgs.Empty))
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            fadeTimer?.Stop();

            HideMenuUIElements();
            overlayContainer.Children.Clear();
            overlayContainer.Children.Add(helpView);
            overlayContainer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shared back path for all three overlay pages. The sender is not used, which is why
        /// callers pass null or this. It empties the overlay grid, restores the frame and restarts
        /// the pulse.
        /// </summary>
        private void OnOverlayBackRequested(object sender, EventArgs e)
        {
            overlayContainer.Visibility = Visibility.Collapsed;
            overlayContainer.Children.Clear();

            ShowMenuUIElements();
            fadeTimer?.Start();
        }

        /// <summary>
        /// Must list the same elements as ShowMenuUIElements, or an overlay round trip leaves parts
        /// of the frame hidden or showing.
        /// </summary>
        private void HideMenuUIElements()
        {
            MainMenuContent.Visibility = Visibility.Collapsed;
            TopBorder.Visibility = Visibility.Collapsed;
            LeftBorder.Visibility = Visibility.Collapsed;
            LeftBorderInner.Visibility = Visibility.Collapsed;
            RightBorder.Visibility = Visibility.Collapsed;
            RightBorderInner.Visibility = Visibility.Collapsed;
            TopLSKButtons.Visibility = Visibility.Collapsed;
            LeftLSKButtons.Visibility = Visibility.Collapsed;
            RightLSKButtons.Visibility = Visibility.Collapsed;
            TopRightButtonsPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowMenuUIElements()
        {
            MainMenuContent.Visibility = Visibility.Visible;
            TopBorder.Visibility = Visibility.Visible;
            LeftBorder.Visibility = Visibility.Visible;
            LeftBorderInner.Visibility = Visibility.Visible;
            RightBorder.Visibility = Visibility.Visible;
            RightBorderInner.Visibility = Visibility.Visible;
            TopLSKButtons.Visibility = Visibility.Visible;
            LeftLSKButtons.Visibility = Visibility.Visible;
            RightLSKButtons.Visibility = Visibility.Visible;
            TopRightButtonsPanel.Visibility = Visibility.Visible;
        }

        private void ShowReportPage()
        {
            if (overlayContainer.Visibility == Visibility.Visible)
                return;

            // The report page gets a second callback so its own buttons play the same LSK click
            // sound.
            reportView = new RCSReportView(
                () => OnOverlayBackRequested(this, EventArgs.Empty),
                () => soundPlayer.PlayLskClick())
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            fadeTimer?.Stop();

            HideMenuUIElements();
            overlayContainer.Children.Clear();
            overlayContainer.Children.Add(reportView);
            overlayContainer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Maps the training mode to its label image. Full uses the three-sections image, and ATT
        /// or any other value uses the ATT image.
        /// </summary>
        private string GetTrainingModeImageAsset()
        {
            return trainingMode switch
            {
                RCTrainingMode.HTT =>
                    "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Training/rc_menu_scene_training_mode_htt_image.png",
                RCTrainingMode.Combo =>
                    "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Training/rc_menu_scene_training_mode_combo_image.png",
                RCTrainingMode.Full =>
                    "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Training/rc_menu_scene_training_mode_3_sections_image.png",
                _ =>
                    "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Training/rc_menu_scene_training_mode_att_image.png"
            };
        }

        private void OnBackgroundTargetCreationTick(object sender, object e)
        {
            CreateRandomTGT();
        }

        /// <summary>
        /// Creates one ring labelled with the current number, then advances it. After 50 the label
        /// wraps to 1.
        /// </summary>
        private void CreateRandomTGT()
        {
            CreateMainTGT(backgroundTGTNumber);
            if (backgroundTGTNumber >= 50)
                backgroundTGTNumber = 1;
            else
                backgroundTGTNumber++;
        }

        /// <summary>
        /// Builds a 71 px ring with its number and places it above the top edge at a random x. It
        /// picks one of three drift patterns and registers the ring for animation.
        /// </summary>
        private void CreateMainTGT(int tgtNumber)
        {
            var grid = new Grid();
            grid.Width = 71;
            grid.Height = 71;

            var ellipse = new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Width = 71,
                Height = 71,
                Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(0xCC, 0xC9, 0x16, 0x00)),
                StrokeThickness = 4,
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0))
            };

            var numberText = new TextBlock
            {
                Text = tgtNumber.ToString(),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xCC, 0xC9, 0x16, 0x00)),
                FontSize = 34,
                FontFamily = new FontFamily("Helvetica"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = tgtNumber > 9
                    ? new Thickness(0, -2, 0, 0)
                    : new Thickness(-1.5, -2, 0, 0)
            };

            grid.Children.Add(ellipse);
            grid.Children.Add(numberText);

            // x is in [0, 1435) so the 71 px ring starts inside the canvas width. y of -40 starts
            // it partly above the top edge.
            double startX = random.NextDouble() * 1435;
            double startY = -40;

            int velocityX = 0;
            int velocityY = 0;
            int type = random.Next(3);
            // Random.Next excludes its upper bound. Type 0 falls nearly straight down, with vx in
            // -6..6 and vy in 16..20. Type 1 drifts left, with vx -12..-6 and vy 10..16. Type 2
            // drifts right, with vx 6..12 and vy 10..16. All values are even because of the *2.
            switch (type)
            {
                case 0:
                    velocityX = random.Next(-3, 4) * 2;
                    velocityY = random.Next(8, 11) * 2;
                    break;
                case 1:
                    velocityX = random.Next(-6, -2) * 2;
                    velocityY = random.Next(5, 9) * 2;
                    break;
                case 2:
                    velocityX = random.Next(3, 7) * 2;
                    velocityY = random.Next(5, 9) * 2;
                    break;
            }

            // With FIXED_HEIGHT 1000 and a 30 ms interval this is about 33.3. A vy of 20 becomes
            // 0.6 px per tick, which is 20 px per second, so changing FIXED_HEIGHT also changes
            // target speed.
            double ticksPerSecond = FIXED_HEIGHT / backgroundAnimationTimer!.Interval.TotalMilliseconds;

            var animatedTarget = new AnimatedTarget
            {
                Element = grid,
                X = startX,
                Y = startY,
                VelocityX = velocityX / ticksPerSecond,
                VelocityY = velocityY / ticksPerSecond
            };

            Canvas.SetLeft(grid, animatedTarget.X);
            Canvas.SetTop(grid, animatedTarget.Y);
            // Negative z-index keeps the rings behind other canvas content.
            Canvas.SetZIndex(grid, -1);

            BackgroundTargetsCanvas.Children.Add(grid);
            backgroundTargets.Add(animatedTarget);
        }

        /// <summary>
        /// Moves each ring by its per-tick velocity and removes any that leave the area. It walks
        /// the list backwards so RemoveAt does not skip the next element.
        /// </summary>
        private void OnBackgroundAnimationTick(object sender, object e)
        {
            for (int i = backgroundTargets.Count - 1; i >= 0; i--)
            {
                var target = backgroundTargets[i];

                target.X += target.VelocityX;
                target.Y += target.VelocityY;

                // Limits: more than 20 px below the 1000 px height, more than 20 px past the left
                // edge, or more than 1526 px from the left, where the 71 px ring would reach the
                // right border.
                if (target.Y > FIXED_HEIGHT + 20 || target.X < -20 || target.X > FIXED_WIDTH - 74)
                {
                    BackgroundTargetsCanvas.Children.Remove(target.Element);
                    backgroundTargets.RemoveAt(i);

                    // Each removal lowers timeBetweenTGTs by 0.3 until it drops below 1.0, so it
                    // stops at about 0.9.
                    if (timeBetweenTGTs >= 1.0)
                        timeBetweenTGTs -= 0.3;
                }
                else
                {
                    Canvas.SetLeft(target.Element, target.X);
                    Canvas.SetTop(target.Element, target.Y);
                }
            }
        }

        /// <summary>
        /// Keeps position as doubles apart from the Canvas attached properties, so sub-pixel steps
        /// such as 0.6 px per tick accumulate.
        /// </summary>
        private class AnimatedTarget
        {
            public FrameworkElement Element { get; set; } = null!;
            public double VelocityX { get; set; }
            public double VelocityY { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
        }
    }
}
