/*
 * Runs the pre-game menu for a timed multi-subtest session: the user picks a three- or six-minute
 * limit and switches four subtests on or off, and each change is written to UserSettingsService at
 * once. On load it reads the saved settings, picks a random callsign, redraws labels and button
 * images, then starts a timer that pulses the tap-to-start label. The isCountdownRunning flag is
 * shared by every click handler, and each returns early while it is set. Tapping start runs a
 * five-second countdown and then raises StartRequested with the chosen settings and the callsign
 * id. Help and report screens are placed in a host-supplied overlay grid, which pauses the pulse
 * until HideOverlay restores the menu.
 */
#pragma warning disable CS1591
namespace AFOQTTBASPrep.Views
{
    using System;
    using System.Threading.Tasks;
    using AFOQTTBASPrep.Services;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Markup;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Media.Imaging;

    public sealed partial class MTSMenuView : UserControl
    {
        /// <summary>
        /// Callsign table: Id is passed out through StartRequested, Display is shown on both
        /// callsign labels, and Color becomes the countdown label's brush. Every color has alpha
        /// 255, so it is fully opaque. Entry 0 is only the field default until OnLoaded picks a
        /// random entry.
        /// </summary>
        private static readonly CallsignEntry[] CallsignEntries =
        {
            new("viper1", "Viper 1", Windows.UI.Color.FromArgb(255, 49, 95, 247)),
            new("viper2", "Viper 2", Windows.UI.Color.FromArgb(255, 2, 61, 254)),
            new("viper3", "Viper 3", Windows.UI.Color.FromArgb(255, 0, 45, 192)),
            new("viper4", "Viper 4", Windows.UI.Color.FromArgb(255, 0, 37, 158)),
            new("heat21", "Heat 21", Windows.UI.Color.FromArgb(255, 127, 255, 50)),
            new("heat22", "Heat 22", Windows.UI.Color.FromArgb(255, 86, 229, 1)),
            new("heat23", "Heat 23", Windows.UI.Color.FromArgb(255, 68, 181, 0)),
            new("heat24", "Heat 24", Windows.UI.Color.FromArgb(255, 52, 139, 0)),
            new("dagger31", "Dagger 31", Windows.UI.Color.FromArgb(255, 247, 49, 49)),
            new("dagger32", "Dagger 32", Windows.UI.Color.FromArgb(255, 215, 3, 3)),
            new("dagger33", "Dagger 33", Windows.UI.Color.FromArgb(255, 188, 3, 3)),
            new("dagger34", "Dagger 34", Windows.UI.Color.FromArgb(255, 157, 1, 1)),
            new("sniper11", "Sniper 11", Windows.UI.Color.FromArgb(255, 233, 247, 49)),
            new("sniper12", "Sniper 12", Windows.UI.Color.FromArgb(255, 209, 226, 0)),
            new("cobra11", "Cobra 11", Windows.UI.Color.FromArgb(255, 190, 66, 249)),
            new("cobra12", "Cobra 12", Windows.UI.Color.FromArgb(255, 175, 7, 255)),
            new("coil21", "Coil 21", Windows.UI.Color.FromArgb(255, 7, 164, 255)),
            new("coil22", "Coil 22", Windows.UI.Color.FromArgb(255, 0, 142, 225)),
        };

        /// <summary>
        /// Time limits are in seconds. These two values are the only durations the menu accepts.
        /// </summary>
        private const int DurationThreeMinutes = 180;

        private const int DurationSixMinutes = 360;

        /// <summary>
        /// Grid owned by the host and shared with it. Its Visibility doubles as the "overlay open"
        /// flag that ShowHelpOverlay and ShowReportOverlay check before adding anything.
        /// </summary>
        private readonly Grid overlayContainer;

        /// <summary>
        /// Used only by SelectRandomCallsign.
        /// </summary>
        private readonly Random random = new();

        /// <summary>
        /// True from the moment start is accepted until the countdown ends. While it is set, every
        /// click handler ignores input, so settings cannot change mid-countdown.
        /// </summary>
        private bool isCountdownRunning;

        private bool memorizationEnabled = true;

        private bool calculationEnabled = true;

        private bool gaugeEnabled = true;

        private bool radioEnabled = true;

        /// <summary>
        /// Holds the six-minute default only until LoadPersistedSettings replaces it.
        /// </summary>
        private int durationSeconds = DurationSixMinutes;

        /// <summary>
        /// Direction of the opacity pulse: true raises opacity, false lowers it.
        /// </summary>
        private bool fadeIn = true;

        /// <summary>
        /// Null before the first load and after unload. StartFadeAnimation creates a fresh timer
        /// each time.
        /// </summary>
        private DispatcherTimer? fadeTimer;

        private MTSMenuView.CallsignEntry selectedCallsign = CallsignEntries[0];

        private MTSHelpView? helpView;

        private MTSReportView? reportView;
    
        /// <summary>
        /// overlayContainer is used without null checks in the overlay methods, so the host must
        /// pass a real grid.
        /// </summary>
        public MTSMenuView(Grid overlayContainer)
        {
            InitializeComponent();
            this.overlayContainer = overlayContainer;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public event EventHandler? NavigateBackRequested;

        public event EventHandler<MTSMenuStartArgs>? StartRequested;

        /// <summary>
        /// Settings are loaded and the callsign picked before UpdateUIAsync, so the labels and
        /// toggle images show the saved state. The pulse starts only after all images are set.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            LoadPersistedSettings();
            SelectRandomCallsign();
            await UpdateUIAsync();
            await LoadStaticMenuImagesAsync();
            StartFadeAnimation();
        }

        /// <summary>
        /// StopFadeAnimation runs first and nulls fadeTimer, so the fadeTimer?.Start() inside
        /// HideOverlay does nothing during unload.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopFadeAnimation();
            HideOverlay();
        }

        /// <summary>
        /// Only 180 or 360 is kept; any other saved value falls back to six minutes. For example, a
        /// stored 300 becomes 360, and it is written back as 360 on the next persist.
        /// </summary>
        private void LoadPersistedSettings()
        {
            var settings = UserSettingsService.Instance;
            int savedDuration = settings.MTSDurationSeconds;
            durationSeconds = savedDuration == DurationThreeMinutes || savedDuration == DurationSixMinutes
                ? settings.MTSDurationSeconds
                : DurationSixMinutes;
            memorizationEnabled = settings.MTSMemorizationEnabled;
            calculationEnabled = settings.MTSCalculationEnabled;
            gaugeEnabled = settings.MTSGaugeEnabled;
            radioEnabled = settings.MTSRadioEnabled;
        }

        /// <summary>
        /// Writes all five menu fields and returns SaveAsync's task so callers can await the save
        /// before navigating or starting. The callsign is not stored, so a new one is drawn on each
        /// load.
        /// </summary>
        private Task PersistMenuSettingsAsync()
        {
            var settings = UserSettingsService.Instance;
            settings.MTSDurationSeconds = durationSeconds;
            settings.MTSMemorizationEnabled = memorizationEnabled;
            settings.MTSCalculationEnabled = calculationEnabled;
            settings.MTSGaugeEnabled = gaugeEnabled;
            settings.MTSRadioEnabled = radioEnabled;
            return settings.SaveAsync();
        }

        /// <summary>
        /// random.Next(18) returns 0 through 17, so any of the 18 entries can be chosen.
        /// </summary>
        private void SelectRandomCallsign() => selectedCallsign = CallsignEntries[random.Next(CallsignEntries.Length)];

        private async Task UpdateUIAsync()
        {
            // Any duration other than 180 shows 06:00. The leading spaces and the line break are
            // display formatting for the label.
            TimeLimitLabel.Text = durationSeconds == DurationThreeMinutes
                ? "     03:00\nTime Limit"
                : "     06:00\nTime Limit";
            CallsignLabel.Text = $"Callsign: {selectedCallsign.Display}";
            CountdownCallsignLabel.Text = selectedCallsign.Display;
            CountdownCallsignLabel.Foreground = new SolidColorBrush(selectedCallsign.Color);
            // The countdown callsign label appears only when the radio subtest is on.
            CountdownCallsignLabel.Visibility = radioEnabled ? Visibility.Visible : Visibility.Collapsed;

            // The four toggle images load one after another, each awaited in turn.
            await SetToggleImageAsync(MemorizationToggleImage, memorizationEnabled);
            await SetToggleImageAsync(CalculationToggleImage, calculationEnabled);
            await SetToggleImageAsync(GaugeToggleImage, gaugeEnabled);
            await SetToggleImageAsync(RadioToggleImage, radioEnabled);
        }

        /// <summary>
        /// A null Image is skipped silently. Otherwise the on or off button artwork is chosen from
        /// the flag.
        /// </summary>
        private static async Task SetToggleImageAsync(Image image, bool isEnabled)
        {
            if (image == null) return;

            string uri = isEnabled
                ? "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/rc_simulator_on_button.png"
                : "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/rc_simulator_off_button.png";
            await SetImageFromPackagedAssetAsync(image, uri);
        }

        private async Task LoadStaticMenuImagesAsync()
        {
            await SetImageFromPackagedAssetAsync(
                ReportErrorsButtonImage,
                "ms-appx:///Assets/SpecialTestImages/BC/bc_report_suggestion_button.png");
            await SetImageFromPackagedAssetAsync(
                IncreaseTimeButtonImage,
                "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/rc_simulator_add_time_button_image.png");
            await SetImageFromPackagedAssetAsync(
                DecreaseTimeButtonImage,
                "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/rc_simulator_subtract_time_button_image.png");
        }

        /// <summary>
        /// Tries SpecialAssetLoader first. If that returns null, the image falls back to a
        /// BitmapImage built straight from the same ms-appx URI.
        /// </summary>
        private static async Task SetImageFromPackagedAssetAsync(Image image, string msAppxUri)
        {
            if (image == null || string.IsNullOrWhiteSpace(msAppxUri)) return;
            ImageSource source = await SpecialAssetLoader.LoadPackagedImageAsync(msAppxUri);
            image.Source = source ?? new BitmapImage(new Uri(msAppxUri));
        }

        /// <summary>
        /// Settings are saved before NavigateBackRequested is raised, so the saved state is current
        /// when the host switches screens.
        /// </summary>
        private async void OnBackClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning) return;
            await PersistMenuSettingsAsync();
            NavigateBackRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each toggle handler follows the same order: flip the flag, play the toggle sound, swap
        /// the image, then persist.
        /// </summary>
        private async void OnMemorizationToggleClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning) return;
            memorizationEnabled = !memorizationEnabled;
            AudioService.Instance.PlayToggle();
            await SetToggleImageAsync(MemorizationToggleImage, memorizationEnabled);
            await PersistMenuSettingsAsync();
        }

        private async void OnCalculationToggleClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning) return;
            calculationEnabled = !calculationEnabled;
            AudioService.Instance.PlayToggle();
            await SetToggleImageAsync(CalculationToggleImage, calculationEnabled);
            await PersistMenuSettingsAsync();
        }

        private async void OnGaugeToggleClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning) return;
            gaugeEnabled = !gaugeEnabled;
            AudioService.Instance.PlayToggle();
            await SetToggleImageAsync(GaugeToggleImage, gaugeEnabled);
            await PersistMenuSettingsAsync();
        }

        /// <summary>
        /// Besides the shared toggle steps, this one also shows or hides the countdown callsign
        /// label to match the radio flag.
        /// </summary>
        private async void OnRadioToggleClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning) return;
            radioEnabled = !radioEnabled;
            AudioService.Instance.PlayToggle();
            await SetToggleImageAsync(RadioToggleImage, radioEnabled);
            CountdownCallsignLabel.Visibility = radioEnabled ? Visibility.Visible : Visibility.Collapsed;
            await PersistMenuSettingsAsync();
        }

        /// <summary>
        /// Sets the limit to three minutes rather than subtracting time, so repeated presses keep
        /// it at 180. The label is set directly rather than through UpdateUIAsync.
        /// </summary>
        private async void OnDecreaseTimeClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning) return;
            durationSeconds = DurationThreeMinutes;
            AudioService.Instance.PlayToggle();
            TimeLimitLabel.Text = "     03:00\nTime Limit";
            await PersistMenuSettingsAsync();
        }

        /// <summary>
        /// The mirror of the decrease handler: it always sets 360.
        /// </summary>
        private async void OnIncreaseTimeClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning) return;
            durationSeconds = DurationSixMinutes;
            AudioService.Instance.PlayToggle();
            TimeLimitLabel.Text = "     06:00\nTime Limit";
            await PersistMenuSettingsAsync();
        }

        /// <summary>
        /// Each call creates and starts a new timer that ticks every 50 ms.
        /// </summary>
        private void StartFadeAnimation()
        {
            fadeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            fadeTimer.Tick += OnFadeTick;
            fadeTimer.Start();
        }

        /// <summary>
        /// Opacity moves by 0.02 per 50 ms tick, so a sweep between 0.3 and 1.0 takes about 35
        /// ticks, roughly 1.75 seconds each way. The direction flips at the ends. If the label is
        /// already at 1.0, the first tick turns the pulse downward.
        /// </summary>
        private void OnFadeTick(object? sender, object e)
        {
            if (fadeIn)
            {
                TapToStartLabel.Opacity += 0.02;
                if (TapToStartLabel.Opacity >= 1.0)
                {
                    fadeIn = false;
                }
            }
            else
            {
                TapToStartLabel.Opacity -= 0.02;
                if (TapToStartLabel.Opacity <= 0.3)
                {
                    fadeIn = true;
                }
            }
        }

        /// <summary>
        /// Leaves the label fully opaque. fadeIn keeps its last value, so a restarted pulse
        /// continues in that direction.
        /// </summary>
        private void StopFadeAnimation()
        {
            fadeTimer?.Stop();
            fadeTimer = null;
            if (TapToStartLabel != null) TapToStartLabel.Opacity = 1.0;
        }

        /// <summary>
        /// The start tap is refused while a countdown runs. With all four subtests off, a dialog is
        /// shown instead and nothing starts.
        /// </summary>
        private async void OnTapToStartClick(object sender, PointerRoutedEventArgs e)
        {
            if (isCountdownRunning) return;
            if (!memorizationEnabled && !calculationEnabled && !gaugeEnabled && !radioEnabled)
            {
                await ShowNoSubtestSelectedDialog();
                return;
            }

            // The flag is set before the first await, so a second tap during the save returns at
            // the guard. The pulse is paused rather than discarded, so the same timer resumes
            // later.
            isCountdownRunning = true;
            fadeTimer?.Stop();

            await PersistMenuSettingsAsync();

            MenuContent.Visibility = Visibility.Collapsed;
            CountdownCallsignLabel.Visibility = radioEnabled ? Visibility.Visible : Visibility.Collapsed;
            CountdownOverlay.Visibility = Visibility.Visible;

            // Shows 5, 4, 3, 2, 1, with a beep each and a one-second wait after each, so the
            // countdown lasts about five seconds.
            for (int count = 5; count >= 1; count--)
            {
                CountdownNumberLabel.Text = count.ToString();
                AudioService.Instance.PlayBeep();
                await Task.Delay(1000);
            }

            // The menu is restored and the pulse resumed before StartRequested is raised, so the
            // host receives the event with the menu already back in its idle state.
            CountdownOverlay.Visibility = Visibility.Collapsed;
            MenuContent.Visibility = Visibility.Visible;
            isCountdownRunning = false;
            fadeTimer?.Start();

            // Built from the fields after the countdown. The toggles are locked during it, so
            // these match what was saved at the start.
            var settings = new Tests.TBAS.MTSTest.Models.MTSGameSettings
            {
                DurationSeconds = durationSeconds,
                MemorizationEnabled = memorizationEnabled,
                CalculationEnabled = calculationEnabled,
                GaugeEnabled = gaugeEnabled,
                RadioEnabled = radioEnabled,
            };

            StartRequested?.Invoke(this, new MTSMenuStartArgs(settings, selectedCallsign.Id));
        }

        /// <summary>
        /// Builds a light-themed dialog in code. It returns without showing anything when the
        /// control has no XamlRoot, and any exception ends the method silently.
        /// </summary>
        private async Task ShowNoSubtestSelectedDialog()
        {
            try
            {
                if (XamlRoot == null) return;

                StackPanel content = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
                Image logoImage = new Image
                {
                    Width = 48,
                    Height = 48,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Source = new BitmapImage(new Uri("ms-appx:///Assets/Wings.png")),
                };
                TextBlock textTitle = new TextBlock
                {
                    Text = "No Subtest Selected",
                    FontSize = 18,
                    FontWeight = global::Microsoft.UI.Text.FontWeights.SemiBold,
                    FontFamily = new FontFamily("Times New Roman"),
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                content.Children.Add(logoImage);
                content.Children.Add(textTitle);

                TextBlock textOne = new TextBlock
                {
                    Text = "Please select at least one subtest before starting the game. This ensures you have tasks to perform during the simulation.",
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    FontFamily = new FontFamily("Times New Roman"),
                    FontSize = 15,
                    Margin = new Thickness(0, 0, 0, 20),
                };

                // A fixed 140 by 60 grid holds the single OK button centered under the text.
                Grid buttonArray = new Grid { Width = 140, Height = 60, HorizontalAlignment = HorizontalAlignment.Center };

                Button closeButton = new Button
                {
                    Content = "OK",
                    Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 120, 212)),
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 120, 212)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Width = 120,
                    Height = 40,
                    FontSize = 14,
                    FontFamily = new FontFamily("Times New Roman"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // If the app resource is a Style with a PrimaryButtonStyle setter, that style
                // replaces the inline blue colors on the OK button; otherwise the inline brushes
                // stay. The first matching setter wins.
                if (Application.Current.Resources["SubtleContentDialogStyle"] is Style dialogStyle)
                {
                    foreach (SetterBase setterBase in dialogStyle.Setters)
                    {
                        if (setterBase is Setter setter && setter.Property == ContentDialog.PrimaryButtonStyleProperty && setter.Value is Style primaryButtonStyle)
                        {
                            closeButton.Style = primaryButtonStyle;
                            break;
                        }
                    }
                }

                buttonArray.Children.Add(closeButton);

                StackPanel dialogContent = new StackPanel
                {
                    Spacing = 10,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    MaxWidth = 400,
                };
                dialogContent.Children.Add(content);
                dialogContent.Children.Add(textOne);
                dialogContent.Children.Add(buttonArray);

                // Style uses a direct cast of the same resource. If it is missing or not a Style,
                // the cast throws and the catch ends the method before the dialog shows.
                ContentDialog dialog = new ContentDialog
                {
                    Title = string.Empty,
                    Content = dialogContent,
                    XamlRoot = XamlRoot,
                    RequestedTheme = ElementTheme.Light,
                    Style = (Style)Application.Current.Resources["SubtleContentDialogStyle"],
                };

                // The dialog sets no built-in button text, so the OK button closes it through this
                // handler.
                closeButton.Click += (s, e) => dialog.Hide();

                await dialog.ShowAsync();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Help and report are refused during the countdown and play the toggle sound before
        /// opening.
        /// </summary>
        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning) return;
            AudioService.Instance.PlayToggle();
            ShowHelpOverlay();
        }

        private void OnReportClick(object sender, RoutedEventArgs e)
        {
            if (isCountdownRunning) return;
            AudioService.Instance.PlayToggle();
            ShowReportOverlay();
        }

        /// <summary>
        /// Does nothing while the container is visible, so only one overlay shows at a time.
        /// Otherwise it clears any leftover children, pauses the pulse and hides the menu behind
        /// the new view.
        /// </summary>
        private void ShowHelpOverlay()
        {
            if (overlayContainer.Visibility == Visibility.Visible) return;
            helpView = new MTSHelpView
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            helpView.BackRequested += this.OnOverlayBackRequested;
            fadeTimer?.Stop();
            MenuContent.Visibility = Visibility.Collapsed;
            overlayContainer.Children.Clear();
            overlayContainer.Children.Add(helpView);
            overlayContainer.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Same steps as the help overlay, with the report view in the container.
        /// </summary>
        private void ShowReportOverlay()
        {
            if (overlayContainer.Visibility == Visibility.Visible) return;
            reportView = new MTSReportView
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            reportView.BackRequested += this.OnOverlayBackRequested;
            fadeTimer?.Stop();
            MenuContent.Visibility = Visibility.Collapsed;
            overlayContainer.Children.Clear();
            overlayContainer.Children.Add(reportView);
            overlayContainer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Either overlay's back request closes whichever overlay is showing.
        /// </summary>
        private void OnOverlayBackRequested(object? sender, EventArgs e) => HideOverlay();

        /// <summary>
        /// Unsubscribes and drops both views so the menu keeps no reference to a closed overlay. It
        /// also runs when nothing is open, as from OnUnloaded; then it only collapses the
        /// container, shows the menu and restarts the timer if one exists.
        /// </summary>
        private void HideOverlay()
        {
            if (helpView != null)
            {
                helpView.BackRequested -= this.OnOverlayBackRequested;
                helpView = null;
            }

            if (reportView != null)
            {
                reportView.BackRequested -= this.OnOverlayBackRequested;
                reportView = null;
            }

            overlayContainer.Visibility = Visibility.Collapsed;
            overlayContainer.Children.Clear();
            MenuContent.Visibility = Visibility.Visible;
            fadeTimer?.Start();
        }

        /// <summary>
        /// An immutable value type. Assigning selectedCallsign copies the entry out of the shared
        /// static table.
        /// </summary>
        private readonly record struct CallsignEntry(string Id, string Display, Windows.UI.Color Color);
    }
}
