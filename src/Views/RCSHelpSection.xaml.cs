/*
 * A collapsible help panel that shows a title, a text body and an optional image, with a button
 * that animates the content area open and shut. Three dependency properties hold the values; their
 * setters, the Loaded handler and a change callback copy them into named XAML elements. The
 * constructor builds two storyboards once. On the first expansion the click handler measures the
 * content's natural height, caches it, and feeds it into the expand storyboard's height animation,
 * while isExpanded picks which storyboard the next click plays.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class RCSHelpSection : UserControl
    {
        /// <summary>
        /// Flipped by the click handler after each storyboard starts; true means the next click
        /// plays the collapse storyboard.
        /// </summary>
        private bool isExpanded;
        /// <summary>
        /// Natural content height, measured on the first expansion; zero means not measured yet, so
        /// content that measures zero is measured again on every expand.
        /// </summary>
        private double contentHeight;
        /// <summary>
        /// Set across the awaited measurement so a second click during the delay returns early
        /// instead of starting a second measurement.
        /// </summary>
        private bool isMeasuring;
        /// <summary>
        /// Child 0 must stay the height animation, because the click handler fetches it by index to
        /// set From and To.
        /// </summary>
        private Storyboard expandStoryboard;
        private Storyboard collapseStoryboard;

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(RCSHelpSection), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty SectionContentProperty =
            DependencyProperty.Register("SectionContent", typeof(string), typeof(RCSHelpSection), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Unlike Title and SectionContent, this property has a change callback, so values set by
        /// bindings or styles still reach the Image.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource", typeof(Microsoft.UI.Xaml.Media.ImageSource), typeof(RCSHelpSection), new PropertyMetadata(null, OnImageSourceChanged));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            // The null check skips the copy to TitleText if that named element has not been
            // connected.
            set 
            {
                SetValue(TitleProperty, value);
                if (TitleText != null)
                {
                    TitleText.Text = value;
                }
            }
        }

        public string SectionContent
        {
            get => (string)GetValue(SectionContentProperty);
            set 
            {
                SetValue(SectionContentProperty, value);
                if (ContentText != null)
                {
                    ContentText.Text = value;
                }
            }
        }

        public Microsoft.UI.Xaml.Media.ImageSource ImageSource
        {
            get => (Microsoft.UI.Xaml.Media.ImageSource)GetValue(ImageSourceProperty);
            set 
            {
                SetValue(ImageSourceProperty, value);
                if (ContentImage != null)
                {
                    ContentImage.Source = value;
                    // A null image collapses the Image element so it takes no layout space.
                    ContentImage.Visibility = value != null ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        public RCSHelpSection()
        {
            this.InitializeComponent();
            // Must follow InitializeComponent, because the animations target ContentContainer and
            // ChevronRotation, which exist only after it runs.
            InitializeAnimations();

            // Initialize content when the control is loaded
            this.Loaded += (s, e) => 
            {
                if (Title != null && TitleText != null)
                {
                    TitleText.Text = Title;
                }
                if (SectionContent != null && ContentText != null)
                {
                    ContentText.Text = SectionContent;
                }
                if (ImageSource != null && ContentImage != null)
                {
                    ContentImage.Source = ImageSource;
                    ContentImage.Visibility = Visibility.Visible;
                }
            };
        }

        private void InitializeAnimations()
        {
            // Expand animation
            expandStoryboard = new Storyboard();
            // From and To are left unset here; each expand click fills them with 0 and the
            // measured height.
            var expandHeight = new DoubleAnimation
            {
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                EnableDependentAnimation = true // Required for Grid animations
            };
            Storyboard.SetTarget(expandHeight, ContentContainer);
            Storyboard.SetTargetProperty(expandHeight, "Height");
            expandStoryboard.Children.Add(expandHeight);

            var expandOpacity = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(300))
            };
            Storyboard.SetTarget(expandOpacity, ContentContainer);
            Storyboard.SetTargetProperty(expandOpacity, "Opacity");
            expandStoryboard.Children.Add(expandOpacity);

            // Turns the chevron to 180 degrees; with no From it starts at its current angle, so it
            // also moves smoothly if a collapse is still running.
            var chevronRotation = new DoubleAnimation
            {
                To = 180,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(chevronRotation, ChevronRotation);
            Storyboard.SetTargetProperty(chevronRotation, "Angle");
            expandStoryboard.Children.Add(chevronRotation);

            // Collapse animation
            collapseStoryboard = new Storyboard();
            // With no From, the height shrinks from its current value to 0.
            var collapseHeight = new DoubleAnimation
            {
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
                EnableDependentAnimation = true // Required for Grid animations
            };
            Storyboard.SetTarget(collapseHeight, ContentContainer);
            Storyboard.SetTargetProperty(collapseHeight, "Height");
            collapseStoryboard.Children.Add(collapseHeight);

            var collapseOpacity = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(300))
            };
            Storyboard.SetTarget(collapseOpacity, ContentContainer);
            Storyboard.SetTargetProperty(collapseOpacity, "Opacity");
            collapseStoryboard.Children.Add(collapseOpacity);

            var collapseChevronRotation = new DoubleAnimation
            {
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(collapseChevronRotation, ChevronRotation);
            Storyboard.SetTargetProperty(collapseChevronRotation, "Angle");
            collapseStoryboard.Children.Add(collapseChevronRotation);
        }

        private async void OnExpandButtonClick(object sender, RoutedEventArgs e)
        {
            if (!isExpanded)
            {
                // For example, if the content measures 240 px, the expand storyboard animates
                // Height from 0 to 240 over 300 ms.
                if (contentHeight == 0)
                {
                    if (isMeasuring) return;
                    isMeasuring = true;
                    // First time expansion - temporarily set height to auto to measure
                    ContentContainer.Height = double.NaN;
                    ContentContainer.UpdateLayout();
                    await Task.Delay(1); // Wait for layout to update
                    contentHeight = ContentContainer.ActualHeight;
                    // Reset to 0 before the animation starts so the content does not flash at full
                    // height.
                    ContentContainer.Height = 0;
                    isMeasuring = false;
                }

                // The as-cast relies on the height animation being added first in
                // InitializeAnimations.
                var expandHeight = expandStoryboard.Children[0] as DoubleAnimation;
                expandHeight.From = 0;
                expandHeight.To = contentHeight;

                expandStoryboard.Begin();
                // Set after Begin; a click that arrives while the first measurement is pending
                // is ignored.
                isExpanded = true;
            }
            else
            {
                // Height, opacity and chevron all animate back from their current values.
                collapseStoryboard.Begin();
                isExpanded = false;
            }
        }

        /// <summary>
        /// Runs on every change to ImageSource, including those from bindings, and applies the same
        /// source and visibility rule as the setter.
        /// </summary>
        private static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as RCSHelpSection;
            if (control != null && control.ContentImage != null)
            {
                control.ContentImage.Source = e.NewValue as Microsoft.UI.Xaml.Media.ImageSource;
                control.ContentImage.Visibility = e.NewValue != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
