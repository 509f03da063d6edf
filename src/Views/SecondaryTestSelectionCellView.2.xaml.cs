/*
 * Shows one selectable cell whose look is driven by the Option dependency property. Setting Option
 * runs OnOptionChanged, which picks a layout from substrings of the option's BackgroundImageName
 * and toggles the visibility of the named XAML elements to match. For a non-blank name the image
 * is loaded asynchronously, so that layout is applied only after the awaited load returns. The
 * three Get helpers map a flag or the option's lock state to overlay opacity and lock-icon
 * visibility.
 */
using System;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using WinRT;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using AFOQTTBASPrep.Views;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using AFOQTTBASPrep.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;






namespace AFOQTTBASPrep.Views;

public sealed partial class SecondaryTestSelectionCellView : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    /// <summary>
    /// Registers Option with a null default, and OnOptionChanged runs whenever the stored value
    /// changes.
    /// </summary>
    public static readonly DependencyProperty OptionProperty = DependencyProperty.Register(
        nameof(Option), 
        typeof(SecondaryTestSelectionCellOption), 
        typeof(SecondaryTestSelectionCellView), 
        new PropertyMetadata(null, OnOptionChanged)
    );

    private static async void OnOptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Clearing Option to null exits here, so the previous layout and image stay on screen.
        if (d is not SecondaryTestSelectionCellView view || e.NewValue is not SecondaryTestSelectionCellOption option) return;

        // A null, empty or whitespace-only name gives the plain layout with the standard content
        // only, and no image is loaded.
        if (string.IsNullOrWhiteSpace(option.BackgroundImageName))
        {
            view.BackgroundImage.Visibility = Visibility.Collapsed;
            view.IconViewbox.Visibility = Visibility.Collapsed;
            view.StandardContentGrid.Visibility = Visibility.Visible;
            view.TBASContentGrid.Visibility = Visibility.Collapsed;
            return;
        }

        // 🚨 Load the asset asynchronously to prevent UI freezing
        var image = await SpecialAssetLoader.LoadPackagedImageAsync(option.BackgroundImageName);

        // Matching is a case-insensitive substring test, and the first branch that matches wins. A
        // name containing any of these three substrings gets the TBAS layout.
        if (option.BackgroundImageName.Contains("mts_cell_logo_background_image", StringComparison.OrdinalIgnoreCase) ||
            option.BackgroundImageName.Contains("UAVCellBackgroundImage", StringComparison.OrdinalIgnoreCase) ||
            option.BackgroundImageName.Contains("Cockpit and Sky Background", StringComparison.OrdinalIgnoreCase))
        {
            view.BackgroundImage.Source = image;
            view.BackgroundImage.Visibility = Visibility.Visible;
            
            // The TBAS layout shows the full background image behind the TBAS content grid and
            // hides the standard grid and the icon.
            view.TBASContentGrid.Visibility = Visibility.Visible;
            view.StandardContentGrid.Visibility = Visibility.Collapsed;
            view.IconViewbox.Visibility = Visibility.Collapsed;
        }
        else if (option.BackgroundImageName.Contains("SyllabusIcons/", StringComparison.OrdinalIgnoreCase))
        {
            // Names containing "SyllabusIcons/" are shown as a small icon inside the viewbox above
            // the standard content rather than as a background.
            view.IconImage.Source = image;
            view.IconViewbox.Visibility = Visibility.Visible;
            
            view.BackgroundImage.Visibility = Visibility.Collapsed;
            view.StandardContentGrid.Visibility = Visibility.Visible;
            view.TBASContentGrid.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Fallback for other standard cell backgrounds
            view.BackgroundImage.Source = image;
            // Any other non-blank name becomes a background behind the standard content.
            view.BackgroundImage.Visibility = Visibility.Visible;
            
            view.IconViewbox.Visibility = Visibility.Collapsed;
            view.StandardContentGrid.Visibility = Visibility.Visible;
            view.TBASContentGrid.Visibility = Visibility.Collapsed;
        }
    }

    public SecondaryTestSelectionCellOption? Option
    {
        get 
        { 
            return (SecondaryTestSelectionCellOption?)GetValue(OptionProperty);
        }
        set 
        {
            SetValue(OptionProperty, value);
        }
    }

    public SecondaryTestSelectionCellView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Returns 0.40 when the overlay is wanted and 0 otherwise.
    /// </summary>
    public double GetBlackOverlayOpacity(bool showOverlay)
    {
        return showOverlay ? 0.40 : 0.0;
    }

    /// <summary>
    /// Collapsed rather than Hidden, so an unlocked cell reserves no space for the lock.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility GetLockVisibility(bool isLocked)
    {
        return isLocked ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    /// <summary>
    /// A null option or IsLocked false gives 0, and only IsLocked true gives 0.30.
    /// </summary>
    public double GetLockedOverlayOpacity(SecondaryTestSelectionCellOption? option)
    {
        return option?.IsLocked == true ? 0.30 : 0.0;
    }
}
