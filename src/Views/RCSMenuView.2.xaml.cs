/*
 * Code-behind for the RCS menu screen. The constructor creates the timers, loads the saved
 * settings, watches for controllers and starts the decorative falling targets, and OnLoaded then
 * builds the LSK border buttons and loads the static images. Controller state comes from two
 * sources: the manager's ControllersChanged event and a 500 ms poll. Both feed
 * RefreshConnectedControllers, which sets the shared isControllerConnected, detectedControllers
 * and controllerType fields that the start check and the status panels read. Mapping, help and
 * report pages take turns in the shared overlayContainer, one at a time. A five-second countdown
 * ends by raising StartRequested with the chosen mode, controller type and duration.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class RCSMenuView : UserControl
    {
        /// <summary>
        /// Raised after the back button saves the menu settings, unless a countdown was running; in
        /// that case the countdown is cancelled and this event is not raised.
        /// </summary>
        public event EventHandler? NavigateBackRequested;
        /// <summary>
        /// Raised once the countdown reaches zero, carrying the current training mode, controller
        /// type and duration in seconds.
        /// </summary>
        public event EventHandler<RCSGameSettings>? StartRequested;

        /// <summary>
        /// Layout sizes in device-independent pixels. They are used by SetupBorderButtonsAsync,
        /// SetupFixedLayout and the target animation.
        /// </summary>
        private const double FIXED_WIDTH = 1600;
        private const double FIXED_HEIGHT = 1000;
        private const double BASE_BUTTON_SIZE = 55;
        private const double BORDER_OFFSET_DISTANCE = 10;
        private const double BUTTON_SPACING = 65;
        private const double CENTER_ICON_SIZE = 450;
        private const double TOP_BORDER_HEIGHT = 50;
        private const double LEFT_BORDER_WIDTH = 47;
        private const double RIGHT_BORDER_WIDTH = 47;
        /// <summary>
        /// Seconds between background target spawns; the constructor copies it into
        /// backgroundTargetCreationTimer's interval.
        /// </summary>
        private const double BackgroundTargetCreationInterval = 10;
        /// <summary>
        /// Bounds for durationSeconds. The timer buttons clamp each 30-second step to 90..600, so
        /// the label runs from 01:30 to 10:00.
        /// </summary>
        private const int MinDuration = 90;
        private const int MaxDuration = 600;

        /// <summary>
        /// Five UI-thread timers created in InitializeTimers and halted together by Stop.
        /// </summary>
        private DispatcherTimer? countdownTimer;
        private DispatcherTimer? fadeTimer;
        private DispatcherTimer? controllerCheckTimer;
        private DispatcherTimer? backgroundAnimationTimer;
        private DispatcherTimer? backgroundTargetCreationTimer;

        /// <summary>
        /// Seconds left on the start countdown; StartCountdown resets it to 5 each time.
        /// </summary>
        private int countdownValue = 5;
        private int durationSeconds = 300;
        /// <summary>
        /// Direction of the start button's pulsing fade: true while opacity rises toward 1.0, false
        /// while it falls toward 0.3.
        /// </summary>
        private bool fadeIn = true;
        private bool useKeyboard = true;
        /// <summary>
        /// While true, the menu buttons ignore clicks, except back, which cancels the countdown.
        /// </summary>
        private bool isCountdownRunning;
        private RCTrainingMode trainingMode = RCTrainingMode.ATT;
        private RCSControllerType controllerType = RCSControllerType.Keyboard;
        /// <summary>
        /// Written only by RefreshConnectedControllers; true when at least one controller was
        /// detected.
        /// </summary>
        private bool isControllerConnected = false;
        private string activeControllerProfileName = "Keyboard/Mouse";
        /// <summary>
        /// Rebuilt on every controller refresh. Index 0 is the controller whose profile type the
        /// menu adopts.
        /// </summary>
        private readonly List<DetectedControllerInfo> detectedControllers = new();
        private readonly RCSSoundPlayer soundPlayer = new RCSSoundPlayer();
        private readonly RCSControllerIntegration controllerIntegration = new RCSControllerIntegration();

        /// <summary>
        /// Targets now falling on BackgroundTargetsCanvas. Entries are removed when they leave the
        /// visible area.
        /// </summary>
        private readonly List<AnimatedTarget> backgroundTargets = new List<AnimatedTarget>();
        private readonly Random random = new Random();
        /// <summary>
        /// Number shown on the next spawned target. It runs 1 through 50, then wraps back to 1.
        /// </summary>
        private int backgroundTGTNumber = 1;
        /// <summary>
        /// Host panel shared with the owner. The mapping, help and report views are placed here,
        /// and its Visibility tells whether one of them is open.
        /// </summary>
        private readonly Grid overlayContainer;
        /// <summary>
        /// Buttons built for each border strip, kept alongside the ItemsControls that display them.
        /// They are cleared and rebuilt on every load.
        /// </summary>
        private readonly List<Button> topLSKButtonsList = new List<Button>();
        private readonly List<Button> leftLSKButtonsList = new List<Button>();
        private readonly List<Button> rightLSKButtonsList = new List<Button>();
        /// <summary>
        /// Guards against adding or removing the ControllersChanged handler twice.
        /// </summary>
        private bool controllerEventsRegistered;

        private RCSMappingView? mappingView;
        /// <summary>
        /// True while the profile-required dialog is showing, so a second click cannot open another
        /// one.
        /// </summary>
        private bool hudDialogOpen;

        private RCSHelpView? helpView;
        private RCSReportView? reportView;
        private double timeBetweenTGTs = 13.5;

        /// <summary>
        /// The calls run in this order for a reason. InitializeTimers must run first, because the
        /// controller poll is started here and CreateRandomTGT reads backgroundAnimationTimer's
        /// interval. One target is created straight away so the background is not empty for the
        /// first 10-second spawn interval.
        /// </summary>
        public RCSMenuView(Grid overlayContainer)
        {
            InitializeComponent();
            this.overlayContainer = overlayContainer;

            Loaded += OnLoaded;
            InitializeTimers();
            LoadSettings();
            RegisterControllerEvents();
            RefreshConnectedControllers();
            controllerCheckTimer!.Start();
            UpdateInputMethodImage();
            StartFadeAnimation();
            SetupFixedLayout();
            // Pairs with Deactivate in Stop. The dispatcher queue passed here is the one this
            // control's UI runs on.
            RCSControllerManager.Instance.Activate(DispatcherQueue);

            // Steady target spawns while the menu is visible.
            backgroundAnimationTimer!.Start();
            CreateRandomTGT();
            backgroundTargetCreationTimer!.Interval = TimeSpan.FromSeconds(BackgroundTargetCreationInterval);
            backgroundTargetCreationTimer!.Start();
        }

        /// <summary>
        /// Runs the async setup that needs the template's resources and the loaded element tree.
        /// SetupFixedLayout runs again afterwards so the margins are set once the rebuilt buttons
        /// are in place.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await SetupBorderButtonsAsync();
            await LoadStaticImagesAsync();
            SetupFixedLayout();
        }

        /// <summary>
        /// Stops every timer, removes the controller event handler and deactivates the controller
        /// manager. Nothing in this class calls it, so the owner must call it when the menu is torn
        /// down, or the timers keep ticking.
        /// </summary>
        public void Stop()
        {
            fadeTimer?.Stop();
            countdownTimer?.Stop();
            controllerCheckTimer?.Stop();
            backgroundAnimationTimer?.Stop();
            backgroundTargetCreationTimer?.Stop();
            UnregisterControllerEvents();
            RCSControllerManager.Instance.Deactivate();
        }

        /// <summary>
        /// The fade timer's interval comes from TOP_BORDER_HEIGHT, so it ticks every 50 ms. The
        /// target-creation timer gets its interval in the constructor instead.
        /// </summary>
        private void InitializeTimers()
        {
            countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            countdownTimer.Tick += OnCountdownTick;

            fadeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TOP_BORDER_HEIGHT) };
            fadeTimer.Tick += OnFadeTick;

            controllerCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            controllerCheckTimer.Tick += OnControllerCheckTick;

            backgroundAnimationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
            backgroundAnimationTimer.Tick += OnBackgroundAnimationTick;

            backgroundTargetCreationTimer = new DispatcherTimer();
            backgroundTargetCreationTimer.Tick += OnBackgroundTargetCreationTick;
        }

        /// <summary>
        /// Rebuilds the three LSK button strips from scratch. All buttons share one image loaded
        /// once from the package. Top buttons are rotated -90 degrees and left buttons 180 degrees
        /// about their centers; right buttons are not rotated.
        /// </summary>
        private async Task SetupBorderButtonsAsync()
        {
            TopLSKButtons.Items.Clear();
            LeftLSKButtons.Items.Clear();
            RightLSKButtons.Items.Clear();
            topLSKButtonsList.Clear();
            leftLSKButtonsList.Clear();
            rightLSKButtonsList.Clear();

            ImageSource? mfdButtonImage = await SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/MFD/MFDLSKButton.png");

            double buttonSize = BASE_BUTTON_SIZE;
            double buttonSpacing = BUTTON_SPACING;

            // Horizontal strip (operational length after padding/corners inset).
            const double horizontalStripLength = 1486;
            // A strip of n buttons needs n*55 + (n-1)*65 pixels, because the last button has no
            // trailing margin. Solving for n gives (length+65)/120. For 1486 that is 1551/120 =
            // 12.9, so 12 buttons fill 1375 px. Math.Max keeps at least one button.
            double horizontalButtonSpan = buttonSize + buttonSpacing;
            int horizontalButtonCount = Math.Max(
                1, (int)((horizontalStripLength + buttonSpacing) / horizontalButtonSpan));

            for (int i = 0; i < horizontalButtonCount; i++)
            {
                double spacing = i < horizontalButtonCount - 1 ? buttonSpacing : 0;
                var button = new Button
                {
                    Style = (Style)Resources["MFDLSKButtonStyle"],
                    Width = buttonSize,
                    Height = buttonSize,
                    Margin = new Thickness(0, 0, spacing, 0),
                    RenderTransform = new RotateTransform
                    {
                        Angle = -90,
                        CenterX = buttonSize / 2,
                        CenterY = buttonSize / 2
                    }
                };

                SetButtonImageSource(button, mfdButtonImage);
                topLSKButtonsList.Add(button);
                TopLSKButtons.Items.Add(button);
            }

            // The same formula on the 930 px side strips: 995/120 = 8.29, giving 8 buttons each on
            // the left and the right.
            const double verticalStripLength = 930;
            double verticalButtonSpan = buttonSize + buttonSpacing;
            int verticalButtonCount = Math.Max(
                1, (int)((verticalStripLength + buttonSpacing) / verticalButtonSpan));

            for (int i = 0; i < verticalButtonCount; i++)
            {
                double spacing = i < verticalButtonCount - 1 ? buttonSpacing : 0;
                var button = new Button
                {
                    Style = (Style)Resources["MFDLSKButtonStyle"],
                    Width = buttonSize,
                    Height = buttonSize,
                    Margin = new Thickness(0, 0, 0, spacing),
                    RenderTransform = new RotateTransform
                    {
                        Angle = 180,
                        CenterX = buttonSize / 2,
                        CenterY = buttonSize / 2
                    }
                };

                SetButtonImageSource(button, mfdButtonImage);
                leftLSKButtonsList.Add(button);
                LeftLSKButtons.Items.Add(button);
            }

            for (int i = 0; i < verticalButtonCount; i++)
            {
                double spacing = i < verticalButtonCount - 1 ? buttonSpacing : 0;
                var button = new Button
                {
                    Style = (Style)Resources["MFDLSKButtonStyle"],
                    Width = buttonSize,
                    Height = buttonSize,
                    Margin = new Thickness(0, 0, 0, spacing)
                };

                SetButtonImageSource(button, mfdButtonImage);
                rightLSKButtonsList.Add(button);
                RightLSKButtons.Items.Add(button);
            }
        }

        /// <summary>
        /// Does nothing if either argument is null. ApplyTemplate builds the button's template tree
        /// first; without it the Image inside would not exist yet, and the search would find
        /// nothing.
        /// </summary>
        private static void SetButtonImageSource(Button? button, ImageSource? imageSource)
        {
            if (button == null || imageSource == null)
                return;

            // The LSK button template holds an Image; apply the template and set its source.
            button.ApplyTemplate();
            if (FindVisualChild<Image>(button) is Image image)
                image.Source = imageSource;
        }

        /// <summary>
        /// Depth-first search through the visual tree. It checks each child before that child's
        /// descendants and returns the first element of type T, or null when none is found.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null)
                return null;

            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                var child = VisualTreeHelper.GetChild(parent, index);
                if (child is T typedChild)
                    return typedChild;

                if (FindVisualChild<T>(child) is T descendant)
                    return descendant;
            }

            return null;
        }

        /// <summary>
        /// Fixes the border sizes and the strip margins in absolute pixels. The right strip's left
        /// margin is 1600 - 47 + 10 = 1563, which places it against the right edge of the 1600-wide
        /// layout. The top strip starts 47 + 10 = 57 px from the left.
        /// </summary>
        private void SetupFixedLayout()
        {
            TopBorder.Height = TOP_BORDER_HEIGHT;
            TopBorder.Margin = new Thickness(46, 0, 46, 0);
            LeftBorder.Width = LEFT_BORDER_WIDTH;
            LeftBorderInner.Margin = new Thickness(0, 47, 0, 0);
            RightBorder.Width = RIGHT_BORDER_WIDTH;
            RightBorderInner.Margin = new Thickness(0, 47, 0, 0);

            // Anchor each border's first LSK button to its edge corner.
            const double TopFirstButtonOffset = -15;
            const double SideFirstButtonOffset = 60;
            const double SideHorizontalInset = -18;
            const double FixedWidth = 1600;
            double rightHorizontalInset = FixedWidth - RIGHT_BORDER_WIDTH + BORDER_OFFSET_DISTANCE;

            TopLSKButtons.Margin = new Thickness(
                RIGHT_BORDER_WIDTH + 10,
                TopFirstButtonOffset,
                0,
                0);

            LeftLSKButtons.Margin = new Thickness(SideHorizontalInset, SideFirstButtonOffset, 0, 0);
            RightLSKButtons.Margin = new Thickness(rightHorizontalInset, SideFirstButtonOffset, 0, 0);

            if (RCLogo != null)
            {
                RCLogo.Width = CENTER_ICON_SIZE;
                RCLogo.Height = CENTER_ICON_SIZE;
            }
        }

        /// <summary>
        /// Reads the starting values from RCSSettings. The input method flag comes from the
        /// controller type: only Keyboard sets useKeyboard.
        /// </summary>
        private void LoadSettings()
        {
            var settings = RCSSettings.Instance;
            durationSeconds = settings.DurationSeconds;
            trainingMode = settings.TrainingMode;
            controllerType = settings.ControllerType;
            useKeyboard = controllerType == RCSControllerType.Keyboard;
            UpdateTrainingModeImage();
            UpdateTimerLabel();
        }

        /// <summary>
        /// Writes the duration, and the mode and controller type as enum names, to
        /// UserSettingsService and returns its save task. Every menu change awaits this.
        /// </summary>
        private Task PersistMenuSettingsAsync()
        {
            var userSettings = UserSettingsService.Instance;
            userSettings.RCSDurationSeconds = durationSeconds;
            userSettings.RCSTrainingMode = trainingMode.ToString();
            userSettings.RCSControllerType = controllerType.ToString();
            return userSettings.SaveAsync();
        }

        private void UpdateTrainingModeImage()
        {
            // Fire-and-forget wrapper for sync callers. The image update finishes after this
            // method returns.
            _ = UpdateTrainingModeImageAsync();
        }

        private async Task UpdateTrainingModeImageAsync()
        {
            if (TrainingModeImage == null)
                return;

            await SetPackagedImageAsync(TrainingModeImage, GetTrainingModeImageAsset());
        }

        /// <summary>
        /// Formats seconds as mm:ss. For example, 300 gives 05:00 and 90 gives 01:30.
        /// </summary>
        private void UpdateTimerLabel()
        {
            if (TimerLabel != null)
            {
                int minutes = durationSeconds / 60;
                int seconds = durationSeconds % 60;
                TimerLabel.Text = $"{minutes:00}:{seconds:00}";
            }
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
        /// Builds detectedControllers from the integration's list of connected controllers. The
        /// first entry's profile type sets the displayed profile name; with no controllers the name
        /// falls back to Keyboard/Mouse. Both status panels are then redrawn.
        /// </summary>
        private void RefreshConnectedControllers()
        {
            detectedControllers.Clear();

            foreach (var (displayName, profileType) in controllerIntegration.GetConnectedControllers())
            {
                detectedControllers.Add(new DetectedControllerInfo
                {
                    DisplayName = displayName,
                    ProfileType = profileType
                });
            }

            isControllerConnected = detectedControllers.Count > 0;
            activeControllerProfileName = isControllerConnected
                ? GetProfileDisplayName(detectedControllers[0].ProfileType)
                : "Keyboard/Mouse";

            UpdateControllerStatusUI();
            UpdateProfileStatusUI();
        }

        /// <summary>
        /// Runs the refresh on this control's dispatcher queue instead of inside the manager's
        /// event callback, so the UI work it does happens on the UI thread.
        /// </summary>
        private void OnSDLControllersChanged(object? sender, EventArgs e)
        {
            DispatcherQueue.TryEnqueue(RefreshConnectedControllers);
        }

        /// <summary>
        /// Polling every 500 ms catches connection changes even when no ControllersChanged event
        /// arrives.
        /// </summary>
        private void OnControllerCheckTick(object? sender, object e)
        {
            RefreshConnectedControllers();
        }

        /// <summary>
        /// Updates the status image, and hides the input-method row while a controller is
        /// connected. It also reconciles controllerType. A connected controller overrides it with
        /// the first device's profile type; that value is written to the settings object but not
        /// saved here. With no controller, the type goes back to Keyboard or Generic, following the
        /// keyboard/mouse toggle.
        /// </summary>
        private async void UpdateControllerStatusUI()
        {
            string statusImageName = isControllerConnected
                ? "rc_simulator_controller_connected_yes_button.png"
                : "rc_simulator_controller_connected_no_button.png";

            ImageSource? statusSource = await SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Controllers/" + statusImageName);
            if (statusSource != null)
                ControllerConnectedStatusImage.Source = statusSource;

            InputMethodRow.Visibility = isControllerConnected ? Visibility.Collapsed : Visibility.Visible;

            if (isControllerConnected)
            {
                var detectedProfile = detectedControllers[0].ProfileType;
                if (controllerType != detectedProfile)
                {
                    controllerType = detectedProfile;
                    UserSettingsService.Instance.RCSControllerType = controllerType.ToString();
                }
            }
            else
            {
                controllerType = useKeyboard ? RCSControllerType.Keyboard : RCSControllerType.Generic;
            }
        }

        /// <summary>
        /// Three states while a controller is connected. If the active profile is fully compatible,
        /// it is shown by name. Otherwise the panel reports either that no compatible profile
        /// exists or how many are available to pick in mapping settings. With no controller, the
        /// panel is hidden.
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

            var compatibleProfiles = RCSControllerManager.Instance.Profiles
                .Where(p => RCSControllerManager.Instance.IsProfileFullyCompatible(p))
                .ToList();

            if (compatibleProfiles.Count == 0)
            {
                ProfileStatusLabel.Text = "Controller Profile Required";
                ProfileNameLabel.Text = "No Compatible Profile Found";
                ProfileActionLabel.Text = "Configure Controls in Mapping Settings";
                return;
            }

            ProfileStatusLabel.Text = "Select Controller Profile";
            ProfileNameLabel.Text = compatibleProfiles.Count == 1
                ? "1 Compatible Profile"
                : $"{compatibleProfiles.Count} Compatible Profiles";
            ProfileActionLabel.Text = "Tap Mapping Settings to Select Profile";
        }

        /// <summary>
        /// Any profile type not listed, including Keyboard and Generic, shows as Generic Profile.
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

        private async void UpdateInputMethodImage()
        {
            if (InputMethodImage == null)
                return;

            // The toggle picks the keyboard image when useKeyboard is true and the mouse image
            // otherwise. If loading returns null, the current image is left as it is.
            string? imageName = useKeyboard ? "rc_simulator_menu_keyboard_button.png" : "rc_simulator_menu_mouse_button.png";
            ImageSource? source = await SpecialAssetLoader.LoadPackagedImageAsync(
                "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/" + imageName);
            if (source != null)
                InputMethodImage.Source = source;
        }

        /// <summary>
        /// Loads the images one after another, then refreshes the input method and controller
        /// status images. Those two run as async void, so they are not awaited.
        /// </summary>
        private async Task LoadStaticImagesAsync()
        {
            await SetPackagedImageAsync(RCLogo, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/f35b_top_down_drawing.png");
            await SetPackagedImageAsync(ReportErrorsButtonImage, "ms-appx:///Assets/SpecialTestImages/BC/bc_report_suggestion_button.png");
            await SetPackagedImageAsync(IncreaseTimerButtonImage, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/rc_simulator_add_time_button_image.png");
            await SetPackagedImageAsync(DecreaseTimerButtonImage, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/rc_simulator_subtract_time_button_image.png");
            await SetPackagedImageAsync(TrainingModeTextImage, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Training/rc_menu_scene_training_mode_text_image.png");
            await SetPackagedImageAsync(ControllerConnectedTextImage, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Controllers/rc_simulator_menu_scene_controller_connected_text_image.png");
            await UpdateTrainingModeImageAsync();

            UpdateInputMethodImage();
            UpdateControllerStatusUI();
        }

        /// <summary>
        /// Prefers the asset loader's result. If the loader returns null or throws, it falls back
        /// to a BitmapImage built straight from the ms-appx URI. A null target or a blank URI is
        /// skipped.
        /// </summary>
        private static async Task SetPackagedImageAsync(Image? target, string msAppxUri)
        {
            if (target == null || string.IsNullOrWhiteSpace(msAppxUri))
                return;

            try
            {
                var source = await SpecialAssetLoader.LoadPackagedImageAsync(msAppxUri);
                target.Source = source ?? new BitmapImage(new Uri(msAppxUri));
            }
            catch (Exception)
            {
                target.Source = new BitmapImage(new Uri(msAppxUri));
            }
        }

        private void StartFadeAnimation()
        {
            fadeTimer!.Start();
        }

        /// <summary>
        /// Pulses the start button between 0.3 and 1.0 opacity in 0.05 steps. At one step per 50 ms
        /// tick, a full rise from 0.3 to 1.0 takes 14 ticks, or about 0.7 s.
        /// </summary>
        private void OnFadeTick(object? sender, object e)
        {
            if (StartGameButton == null) return;

            double opacity = StartGameButton.Opacity;
            if (fadeIn)
            {
                opacity += 0.05;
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
        /// The label starts at 5. Ticks 1 to 4 show 4 down to 1 and each plays a beep. The fifth
        /// tick reaches 0, restores the menu and raises StartRequested, about five seconds after
        /// the start click.
        /// </summary>
        private void OnCountdownTick(object? sender, object e)
        {
            countdownValue--;

            if (countdownValue > 0)
            {
                if (CountdownLabel != null)
                {
                    CountdownLabel.Text = countdownValue.ToString();
                }

                soundPlayer.PlayCountdownBeep();
            }
            else
            {
                countdownTimer!.Stop();
                isCountdownRunning = false;
                CountdownOverlay.Visibility = Visibility.Collapsed;
                MainMenuContent.Visibility = Visibility.Visible;

                StartRequested?.Invoke(this, new() { TrainingMode = trainingMode, ControllerType = controllerType, DurationSeconds = durationSeconds });
            }
        }

        /// <summary>
        /// Back does two different things. During a countdown it cancels the countdown and stays on
        /// the menu, restarting the fade. Otherwise it stops the fade, saves the settings and hands
        /// navigation to the owner.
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
                return;
            }

            fadeTimer!.Stop();
            await PersistMenuSettingsAsync();
            NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Cycles the modes ATT, HTT, Combo, Full, then back to ATT. Any other value also goes to
        /// ATT.
        /// </summary>
        private async void OnTrainingModeButtonClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning)
                return;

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
            if (isCountdownRunning)
                return;

            // Steps by 30 seconds and clamps to 90..600. From 300 this gives 330; at 600 the value
            // stays 600.
            durationSeconds = Math.Clamp(durationSeconds + 30, MinDuration, MaxDuration);

            UpdateTimerLabel();
            soundPlayer.PlayLskClick();
            await PersistMenuSettingsAsync();
        }

        private async void OnDecreaseTimerClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning)
                return;

            // Clamped like the increase: from 90 the value stays 90.
            durationSeconds = Math.Clamp(durationSeconds - 30, MinDuration, MaxDuration);

            UpdateTimerLabel();
            soundPlayer.PlayLskClick();
            await PersistMenuSettingsAsync();
        }

        private async void OnInputMethodButtonClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning)
                return;

            // Only the keyboard/mouse choice changes here. The next controller refresh replaces
            // controllerType whenever a controller is connected.
            useKeyboard = !useKeyboard;
            controllerType = useKeyboard ? RCSControllerType.Keyboard : RCSControllerType.Generic;
            UpdateInputMethodImage();
            soundPlayer.PlayLskClick();
            await PersistMenuSettingsAsync();
        }

        private void OnControllerSettingsButtonClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning)
                return;

            soundPlayer.PlayLskClick();
            ShowMappingPage();
        }

        /// <summary>
        /// Opens the mapping view in the shared overlay, unless an overlay is already showing. The
        /// view's back callback goes to OnOverlayBackRequested, which restores the menu.
        /// </summary>
        private void ShowMappingPage()
        {
            if (overlayContainer.Visibility == Visibility.Visible)
                return;

            mappingView = new RCSMappingView(() => OnOverlayBackRequested(null, EventArgs.Empty))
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
        /// With a controller connected, starting requires an active, fully compatible profile;
        /// otherwise the dialog explains this and nothing starts. Settings are saved before the
        /// countdown begins.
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

        private void OnHelpButtonClick(object? sender, RoutedEventArgs e)
        {
            if (isCountdownRunning)
                return;

            soundPlayer.PlayLskClick();
            ShowHelpPage();
        }

        private void OnReportErrorsButtonClick(object? sender, RoutedEventArgs e)
        {
            if (isCountdownRunning)
                return;

            AudioService.Instance.PlayToggle();
            ShowReportPage();
        }

        /// <summary>
        /// Builds the HUD-styled dialog in code. It returns without showing anything if one is
        /// already open or the control has no XamlRoot. The dialog variable is declared before the
        /// OK button so that the button's handler can hide it. The finally block clears the open
        /// flag whatever ShowAsync does.
        /// </summary>
        private async Task ShowControllerProfileRequiredDialog()
        {
            if (hudDialogOpen || XamlRoot == null)
                return;

            hudDialogOpen = true;

            var dialogContent = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var accentBar = new Border
            {
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(77, 75, 241, 0)),
                Height = 4,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(12, 12, 0, 0)
            };

            var bodyBorder = new Border
            {
                Padding = new Thickness(16, 16, 16, 8)
            };

            var bodyPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 12
            };

            var iconHost = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Width = 44,
                Height = 44
            };

            var iconCircle = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(22),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 75, 241, 0)),
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(102, 75, 241, 0)),
                BorderThickness = new Thickness(1)
            };

            var iconGlyph = new TextBlock
            {
                Text = "\uE7BA",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 20,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 241, 0)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            iconHost.Children.Add(iconCircle);
            iconHost.Children.Add(iconGlyph);

            var messageText = new TextBlock
            {
                Text = "A controller is connected but no profile is ACTIVE.\n" +
                       "Please select or create a profile in Controller Settings.",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 16,
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 241, 0)),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                LineHeight = 22
            };

            bodyPanel.Children.Add(iconHost);
            bodyPanel.Children.Add(messageText);
            bodyBorder.Child = bodyPanel;

            dialogContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dialogContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dialogContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(accentBar, 0);
            Grid.SetRow(bodyBorder, 1);
            dialogContent.Children.Add(accentBar);
            dialogContent.Children.Add(bodyBorder);

            ContentDialog? dialog = null;

            var okButton = new Button
            {
                Content = "OK",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 0),
                Style = (Style)Resources["HudDialogButtonStyle"]
            };
            okButton.Click += (_, _) =>
            {
                soundPlayer.PlayLskClick();
                dialog?.Hide();
            };
            Grid.SetRow(okButton, 2);
            dialogContent.Children.Add(okButton);

            dialog = new ContentDialog
            {
                Title = "Controller Profile Required",
                Content = dialogContent,
                XamlRoot = XamlRoot,
                Style = (Style)Resources["HudContentDialogStyle"]
            };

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
        /// Shows the overlay with 5, hides the menu and swaps the fade timer for the one-second
        /// countdown timer.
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
        /// True only when the manager has an active profile and reports it as fully compatible.
        /// UpdateProfileStatusUI uses the same test to decide between its states.
        /// </summary>
        private static bool HasCompatibleActiveProfile()
        {
            var manager = RCSControllerManager.Instance;
            var profile = manager.ActiveProfile;
            return profile != null && manager.IsProfileFullyCompatible(profile);
        }

        /// <summary>
        /// Uses the same single-overlay pattern as ShowMappingPage, with the help view.
        /// </summary>
        private void ShowHelpPage()
        {
            if (overlayContainer.Visibility == Visibility.Visible)
                return;

            helpView = new RCSHelpView(() => OnOverlayBackRequested(null, EventArgs.Empty))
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
        /// Shared close path for all three overlays: hide and empty the container, restore the menu
        /// chrome and resume the pulsing fade.
        /// </summary>
        private void OnOverlayBackRequested(object? sender, EventArgs e)
        {
            overlayContainer.Visibility = Visibility.Collapsed;
            overlayContainer.Children.Clear();

            ShowMenuUIElements();

            fadeTimer?.Start();
        }

        /// <summary>
        /// Hides the menu and all border chrome so the overlay covers the screen.
        /// ShowMenuUIElements reverses exactly this set of elements.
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

        /// <summary>
        /// Same as the other overlays, but the report view also gets a callback for playing the LSK
        /// click.
        /// </summary>
        private void ShowReportPage()
        {
            if (overlayContainer.Visibility == Visibility.Visible)
                return;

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

        private string GetTrainingModeImageAsset()
        {
            return trainingMode switch
            {
                RCTrainingMode.HTT => "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Training/rc_menu_scene_training_mode_htt_image.png",
                RCTrainingMode.Combo => "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Training/rc_menu_scene_training_mode_combo_image.png",
                RCTrainingMode.Full => "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Training/rc_menu_scene_training_mode_full_image.png",
                _ => "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/Training/rc_menu_scene_training_mode_att_image.png"
            };
        }

        private void OnBackgroundTargetCreationTick(object? sender, object e)
        {
            CreateRandomTGT();
        }

        /// <summary>
        /// Spawns the target with the current number, then advances it. After 50 the count wraps to
        /// 1.
        /// </summary>
        private void CreateRandomTGT()
        {
            CreateMainTGT(backgroundTGTNumber);
            if (backgroundTGTNumber >= 50)
            {
                backgroundTGTNumber = 1;
            }
            else
            {
                backgroundTGTNumber++;
            }
        }

        /// <summary>
        /// Builds a 71 px numbered circle just above the top edge (y = -40) at a random x in
        /// 0..1435. One of three motion types is picked at random: roughly straight down, down-left
        /// or down-right.
        /// </summary>
        private void CreateMainTGT(int tgtNumber)
        {
            var container = new Grid
            {
                Width = 71,
                Height = 71
            };

            // Hollow red circle with the target number centered inside.
            var symbol = new Ellipse
            {
                Width = 71,
                Height = 71,
                Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(204, 201, 22, 0)),
                StrokeThickness = 4,
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0))
            };

            var numberText = new TextBlock
            {
                Text = tgtNumber.ToString(),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(204, 201, 22, 0)),
                FontSize = 34,
                FontFamily = new FontFamily("Helvetica"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                // Optical tuning: shift the digit up slightly from geometric
                // center; single digits also shift slightly left.
                Margin = tgtNumber > 9
                    ? new Thickness(0, -2, 0, 0)
                    : new Thickness(-1.5, -2, 0, 0)
            };

            container.Children.Add(symbol);
            container.Children.Add(numberText);

            double startX = random.NextDouble() * 1435;
            double startY = -40;

            int velocityX = 0;
            int velocityY = 0;

            int type = random.Next(3);
            switch (type)
            {
                case 0:
                    // Type 0: x speed is one of -6..6 in steps of 2 and y speed is 16, 18 or 20.
                    // Types 1 and 2 fall more slowly (10..16) and drift left (-12..-6) or right
                    // (6..12).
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

            // 1000 / 30 ms gives a divisor of 33.3, so each tick moves velocity*0.03 px. At 33.3
            // ticks per second, the velocities above are pixels per second. A y speed of 18 takes
            // about 59 s to fall from -40 to past 1020.
            double perTickDivisor = FIXED_HEIGHT / backgroundAnimationTimer!.Interval.TotalMilliseconds;
            var target = new AnimatedTarget
            {
                Element = container,
                X = startX,
                Y = startY,
                VelocityX = velocityX / perTickDivisor,
                VelocityY = velocityY / perTickDivisor
            };

            Canvas.SetLeft(container, target.X);
            Canvas.SetTop(container, target.Y);
            // A negative z-index keeps the targets behind the canvas's other content.
            Canvas.SetZIndex(container, -1);

            BackgroundTargetsCanvas.Children.Add(container);
            backgroundTargets.Add(target);
        }

        /// <summary>
        /// Walks the list backward so that RemoveAt does not skip the next entry. A target is
        /// removed once it drops below 1020 or drifts past -20 or 1526 horizontally; every other
        /// target gets its new canvas position.
        /// </summary>
        private void OnBackgroundAnimationTick(object? sender, object e)
        {
            for (int i = backgroundTargets.Count - 1; i >= 0; i--)
            {
                var target = backgroundTargets[i];
                target.X += target.VelocityX;
                target.Y += target.VelocityY;

                if (target.Y > 1020 || target.X < -20 || target.X > 1526)
                {
                    BackgroundTargetsCanvas.Children.Remove(target.Element);
                    backgroundTargets.RemoveAt(i);
                    if (timeBetweenTGTs >= 1)
                    {
                        timeBetweenTGTs -= 0.3;
                    }
                }
                else
                {
                    Canvas.SetLeft(target.Element, target.X);
                    Canvas.SetTop(target.Element, target.Y);
                }
            }
        }

        /// <summary>
        /// Position and per-tick velocity of one background target, in canvas pixels.
        /// </summary>
        private class AnimatedTarget
        {
            public FrameworkElement? Element { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double VelocityX { get; set; }
            public double VelocityY { get; set; }
        }

        /// <summary>
        /// One entry from the controller integration: its display name and the profile type the
        /// menu adopts for it.
        /// </summary>
        private sealed class DetectedControllerInfo
        {
            public string DisplayName { get; init; } = string.Empty;
            public RCSControllerType ProfileType { get; init; }
        }
    }
}
