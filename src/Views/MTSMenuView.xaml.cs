/*
 * Drives the menu screen of the MTS simulator: on each load it reads the saved subtest toggles,
 * duration and session mode, picks a random callsign, and draws the toggle, time and mode images
 * from packaged assets. Changes made through the buttons are written back to UserSettingsService
 * unless the full TBAS run context suppresses persistence. A full session, chosen here or forced
 * by FullTbasRunContext, dims and disables the subtest and time controls and shows the round
 * ladder in place of a time limit. Tapping start runs a five-beep countdown that the back button
 * or a window watcher can interrupt, and an uninterrupted countdown raises StartRequested with the
 * chosen settings and callsign. Each click handler checks isCountdownRunning so the menu is frozen
 * meanwhile, and help or report views are shown in a grid supplied by the host.
 */
namespace AFOQTTBASPrep.Views;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Services.TBASRun;
using AFOQTTBASPrep.Views.Tests.TBAS;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using Windows.UI;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using System.Linq;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;

public sealed partial class MTSMenuView : UserControl
{

    /// <summary>
    /// Only two durations exist, 180 and 360 seconds. The time buttons jump straight to one or the
    /// other, and any other saved value is replaced with 360 on load.
    /// </summary>
    private const int DurationThreeMinutes = 180;
    private const int DurationSixMinutes = 360;
    /// <summary>
    /// Opacity given to the toggles, time buttons and their labels while the menu is locked to a
    /// full session or a full TBAS run.
    /// </summary>
    private const double LockedControlOpacity = 0.4;
    private const string ModePracticeAsset = "ms-appx:///Assets/TBAS/MTS/Menu/UI/mts_menu_scene_mode_practice_image.png";
    private const string ModeFullAsset = "ms-appx:///Assets/TBAS/MTS/Menu/UI/mts_menu_scene_mode_full_image.png";
    /// <summary>
    /// Callsign pool of 18 entries. One is picked at random on each load; its Id, Display text and
    /// Color go into the start arguments, and the color also tints the countdown callsign label.
    /// </summary>
    private readonly static CallsignEntry[] CallsignEntries =
    [
        new("viper1", "Viper 1", Color.FromArgb(255, 49, 95, 247)),
        new("viper2", "Viper 2", Color.FromArgb(255, 2, 61, 254)),
        new("viper3", "Viper 3", Color.FromArgb(255, 0, 45, 192)),
        new("viper4", "Viper 4", Color.FromArgb(255, 0, 37, 158)),
        new("heat21", "Heat 21", Color.FromArgb(255, 127, 255, 50)),
        new("heat22", "Heat 22", Color.FromArgb(255, 86, 229, 1)),
        new("heat23", "Heat 23", Color.FromArgb(255, 68, 181, 0)),
        new("heat24", "Heat 24", Color.FromArgb(255, 52, 139, 0)),
        new("dagger31", "Dagger 31", Color.FromArgb(255, 247, 49, 49)),
        new("dagger32", "Dagger 32", Color.FromArgb(255, 215, 3, 3)),
        new("dagger33", "Dagger 33", Color.FromArgb(255, 188, 3, 3)),
        new("dagger34", "Dagger 34", Color.FromArgb(255, 157, 1, 1)),
        new("sniper11", "Sniper 11", Color.FromArgb(255, 233, 247, 49)),
        new("sniper12", "Sniper 12", Color.FromArgb(255, 209, 226, 0)),
        new("cobra11", "Cobra 11", Color.FromArgb(255, 190, 66, 249)),
        new("cobra12", "Cobra 12", Color.FromArgb(255, 175, 7, 255)),
        new("coil21", "Coil 21", Color.FromArgb(255, 7, 164, 255)),
        new("coil22", "Coil 22", Color.FromArgb(255, 0, 142, 225))
    ];

    private readonly Random random = new();
    /// <summary>
    /// The four subtest flags, the duration and the mode mirror the user's saved settings. Handlers
    /// flip them and write them back through PersistMenuSettingsAsync.
    /// </summary>
    private bool memorizationEnabled = true;
    private bool calculationEnabled = true;
    private bool gaugeEnabled = true;
    private bool radioEnabled = true;
    private int durationSeconds = DurationSixMinutes;
    /// <summary>
    /// Holds "practice" or "full" once it has passed through NormalizeSessionMode; IsFullSession
    /// compares it case-insensitively.
    /// </summary>
    private string sessionMode = "practice";
    /// <summary>
    /// Direction of the tap-to-start pulse: true while opacity rises, false while it falls.
    /// </summary>
    private bool fadeIn = true;
    private CallsignEntry selectedCallsign = CallsignEntries[0];

    /// <summary>
    /// Checked by every click handler so that settings, mode, help and report cannot change
    /// mid-countdown; it also turns a second start tap into a no-op.
    /// </summary>
    private bool isCountdownRunning = false;
    /// <summary>
    /// Set by the back button or the window watcher. The countdown loop reads it before each step,
    /// and when it is set the start event is skipped.
    /// </summary>
    private bool countdownInterrupted;
    private AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services.MTSWindowInterruptionWatcher? countdownWatcher;
    
    // Animation system variables
    private DispatcherTimer? fadeTimer;

    // Overlay elements for Help and Report functionality
    private MTSHelpView? helpView;
    private BCReportView? reportView;
    /// <summary>
    /// Grid supplied by the host. Help and report views are placed into it, and its visibility also
    /// serves as the "overlay open" check.
    /// </summary>
    private readonly Grid overlayContainer;

    /// <summary>
    /// NavigateBackRequested fires after the settings are saved. StartRequested fires only after an
    /// uninterrupted countdown.
    /// </summary>
    public event EventHandler? NavigateBackRequested;
    public event EventHandler<MTSMenuStartArgs>? StartRequested;

    /// <summary>
    /// The host passes in the grid that will hold overlays; this control fills it and clears it but
    /// does not create it.
    /// </summary>
    public MTSMenuView(Grid overlayContainer)
    {
        this.InitializeComponent();
        this.overlayContainer = overlayContainer;
        // Both handlers run on every load and unload, so settings, callsign and images are
        // refreshed each time the control enters the tree.
        this.Loaded += OnLoaded;
        this.Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Profile refresh is skipped when the run context asks for it. A refresh failure is only
        // logged, so the menu still loads.
        if (!FullTbasRunContext.SkipsLiveMtsProfileRefresh)
        {
            try
            {
                MTSProfileStore.Instance.RefreshIfNeeded();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[MTSMenu] Profile refresh: {ex.Message}");
            }
        }

        // Order matters: settings and callsign must be set before UpdateUIAsync, which reads them
        // to fill the labels, toggle images and time label.
        LoadPersistedSettings();
        SelectRandomCallsign();
        await UpdateUIAsync();
        await LoadStaticMenuImagesAsync();
        StartFadeAnimation();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Stop the fade timer but don't clear references - let garbage collector handle cleanup
        // when the view is actually destroyed
        this.StopFadeAnimation();
        // StopFadeAnimation nulls the timer first, so the fadeTimer?.Start inside HideOverlay
        // cannot restart the pulse here. HideOverlay still detaches the overlay handlers and
        // empties the host grid.
        this.HideOverlay();
    }

    /// <summary>Syncs toggles and duration from <see cref="UserSettingsService"/>.</summary>
    private void LoadPersistedSettings()
    {
        var settings = UserSettingsService.Instance;
        var saved = settings.MTSDurationSeconds;
        // Any saved duration other than 180 or 360, for example 240, falls back to 360 seconds.
        durationSeconds = saved is DurationThreeMinutes or DurationSixMinutes
            ? settings.MTSDurationSeconds
            : DurationSixMinutes;
        memorizationEnabled = settings.MTSMemorizationEnabled;
        calculationEnabled = settings.MTSCalculationEnabled;
        gaugeEnabled = settings.MTSGaugeEnabled;
        radioEnabled = settings.MTSRadioEnabled;
        sessionMode = NormalizeSessionMode(settings.MTSSessionMode);
        // A composite full-run profile overrides the saved values with full mode, 180 seconds and
        // all four subtests on. These overrides live only in the fields; whether they are saved
        // depends on SuppressMenuPersistence.
        if (FullTbasRunContext.UsesCompositeMtsProfile)
        {
            sessionMode = "full";
            durationSeconds = DurationThreeMinutes;
            memorizationEnabled = true;
            calculationEnabled = true;
            gaugeEnabled = true;
            radioEnabled = true;
        }
    }

    private Task PersistMenuSettingsAsync()
    {
        // Returns a completed task without touching the settings store when the run context
        // suppresses persistence, so choices made during such a run do not reach the saved menu
        // settings.
        if (FullTbasRunContext.SuppressMenuPersistence)
            return Task.CompletedTask;

        var settings = UserSettingsService.Instance;
        settings.MTSDurationSeconds = durationSeconds;
        settings.MTSMemorizationEnabled = memorizationEnabled;
        settings.MTSCalculationEnabled = calculationEnabled;
        settings.MTSGaugeEnabled = gaugeEnabled;
        settings.MTSRadioEnabled = radioEnabled;
        // Normalized again so that only "full" or "practice" is stored.
        settings.MTSSessionMode = NormalizeSessionMode(sessionMode);
        return settings.SaveAsync();
    }

    private bool IsFullSession =>
        string.Equals(sessionMode, "full", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Anything but a case-insensitive "full" becomes "practice": "FULL" gives "full", while null
    /// or "demo" gives "practice".
    /// </summary>
    private static string NormalizeSessionMode(string? mode) =>
        string.Equals(mode, "full", StringComparison.OrdinalIgnoreCase)
            ? "full"
            : "practice";

    private void SelectRandomCallsign()
    {
        // Next(Length) returns 0 to 17 here, so every entry, including the last, can be chosen.
        selectedCallsign = CallsignEntries[this.random.Next(CallsignEntries.Length)];
    }

    private async Task UpdateUIAsync()
    {
        CallsignLabel.Text = $"Callsign: {selectedCallsign.Display}";
        CountdownCallsignLabel.Text = selectedCallsign.Display;
        CountdownCallsignLabel.Foreground = new SolidColorBrush(selectedCallsign.Color);

        await ApplySessionModeAppearanceAsync();
    }

    private async Task ApplySessionModeAppearanceAsync()
    {
        // Locked means a full session was chosen here or a full TBAS run is active; in either case
        // the subtest and time controls become read-only.
        bool locked = IsFullSession || FullTbasRunContext.IsActive;
        double controlOpacity = locked ? LockedControlOpacity : 1.0;

        // Locked buttons are dimmed and stop receiving hit tests, so their click handlers cannot
        // fire.
        SetLockedAppearance(MemorizationToggleButton, controlOpacity, locked);
        SetLockedAppearance(CalculationToggleButton, controlOpacity, locked);
        SetLockedAppearance(GaugeToggleButton, controlOpacity, locked);
        SetLockedAppearance(RadioToggleButton, controlOpacity, locked);
        SetLockedAppearance(IncreaseTimeButton, controlOpacity, locked);
        SetLockedAppearance(DecreaseTimeButton, controlOpacity, locked);

        if (MemorizationToggleLabel != null)
            MemorizationToggleLabel.Opacity = controlOpacity;
        if (CalculationToggleLabel != null)
            CalculationToggleLabel.Opacity = controlOpacity;
        if (GaugeToggleLabel != null)
            GaugeToggleLabel.Opacity = controlOpacity;
        if (RadioToggleLabel != null)
            RadioToggleLabel.Opacity = controlOpacity;

        if (TimeLimitLabel != null)
        {
            TimeLimitLabel.Opacity = controlOpacity;
            // The locked label is left-aligned for the two-line ladder text, and the practice
            // label is centered.
            TimeLimitLabel.TextAlignment = locked
                ? TextAlignment.Left
                : TextAlignment.Center;

            // When locked, the label shows the full-mode ladder from the profile chosen for the
            // menu, after the QA override adjusts it. Otherwise it shows the 03:00 or 06:00
            // practice text.
            TimeLimitLabel.Text = locked
                ? FormatFullTimeLabel(
                    TbasFullModeQaOverrides.AdjustFullLadderForMenu(
                        FullTbasRunContext.MtsProfileForMenu(
                            FullTbasRunContext.UsesCompositeMtsProfile,
                            TbasRunHost.ActiveMtsProfile,
                            MTSProfileStore.Instance.Snapshot).FullLadder))
                : FormatPracticeTimeLabel();
        }

        // While locked, every toggle image shows "on" whatever the stored flags say; the flags
        // themselves are left unchanged.
        await SetToggleImageAsync(MemorizationToggleImage, locked || memorizationEnabled);
        await SetToggleImageAsync(CalculationToggleImage, locked || calculationEnabled);
        await SetToggleImageAsync(GaugeToggleImage, locked || gaugeEnabled);
        await SetToggleImageAsync(RadioToggleImage, locked || radioEnabled);
        await this.UpdateSessionModeImageAsync();
        // The mode row lock depends only on LockMenuModeToggle, so the mode chip stays usable when
        // a full session chosen here locks the subtest controls.
        ApplyModeRowLock(FullTbasRunContext.LockMenuModeToggle);

        // The countdown callsign appears only for unlocked sessions with the radio subtest on.
        CountdownCallsignLabel.Visibility = !locked && radioEnabled
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void ApplyModeRowLock(bool modeToggleLocked)
    {
        TbasMenuModeRowLock.Apply(
            Resources,
            ModeButton,
            modeToggleLocked,
            new UIElement[] { ModeChipImage, ModeRowPanel });
    }

    /// <summary>
    /// A null button is ignored. Opacity and hit-testing are always set together, so a dimmed
    /// control is also inert.
    /// </summary>
    private static void SetLockedAppearance(Button? button, double opacity, bool locked)
    {
        if (button == null)
            return;

        button.Opacity = opacity;
        button.IsHitTestVisible = !locked;
    }

    private string FormatPracticeTimeLabel() =>
        $"{"",5}{(durationSeconds == DurationThreeMinutes ? "03:00" : "06:00")}\nTime Limit";

    private static string FormatFullTimeLabel(MTSFullLadder ladder)
    {
        // Example: RoundCount 4 and RoundSeconds 150 give "4 rounds" and "2:30 each"; seconds are
        // zero-padded to two digits.
        int minutes = ladder.RoundSeconds / 60;
        int seconds = ladder.RoundSeconds % 60;
        return $"{ladder.RoundCount} rounds\n{minutes}:{seconds:00} each";
    }

    private async Task UpdateSessionModeImageAsync()
    {
        if (ModeChipImage is null)
            return;

        // The chip shows full when the user picked full or the run context forces the mode, even
        // if sessionMode still says practice.
        bool fullSelected = this.IsFullSession ||
                            FullTbasRunContext.LockMenuModeToggle;

        await SetImageFromPackagedAssetAsync(
            ModeChipImage,
            fullSelected ? ModeFullAsset : ModePracticeAsset);

        this.ApplyModeRowLock(FullTbasRunContext.LockMenuModeToggle);
    }

    /// <summary>
    /// All four toggles share the same pair of on and off images; a null image is skipped.
    /// </summary>
    private static async Task SetToggleImageAsync(Image? image, bool isEnabled)
    {
        if (image is null)
            return;

        // Use the packaged PNG directly to avoid reading from MSIX's WindowsApps root.
        string uri = isEnabled
            ? "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/rc_simulator_on_button.png"
            : "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/rc_simulator_off_button.png";

        await SetImageFromPackagedAssetAsync(image, uri);
    }

    private async Task LoadStaticMenuImagesAsync()
    {
        await SetImageFromPackagedAssetAsync(ReportErrorsButtonImage, "ms-appx:///Assets/SpecialTestImages/BC/bc_report_suggestion_button.png");
        await SetImageFromPackagedAssetAsync(IncreaseTimeButtonImage, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/rc_simulator_add_time_button_image.png");
        await SetImageFromPackagedAssetAsync(DecreaseTimeButtonImage, "ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/Menu/UI/rc_simulator_subtract_time_button_image.png");
        // The mode chip is loaded here too, and the row lock is reapplied after the static button
        // images.
        await this.UpdateSessionModeImageAsync();
        this.ApplyModeRowLock(FullTbasRunContext.LockMenuModeToggle);
    }

    private static async Task SetImageFromPackagedAssetAsync(Image? image, string? msAppxUri)
    {
        // A null image or a blank URI does nothing.
        if (image is null || string.IsNullOrWhiteSpace(msAppxUri))
            return;

        ImageSource? loaded = await SpecialAssetLoader.LoadPackagedImageAsync(msAppxUri!);
        // When the asset loader returns null, the image falls back to a BitmapImage built directly
        // from the same ms-appx URI.
        image.Source = loaded ?? new BitmapImage(new Uri(msAppxUri!));
    }

    private async void OnBackClick(object sender, RoutedEventArgs e)
    {
        // During the countdown, back only marks it as interrupted. The loop notices within about a
        // second, restores the menu and skips the start, so leaving the screen needs another
        // press.
        if (this.isCountdownRunning)
        {
            this.countdownInterrupted = true;
            return;
        }

        // Settings are saved before the host is told to navigate away.
        await this.PersistMenuSettingsAsync();
        this.NavigateBackRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void OnModeButtonClick(object sender, RoutedEventArgs e)
    {
        // The mode cannot change during the countdown or while the run context locks it.
        if (this.isCountdownRunning || FullTbasRunContext.LockMenuModeToggle)
            return;

        // Flips between practice and full, then reapplies the whole locked appearance, because
        // full mode locks the other controls.
        this.sessionMode = this.IsFullSession ? "practice" : "full";
        AudioService.Instance.PlayToggle();
        await this.ApplySessionModeAppearanceAsync();
        await this.PersistMenuSettingsAsync();
    }

    private async void OnMemorizationToggleClick(object sender, RoutedEventArgs e)
    {
        // Ignored during the countdown, in a full session or while a full TBAS run is active. In
        // the locked states the button is also not hit-testable.
        if (this.isCountdownRunning || this.IsFullSession || FullTbasRunContext.IsActive)
            return;

        this.memorizationEnabled = !this.memorizationEnabled;
        AudioService.Instance.PlayToggle();
        await SetToggleImageAsync(this.MemorizationToggleImage, this.memorizationEnabled);
        await this.PersistMenuSettingsAsync();
    }

    private async void OnCalculationToggleClick(object sender, RoutedEventArgs e)
    {
        // Ignored during the countdown or a full session. During a full TBAS run the button is
        // already inert through SetLockedAppearance.
        if (this.isCountdownRunning || this.IsFullSession)
            return;

        this.calculationEnabled = !this.calculationEnabled;
        AudioService.Instance.PlayToggle();
        await SetToggleImageAsync(this.CalculationToggleImage, this.calculationEnabled);
        await this.PersistMenuSettingsAsync();
    }

    private async void OnGaugeToggleClick(object sender, RoutedEventArgs e)
    {
        if (this.isCountdownRunning || this.IsFullSession)
            return;

        this.gaugeEnabled = !this.gaugeEnabled;
        AudioService.Instance.PlayToggle();
        await SetToggleImageAsync(this.GaugeToggleImage, this.gaugeEnabled);
        await this.PersistMenuSettingsAsync();
    }

    private async void OnRadioToggleClick(object sender, RoutedEventArgs e)
    {
        if (this.isCountdownRunning || this.IsFullSession)
            return;

        // Besides its image, the radio toggle shows or hides the countdown callsign label.
        this.radioEnabled = !this.radioEnabled;
        AudioService.Instance.PlayToggle();
        await SetToggleImageAsync(this.RadioToggleImage, this.radioEnabled);
        this.CountdownCallsignLabel.Visibility = this.radioEnabled ? Visibility.Visible : Visibility.Collapsed;
        await this.PersistMenuSettingsAsync();
    }

    private async void OnDecreaseTimeClick(object sender, RoutedEventArgs e)
    {
        if (this.isCountdownRunning || this.IsFullSession)
            return;

        // Sets the fixed three-minute value rather than stepping down, so repeated presses keep
        // 03:00. The text matches FormatPracticeTimeLabel's output.
        this.durationSeconds = DurationThreeMinutes;
        AudioService.Instance.PlayToggle();
        this.TimeLimitLabel.Text = $"{"",5}03:00\nTime Limit";
        await this.PersistMenuSettingsAsync();
    }

    private async void OnIncreaseTimeClick(object sender, RoutedEventArgs e)
    {
        if (this.isCountdownRunning || this.IsFullSession)
            return;

        // Sets the fixed six-minute value, so repeated presses keep 06:00.
        this.durationSeconds = DurationSixMinutes;
        AudioService.Instance.PlayToggle();
        this.TimeLimitLabel.Text = $"{"",5}06:00\nTime Limit";
        await this.PersistMenuSettingsAsync();
    }

    private void StartFadeAnimation()
    {
        this.fadeTimer = new DispatcherTimer();
        // With 50 ms ticks and 0.02 per tick, rising from 0.3 to 1.0 takes about 35 ticks, roughly
        // 1.75 seconds, and falling back takes the same.
        this.fadeTimer.Interval = TimeSpan.FromMilliseconds(50); // Smooth 20 FPS animation
        this.fadeTimer.Tick += OnFadeTick;
        this.fadeTimer.Start();
    }

    private void OnFadeTick(object? sender, object? e)
    {
        // The pulse moves between about 0.3 and 1.0, and the direction switches once a bound is
        // reached or passed.
        if (this.fadeIn)
        {
            // Fade in phase
            this.TapToStartLabel.Opacity += 0.02;
            if (this.TapToStartLabel.Opacity >= 1.0)
            {
                this.fadeIn = false; // Switch to fade out
            }
        }
        else
        {
            // Fade out phase
            this.TapToStartLabel.Opacity -= 0.02;
            if (this.TapToStartLabel.Opacity <= 0.3)
            {
                this.fadeIn = true; // Switch to fade in
            }
        }
    }

    private void StopFadeAnimation()
    {
        // Nulling the timer means later fadeTimer?.Start calls do nothing until StartFadeAnimation
        // creates a new timer.
        this.fadeTimer?.Stop();
        this.fadeTimer = null;
        
        // Reset to full opacity
        if (this.TapToStartLabel != null)
        {
            // Leaves the label fully visible once the pulse stops.
            this.TapToStartLabel.Opacity = 1.0;
        }
    }

    private async void OnTapToStartClick(object sender, PointerRoutedEventArgs e)
    {
        // If countdown is already running, ignore this click (second click should just be ignored)
        if (this.isCountdownRunning)
        {
            return; // Ignore the second click - countdown continues
        }

        // At least one subtest must be enabled before starting.
        if (!IsFullSession && !this.memorizationEnabled && !this.calculationEnabled && !this.gaugeEnabled && !this.radioEnabled)
        {
            await this.ShowNoSubtestSelectedDialog();
            return;
        }

        // The flag is set before any await, so taps during the save or the countdown are ignored.
        this.isCountdownRunning = true;
        this.countdownInterrupted = false;
        // The timer is stopped, not nulled, so it can resume after the countdown.
        this.fadeTimer?.Stop(); // Stop text animation during countdown
        
        // Only practice choices are saved here; full-session state is not written.
        if (!IsFullSession)
            await this.PersistMenuSettingsAsync();

        // Hide menu content and show countdown
        this.MenuContent.Visibility = Visibility.Collapsed;
        this.CountdownCallsignLabel.Visibility = !IsFullSession && this.radioEnabled ? Visibility.Visible : Visibility.Collapsed;
        this.CountdownOverlay.Visibility = Visibility.Visible;

        // Any earlier watcher is disposed before a new one is made, and its Interrupted event only
        // sets the flag the loop reads. It is attached only when a current window exists; without
        // one, only the back button can interrupt.
        this.countdownWatcher?.Dispose();
        this.countdownWatcher = new AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services.MTSWindowInterruptionWatcher();
        this.countdownWatcher.Interrupted += (_, _) => this.countdownInterrupted = true;
        if (App.CurrentWindow is not null)
            this.countdownWatcher.Attach(App.CurrentWindow);

        // Countdown 5 to 1, one beep per step; stops early when interrupted.
        for (int count = 5; count >= 1 && !this.countdownInterrupted; count--)
        {
            this.CountdownNumberLabel.Text = count.ToString();
            AudioService.Instance.PlayBeep();
            await Task.Delay(1000); // Show number and beep, then wait.
        }

        // The watcher is released whether or not the countdown finished.
        this.countdownWatcher?.Dispose();
        this.countdownWatcher = null;

        // Show menu content again
        this.CountdownOverlay.Visibility = Visibility.Collapsed;
        this.MenuContent.Visibility = Visibility.Visible;
        this.isCountdownRunning = false;
        this.fadeTimer?.Start(); // Resume text animation

        // An interrupted countdown returns to the restored menu. Otherwise the current fields and
        // callsign are handed to the host through StartRequested, with the mode normalized to
        // practice or full.
        if (this.countdownInterrupted)
        {
            return;
        }

        // Create MTS game settings from the current menu state
        var settings = new MTSGameSettings
        {
            DurationSeconds = this.durationSeconds,
            MemorizationEnabled = this.memorizationEnabled,
            CalculationEnabled = this.calculationEnabled,
            GaugeEnabled = this.gaugeEnabled,
            RadioEnabled = this.radioEnabled
        };

        // Navigate to game screen
        this.StartRequested?.Invoke(this, new MTSMenuStartArgs(
            settings,
            selectedCallsign.Id,
            selectedCallsign.Display,
            selectedCallsign.Color,
            NormalizeSessionMode(this.sessionMode)));
    }

    /// <summary>
    /// Builds a light-themed dialog with an icon, a title, a message and an OK button that hides
    /// it. Nothing is shown when the control has no XamlRoot.
    /// </summary>
    private async Task ShowNoSubtestSelectedDialog()
    {
        try
        {
            if (this.XamlRoot == null)
                return;

            // Header panel holding the icon and the title
            StackPanel header = new StackPanel
            {
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Create the icon
            Image wingsIcon = new Image
            {
                Width = 48,
                Height = 48,
                Source = new BitmapImage(new Uri("ms-appx:///Assets/Wings.png")),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Create the title text block with Times New Roman and larger font
            TextBlock titleText = new TextBlock
            {
                Text = "No Subtest Selected",
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Times New Roman"),
                TextAlignment = TextAlignment.Left,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            header.Children.Add(wingsIcon);
            header.Children.Add(titleText);

            // Create the message text block
            TextBlock messageText = new TextBlock
            {
                Text = "Please select at least one subtest before starting the game. This ensures you have tasks to perform during the simulation.",
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontFamily = new FontFamily("Times New Roman"),
                FontSize = 15,
                Margin = new Thickness(0, 0, 0, 20)
            };

            // Create a Grid container for the button
            Grid buttonContainer = new Grid
            {
                Width = 140,
                Height = 60,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Create the OK button with explicit styling
            Button okayBtn = new Button
            {
                Content = "OK",
                Background = new SolidColorBrush(Color.FromArgb(255, 0, 120, 212)),
                Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 0, 120, 212)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Width = 120,
                Height = 40,
                FontSize = 14,
                FontFamily = new FontFamily("Times New Roman"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            // Reuse the dialog style's primary button style when available
            if (Application.Current.Resources["SubtleContentDialogStyle"] is Style dialogStyle)
            {
                // Copies the primary button style from SubtleContentDialogStyle onto the custom OK
                // button; if no such setter is found, the explicit colors above remain.
                foreach (var setter in dialogStyle.Setters)
                {
                    if (setter is Setter s && s.Property == ContentDialog.PrimaryButtonStyleProperty && s.Value is Style buttonStyle)
                    {
                        okayBtn.Style = buttonStyle;
                        break;
                    }
                }
            }

            buttonContainer.Children.Add(okayBtn);

            StackPanel content = new StackPanel
            {
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                MaxWidth = 400
            };

            content.Children.Add(header);
            content.Children.Add(messageText);
            content.Children.Add(buttonContainer);

            // The dialog style is cast from the same resource. The surrounding catch swallows any
            // failure here or in ShowAsync, so the tap simply ends.
            ContentDialog dialog = new ContentDialog
            {
                Title = string.Empty,
                Content = content,
                XamlRoot = this.XamlRoot,
                RequestedTheme = ElementTheme.Light,
                Style = (Style)Application.Current.Resources["SubtleContentDialogStyle"]
            };

            // The dialog defines no built-in buttons, so this custom OK button is what closes it.
            okayBtn.Click += (s, e) => dialog.Hide();

            await dialog.ShowAsync();
        }
        catch
        {
            // Fail gracefully
        }
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        // Help and report are blocked during the countdown.
        if (this.isCountdownRunning)
            return;

        AudioService.Instance.PlayToggle();
        this.ShowHelpOverlay();
    }
    private void OnReportClick(object sender, RoutedEventArgs e)
    {
        if (this.isCountdownRunning)
            return;

        AudioService.Instance.PlayToggle();
        this.ShowReportOverlay();
    }

    private void ShowHelpOverlay()
    {
        // Only one overlay is shown at a time: the call returns while the host grid is visible.
        if (this.overlayContainer.Visibility == Visibility.Visible)
            return;

        // Create new MTSHelpView instance
        this.helpView = new MTSHelpView
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        // Subscribe to BackRequested event to close overlay
        this.helpView.BackRequested += OnOverlayBackRequested;

        // Stop any ongoing animations to prevent conflicts
        this.fadeTimer?.Stop();

        // Hide menu content and show help overlay
        this.MenuContent.Visibility = Visibility.Collapsed;
        // The host grid is cleared before adding, so it holds only this view.
        this.overlayContainer.Children.Clear();
        this.overlayContainer.Children.Add(this.helpView);
        this.overlayContainer.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Same flow as the help overlay, using the shared report view with its simulator type set to
    /// MTS.
    /// </summary>
    private void ShowReportOverlay()
    {
        if (this.overlayContainer.Visibility == Visibility.Visible)
            return;

        // The simulators' shared report view, sending as MTS
        this.reportView = new BCReportView
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            PromptText = "Found an issue or have a suggestion for the Multi-Tasking Simulator? Let us know here. We value your feedback and will work to address it promptly. Thank you for helping us improve. Your feedback matters.",
            ReportSimulatorType = FeedbackManager.SimulatorType.MTS
        };

        // Subscribe to BackRequested event to close overlay
        this.reportView.BackRequested += OnOverlayBackRequested;

        // Stop any ongoing animations to prevent conflicts
        this.fadeTimer?.Stop();

        // Hide menu content and show report overlay
        this.MenuContent.Visibility = Visibility.Collapsed;
        this.overlayContainer.Children.Clear();
        this.overlayContainer.Children.Add(this.reportView);
        this.overlayContainer.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Both overlay views send their back request here.
    /// </summary>
    private void OnOverlayBackRequested(object sender, EventArgs e)
    {
        this.HideOverlay();
    }

    private void HideOverlay()
    {
        // Unsubscribe from events and clear overlay content
        if (this.helpView != null)
        {
            // Handlers are detached and references dropped, so a later overlay starts from a fresh
            // view.
            this.helpView.BackRequested -= OnOverlayBackRequested;
            this.helpView = null;
        }

        if (this.reportView != null)
        {
            this.reportView.BackRequested -= OnOverlayBackRequested;
            this.reportView = null;
        }

        // Hide overlay and show menu content
        this.overlayContainer.Visibility = Visibility.Collapsed;
        // The grid is cleared and hidden, the menu is shown, and the pulse resumes only if the
        // timer still exists.
        this.overlayContainer.Children.Clear();
        this.MenuContent.Visibility = Visibility.Visible;

        // Resume menu animations
        this.fadeTimer?.Start();

        System.Diagnostics.Debug.WriteLine("[MTSMenuView] Overlay hidden, menu content restored");
    }

    /// <summary>
    /// Immutable callsign data: Id, Display and Color all go into the start arguments, and Color
    /// also tints the countdown label.
    /// </summary>
    private readonly record struct CallsignEntry(string Id, string Display, Color Color);
}
