using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// One titled block of MTS help text, with an optional picture from the MTS assets. A section
/// without a title shows its text only.
/// </summary>
public sealed partial class MTSHelpSection : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(MTSHelpSection),
            new PropertyMetadata(string.Empty, (d, _) => ((MTSHelpSection)d).ApplyTitle()));

    public static readonly DependencyProperty SectionContentProperty =
        DependencyProperty.Register(nameof(SectionContent), typeof(string), typeof(MTSHelpSection),
            new PropertyMetadata(string.Empty, (d, e) => ((MTSHelpSection)d).ContentText.Text = e.NewValue as string ?? string.Empty));

    public static readonly DependencyProperty ImageNameProperty =
        DependencyProperty.Register(nameof(ImageName), typeof(string), typeof(MTSHelpSection),
            new PropertyMetadata(string.Empty, (d, _) => ((MTSHelpSection)d).LoadImage()));

    public static readonly DependencyProperty UseCompactHeaderProperty =
        DependencyProperty.Register(nameof(UseCompactHeader), typeof(bool), typeof(MTSHelpSection),
            new PropertyMetadata(false, (d, _) => ((MTSHelpSection)d).ApplyTitle()));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string SectionContent
    {
        get => (string)GetValue(SectionContentProperty);
        set => SetValue(SectionContentProperty, value);
    }

    /// <summary>A file name under Assets/TBAS/MTS/; empty for no picture.</summary>
    public string ImageName
    {
        get => (string)GetValue(ImageNameProperty);
        set => SetValue(ImageNameProperty, value);
    }

    /// <summary>A smaller title, for sections inside a denser page.</summary>
    public bool UseCompactHeader
    {
        get => (bool)GetValue(UseCompactHeaderProperty);
        set => SetValue(UseCompactHeaderProperty, value);
    }

    public MTSHelpSection()
    {
        InitializeComponent();
    }

    private void ApplyTitle()
    {
        TitleText.Text = Title ?? string.Empty;
        TitleText.FontSize = UseCompactHeader ? 16 : 20;
        TitleText.Visibility = string.IsNullOrEmpty(Title) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void LoadImage()
    {
        string name = ImageName;
        ContentImage.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(name))
            return;

        try
        {
            var image = await SpecialAssetLoader.LoadPackagedImageAsync($"ms-appx:///Assets/TBAS/MTS/{name}");
            // A newer name set during the load wins.
            if (image != null && name == ImageName)
            {
                ContentImage.Source = image;
                ContentImage.Visibility = Visibility.Visible;
            }
        }
        catch (Exception)
        {
            // A missing picture leaves the text alone.
        }
    }
}
