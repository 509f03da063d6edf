/*
 * Drives the UAV test's start menu. It picks practice or full session values in the shared
 * UAVSettings instance and mirrors them onto the toggles, chips and question counter. Whenever a
 * full session or the composite profile applies, it greys out and disables the editable controls.
 * Mouse, touch and keyboard input all pass through the same guards, which ignore input while the
 * countdown runs or while the caller-supplied overlay grid holds the help view or the report
 * popup. Starting hides the menu, runs a five-step countdown on a one-second DispatcherTimer and
 * then invokes the start callback, while a 50 ms timer pulses the tap-to-start label until then.
 */
using System;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;

namespace AFOQTTBASPrep.Views
{
    /// <summary>
    /// UAV test main menu - session settings and tap to start
    /// Displays countdown animation before starting the test
    /// </summary>
    public sealed partial class UAVMenuScene : UserControl
    {
        /// <summary>
        /// Called from OnNavigationBackButtonClick only when no countdown is running and neither
        /// overlay is visible; the fade timer is stopped just before the call.
        /// </summary>
        private readonly System.Action onBackPressed;
        /// <summary>
        /// Called when the countdown reaches zero; MainMenuContent is still collapsed at that point
        /// and this control does not show it again.
        /// </summary>
        private readonly System.Action onStartGame;

        // Settings
        private UAVSettings settings;
        /// <summary>
        /// Shared SoundManager instance. Each accepted settings change, opening help or the report
        /// popup, and closing help play the LSK toggle sound, and each countdown step above zero
        /// plays a beep.
        /// </summary>
        private SoundManager soundManager;

        // Overlay container for showing popups over TapToStart view
        private Grid overlayContainer;

        // Countdown
        private DispatcherTimer countdownTimer;
        /// <summary>
        /// StartCountdown sets this to 5 before the timer starts, so the first number shown is 5,
        /// not this initializer.
        /// </summary>
        private int countdownValue = 6;
        /// <summary>
        /// Set by StartCountdown and cleared only when Back cancels the countdown. While it is
        /// true, every settings handler, the help and report buttons and the start path return
        /// early.
        /// </summary>
        private bool isCountdownRunning = false;

        // Animation
        private DispatcherTimer fadeTimer;
        /// <summary>
        /// Direction flag for OnFadeTick: true raises the label's opacity, false lowers it.
        /// </summary>
        private bool fadeIn = true;

        // Report errors popup view (created dynamically)
        private UAVReportErrorsSuggestionsView? reportPopup;

        /// <summary>Opacity of controls that are locked in full mode.</summary>
        private const double LockedControlOpacity = 0.4;

        /// <summary>
        /// Mode chip image used when neither UAVSessionModes.IsFull nor the composite profile
        /// applies.
        /// </summary>
        private const string ModePracticeAsset =
            "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_mode_practice_image.png";

        /// <summary>
        /// Mode chip image used when UAVSessionModes.IsFull or
        /// FullTbasRunContext.UsesCompositeUavProfile is true.
        /// </summary>
        private const string ModeFullAsset =
            "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_mode_full_image.png";

        /// <summary>
        /// Static label beside the mode chip, set once in LoadStaticImagesAsync.
        /// </summary>
        private const string ModeTextAsset =
            "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_mode_text_image.png";

        public UAVMenuScene(System.Action onBackPressed, System.Action onStartGame, Grid overlayContainer)
        {
            // Must run first, because LoadSettings and ApplyModeAppearance below read and write
            // the named XAML elements.
            this.InitializeComponent();
            this.onBackPressed = onBackPressed;
            this.onStartGame = onStartGame;
            this.overlayContainer = overlayContainer;
            // Lets OnLoaded give this control focus, which is what routes key presses to
            // OnPreviewKeyDown.
            this.IsTabStop = true;
            this.Loaded += OnLoaded;
            // PreviewKeyDown tunnels, so the shortcuts are seen before any focused child control
            // handles the key.
            this.PreviewKeyDown += OnPreviewKeyDown;

            // Initialize settings
            settings = UAVSettings.Instance;
            soundManager = SoundManager.Instance;

            // The composite profile takes precedence, so full values apply even when
            // UAVSessionModes reports practice.
            if (FullTbasRunContext.UsesCompositeUavProfile)
            {
                ApplyFullModeValues();
            }
            else if (UAVSessionModes.IsFull)
            {
                ApplyFullModeValues();
            }
            else
            {
                // Practice path: saving is turned back on and the stored practice values are
                // reloaded, undoing any full-mode values left in the shared settings object.
                settings.SuppressSave = false;
                settings.ReloadPracticeSettings();
            }

            // Initialize timers
            InitializeTimers();

            // Load current settings
            LoadSettings();

            // Runs after LoadSettings so the enable and opacity state matches the mode chosen just
            // above.
            ApplyModeAppearance();

            // Start fade animation
            StartFadeAnimation();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Without focus, none of the keyboard shortcuts reach this control.
            this.Focus(FocusState.Programmatic);
            // Fire-and-forget. The images load one after another, and the rest of the UI does not
            // wait for them.
            _ = LoadStaticImagesAsync();
        }

        private async System.Threading.Tasks.Task LoadStaticImagesAsync()
        {
            // Very used images eagerly loaded
            await SetPackagedImageAsync(UAVLogo,
                "ms-appx:///Assets/TBAS/UAV/Pointers/MQ9/MQ-9 Model.png");
            await SetPackagedImageAsync(ReportErrorsButtonImage,
                "ms-appx:///Assets/SpecialTestImages/BC/bc_report_suggestion_button.png");
            await SetPackagedImageAsync(AddQuestionsButtonImage,
                "ms-appx:///Assets/TBAS/UAV/UI/uav_simulator_add_question_button_image.png");
            await SetPackagedImageAsync(SubtractQuestionsButtonImage,
                "ms-appx:///Assets/TBAS/UAV/UI/uav_simulator_subtract_question_button_image.png");
            await SetPackagedImageAsync(ModeTextImage, ModeTextAsset);
            await SetPackagedImageAsync(DifficultyTextImage,
                "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_difficulty_text_image.png");
            await SetPackagedImageAsync(RapidFireTextImage,
                "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_rapid_fire_text_image.png");
            await SetPackagedImageAsync(ShowCorrectTextImage,
                "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_show_correct_tgt_text_image.png");
            // Sets the ImageSource of BackgroundImageBrush instead of an Image control, with the
            // same fallback rules as SetPackagedImageAsync.
            await SetPackagedBrushImageAsync(
                "ms-appx:///Assets/TBAS/UAV/Environment/BackgroundScreenShot.png");
            // Runs again after ModeTextImage has its source, so the lock is applied once the
            // static images are in place.
            ApplyModeRowLock(FullTbasRunContext.LockMenuModeToggle);
        }

        private void InitializeTimers()
        {
            // Countdown timer - ticks every 1 second
            countdownTimer = new DispatcherTimer();
            // One tick per countdown step, so a countdown from 5 takes about five seconds.
            countdownTimer.Interval = TimeSpan.FromSeconds(1);
            countdownTimer.Tick += OnCountdownTick;

            // Fade timer - ticks every 0.05 seconds
            fadeTimer = new DispatcherTimer();
            // At 0.02 opacity per tick, a sweep between 0.3 and 1.0 takes about 35 ticks, roughly
            // 1.75 seconds.
            fadeTimer.Interval = TimeSpan.FromMilliseconds(50);
            fadeTimer.Tick += OnFadeTick;
        }

        private void LoadSettings()
        {
            // Shows the count as, for example, "20 Questions"; the increase and decrease handlers
            // rewrite the label in the same format.
            QuestionsLabel.Text = $"{settings.TotalTestQuestions} Questions";
            RapidFireToggle.IsChecked = settings.IsRapidFireMode;
            // Chooses the on or off artwork from the settings value, not from the toggle, so it is
            // correct even before any click.
            UpdateRapidFireImage();

            // Audio callouts always on (kept in settings for compatibility)
            settings.IsDesiredAudioCalloutOn = true;

            ShowCorrectToggle.IsChecked = settings.IsShowCorrectAnswerIfIncorrect;
            UpdateShowCorrectImage();
            // Not awaited; the mode and difficulty chips update asynchronously after LoadSettings
            // returns.
            UpdateChipImagesAsync();
        }

        private void ApplyFullModeValues()
        {
            settings.ApplyFullModeValues();
        }

        private void ApplyModeRowLock(bool modeToggleLocked)
        {
            // The mode button, both mode images and the row panel are handed to the shared lock
            // helper together with the page resources.
            TbasMenuModeRowLock.Apply(Resources, ModeButton, modeToggleLocked,
                ModeChipImage, ModeTextImage, ModeRowPanel);
        }

        private void ApplyModeAppearance()
        {
            // Full values are locked when either the session mode is full or the composite profile
            // is active, matching the checks in the constructor and in UpdateChipImagesAsync.
            bool full = UAVSessionModes.IsFull || FullTbasRunContext.UsesCompositeUavProfile;
            // Locked controls are dimmed to 0.4 and unlocked ones return to full opacity, so
            // switching back to practice restores them.
            double sessionOpacity = full ? LockedControlOpacity : 1.0;

            // Every element is null-checked before use. Text images only have their opacity
            // changed, while buttons and toggles are also disabled.
            if (DifficultyButton != null)
            {
                DifficultyButton.IsEnabled = !full;
                DifficultyButton.Opacity = sessionOpacity;
            }

            if (DifficultyTextImage != null)
            {
                DifficultyTextImage.Opacity = sessionOpacity;
            }

            if (IncreaseQuestionsButton != null)
            {
                IncreaseQuestionsButton.IsEnabled = !full;
                IncreaseQuestionsButton.Opacity = sessionOpacity;
            }

            if (DecreaseQuestionsButton != null)
            {
                DecreaseQuestionsButton.IsEnabled = !full;
                DecreaseQuestionsButton.Opacity = sessionOpacity;
            }

            if (QuestionsLabel != null)
            {
                QuestionsLabel.Opacity = sessionOpacity;
            }

            if (RapidFireToggle != null)
            {
                RapidFireToggle.IsEnabled = !full;
                RapidFireToggle.Opacity = sessionOpacity;
            }

            if (RapidFireTextImage != null)
            {
                RapidFireTextImage.Opacity = sessionOpacity;
            }

            if (ShowCorrectToggle != null)
            {
                ShowCorrectToggle.IsEnabled = !full;
                ShowCorrectToggle.Opacity = sessionOpacity;
            }

            if (ShowCorrectTextImage != null)
            {
                ShowCorrectTextImage.Opacity = sessionOpacity;
            }

            // Refreshes the mode chip so it follows the new mode.
            UpdateChipImagesAsync();
            ApplyModeRowLock(FullTbasRunContext.LockMenuModeToggle);
        }

        private async System.Threading.Tasks.Task UpdateChipImagesAsync()
        {
            // Uses the same full-or-composite test as ApplyModeAppearance, so the chip and the
            // lock state agree.
            string modeAsset = UAVSessionModes.IsFull || FullTbasRunContext.UsesCompositeUavProfile
                ? ModeFullAsset
                : ModePracticeAsset;
            await SetPackagedImageAsync(ModeChipImage, modeAsset);

            // Difficulty chip follows settings.DifficultyIsHard, which OnDifficultyButtonClick
            // flips.
            string difficultyAsset = settings.DifficultyIsHard
                ? "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_difficulty_hard_image.png"
                : "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_difficulty_easy_image.png";
            await SetPackagedImageAsync(DifficultyChipImage, difficultyAsset);
            // Runs after both chip images are set.
            ApplyModeRowLock(FullTbasRunContext.LockMenuModeToggle);
        }

        private void StartFadeAnimation()
        {
            fadeTimer.Start();
        }

        private void OnFadeTick(object sender, object e)
        {
            // Ping-pongs between the bounds: the label rises in 0.02 steps until it reaches 1.0,
            // then falls until it reaches 0.3, and repeats.
            if (fadeIn)
            {
                // Fade in - increase opacity
                TapToStartLabel.Opacity += 0.02;
                if (TapToStartLabel.Opacity >= 1.0)
                {
                    fadeIn = false;
                }
            }
            else
            {
                // Fade out - decrease opacity
                TapToStartLabel.Opacity -= 0.02;
                if (TapToStartLabel.Opacity <= 0.3)
                {
                    fadeIn = true;
                }
            }
        }

        /// <summary>
        /// All settings handlers share this guard, so clicks and keys are ignored while the
        /// countdown or an overlay is showing.
        /// </summary>
        private void OnModeButtonClick(object sender, RoutedEventArgs e)
        {
            // Don't allow settings changes during countdown or while popup is showing
            if (isCountdownRunning || (overlayContainer?.Visibility == Visibility.Visible) ||
                (reportPopup?.Visibility == Visibility.Visible))
                return;

            // When the run context locks the mode toggle, clicks do nothing and no sound plays.
            if (FullTbasRunContext.LockMenuModeToggle)
                return;

            // Flips the session mode. Going to practice re-enables saving and reloads the stored
            // practice values, while going to full applies the fixed full values.
            if (UAVSessionModes.IsFull)
            {
                UAVSessionModes.Set(isFull: false);
                settings.SuppressSave = false;
                settings.ReloadPracticeSettings();
            }
            else
            {
                UAVSessionModes.Set(isFull: true);
                ApplyFullModeValues();
            }

            // Both calls refresh the whole panel after the switch: LoadSettings rewrites labels,
            // toggles and chips, and ApplyModeAppearance enables or dims the controls.
            LoadSettings();
            ApplyModeAppearance();
            soundManager.PlayLSKToggle();
        }

        private void OnDifficultyButtonClick(object sender, RoutedEventArgs e)
        {
            // Don't allow settings changes during countdown or while popup is showing
            if (isCountdownRunning || (overlayContainer?.Visibility == Visibility.Visible) ||
                (reportPopup?.Visibility == Visibility.Visible))
                return;

            // Only UAVSessionModes.IsFull is checked here; in the composite profile
            // ApplyModeAppearance has already disabled the button.
            if (UAVSessionModes.IsFull)
                return;

            // Only the chip image changes; no other control depends on difficulty.
            settings.DifficultyIsHard = !settings.DifficultyIsHard;
            UpdateChipImagesAsync();
            soundManager.PlayLSKToggle();
        }

        private void OnIncreaseQuestionsClick(object sender, RoutedEventArgs e)
        {
            // Don't allow settings changes during countdown or while popup is showing
            if (isCountdownRunning || (overlayContainer?.Visibility == Visibility.Visible) ||
                (reportPopup?.Visibility == Visibility.Visible))
                return;

            // The question count is fixed in full and composite sessions, so the key and button
            // paths both stop here.
            if (UAVSessionModes.IsFull || FullTbasRunContext.UsesCompositeUavProfile)
                return;

            // The count is capped at 48. At 48, Up, Add or the button do nothing and play no
            // sound.
            if (settings.TotalTestQuestions < 48)
            {
                settings.TotalTestQuestions++;
                QuestionsLabel.Text = $"{settings.TotalTestQuestions} Questions";
                soundManager.PlayLSKToggle();
            }
        }

        private void OnDecreaseQuestionsClick(object sender, RoutedEventArgs e)
        {
            // Don't allow settings changes during countdown or while popup is showing
            if (isCountdownRunning || (overlayContainer?.Visibility == Visibility.Visible) ||
                (reportPopup?.Visibility == Visibility.Visible))
                return;

            if (UAVSessionModes.IsFull || FullTbasRunContext.UsesCompositeUavProfile)
                return;

            // The count never goes below 1. At 1, a decrease is ignored without sound.
            if (settings.TotalTestQuestions > 1)
            {
                settings.TotalTestQuestions--;
                QuestionsLabel.Text = $"{settings.TotalTestQuestions} Questions";
                soundManager.PlayLSKToggle();
            }
        }

        private void OnRapidFireToggleClick(object sender, RoutedEventArgs e)
        {
            // Don't allow settings changes during countdown or while popup is showing
            if (isCountdownRunning || (overlayContainer?.Visibility == Visibility.Visible) ||
                (reportPopup?.Visibility == Visibility.Visible))
            {
                // Restore previous state since toggle was already changed
                RapidFireToggle.IsChecked = !RapidFireToggle.IsChecked;
                return;
            }

            if (UAVSessionModes.IsFull)
                return;

            // IsChecked is a nullable bool, so the comparison treats an indeterminate state as
            // off.
            settings.IsRapidFireMode = RapidFireToggle.IsChecked == true;
            UpdateRapidFireImage();
            soundManager.PlayLSKToggle();
        }

        private void UpdateRapidFireImage()
        {
            // Synchronous wrapper so callers can trigger the asynchronous image swap without
            // awaiting it.
            _ = UpdateRapidFireImageAsync();
        }

        private async System.Threading.Tasks.Task UpdateRapidFireImageAsync()
        {
            string asset = settings.IsRapidFireMode
                ? "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_rapid_fire_mode_button_on_image.png"
                : "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_rapid_fire_mode_button_off_image.png";
            await SetPackagedImageAsync(RapidFireToggleImage, asset);
        }

        private void OnShowCorrectToggleClick(object sender, RoutedEventArgs e)
        {
            // Don't allow settings changes during countdown or while popup is showing
            if (isCountdownRunning || (overlayContainer?.Visibility == Visibility.Visible) ||
                (reportPopup?.Visibility == Visibility.Visible))
            {
                // Restore previous state since toggle was already changed
                ShowCorrectToggle.IsChecked = !ShowCorrectToggle.IsChecked;
                return;
            }

            if (UAVSessionModes.IsFull)
                return;

            settings.IsShowCorrectAnswerIfIncorrect = ShowCorrectToggle.IsChecked == true;
            UpdateShowCorrectImage();
            soundManager.PlayLSKToggle();
        }

        private void UpdateShowCorrectImage()
        {
            // Same fire-and-forget wrapper pattern as UpdateRapidFireImage.
            _ = UpdateShowCorrectImageAsync();
        }

        private async System.Threading.Tasks.Task UpdateShowCorrectImageAsync()
        {
            string asset = settings.IsShowCorrectAnswerIfIncorrect
                ? "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_show_correct_mode_button_on_image.png"
                : "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_show_correct_mode_button_off_image.png";
            await SetPackagedImageAsync(ShowCorrectToggleImage, asset);
        }

        /// <summary>
        /// Static helper used for every Image element here; a null target or a blank URI is a
        /// silent no-op.
        /// </summary>
        private static async System.Threading.Tasks.Task SetPackagedImageAsync(Image? target, string msAppxUri)
        {
            if (target == null || string.IsNullOrWhiteSpace(msAppxUri)) return;
            try
            {
                var img = await SpecialAssetLoader.LoadPackagedImageAsync(msAppxUri);
                // If the asset loader returns null, a BitmapImage is built straight from the same
                // ms-appx URI.
                target.Source = img ?? new BitmapImage(new Uri(msAppxUri));
            }
            catch (Exception ex){
                // Any exception from the loader falls back to a direct BitmapImage from the same
                // URI.
                target.Source = new BitmapImage(new Uri(msAppxUri));
            }
        }

        private async System.Threading.Tasks.Task SetPackagedBrushImageAsync(string msAppxUri)
        {
            if (BackgroundImageBrush == null || string.IsNullOrWhiteSpace(msAppxUri)) return;
            try
            {
                var img = await SpecialAssetLoader.LoadPackagedImageAsync(msAppxUri);
                BackgroundImageBrush.ImageSource = img ?? new BitmapImage(new Uri(msAppxUri));
            }
            catch (Exception ex)
            {
                BackgroundImageBrush.ImageSource = new BitmapImage(new Uri(msAppxUri));
            }
        }

        private void OnTapToStartClick(object sender, PointerRoutedEventArgs e)
        {
            TryStartGameFromInput();
        }

        // Centralizes "tap/enter to start" logic so keyboard and mouse share the same rules.
        private void TryStartGameFromInput()
        {
            // Don't allow starting game during countdown or while popup is showing
            if (isCountdownRunning || (overlayContainer?.Visibility == Visibility.Visible) ||
                (reportPopup?.Visibility == Visibility.Visible))
                return;

            // Only reached when no countdown is running and neither overlay is visible, so a
            // second tap cannot restart a countdown already in progress.
            StartCountdown();
        }

        private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Keep keyboard shortcuts out of the report popup's text inputs.
            if (reportPopup?.Visibility == Visibility.Visible)
                return;

            // Handle Help page events
            if (overlayContainer?.Visibility == Visibility.Visible)
            {
                // Only Escape, Delete and H close help. Other keys are left unhandled, and the
                // return below keeps menu shortcuts from acting behind the help view.
                switch (e.Key)
                {
                    case VirtualKey.Escape:
                    case VirtualKey.Delete:
                    case VirtualKey.H:
                        HideHelpPage();
                        e.Handled = true;
                        break;
                }
                return;
            }

            // Map common navigation/action keys to the same paths as touch interactions.
            switch (e.Key)
            {
                case VirtualKey.Escape:
                case VirtualKey.Delete:
                    // Keyboard paths pass null sender and args; the called handlers never read
                    // them.
                    OnNavigationBackButtonClick(null, null);
                    e.Handled = true;
                    break;

                case VirtualKey.Enter:
                case VirtualKey.Space:
                    TryStartGameFromInput();
                    e.Handled = true;
                    break;

                case VirtualKey.H:
                    OnHelpButtonClick(null, null);
                    e.Handled = true;
                    break;

                // Up and the numeric-pad Add key share the increase path, including its mode lock
                // and the 48 cap.
                case VirtualKey.Up:
                case VirtualKey.Add:
                    OnIncreaseQuestionsClick(null, null);
                    e.Handled = true;
                    break;

                // Down and Subtract share the decrease path, including its minimum of 1.
                case VirtualKey.Down:
                case VirtualKey.Subtract:
                    OnDecreaseQuestionsClick(null, null);
                    e.Handled = true;
                    break;
            }
        }

        private void StartCountdown()
        {
            // Set first, so any input arriving during the countdown hits the guards.
            isCountdownRunning = true;

            // Stop the tap to start fade animation
            fadeTimer.Stop();

            // Hide the main menu content and show countdown overlay
            MainMenuContent.Visibility = Visibility.Collapsed;
            // Start value of the countdown; the first tick shows 4, because the value is
            // decremented before it is displayed.
            countdownValue = 5;
            CountdownText.Text = countdownValue.ToString();
            CountdownOverlay.Visibility = Visibility.Visible;

            // The first tick fires one second later; 5 is already on screen from the line above.
            countdownTimer.Start();
        }

        private void OnCountdownTick(object sender, object e)
        {
            // Starting from 5, ticks show 4, 3, 2 and 1 with a beep each, and the fifth tick
            // reaches 0 and starts the game.
            countdownValue--;
            if (countdownValue > 0)
            {
                CountdownText.Text = countdownValue.ToString();
                //play beep sound
                soundManager.PlayBeep();
            }
            else
            {
                // The timer must stop here, or later ticks would keep decrementing and invoke
                // onStartGame again.
                countdownTimer.Stop();
                CountdownOverlay.Visibility = Visibility.Collapsed;

                // Start the game
                onStartGame?.Invoke();
            }
        }

        private void OnNavigationBackButtonClick(object sender, RoutedEventArgs e)
        {
            // If countdown is running, cancel it and return to main menu
            if (isCountdownRunning)
            {
                countdownTimer.Stop();
                isCountdownRunning = false;
                CountdownOverlay.Visibility = Visibility.Collapsed;
                MainMenuContent.Visibility = Visibility.Visible;

                fadeTimer.Start();
                return;
            }

            // Don't allow back during settings panels
            if (overlayContainer?.Visibility == Visibility.Visible ||
                (reportPopup?.Visibility == Visibility.Visible))
                return;

            // Stops the pulse so its timer does not keep ticking after the menu is left.
            fadeTimer.Stop();
            onBackPressed?.Invoke();
        }

        private void OnHelpButtonClick(object sender, RoutedEventArgs e)
        {
            // Don't allow opening help during countdown or while another popup is showing
            if (isCountdownRunning || (reportPopup?.Visibility == Visibility.Visible))
                return;

            soundManager.PlayLSKToggle();
            ShowHelpPage();
        }

        private void ShowHelpPage()
        {
            // With no overlay container supplied, help cannot be shown, and the call returns
            // without hiding any buttons.
            if (overlayContainer == null)
                return;

            // Hide the main menu buttons while help is showing
            NavigationBackButton.Visibility = Visibility.Collapsed;
            HelpButton.Visibility = Visibility.Collapsed;
            ReportErrorsButton.Visibility = Visibility.Collapsed;

            // Clear any existing children from the overlay container
            overlayContainer.Children.Clear();

            // Create and add the Help view to the overlay container
            var helpView = new UAVHelpView(onBackPressed: () => HideHelpPage());

            overlayContainer.Children.Add(helpView);
            overlayContainer.Visibility = Visibility.Visible;
        }

        private void HideHelpPage()
        {
            if (overlayContainer == null)
                return;

            // Closing help plays the toggle sound whether it is closed by key or by the view's
            // back action.
            soundManager.PlayLSKToggle();
            // Hide the overlay and clear its children
            overlayContainer.Visibility = Visibility.Collapsed;
            // Clearing the children drops the help view, so every visit builds a new one.
            overlayContainer.Children.Clear();

            // Reshow main menu buttons
            NavigationBackButton.Visibility = Visibility.Visible;
            HelpButton.Visibility = Visibility.Visible;
            ReportErrorsButton.Visibility = Visibility.Visible;
        }

        private void OnReportErrorsButtonClick(object? sender, RoutedEventArgs e)
        {
            // Don't allow opening report errors during countdown
            if (isCountdownRunning || (overlayContainer?.Visibility == Visibility.Visible))
                return;

            soundManager.PlayLSKToggle();
            ShowReportErrorsPopup();
        }

        private void ShowReportErrorsPopup()
        {
            if (overlayContainer == null)
                return;

            // Hide the main menu buttons while the popup is showing
            NavigationBackButton.Visibility = Visibility.Collapsed;
            HelpButton.Visibility = Visibility.Collapsed;
            ReportErrorsButton.Visibility = Visibility.Collapsed;

            // Clear any existing children from the overlay container
            overlayContainer.Children.Clear();

            // Create and add the Report Errors & Suggestions popup to the overlay
            reportPopup = new UAVReportErrorsSuggestionsView(
                onClose: () => HideReportErrorsPopup(),
                onSubmitSuccess: () => soundManager.PlayLSKToggle()
            );

            overlayContainer.Children.Add(reportPopup);
            overlayContainer.Visibility = Visibility.Visible;

            // Show the popup
            reportPopup.Show();
        }

        /// <summary>
        /// Async void because it is called from the popup's close callback. It awaits Hide before
        /// collapsing the overlay, so the popup's own hide finishes first.
        /// </summary>
        private async void HideReportErrorsPopup()
        {
            // Returns if the popup is already gone, so a repeated close call does nothing.
            if (overlayContainer == null || reportPopup == null)
                return;

            // Hide the popup
            await reportPopup.Hide();

            // Hide the overlay and reshowing navbuttons
            overlayContainer.Visibility = Visibility.Collapsed;
            overlayContainer.Children.Clear();
            NavigationBackButton.Visibility = Visibility.Visible;
            HelpButton.Visibility = Visibility.Visible;
            ReportErrorsButton.Visibility = Visibility.Visible;

            // Cleared last, so the guards only treat the popup as gone after the overlay is
            // collapsed and the buttons are back.
            reportPopup = null;
        }
    }
}
