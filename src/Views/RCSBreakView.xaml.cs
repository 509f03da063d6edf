/*
 * Shows a break screen between training sections. A stopwatch counts up once per second from
 * construction, and Continue replaces it with a 3-2-1 countdown that ends by invoking the supplied
 * callback. Decorative LSK button images are laid out along the top and right borders after the
 * control loads. Two DispatcherTimers drive the stopwatch and countdown fields, and OnUnloaded
 * stops both timers and detaches their handlers.
 */
using System;
using System.Threading.Tasks;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace AFOQTTBASPrep.Views;

public sealed partial class RCSBreakView : UserControl
{
   private const double FixedWidth = 1600;
   private const double FixedHeight = 1000;
   private const double BaseButtonSize = 55;
   private const double BorderOffsetDistance = 10;
   private const double ButtonSpacing = 65;
   private const double TopBorderHeight = 50;
   private const double RightBorderWidth = 47;
   private const int FinalCountdownStart = 3;
   /// <summary>
   /// Invoked once, when the final countdown reaches zero.
   /// </summary>
   private readonly Action onBreakComplete;
   private readonly DispatcherTimer stopwatchTimer;
   private readonly DispatcherTimer finalCountdownTimer;
   private readonly RCSSoundPlayer soundPlayer = new();
   private readonly bool playCountdownBeeps;
   private int elapsedBreakSeconds;
   private int finalCountdownValue = FinalCountdownStart;
   /// <summary>
   /// Set by the first Continue click so that later clicks cannot start a second countdown.
   /// </summary>
   private bool hasStartedFinalCountdown;

   public RCSBreakView(int completedSectionNumber, RCTrainingMode nextMode, Action onBreakComplete, bool playCountdownBeeps = false)
   {
      InitializeComponent();

      this.onBreakComplete = onBreakComplete;
      this.playCountdownBeeps = playCountdownBeeps;
      stopwatchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
      stopwatchTimer.Tick += OnStopwatchTick;
      finalCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
      finalCountdownTimer.Tick += OnFinalCountdownTimerTick;
      // Button setup awaits an image load, so it runs on Loaded rather than in the constructor.
      Loaded += async (_, _) =>
     {
        await SetupBorderButtonsAsync();
     };

      // Out-of-range sections are pinned to the nearest valid value, e.g. 0 shows as 1 and 5 shows
      // as 3.
      var safeSection = Math.Clamp(completedSectionNumber, 1, 3);
      CompletedSectionText.Text = $"SECTION {safeSection} OF 3 COMPLETE";
      UpNextText.Text = "UP NEXT: " + GetTrainingModeLabel(nextMode);

      // Shows "BREAK: 00:00" right away, because the first tick only arrives after one second.
      UpdateStopwatchText();
      stopwatchTimer.Start();
   }

   private void OnContinueButtonClick(object sender, RoutedEventArgs e)
   {
      StartFinalCountdown();
   }

   private async Task SetupBorderButtonsAsync()
   {
      // Clearing first means that a repeated Loaded event rebuilds the rows instead of appending
      // duplicate buttons.
      TopLSKButtons.Items.Clear();
      RightLSKButtons.Items.Clear();

      var lskImage = await SpecialAssetLoader.LoadPackagedImageAsync("ms-appx:///Assets/TBAS/RCS/FighterRearCockpit/MFD/MFDLSKButton.png");

      ((FrameworkElement)TopBorder).Height = TopBorderHeight;
      ((FrameworkElement)TopBorder).Margin = new Thickness(0, 0, 46, 0);

      ((FrameworkElement)RightBorder).Width = RightBorderWidth;

      ((FrameworkElement)RightBorderInner).Margin = new Thickness(0, RightBorderWidth, 0, 0);

      double overlapTopButtons = -15;
      TopLSKButtons.Margin = new Thickness(BorderOffsetDistance, overlapTopButtons, 0, 0);

      double cachedRightLSKLeft = 1552 + 11;
      double cachedRightLSKTop = 14 + 46;
      RightLSKButtons.Margin = new Thickness(cachedRightLSKLeft, cachedRightLSKTop, 0, 0);

      double cachedTopLSKLength = 1533;
      double topLSKStep = BaseButtonSize + ButtonSpacing;
      // Each button takes its size plus trailing spacing (120). Adding one spacing lets the last
      // button fit without its gap: (1533 + 65) / 120 = 13.3, truncated to 13 buttons. Math.Max
      // keeps at least one.
      int topLSKCount = Math.Max(1, (int)((cachedTopLSKLength + ButtonSpacing) / topLSKStep));
      for (int i = 0; i < topLSKCount; i++)
         TopLSKButtons.Items.Add(CreateLSKButton(lskImage, isTopRow: true));

      double cachedRightLSKLength = 930;
      double rightLSKStep = BaseButtonSize + ButtonSpacing;
      // Same rule for the right column: (930 + 65) / 120 = 8.29, giving 8 buttons.
      int rightLSKCount = Math.Max(1, (int)((cachedRightLSKLength + ButtonSpacing) / rightLSKStep));
      for (int i = 0; i < rightLSKCount; i++)
         RightLSKButtons.Items.Add(CreateLSKButton(lskImage, isTopRow: false));
   }

   private Button CreateLSKButton(ImageSource imageSource, bool isTopRow)
   {
      var button = new Button
      {
         Style = (Style)Resources["MFDLSKButtonStyle"],
         Width = BaseButtonSize,
         Height = BaseButtonSize,
         IsHitTestVisible = false,
         IsTabStop = false,
         Margin = isTopRow
          ? new Thickness(0, 0, ButtonSpacing, 0)
          : new Thickness(0, 0, 0, ButtonSpacing)
      };

      if (isTopRow)
      {
         // Half of the 55-pixel button (27.5) puts the -90 degree rotation around the button's
         // centre.
         var rotation = 55d / 2d;
         button.RenderTransform = new RotateTransform
         {
            Angle = -90,
            CenterX = rotation,
            CenterY = rotation
         };
      }

      // Forces the template to be built so the Image inside it can be found before the button is
      // in the visual tree. If no Image exists, the source is simply not set.
      button.ApplyTemplate();

      var image = FindVisualChild<Image>(button);
      if (image is not null)
         image.Source = imageSource;

      return button;
   }

   /// <summary>
   /// Depth-first search that returns the first match in visit order, or null if the subtree has
   /// none.
   /// </summary>
   private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
   {
      for (int visualIndex = 0; visualIndex < VisualTreeHelper.GetChildrenCount(parent); visualIndex++)
      {
         var child = VisualTreeHelper.GetChild(parent, visualIndex);
         if (child is T typed)
            return typed;

         var nested = FindVisualChild<T>(child);
         if (nested is not null)
            return nested;
      }

      return null;
   }

   private void OnStopwatchTick(object sender, object e)
   {
      elapsedBreakSeconds++;
      UpdateStopwatchText();
   }

   private void OnFinalCountdownTimerTick(object sender, object e)
   {
      // Trace from StartFinalCountdown showing 3: the first tick shows 2 and the second shows 1.
      // The third reaches 0, which stops the timer and fires the callback, about three seconds
      // after Continue.
      finalCountdownValue--;

      if (finalCountdownValue > 0)
      {
         FinalCountdownText.Text = finalCountdownValue.ToString();

         if (playCountdownBeeps)
            soundPlayer.PlayCountdownBeep();

         return;
      }

      finalCountdownTimer.Stop();
      // With a null callback the countdown just stops.
      onBreakComplete?.Invoke();
   }

   private void StartFinalCountdown()
   {
      if (hasStartedFinalCountdown)
         return;

      hasStartedFinalCountdown = true;

      // Stop break stopwatch immediately when Continue is clicked.
      stopwatchTimer.Stop();

      ContinueButton.IsEnabled = false;
      ContinueButton.Visibility = Visibility.Collapsed;

      BreakStopwatchText.Visibility = Visibility.Collapsed;

      finalCountdownValue = FinalCountdownStart;
      FinalCountdownText.Text = finalCountdownValue.ToString();

      if (playCountdownBeeps)
         soundPlayer.PlayCountdownBeep();

      FinalCountdownText.Visibility = Visibility.Visible;
      finalCountdownTimer.Start();
   }

   private void UpdateStopwatchText()
   {
      // For example, 125 seconds shows as 02:05. Past 99 minutes, the minutes field grows beyond
      // two digits.
      int minutes = elapsedBreakSeconds / 60;
      int seconds = elapsedBreakSeconds % 60;

      BreakStopwatchText.Text = $"BREAK: {minutes:00}:{seconds:00}";
   }

   private static string GetTrainingModeLabel(RCTrainingMode mode)
   {
      return mode switch
      {
         RCTrainingMode.HTT => "HTT",
         RCTrainingMode.ATT => "ATT",
         RCTrainingMode.Combo => "COMBO",
         RCTrainingMode.Full => "FULL",
         _ => "COMBO"
      };
   }

   private void OnUnloaded(object sender, RoutedEventArgs e)
   {
      stopwatchTimer.Stop();
      finalCountdownTimer.Stop();

      // Detaching the handlers means a tick that is already queued cannot reach this view once it
      // is unloaded.
      stopwatchTimer.Tick -= OnStopwatchTick;
      finalCountdownTimer.Tick -= OnFinalCountdownTimerTick;
   }
}
