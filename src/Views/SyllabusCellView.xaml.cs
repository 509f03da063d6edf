/*
 * A WinUI user control that displays one syllabus track and rescales its text, icon, spacing and
 * margin in proportion to its own width each time its size changes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class SyllabusCellView : UserControl
    {
        /// <summary>
        /// Registered with a null default, so the control holds no track until one is set or bound.
        /// </summary>
        public static readonly DependencyProperty SyllabusCellTrackProperty =
            DependencyProperty.Register("SyllabusCellTrack", typeof(global::AFOQTTBASPrep.Models.SyllabusTrack), typeof(SyllabusCellView), new PropertyMetadata(null));

        public global::AFOQTTBASPrep.Models.SyllabusTrack SyllabusCellTrack
        {
            get
            {
                return (global::AFOQTTBASPrep.Models.SyllabusTrack)this.GetValue(SyllabusCellTrackProperty);
            }
            set
            {
                this.SetValue(SyllabusCellTrackProperty, value);
            }
        }

        public SyllabusCellView()
        {
            this.InitializeComponent();
        }

        private void OnCellSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A zero or negative width skips rescaling and keeps the previous sizes.
            if (e.NewSize.Width <= 0)
            {
                return;
            }

            // At 350 wide the scale is 1. At 500 wide it would be about 1.43 but is clamped to
            // 1.2, giving a title size of 24 and a 102-pixel icon.
            double scale = System.Math.Clamp(e.NewSize.Width / 350.0, 0.85, 1.2);

            TitleText.FontSize = 20 * scale;
            LessonsText.FontSize = 14 * scale;
            ProgressText.FontSize = 14 * scale;

            double iconSize = 85 * scale;
            IconViewbox.Width = iconSize;
            IconViewbox.Height = iconSize;

            TextStackPanel.Spacing = 8 * scale;
            ContentGrid.Margin = new Thickness(16 * scale);
        }
    }
}
