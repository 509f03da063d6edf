/*
 * Renders a selectable cell from the Option dependency property and keeps its rounded corners
 * matched to the art it shows. Setting Option runs OnOptionChanged, which applies corner radii
 * first. After awaiting the packaged image load, it picks a layout from substrings of
 * BackgroundImageName and toggles the named XAML elements. A SizeChanged handler reapplies the
 * corners, because the radius for full TBAS art scales with the control's actual width. The Get
 * helpers map flags and the option's lock state to overlay opacity and lock visibility.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using AFOQTTBASPrep.Views;

using System;
using AFOQTTBASPrep.Services;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Views;

public sealed partial class SecondaryTestSelectionCellView : UserControl
{
    /// <summary>
    /// Standard cards use a radius of 10, and the shadow is 3 larger (13) so that it rounds just
    /// outside the cell.
    /// </summary>
    private const double DefaultCellCornerRadius = 10;
    private const double DefaultShadowCornerRadius = DefaultCellCornerRadius + 3;
    /// <summary>
    /// Corner radii for full TBAS art are scaled from a 19 radius at a 640 width. The 500 width is
    /// used when ActualWidth is still 0.
    /// </summary>
    private const double FullTbasArtAssetWidth = 640;
    private const double FullTbasArtCornerRadius = 19;
    private const double TbasSectionCardWidth = 500;

    public static readonly DependencyProperty OptionProperty =
        DependencyProperty.Register(nameof(Option), typeof(SecondaryTestSelectionCellOption), typeof(SecondaryTestSelectionCellView), new PropertyMetadata(null, OnOptionChanged));

    public SecondaryTestSelectionCellOption Option
    {
        get => (SecondaryTestSelectionCellOption)GetValue(OptionProperty);
        set => SetValue(OptionProperty, value);
    }

    public SecondaryTestSelectionCellView()
    {
        this.InitializeComponent();
        // Resizes change the scaled TBAS radius, so corners are recomputed on each resize; nothing
        // happens until Option is set.
        SizeChanged += (_, _) =>
        {
            if (Option != null)
            {
                ApplyCardCornerRadius(Option);
            }
        };
    }

    private void ApplyCardCornerRadius(SecondaryTestSelectionCellOption option)
    {
        // A null BackgroundImageName counts as not full TBAS art, through the ?? false.
        bool isFullTbasArtCell = option.BackgroundImageName?.Contains(
            "full_tbas_test_selection_cell_image",
            StringComparison.OrdinalIgnoreCase) ?? false;

        if (!isFullTbasArtCell)
        {
            ApplyStandardCardCorners();
            return;
        }

        ApplyFullTbasArtCorners();
    }

    private void ApplyStandardCardCorners()
    {
        var cellCornerRadius = new CornerRadius(DefaultCellCornerRadius);
        CellBorder.CornerRadius = cellCornerRadius;
        ShadowBorder.CornerRadius = new CornerRadius(DefaultShadowCornerRadius);
        ImageClipBorder.CornerRadius = cellCornerRadius;
        BlackOverlay.CornerRadius = cellCornerRadius;
        LockedOverlay.CornerRadius = cellCornerRadius;
    }

    private void ApplyFullTbasArtCorners()
    {
        // Before the first layout pass ActualWidth is 0, so the width falls back to 500. For
        // example, a width of 500 gives 19 × 500 / 640 ≈ 14.84, and a width of 320 gives 9.5.
        double width = ActualWidth > 0 ? ActualWidth : TbasSectionCardWidth;
        double artCornerRadius = FullTbasArtCornerRadius * (width / FullTbasArtAssetWidth);
        var artCorners = new CornerRadius(artCornerRadius);

        // The cell and the image clip stay square, while both overlays take the scaled radius so
        // that they round with the art's corners.
        CellBorder.CornerRadius = new CornerRadius(0);
        ImageClipBorder.CornerRadius = new CornerRadius(0);
        BlackOverlay.CornerRadius = artCorners;
        LockedOverlay.CornerRadius = artCorners;

        // The shadow keeps the same 3-unit margin as standard cards, for example 14.84 + 3 =
        // 17.84.
        double shadowCornerRadius = artCornerRadius + 3;
        ShadowBorder.CornerRadius = new CornerRadius(shadowCornerRadius);
    }

    public double GetBlackOverlayOpacity(bool showOverlay)
    {
        return showOverlay ? 0.4 : 0;
    }

    public Visibility GetLockVisibility(bool isLocked)
    {
        return isLocked ? Visibility.Visible : Visibility.Collapsed;
    }

    public double GetLockedOverlayOpacity(SecondaryTestSelectionCellOption option)
    {
        return option?.IsLocked == true ? 0.3 : 0;
    }

    private static async void OnOptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SecondaryTestSelectionCellView view || e.NewValue is not SecondaryTestSelectionCellOption option)
        {
            return;
        }

        // Corners are applied before the blank-name return and before the await, so they already
        // match the new option while the image is still loading.
        view.ApplyCardCornerRadius(option);

        // A blank name skips loading and shows only the standard content.
        if (string.IsNullOrWhiteSpace(option.BackgroundImageName))
        {
            view.BackgroundImage.Visibility = Visibility.Collapsed;
            view.IconViewbox.Visibility = Visibility.Collapsed;
            view.StandardContentGrid.Visibility = Visibility.Visible;
            view.TBASContentGrid.Visibility = Visibility.Collapsed;
            return;
        }

        // Everything below runs only after the load completes.
        var image = await SpecialAssetLoader.LoadPackagedImageAsync(option.BackgroundImageName);

        // Full TBAS art joins the TBAS layout. Because this test comes first, a name that also
        // contains "SyllabusIcons/" still lands here.
        if (option.BackgroundImageName.Contains("mts_cell_logo_background_image", StringComparison.OrdinalIgnoreCase) ||
            option.BackgroundImageName.Contains("UAVCellBackgroundImage", StringComparison.OrdinalIgnoreCase) ||
            option.BackgroundImageName.Contains("Cockpit and Sky Background", StringComparison.OrdinalIgnoreCase) ||
            option.BackgroundImageName.Contains("full_tbas_test_selection_cell_image", StringComparison.OrdinalIgnoreCase))
        {
            view.BackgroundImage.Source = image;
            view.BackgroundImage.Visibility = Visibility.Visible;
            view.TBASContentGrid.Visibility = Visibility.Visible;
            view.StandardContentGrid.Visibility = Visibility.Collapsed;
            view.IconViewbox.Visibility = Visibility.Collapsed;
            // The TBAS title is hidden when the option has no title text.
            view.TBASTitleText.Visibility = string.IsNullOrWhiteSpace(option.Title) ? Visibility.Collapsed : Visibility.Visible;
            // Full TBAS art uses Uniform, so the whole picture fits without cropping, and the
            // other TBAS backgrounds use UniformToFill, which fills the cell and crops the
            // overflow. Stretch is set only here, so the other branches keep whatever value it
            // last had.
            bool fillCard = option.BackgroundImageName.Contains("full_tbas_test_selection_cell_image", StringComparison.OrdinalIgnoreCase);
            view.BackgroundImage.Stretch = fillCard ? Stretch.Uniform : Stretch.UniformToFill;
        }
        else if (option.BackgroundImageName.Contains("SyllabusIcons/", StringComparison.OrdinalIgnoreCase))
        {
            // Syllabus icons go into the viewbox over the standard content, and the background
            // image is hidden.
            view.IconImage.Source = image;
            view.IconViewbox.Visibility = Visibility.Visible;
            view.BackgroundImage.Visibility = Visibility.Collapsed;
            view.StandardContentGrid.Visibility = Visibility.Visible;
            view.TBASContentGrid.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Any other non-blank name becomes a background behind the standard content.
            view.BackgroundImage.Source = image;
            view.BackgroundImage.Visibility = Visibility.Visible;
            view.IconViewbox.Visibility = Visibility.Collapsed;
            view.StandardContentGrid.Visibility = Visibility.Visible;
            view.TBASContentGrid.Visibility = Visibility.Collapsed;
        }
    }
}
