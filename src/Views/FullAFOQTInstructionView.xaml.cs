/*
 * Code-behind for an instruction page shown before a full run, filled for one preset and reporting
 * the user's choice through two events. Configure takes a preset key and fills the page's text
 * from static model helpers, sets the icon, shows or hides Continue according to a host flag, and
 * scrolls back to the top. Back clicks are forwarded to the host as NavigateBackRequested.
 * Continue clicks read the flag again before raising ContinueRequested.
 */
namespace AFOQTTBASPrep.Views
{
    public sealed partial class FullAFOQTInstructionView : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public event global::System.EventHandler NavigateBackRequested;

        public event global::System.EventHandler ContinueRequested;

        public FullAFOQTInstructionView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Relies on the named elements created by InitializeComponent in the constructor. The view
        /// can be configured again for another preset, and the scroll reset means a reused view
        /// always opens at the top.
        /// </summary>
        public void Configure(string presetKey)
        {
            PresetSubtitleText.Text = global::AFOQTTBASPrep.Models.FullAfoqtRunPlan.PresetDisplayName(presetKey);
            QuestionCountText.Text = global::AFOQTTBASPrep.Models.FullAfoqtRunPlan.QuestionTotalForPreset(presetKey).ToString();
            ComponentsSequenceText.Text = global::AFOQTTBASPrep.Models.FullAfoqtRunPlan.ComponentsArrowSequence(presetKey);
            DescriptionText.Text = global::AFOQTTBASPrep.Models.FullAfoqtPretestOverviewCopy.OverviewDescription(presetKey);
            ExcludedNoteText.Text = global::AFOQTTBASPrep.Models.FullAfoqtPretestOverviewCopy.ExcludedSubtestsNote;
            FullAfoqtPretestIconImage.Source = new global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage(
                new global::System.Uri(global::AFOQTTBASPrep.Models.TestConfiguration.FullAfoqtPretestIconUri)
            );
            ApplyStartVisibility();
            MainScrollViewer?.ScrollToVerticalOffset(0);
        }

        /// <summary>
        /// Returns the flag it applied, so the click handler can refresh the button and decide
        /// whether to proceed in one read.
        /// </summary>
        private bool ApplyStartVisibility()
        {
            var visible = global::AFOQTTBASPrep.Services.TBASRun.TbasRunHost.StartVisible;
            ContinueButton.IsEnabled = visible;
            ContinueButton.Visibility = visible ? global::Microsoft.UI.Xaml.Visibility.Visible : global::Microsoft.UI.Xaml.Visibility.Collapsed;
            return visible;
        }

        private void OnBackClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            NavigateBackRequested?.Invoke(this, global::System.EventArgs.Empty);
        }

        private void OnContinueClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The flag is read at click time. If it turned false after Configure, the button
            // collapses and no event is raised.
            if (!ApplyStartVisibility())
            { return; }
            ContinueRequested?.Invoke(this, global::System.EventArgs.Empty);
        }
    }
}
