/*
 * A collapsible help section that shows a title, a text body and an optional packaged image, with
 * a header button that toggles the body open and shut. The Title, SectionContent and ImageSource
 * setters store the value in their dependency property and push it into the named XAML parts when
 * those parts exist. The Loaded handler repeats that work for values assigned before loading. On
 * the first expansion the body's natural height is measured once and then reused as the target of
 * every later expand animation.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace AFOQTTBASPrep.Views;

public sealed partial class BCHelpSection : UserControl
{
    /// <summary>
    /// The text is copied into TitleText only when that element already exists; otherwise the
    /// Loaded handler copies it later.
    /// </summary>
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set
        {
            SetValue(TitleProperty, value);
            if (TitleText != null)
            {
                TitleText.Text = value;
            }
        }
    }

    /// <summary>
    /// The stored property keeps the raw text, and only the displayed copy is converted: null
    /// becomes empty, and both the newline entity and the two-character backslash-n sequence become
    /// real line breaks, so "Lift\nDrag" written literally shows on two lines.
    /// </summary>
    public string SectionContent
    {
        get => (string)GetValue(SectionContentProperty);
        set 
        { 
            SetValue(SectionContentProperty, value);
            if (ContentText != null)
            {
                // Process the content to remove hex escapes and \n
                string processedContent = value ?? "";
                // Replace &#x0A; with newline
                processedContent = processedContent.Replace("&#x0A;", "\n");
                // Replace literal \n with newline
                processedContent = processedContent.Replace("\\n", "\n");
                ContentText.Text = processedContent;
            }
        }
    }
    
    /// <summary>
    /// This is the subfolder under the Syllabus assets; an empty value falls back to "Aviation"
    /// when the path is built.
    /// </summary>
    public string ImageFolder
    {
        get => (string)GetValue(ImageFolderProperty);
        set => SetValue(ImageFolderProperty, value);
    }
    
    public string ImageSource
    {
        get => (string)GetValue(ImageSourceProperty);
        set 
        {
            SetValue(ImageSourceProperty, value);
            // Every assignment reshows or hides the image and starts a fresh load.
            UpdateImageSource();
        }
    }
    
    private void UpdateImageSource()
    {
        // ContentImage is null before the XAML parts exist, so this does nothing until the Loaded
        // handler calls it again.
        if (ContentImage == null) return;
        
        if (!string.IsNullOrEmpty(ImageSource))
        {
            ContentImage.Visibility = Visibility.Visible;
            LoadImageSourceAsync();
        }
        else
        {
            ContentImage.Visibility = Visibility.Collapsed;
        }
    }
    
    private async Task LoadImageSourceAsync()
    {
        if (ContentImage == null || string.IsNullOrEmpty(ImageSource)) return;
        
        // For example, an empty folder and ImageSource "wing.png" resolve to
        // Syllabus/Aviation/wing.png inside the app package.
        string folder = string.IsNullOrEmpty(ImageFolder) ? "Aviation" : ImageFolder;
        string fullPath = $"ms-appx:///Assets/Base Academic Assets/Syllabus/{folder}/{ImageSource}";
        
        var image = await Services.SpecialAssetLoader.LoadPackagedImageAsync(fullPath);
        // ContentImage is checked again after the await, and a null result leaves any previous
        // image in place.
        if (image != null && ContentImage != null)
        {
            ContentImage.Source = image;
        }
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(BCHelpSection), 
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SectionContentProperty =
        DependencyProperty.Register(nameof(SectionContent), typeof(string), typeof(BCHelpSection), 
            new PropertyMetadata(string.Empty));
    
    public static readonly DependencyProperty ImageSourceProperty =
        DependencyProperty.Register(nameof(ImageSource), typeof(string), typeof(BCHelpSection), 
            new PropertyMetadata(string.Empty));
    
    public static readonly DependencyProperty ImageFolderProperty =
        DependencyProperty.Register(nameof(ImageFolder), typeof(string), typeof(BCHelpSection), 
            new PropertyMetadata("Aviation"));

    /// <summary>
    /// A contentHeight of 0 means the body has not been measured yet; isMeasuring blocks a second
    /// measurement while the first waits on its delay.
    /// </summary>
    private bool isExpanded = false;
    private double contentHeight = 0;
    private bool isMeasuring;
    /// <summary>
    /// Both storyboards are built once and reused on every toggle.
    /// </summary>
    private Storyboard expandStoryboard;
    private Storyboard collapseStoryboard;

    public BCHelpSection()
    {
        InitializeComponent();
        // This must follow InitializeComponent because the animations target ContentContainer and
        // ChevronRotation, which exist only afterward.
        InitializeAnimations();
        
        // Initialize UI after component is loaded
        Loaded += (s, e) =>
        {
            // Set initial values if properties were set before Loaded
            if (this.Title != null && TitleText != null)
            {
                TitleText.Text = this.Title;
            }
            if (this.SectionContent != null && ContentText != null)
            {
                string processedContent = this.SectionContent;
                processedContent = processedContent.Replace("&#x0A;", "\n");
                processedContent = processedContent.Replace("\\n", "\n");
                ContentText.Text = processedContent;
            }
            // The call is repeated here because any earlier call from the setter returned early
            // while ContentImage was still null.
            UpdateImageSource();
        };
    }

    private void InitializeAnimations()
    {
        // Expand animation
        expandStoryboard = new Storyboard();
        // From and To are left unset because the click handler fills them from the measured
        // height; the handler finds this animation as Children[0], so it must stay first.
        var heightAnimation = new DoubleAnimation
        {
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(heightAnimation, ContentContainer);
        Storyboard.SetTargetProperty(heightAnimation, "Height");
        // Height is a layout property, so WinUI runs this animation only when dependent animation
        // is enabled.
        heightAnimation.EnableDependentAnimation = true;
        expandStoryboard.Children.Add(heightAnimation);

        var opacityAnimation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(300))
        };
        Storyboard.SetTarget(opacityAnimation, ContentContainer);
        Storyboard.SetTargetProperty(opacityAnimation, "Opacity");
        expandStoryboard.Children.Add(opacityAnimation);

        // With no From, the chevron turns from whatever angle it currently has, so a toggle made
        // mid-animation continues smoothly.
        var rotateAnimation = new DoubleAnimation
        {
            To = 180,
            Duration = new Duration(TimeSpan.FromMilliseconds(300)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(rotateAnimation, ChevronRotation);
        Storyboard.SetTargetProperty(rotateAnimation, "Angle");
        expandStoryboard.Children.Add(rotateAnimation);

        // Collapse animation
        collapseStoryboard = new Storyboard();
        // This shrinks from the current height to 0, so it works even when the expansion was
        // interrupted.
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
        if (!isExpanded)
        {
            // Calculate content height on first expansion
            if (contentHeight == 0)
            {
                // A second click during the measuring delay is ignored.
                if (isMeasuring) return;
                isMeasuring = true;
                // Force layout update
                ContentContainer.Height = double.NaN;
                // Setting Height to NaN lets the content take its natural size, and UpdateLayout
                // then measures it.
                ContentContainer.UpdateLayout();
                
                // Wait briefly to ensure layout is complete
                await Task.Delay(1);
                
                // The height is read after the delay and the container is reset to 0 so the
                // expansion starts closed; for example, 240 px of content animates from 0 to 240.
                contentHeight = ContentContainer.ActualHeight;
                ContentContainer.Height = 0;
                isMeasuring = false;
            }

            // Update animation values
            if (expandStoryboard?.Children[0] is DoubleAnimation heightAnim)
            {
                heightAnim.From = 0;
                heightAnim.To = contentHeight;
            }

            expandStoryboard?.Begin();
            // The flag flips as soon as the storyboard starts, not when it finishes.
            isExpanded = true;
        }
        else
        {
            collapseStoryboard?.Begin();
            isExpanded = false;
        }
    }
}
