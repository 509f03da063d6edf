/*
 * Shows a paused full TBAS run as a card with a start time, a progress line and three-part
 * progress bar. Setting RunState fires OnRunStateChanged, which calls UpdateDisplay. UpdateDisplay
 * fills the two text properties, rebuilds the bar through BuildProgressBar, and pushes the text to
 * the markup with Bindings.Update. Clicking continue only raises ContinueRequested, so the host
 * decides how to resume.
 */
using System;
using System.Globalization;
using AFOQTTBASPrep.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views
{
    /// <summary>
    /// Card surfaced on User Progress when a resumable full TBAS run exists. Shows the
    /// date the run was started, a progress subtitle, and a progress bar (three colored
    /// ticks with UAV / MTS / RC code labels) below it.
    /// </summary>
    public sealed partial class FullTbasPausedRunCard : UserControl
    {
        /// <summary>
        /// Upper bound for both clamps; a next index equal to it means every leg is finished.
        /// </summary>
        private const int LegCount = 3;

        /// <summary>
        /// Indexed by grid column, so this order must match the legSaved array in BuildProgressBar.
        /// </summary>
        private static readonly string[] ProgressCodes = ["UAV", "MTS", "RC"];

        // Blue for Done, gold for Next, neutral grey pill for Pending.
        private static readonly SolidColorBrush DoneBrush = new(
            Windows.UI.Color.FromArgb(255, 0x00, 0x7A, 0xFF));
        private static readonly SolidColorBrush NextBrush = new(
            Windows.UI.Color.FromArgb(255, 0xEC, 0x8C, 0x0B));
        private static readonly SolidColorBrush PendingBrush = new(
            Windows.UI.Color.FromArgb(255, 0xD2, 0xD1, 0xD7));
        private static readonly SolidColorBrush PendingLabelBrush = new(
            Windows.UI.Color.FromArgb(255, 0x8E, 0x8E, 0x93));

        /// <summary>
        /// The change callback runs when a different value is assigned; changing fields on the same
        /// object does not refresh the card.
        /// </summary>
        public static readonly DependencyProperty RunStateProperty = DependencyProperty.Register(
            nameof(RunState),
            typeof(FullTbasPausedRunCardData),
            typeof(FullTbasPausedRunCard),
            new PropertyMetadata(null, OnRunStateChanged));

        public FullTbasPausedRunCardData? RunState
        {
            get => (FullTbasPausedRunCardData?)GetValue(RunStateProperty);
            set => SetValue(RunStateProperty, value);
        }

        public event EventHandler? ContinueRequested;

        // Date-taken / progress labels are computed inside UpdateDisplay() and pushed to
        // the x:Bind targets through Bindings.Update().
        public string DateTakenText { get; private set; } = string.Empty;
        public string ProgressSubtitleText { get; private set; } = string.Empty;

        public FullTbasPausedRunCard()
        {
            InitializeComponent();
        }

        private static void OnRunStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is FullTbasPausedRunCard card)
            {
                card.UpdateDisplay();
            }
        }

        /// <summary>
        /// A null RunState clears the text and the bar rather than keeping stale values.
        /// </summary>
        private void UpdateDisplay()
        {
            if (RunState == null)
            {
                DateTakenText = string.Empty;
                ProgressSubtitleText = string.Empty;
                ProgressPanel.Children.Clear();
                Bindings.Update();
                return;
            }

            DateTakenText = FormatStartedAt(RunState.StartedAt);

            // Out-of-range model values are clamped, so a NextLegIndex of 7 becomes 3 and is
            // treated as "all done".
            int completedCount = Math.Clamp(RunState.CompletedLegCount, 0, LegCount);
            int nextIndex = Math.Clamp(RunState.NextLegIndex, 0, LegCount);
            string nextName = NextLegSubtitleName(nextIndex);
            // With 1 completed and next index 1 this gives "1 of 3 done - Next: Multi-Tasking"; at
            // index 3 the "Next" part is dropped.
            ProgressSubtitleText = nextIndex >= LegCount
                ? $"{completedCount} of {LegCount} done"
                : $"{completedCount} of {LegCount} done - Next: {nextName}";

            BuildProgressBar(nextIndex);
            Bindings.Update();
        }

        /// <summary>
        /// Children and columns are both cleared first, so repeated updates do not stack extra
        /// ticks.
        /// </summary>
        private void BuildProgressBar(int nextIndex)
        {
            ProgressPanel.Children.Clear();
            ProgressPanel.ColumnDefinitions.Clear();

            for (int i = 0; i < LegCount; i++)
            {
                ProgressPanel.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star)
                });
            }

            // Saved flags come from the model on their own and can disagree with
            // CompletedLegCount; ticks follow these flags, not the count.
            bool[] legSaved =
            [
                RunState?.IsUavLegSaved ?? false,
                RunState?.IsMtsLegSaved ?? false,
                RunState?.IsRcsLegSaved ?? false
            ];

            for (int i = 0; i < LegCount; i++)
            {
                bool isDone = legSaved[i];
                // Done wins over Next, so a saved leg at nextIndex still shows blue, and an index
                // of 3 marks no tick as next.
                bool isNext = !isDone && i == nextIndex && nextIndex < LegCount;

                // Pending ticks and pending labels use different greys, while done and next share
                // one brush for tick and text.
                var tickBrush = isDone
                    ? DoneBrush
                    : isNext
                        ? NextBrush
                        : PendingBrush;

                var labelBrush = isDone
                    ? DoneBrush
                    : isNext
                        ? NextBrush
                        : PendingLabelBrush;

                var stack = new StackPanel
                {
                    Spacing = 6
                };

                stack.Children.Add(new Border
                {
                    Height = 10,
                    CornerRadius = new CornerRadius(5),
                    Background = tickBrush,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                });

                stack.Children.Add(new TextBlock
                {
                    Text = ProgressCodes[i],
                    FontFamily = new FontFamily("Times New Roman"),
                    FontSize = 15,
                    Foreground = labelBrush,
                    HorizontalAlignment = HorizontalAlignment.Left
                });

                Grid.SetColumn(stack, i);
                ProgressPanel.Children.Add(stack);
            }
        }

        /// <summary>
        /// Any index outside 0 to 2, including the clamped 3, maps to "Results".
        /// </summary>
        private static string NextLegSubtitleName(int nextIndex) => nextIndex switch
        {
            0 => "Directional Orientation",
            1 => "Multi-Tasking",
            2 => "Stick and Rudder",
            _ => "Results"
        };

        private void OnContinueClick(object sender, RoutedEventArgs e)
        {
            ContinueRequested?.Invoke(this, EventArgs.Empty);
        }

        private static string FormatStartedAt(DateTime startedAt)
        {
            // Only UTC values are converted; Local and Unspecified values are shown as stored.
            DateTime local = startedAt.Kind == DateTimeKind.Utc
                ? startedAt.ToLocalTime()
                : startedAt;

            // A fixed en-US culture keeps month abbreviations and AM/PM the same on any system
            // locale.
            return local.ToString("MMM d, yyyy 'at' h:mm tt", CultureInfo.GetCultureInfo("en-US"));
        }
    }
}
