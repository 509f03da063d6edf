/*
 * Runs the UAV test's start menu. At construction it copies the shared UAVSettings singleton into
 * the toggles and labels, and each later change by the user writes straight back to that
 * singleton. Pointer clicks and keyboard shortcuts lead into the same handlers. Most of those
 * handlers return early while a countdown is running, the help overlay is open or the report popup
 * is open. Starting runs a one-second timer countdown that ends by invoking onStartGame. The help
 * and report views are placed in a caller-supplied overlay Grid, and that Grid's Visibility is
 * what the scene uses to tell that an overlay is open.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using Windows.System;
using Microsoft.UI.Text;

using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class UAVMenuScene : UserControl
    {
        /// <summary>
        /// Invoked only when back is pressed while no countdown, help overlay or report popup is
        /// active.
        /// </summary>
        private readonly Action onBackPressed;
        /// <summary>
        /// Invoked from OnCountdownTick once the countdown reaches zero.
        /// </summary>
        private readonly Action onStartGame;
        /// <summary>
        /// Supplied by the caller and may be null. The ?. checks then treat the overlay as closed,
        /// and ShowHelpPage and ShowReportErrorsPopup do nothing.
        /// </summary>
        private readonly Grid overlayContainer;

        // Countdown
        private DispatcherTimer countdownTimer;
        /// <summary>
        /// Replaced with 5 in StartCountdown before the timer runs, so this starting value is never
        /// shown.
        /// </summary>
        private int countdownValue = 6;
        /// <summary>
        /// Set by StartCountdown and cleared only by the back handler. While it is true, the
        /// setting, start, help and report handlers all return early.
        /// </summary>
        private bool isCountdownRunning;

        // Tap to Start animation
        private DispatcherTimer fadeTimer;
        /// <summary>
        /// Direction of the Tap to Start pulse: true raises the opacity, false lowers it.
        /// </summary>
        private bool fadeIn = true;

        // Settings
        private UAVSettings settings;
        /// <summary>
        /// Shared instance whose toggle and beep sounds give feedback for menu actions and
        /// countdown ticks.
        /// </summary>
        private SoundManager soundManager;

        /// <summary>
        /// Non-null from ShowReportErrorsPopup until HideReportErrorsPopup finishes. The input
        /// guards check its Visibility to block the menu underneath it.
        /// </summary>
        private UAVReportErrorsSuggestionsView? reportPopup;

        public UAVMenuScene(Action onBackPressed, Action onStartGame, Grid overlayContainer)
        {
            // Must run first, because every named element used below (toggles, labels, timers'
            // targets) is created here.
            this.InitializeComponent();
            this.onBackPressed = onBackPressed;
            this.onStartGame = onStartGame;
            this.overlayContainer = overlayContainer;

            // IMPORTANT: ensure we can receive keyboard input.
            this.IsTabStop = true;

            this.Loaded += OnLoaded;
            // A preview (tunneling) key event, so shortcuts reach this handler before focused
            // child controls such as the toggles can consume Enter or Space.
            this.PreviewKeyDown += OnPreviewKeyDown;

            settings = UAVSettings.Instance;
            soundManager = SoundManager.Instance;

            // The timers have to exist before StartFadeAnimation calls fadeTimer.Start, so this
            // call must stay ahead of it.
            InitializeTimers();
            LoadSettings();
            StartFadeAnimation();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Focus can only be taken once the control is in the visual tree. Without it,
            // PreviewKeyDown would get no keys until the user clicks.
            this.Focus(FocusState.Programmatic);
            // Fire-and-forget, so the menu appears at once and images fill in as they load. Load
            // failures are handled inside SetPackagedImageAsync.
            _ = LoadStaticImagesAsync();
        }

        /// <summary>
        /// Loads the images one after another, each awaiting the previous one, and finishes by
        /// setting the background brush.
        /// </summary>
        private async Task LoadStaticImagesAsync()
        {
            await SetPackagedImageAsync(UAVLogo, "ms-appx:///Assets/TBAS/UAV/Pointers/MQ9/MQ-9 Model.png");
            await SetPackagedImageAsync(ReportErrorsButtonImage, "ms-appx:///Assets/SpecialTestImages/BC/bc_report_suggestion_button.png");
            await SetPackagedImageAsync(AddQuestionsButtonImage, "ms-appx:///Assets/TBAS/UAV/UI/uav_simulator_add_question_button_image.png");
            await SetPackagedImageAsync(SubtractQuestionsButtonImage, "ms-appx:///Assets/TBAS/UAV/UI/uav_simulator_subtract_question_button_image.png");
            await SetPackagedImageAsync(EasyTextImage, "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_easy_text_image.png");
            await SetPackagedImageAsync(HardTextImage, "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_hard_text_image.png");
            await SetPackagedImageAsync(RapidFireTextImage, "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_rapid_fire_text_image.png");
            await SetPackagedImageAsync(ShowCorrectTextImage, "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_show_correct_tgt_text_image.png");

            await SetPackagedBrushImageAsync("ms-appx:///Assets/TBAS/UAV/Environment/BackgroundScreenShot.png");
        }

        private void InitializeTimers()
        {
            // Countdown timer
            countdownTimer = new DispatcherTimer();
            // Countdown from 5 takes five one-second ticks, about five seconds, before the game
            // starts.
            countdownTimer.Interval = TimeSpan.FromSeconds(1);
            countdownTimer.Tick += OnCountdownTick;

            // Fade animation timer
            fadeTimer = new DispatcherTimer();
            // At a 0.02 opacity step every 50 ms, going from 0.3 to 1.0 takes 35 ticks, about 1.75
            // s each way, or about 3.5 s for a full pulse.
            fadeTimer.Interval = TimeSpan.FromMilliseconds(50);
            fadeTimer.Tick += OnFadeTick;
        }

        /// <summary>
        /// Only the Hard case changes the toggles. When the setting is Easy, the toggles keep the
        /// state the markup gave them, while the images always follow the setting.
        /// </summary>
        private void LoadSettings()
        {
            // Difficulty
            if (settings.DifficultyIsHard)
            {
                EasyToggle.IsChecked = false;
                HardToggle.IsChecked = true;
            }
            // The icon choice comes from settings.DifficultyIsHard, not from the toggle IsChecked
            // values.
            UpdateDifficultyImages();

            // Questions
            QuestionsLabel.Text = $"{settings.TotalTestQuestions} Questions";

            // Rapid Fire
            RapidFireToggle.IsChecked = settings.IsRapidFireMode;
            // The rapid-fire and show-correct images are chosen from the setting values just
            // copied onto the toggles.
            UpdateRapidFireImage();

            // Audio call
            settings.IsDesiredAudioCalloutOn = true;

            // Show Correct
            ShowCorrectToggle.IsChecked = settings.IsShowCorrectAnswerIfIncorrect;
            UpdateShowCorrectImage();
        }

        private void StartFadeAnimation()
        {
            // Stopped when a countdown starts or when navigating back, and restarted when a
            // countdown is cancelled.
            fadeTimer.Start();
        }

        /// <summary>
        /// Bounces the label's opacity between about 0.3 and 1.0. The direction flips on the first
        /// tick that reaches or passes either bound.
        /// </summary>
        private void OnFadeTick(object sender, object e)
        {
            // Simple fade in/out animation
            if (fadeIn)
            {
                TapToStartLabel.Opacity += 0.02;
                if (TapToStartLabel.Opacity >= 1.0)
                    fadeIn = false;
            }
            else
            {
                TapToStartLabel.Opacity -= 0.02;
                if (TapToStartLabel.Opacity <= 0.3)
                    fadeIn = true;
            }
        }

        // Difficulty Toggle
        private void OnDifficultyToggleClick(object sender, RoutedEventArgs e)
        {
            // Same guard as the other setting handlers: no changes during a countdown or while
            // either overlay is visible.
            if (isCountdownRunning || overlayContainer?.Visibility == Visibility.Visible || reportPopup?.Visibility == Visibility.Visible)
                return;

            // If the sender is not a ToggleButton, neither branch matches and only the images are
            // refreshed.
            var clickedToggle = sender as ToggleButton;

            // Radio button behavior - only one can be selected
            if (clickedToggle == EasyToggle)
            {
                // ToggleButton has already flipped the clicked toggle's IsChecked before Click
                // fires. Setting it to true again here keeps one difficulty always selected,
                // making the pair act like radio buttons.
                if (HardToggle.IsChecked == true)
                {
                    // Switching from Hard to Easy
                    EasyToggle.IsChecked = true;
                    HardToggle.IsChecked = false;
                    settings.DifficultyIsHard = false;
                    soundManager.PlayLSKToggle();
                }
                else
                {
                    // Already on Easy, prevent unchecking by re-checking it
                    EasyToggle.IsChecked = true;
                }
            }
            else if (clickedToggle == HardToggle)
            {
                if (EasyToggle.IsChecked == true)
                {
                    // Switching from Easy to Hard
                    EasyToggle.IsChecked = false;
                    HardToggle.IsChecked = true;
                    settings.DifficultyIsHard = true;
                    soundManager.PlayLSKToggle();
                }
                else
                {
                    // Already on Hard, prevent unchecking by re-checking it
                    HardToggle.IsChecked = true;
                }
            }

            // Runs on every click, including a repeat click on the current choice, so the icons
            // always match the setting.
            UpdateDifficultyImages();
        }

        /// <summary>
        /// Synchronous wrapper so handlers and LoadSettings can start the async image swap without
        /// awaiting it.
        /// </summary>
        private void UpdateDifficultyImages()
        {
            _ = UpdateDifficultyImagesAsync();
        }

        private async Task UpdateDifficultyImagesAsync()
        {
            // Only one toggle can be selected at a time with radio button behavior
            if (settings.DifficultyIsHard)
            {
                await SetPackagedImageAsync(EasyToggleImage,
                    "ms-appx:///Assets/TBAS/UAV/UI/uav_simulator_unselected_icon.png");
                await SetPackagedImageAsync(HardToggleImage,
                    "ms-appx:///Assets/TBAS/UAV/UI/uav_simulator_selected_icon.png");
            }
            else
            {
                await SetPackagedImageAsync(EasyToggleImage,
                    "ms-appx:///Assets/TBAS/UAV/UI/uav_simulator_selected_icon.png");
                await SetPackagedImageAsync(HardToggleImage,
                    "ms-appx:///Assets/TBAS/UAV/UI/uav_simulator_unselected_icon.png");
            }
        }

        // Question count
        private void OnIncreaseQuestionsClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning || overlayContainer?.Visibility == Visibility.Visible || reportPopup?.Visibility == Visibility.Visible)
                return;

            // The count stays within 1 to 48. At 48, Up or Add does nothing and plays no sound.
            if (settings.TotalTestQuestions < 48)
            {
                settings.TotalTestQuestions++;
                QuestionsLabel.Text = $"{settings.TotalTestQuestions} Questions";
                soundManager.PlayLSKToggle();
            }
        }

        private void OnDecreaseQuestionsClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning || overlayContainer?.Visibility == Visibility.Visible || reportPopup?.Visibility == Visibility.Visible)
                return;

            // At 1, a decrease is ignored, so the count never reaches zero.
            if (settings.TotalTestQuestions > 1)
            {
                settings.TotalTestQuestions--;
                QuestionsLabel.Text = $"{settings.TotalTestQuestions} Questions";
                soundManager.PlayLSKToggle();
            }
        }

        // Rapid Fire
        private void OnRapidFireToggleClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning || overlayContainer?.Visibility == Visibility.Visible || reportPopup?.Visibility == Visibility.Visible)
            {
                // The click has already flipped IsChecked. Negating it again restores the previous
                // state, so the checkbox keeps matching the unchanged setting.
                RapidFireToggle.IsChecked = !RapidFireToggle.IsChecked;
                return;
            }

            // An indeterminate (null) state counts as off.
            settings.IsRapidFireMode = RapidFireToggle.IsChecked ?? false;
            UpdateRapidFireImage();
            soundManager.PlayLSKToggle();
        }

        private void UpdateRapidFireImage()
        {
            // Fire-and-forget wrapper matching UpdateDifficultyImages.
            _ = UpdateRapidFireImageAsync();
        }

        private async Task UpdateRapidFireImageAsync()
        {
            string imageFile = settings.IsRapidFireMode ?
                "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_rapid_fire_mode_button_on_image.png" :
                "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_scene_rapid_fire_mode_button_off_image.png";
            await SetPackagedImageAsync(RapidFireToggleImage, imageFile);
        }

        // Show Correct
        private void OnShowCorrectToggleClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning || overlayContainer?.Visibility == Visibility.Visible || reportPopup?.Visibility == Visibility.Visible)
            {
                // Reverses the click's own flip while input is blocked, in the same way as the
                // rapid-fire toggle.
                ShowCorrectToggle.IsChecked = !ShowCorrectToggle.IsChecked;
                return;
            }

            // As with rapid fire, null counts as off.
            settings.IsShowCorrectAnswerIfIncorrect = ShowCorrectToggle.IsChecked ?? false;
            UpdateShowCorrectImage();
            soundManager.PlayLSKToggle();
        }

        private void UpdateShowCorrectImage()
        {
            _ = UpdateShowCorrectImageAsync();
        }

        private async Task UpdateShowCorrectImageAsync()
        {
            string imageFile = settings.IsShowCorrectAnswerIfIncorrect ?
                "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_show_correct_mode_button_on_image.png" :
                "ms-appx:///Assets/TBAS/UAV/Menu/uav_menu_show_correct_mode_button_off_image.png";
            await SetPackagedImageAsync(ShowCorrectToggleImage, imageFile);
        }

        /// <summary>
        /// A null target or blank URI leaves the image unchanged. If the asset loader returns null
        /// or throws, the image falls back to a BitmapImage pointing at the same ms-appx URI.
        /// </summary>
        private static async Task SetPackagedImageAsync(Image? target, string msAppxUri)
        {
            if (target is null || string.IsNullOrWhiteSpace(msAppxUri)) return;

            try
            {
                var imgSrc = await Services.SpecialAssetLoader.LoadPackagedImageAsync(msAppxUri);
                target.Source = imgSrc ?? new BitmapImage(new Uri(msAppxUri));
            }
            catch (Exception)
            {
                target.Source = new BitmapImage(new Uri(msAppxUri));
            }
        }

        /// <summary>
        /// Same loader-then-fallback pattern as SetPackagedImageAsync, aimed at the named
        /// background brush, so it is an instance method.
        /// </summary>
        private async Task SetPackagedBrushImageAsync(string msAppxUri)
        {
            if (BackgroundImageBrush is null || string.IsNullOrWhiteSpace(msAppxUri)) return;

            try
            {
                var imgSrc = await Services.SpecialAssetLoader.LoadPackagedImageAsync(msAppxUri);
                BackgroundImageBrush.ImageSource = imgSrc ?? new BitmapImage(new Uri(msAppxUri));
            }
            catch (Exception)
            {
                BackgroundImageBrush.ImageSource = new BitmapImage(new Uri(msAppxUri));
            }
        }

        // TAP TO START
        private void OnTapToStartClick(object sender, PointerRoutedEventArgs e)
        {
            // Pointer presses and the Enter/Space keys both go through the same guarded start
            // path.
            TryStartGameFromInput();
        }

        private void TryStartGameFromInput()
        {
            // Ignores start requests while a countdown is already running, so a second press
            // cannot restart it.
            if (isCountdownRunning || overlayContainer?.Visibility == Visibility.Visible || reportPopup?.Visibility == Visibility.Visible)
                return;

            StartCountdown();
        }

        // Keyboard shortcuts
        private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // If report popup is open, key handling is managed by the popup itself
            if (reportPopup?.Visibility == Visibility.Visible)
                return;

            // If help overlay is open:
            // - Esc = close help
            // - H = close help (since that's how it was opened)
            // - Delete = close help (match page-back shortcut)
            // - everything else does nothing
            if (overlayContainer?.Visibility == Visibility.Visible)
            {
                // While help is open, only Escape, Delete and H reach an action: each closes help.
                switch (e.Key)
                {
                    case VirtualKey.Escape:
                    case VirtualKey.Delete:
                    case VirtualKey.H:
                        HideHelpPage();
                        e.Handled = true;
                        return;

                    // Leaves without acting and without setting Handled.
                    default:
                        // swallow all other input while help is open
                        return;
                }
            }

            // Shortcuts (main menu)
            switch (e.Key)
            {
                // Escape and Delete act as back: during a countdown they cancel it, otherwise they
                // leave the menu.
                case VirtualKey.Escape:
                case VirtualKey.Delete:
                    // Null sender and args are fine here because the handler reads neither.
                    OnNavigationBackButtonClick(null, null);
                    e.Handled = true;
                    break;

                // Enter and Space start the countdown under the same guard as a tap.
                case VirtualKey.Enter:
                case VirtualKey.Space:
                    TryStartGameFromInput();
                    e.Handled = true;
                    break;

                // H opens help. Once help is open, the overlay branch above makes the next H close
                // it.
                case VirtualKey.H:
                    OnHelpButtonClick(null, null);
                    e.Handled = true;
                    break;

                // Up and the numeric-keypad plus raise the question count; Down and keypad minus
                // lower it. Both keep the 1 to 48 limits.
                case VirtualKey.Up:
                case VirtualKey.Add:
                    OnIncreaseQuestionsClick(null, null);
                    e.Handled = true;
                    break;

                case VirtualKey.Down:
                case VirtualKey.Subtract:
                    OnDecreaseQuestionsClick(null, null);
                    e.Handled = true;
                    break;
            }
        }

        private void StartCountdown()
        {
            isCountdownRunning = true;
            // Stops the pulse while the menu content is hidden behind the countdown overlay.
            fadeTimer.Stop();

            MainMenuContent.Visibility = Visibility.Collapsed;
            // Shows 5 right away. The first tick, one second later, moves it to 4.
            countdownValue = 5;
            CountdownText.Text = countdownValue.ToString();
            CountdownOverlay.Visibility = Visibility.Visible;

            countdownTimer.Start();
        }

        /// <summary>
        /// Example from 5: ticks 1 to 4 show 4, 3, 2, 1, each with a beep. Tick 5 reaches 0, stops
        /// the timer, hides the overlay and starts the game, so there are four beeps in total.
        /// </summary>
        private void OnCountdownTick(object sender, object e)
        {
            countdownValue--;

            if (countdownValue > 0)
            {
                CountdownText.Text = countdownValue.ToString();
                soundManager.PlayBeep();
            }
            else
            {
                countdownTimer.Stop();
                CountdownOverlay.Visibility = Visibility.Collapsed;
                // isCountdownRunning stays true and MainMenuContent stays collapsed here, so menu
                // input remains blocked after the game starts.
                onStartGame?.Invoke();
            }
        }

        // Navigation and overlays
        private void OnNavigationBackButtonClick(object sender, RoutedEventArgs e)
        {
            // Back during a countdown cancels it and restores the menu, including the pulse,
            // instead of leaving the scene.
            if (isCountdownRunning)
            {
                // Cancel countdown if running
                countdownTimer.Stop();
                isCountdownRunning = false;
                CountdownOverlay.Visibility = Visibility.Collapsed;
                MainMenuContent.Visibility = Visibility.Visible;
                fadeTimer.Start();
                return;
            }

            // An open overlay blocks leaving the menu. Keyboard back while help is open is caught
            // earlier and closes help instead.
            if (overlayContainer?.Visibility == Visibility.Visible || reportPopup?.Visibility == Visibility.Visible)
                return;

            // Stops the pulse timer before handing control to the caller's back action.
            fadeTimer.Stop();
            onBackPressed?.Invoke();
        }

        private void OnHelpButtonClick(object sender, RoutedEventArgs e)
        {
            // The help-overlay state is not checked here. If help is already open, the overlay is
            // cleared and a fresh help view is added.
            if (isCountdownRunning || reportPopup?.Visibility == Visibility.Visible)
                return;

            soundManager.PlayLSKToggle();
            ShowHelpPage();
        }

        private void ShowHelpPage()
        {
            if (overlayContainer is null) return;

            // Hides the scene's own buttons so they cannot be clicked while the overlay covers the
            // menu. HideHelpPage and HideReportErrorsPopup bring them back.
            NavigationBackButton.Visibility = Visibility.Collapsed;
            HelpButton.Visibility = Visibility.Collapsed;
            ReportErrorsButton.Visibility = Visibility.Collapsed;

            // Removes whatever view was in the shared overlay before this one is added.
            overlayContainer.Children.Clear();
            // The help view's close callback leads back to HideHelpPage, the same path the Escape,
            // Delete and H keys use.
            var helpView = new UAVHelpView(() => HideHelpPage());
            overlayContainer.Children.Add(helpView);
            overlayContainer.Visibility = Visibility.Visible;
        }

        private void HideHelpPage()
        {
            if (overlayContainer is null) return;

            // Plays the toggle sound on every close, whether it came from the help view's callback
            // or from a key.
            soundManager.PlayLSKToggle();
            overlayContainer.Visibility = Visibility.Collapsed;
            overlayContainer.Children.Clear();
            NavigationBackButton.Visibility = Visibility.Visible;
            HelpButton.Visibility = Visibility.Visible;
            ReportErrorsButton.Visibility = Visibility.Visible;
        }

        private void OnReportErrorsButtonClick(object sender, RoutedEventArgs e)
        {
            // The report popup opens only when no countdown is running and no overlay is visible.
            if (isCountdownRunning || overlayContainer?.Visibility == Visibility.Visible)
                return;

            soundManager.PlayLSKToggle();
            ShowReportErrorsPopup();
        }

        private void ShowReportErrorsPopup()
        {
            if (overlayContainer is null) return;

            NavigationBackButton.Visibility = Visibility.Collapsed;
            HelpButton.Visibility = Visibility.Collapsed;
            ReportErrorsButton.Visibility = Visibility.Collapsed;

            overlayContainer.Children.Clear();
            // The first callback closes the popup through HideReportErrorsPopup. The second lets
            // the popup play the menu's toggle sound.
            reportPopup = new UAVReportErrorsSuggestionsView(() => HideReportErrorsPopup(), () => soundManager.PlayLSKToggle());
            overlayContainer.Children.Add(reportPopup);
            overlayContainer.Visibility = Visibility.Visible;

            // Called only after the popup has been added to the visible overlay.
            reportPopup.Show();
        }

        /// <summary>
        /// async void so it can serve as the popup's Action callback. It awaits Hide before
        /// clearing the overlay, so the popup stays in the tree until Hide completes.
        /// </summary>
        private async void HideReportErrorsPopup()
        {
            if (overlayContainer is null || reportPopup is null) return;

            // The popup handles the 'ESC' or close button logic and fading itself
            await reportPopup.Hide();

            overlayContainer.Visibility = Visibility.Collapsed;
            overlayContainer.Children.Clear();
            NavigationBackButton.Visibility = Visibility.Visible;
            HelpButton.Visibility = Visibility.Visible;
            ReportErrorsButton.Visibility = Visibility.Visible;
            // Clearing the field ends the report-open state checked by the input guards and the
            // key handler.
            reportPopup = null;
        }
    }
}
