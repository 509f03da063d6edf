using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace AFOQTTBASPrep.Views.Controls;

/// <summary>
/// Success view shown after a successful download.
/// Displays a success icon, message, and version number with auto-dismiss.
/// </summary>
public sealed partial class DownloadSuccessView : UserControl
{
    private DispatcherTimer? _autoDismissTimer;
    private int _secondsRemaining = 2;
    private Action? _onDismiss;

    public DownloadSuccessView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Configures and displays the success view.
    /// </summary>
    /// <param name="version">Version string (e.g., "5.1.25")</param>
    /// <param name="message">Success message to display</param>
    /// <param name="onDismiss">Callback when view is dismissed</param>
    /// <param name="autoDismissSeconds">Seconds before auto-dismiss (default: 2)</param>
    public void Initialize(
        string version,
        string? message = null,
        Action? onDismiss = null,
        int autoDismissSeconds = 2)
    {
        _onDismiss = onDismiss;
        // A value of 0 or less starts no timer, so only Continue can dismiss the view.
        _secondsRemaining = autoDismissSeconds;

        // A blank version leaves the version line empty, since the XAML gives it no text.
        if (!string.IsNullOrWhiteSpace(version))
        {
            VersionTextBlock.Text = $"Version {FormatVersion(version)}";
        }

        // A blank message keeps the XAML default text "Download complete".
        if (!string.IsNullOrWhiteSpace(message))
        {
            MessageTextBlock.Text = message;
        }

        // Start auto-dismiss timer
        if (autoDismissSeconds > 0)
        {
            StartAutoDismissTimer();
        }
    }

    /// <summary>
    /// Handles the Loaded event of the view.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Start entrance animations
        StartEntranceAnimations();
    }

    /// <summary>
    /// Animates the success view entrance.
    /// </summary>
    private void StartEntranceAnimations()
    {
        // Staggered fade-in animations
        var successFadeIn = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(400),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        // The icon, message and button start at Opacity 0 in XAML and stay invisible unless these
        // animations run. The message starts at 200 ms and the button at 300 ms. Each lasts 400
        // ms, so all three are fully shown by 700 ms.
        var storyboard = new Storyboard();
        Storyboard.SetTarget(successFadeIn, SuccessIcon);
        Storyboard.SetTargetProperty(successFadeIn, "Opacity");
        storyboard.Children.Add(successFadeIn);
        storyboard.Begin();

        // Start icon animation
        SuccessIconAnimation?.Begin();

        // Fade in message text (delayed)
        var messageFadeIn = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(400),
            BeginTime = TimeSpan.FromMilliseconds(200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        var messageStoryboard = new Storyboard();
        Storyboard.SetTarget(messageFadeIn, MessageContainer);
        Storyboard.SetTargetProperty(messageFadeIn, "Opacity");
        messageStoryboard.Children.Add(messageFadeIn);
        messageStoryboard.Begin();

        // Fade in button (more delayed)
        var buttonFadeIn = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(400),
            BeginTime = TimeSpan.FromMilliseconds(300),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        var buttonStoryboard = new Storyboard();
        Storyboard.SetTarget(buttonFadeIn, ContinueButton);
        Storyboard.SetTargetProperty(buttonFadeIn, "Opacity");
        buttonStoryboard.Children.Add(buttonFadeIn);
        buttonStoryboard.Begin();
    }

    /// <summary>
    /// Starts the auto-dismiss timer.
    /// </summary>
    private void StartAutoDismissTimer()
    {
        // DispatcherTimer ticks on the UI thread, so Dismiss and the callback run there.
        _autoDismissTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _autoDismissTimer.Tick += OnAutoDismissTimerTick;
        _autoDismissTimer.Start();
    }

    /// <summary>
    /// Handles auto-dismiss timer tick.
    /// </summary>
    private void OnAutoDismissTimerTick(object? sender, object e)
    {
        // Counts down once per tick. With 2 seconds the first tick leaves 1 and the second reaches
        // 0, so the view dismisses about 2 seconds after Initialize, not after Loaded.
        _secondsRemaining--;

        // Uses <= rather than == so a count that is already at or below zero still ends the
        // countdown.
        if (_secondsRemaining <= 0)
        {
            // Stop the timer before invoking the callback so a later tick cannot call Dismiss
            // again.
            _autoDismissTimer?.Stop();
            Dismiss();
        }
    }

    /// <summary>
    /// Handles continue button click.
    /// </summary>
    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        // Stopping here keeps a pending tick from invoking the dismiss callback a second time
        // after the click.
        _autoDismissTimer?.Stop();
        Dismiss();
    }

    /// <summary>
    /// Dismisses the success view.
    /// </summary>
    private void Dismiss()
    {
        // With no callback, nothing happens and the view stays on screen.
        _onDismiss?.Invoke();
    }

    /// <summary>
    /// Formats version string for display.
    /// </summary>
    private static string FormatVersion(string version)
    {
        // Separators are normalised to dots, so "5_1_25" or "5-1-25" both display as "5.1.25".
        return version.Replace('_', '.').Replace('-', '.');
    }
}
