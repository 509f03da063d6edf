/*
 * A collapsible help panel with a title, body text and an optional image; the expand button
 * animates the content container open or closed and turns a chevron. Title, SectionContent and
 * ImageSource are dependency properties. Their values reach the named text and image elements
 * three ways: through the wrapper setters, the image change callback, and again on Loaded. Two
 * fixed storyboards are built right after InitializeComponent. The first expand measures the
 * content's natural height and stores it in contentHeight, and every later expand animates up to
 * that cached value.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views
{
    public sealed partial class UAVHelpSection : UserControl
    {
        /// <summary>
        /// Tracks which storyboard the next click runs; it flips as soon as a storyboard begins,
        /// not when the 300 ms animation finishes.
        /// </summary>
        private bool isExpanded = false;
        /// <summary>
        /// Cached natural height of the content, where zero means not yet measured; content that
        /// measures 0 is measured again on every expand.
        /// </summary>
        private double contentHeight = 0;
        /// <summary>
        /// Blocks a second click from starting another measurement while the first is still waiting
        /// on its delay.
        /// </summary>
        private bool isMeasuring;
        private Storyboard expandStoryboard;
        private Storyboard collapseStoryboard;

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(UAVHelpSection),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty SectionContentProperty =
            DependencyProperty.Register(nameof(SectionContent), typeof(string), typeof(UAVHelpSection),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Unlike Title and SectionContent, this property has a change callback, so values set
        /// through SetValue, as from XAML or bindings, still reach ContentImage.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register(nameof(ImageSource), typeof(ImageSource), typeof(UAVHelpSection),
                new PropertyMetadata(null, OnImageSourceChanged));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            // Only direct C# assignments pass through this setter; TitleText is null until
            // InitializeComponent has run.
            set
            {
                SetValue(TitleProperty, value);
                if (TitleText != null)
                    TitleText.Text = value;
            }
        }

        public string SectionContent
        {
            get => (string)GetValue(SectionContentProperty);
            set
            {
                SetValue(SectionContentProperty, value);
                if (ContentText != null)
                    ContentText.Text = value;
            }
        }

        public ImageSource ImageSource
        {
            get => (ImageSource)GetValue(ImageSourceProperty);
            set
            {
                SetValue(ImageSourceProperty, value);
                if (ContentImage != null)
                {
                    ContentImage.Source = value;
                    // A null source collapses the image so it takes no layout space.
                    ContentImage.Visibility = value != null ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        public UAVHelpSection()
        {
            this.InitializeComponent();
            // Must follow InitializeComponent, since the storyboards target the ContentContainer
            // and ChevronRotation elements it creates.
            this.InitializeAnimations();
            
            // Ensure Title and Content are properly set after initialization
            this.Loaded += (s, e) =>
            {
                // Re-applies values XAML may have set through SetValue, which skips the wrapper
                // setters; Title and SectionContent have no change callback to do this.
                if (Title != null && TitleText != null)
                    TitleText.Text = Title;
                if (SectionContent != null && ContentText != null)
                    ContentText.Text = SectionContent;
                // Check if ImageSource property was set from XAML
                if (ImageSource != null && ContentImage != null)
                {
                    ContentImage.Source = ImageSource;
                    ContentImage.Visibility = Visibility.Visible;
                }
            };
        }

        private void InitializeAnimations()
        {
            // Expand animation with easing
            expandStoryboard = new Storyboard();
            
            // From and To stay unset here, and OnExpandButtonClick fills them with 0 and the
            // measured height before each expand. EnableDependentAnimation is required because
            // Height animates on the UI thread, and such animations do not run without it.
            var expandHeightAnimation = new DoubleAnimation
            {
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(expandHeightAnimation, ContentContainer);
            Storyboard.SetTargetProperty(expandHeightAnimation, "Height");
            expandStoryboard.Children.Add(expandHeightAnimation);

            // Opacity always restarts at 0, so an expand begun mid-collapse first jumps to
            // transparent.
            var expandOpacityAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = new Duration(TimeSpan.FromMilliseconds(300))
            };
            Storyboard.SetTarget(expandOpacityAnimation, ContentContainer);
            Storyboard.SetTargetProperty(expandOpacityAnimation, "Opacity");
            expandStoryboard.Children.Add(expandOpacityAnimation);

            // With no From, the chevron turns from its current angle to 180 degrees; the collapse
            // animation turns it back to 0.
            var expandRotateAnimation = new DoubleAnimation
            {
                To = 180,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(expandRotateAnimation, ChevronRotation);
            Storyboard.SetTargetProperty(expandRotateAnimation, "Angle");
            expandStoryboard.Children.Add(expandRotateAnimation);

            // Collapse animation with easing
            collapseStoryboard = new Storyboard();
            
            // With no From, collapse starts at the container's current animated height, e.g. 240
            // after a full expand to 240.
            var collapseHeightAnimation = new DoubleAnimation
            {
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
                EnableDependentAnimation = true
            };
            Storyboard.SetTarget(collapseHeightAnimation, ContentContainer);
            Storyboard.SetTargetProperty(collapseHeightAnimation, "Height");
            collapseStoryboard.Children.Add(collapseHeightAnimation);

            var collapseOpacityAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(300))
            };
            Storyboard.SetTarget(collapseOpacityAnimation, ContentContainer);
            Storyboard.SetTargetProperty(collapseOpacityAnimation, "Opacity");
            collapseStoryboard.Children.Add(collapseOpacityAnimation);

            var collapseRotateAnimation = new DoubleAnimation
            {
                To = 0,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            Storyboard.SetTarget(collapseRotateAnimation, ChevronRotation);
            Storyboard.SetTargetProperty(collapseRotateAnimation, "Angle");
            collapseStoryboard.Children.Add(collapseRotateAnimation);
        }

        private async void OnExpandButtonClick(object sender, RoutedEventArgs e)
        {
            // A click during a running expand therefore starts the collapse from whatever height
            // the container has reached.
            if (!isExpanded)
            {
                // Calculate the content height before expanding
                if (contentHeight == 0)
                {
                    if (isMeasuring) return;
                    isMeasuring = true;
                    // NaN means Auto, letting the container size to its content for measurement;
                    // the height is set back to 0 afterwards so the expand starts closed.
                    ContentContainer.Height = double.NaN;
                    ContentContainer.UpdateLayout();
                    // Awaiting hands control back to the UI thread's loop before ActualHeight is
                    // read.
                    await Task.Delay(1); // Allow layout to complete
                    contentHeight = ContentContainer.ActualHeight;
                    ContentContainer.Height = 0;
                    isMeasuring = false;
                }
                
                // Update animation target value
                if (expandStoryboard.Children[0] is DoubleAnimation heightAnimation)
                {
                    heightAnimation.From = 0;
                    heightAnimation.To = contentHeight;
                }
                
                // Start expand animation
                expandStoryboard.Begin();
                isExpanded = true;
            }
            else
            {
                // Start collapse animation
                collapseStoryboard.Begin();
                isExpanded = false;
            }
        }

        /// <summary>
        /// Runs for every change, including values from XAML; while ContentImage is still null it
        /// does nothing and the Loaded handler applies the value later.
        /// </summary>
        private static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UAVHelpSection section && section.ContentImage != null)
            {
                section.ContentImage.Source = e.NewValue as ImageSource;
                section.ContentImage.Visibility = e.NewValue != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
