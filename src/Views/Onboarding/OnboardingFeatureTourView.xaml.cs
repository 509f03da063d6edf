/*
 * Shows a four-page onboarding feature tour whose current page number is held by the shared
 * OnboardingManager singleton rather than by this view. Each render reads that number, clamps it
 * into the page range, then rebuilds the title, the feature rows, the page dots and the button
 * label from the static page table. The Next button asks the manager to advance first and then
 * renders again, so the view always reflects the manager's state. Size changes scale the whole
 * tour uniformly through a transform, clamped between 0.80 and 1.12.
 */
using System;
using System.Collections.Generic;
using AFOQTTBASPrep.Services;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views.Onboarding;

public sealed partial class OnboardingFeatureTourView : UserControl
{
    /// <summary>
    /// Opaque accent brush shared by icons, titles, the active dot and the button content.
    /// </summary>
    private static readonly SolidColorBrush AccentBlue = new(Windows.UI.Color.FromArgb(255, 0x00, 0x2E, 0x80));
    /// <summary>
    /// Same color at alpha 178 (about 70% opacity), used for the dimmer subtitle lines.
    /// </summary>
    private static readonly SolidColorBrush AccentBlue70 = new(Windows.UI.Color.FromArgb(178, 0x00, 0x2E, 0x80));
    /// <summary>
    /// The page order here is the tour order. UpdateDots lights only Dot0 to Dot3, so this table is
    /// kept at four pages to match those four dots.
    /// </summary>
    private static readonly IReadOnlyList<TourPage> Pages = new List<TourPage>
    {
            new(
                "Complete Study System",
                new List<FeatureRow>
                {
                    new("\uE8D2", "Comprehensive Lessons", "In-depth lessons covering all AFOQT & TBAS topics"),
                    new("\uE73E", "1,000+ Practice Questions", "Math, Reading, Science, Aviation, and more"),
                    new("\uE8F1", "Flashcards", "Rapid-fire review for every subject area"),
                    new("\uE9D2", "Progress Tracking", "Monitor scores and focus on weak spots"),
                }),
            new(
                "TBAS Practice Suite",
                new List<FeatureRow>
                {
                    new("\uE9CE", "Multi-Task Simulator", "Divide your attention across simultaneous tasks"),
                    new("\uE709", "UAV Simulator", "Master directional orientation under pressure"),
                    new("\uE7FC", "Stick and Rudder Simulator", "Practice ATT, HTT, and combo target tracking"),
                    new("\uE7F4", "Cross-Platform Hardware Support", "Connect Bluetooth gamepads on mobile, or train with joystick and rudder pedals on macOS and Windows"),
                }),
            new(
                "Know the AFOQT",
                new List<FeatureRow>
                {
                    new("\uE8EF", "Math Skills", "Numbers, fractions, algebra, geometry, trig, and probability"),
                    new("\uE8D2", "Reading Comprehension", "Word knowledge, verbal analogies, passage strategy, and table reading"),
                    new("\uE9CA", "Physical Science", "Matter, forces, energy, machines, circuits, and magnetism"),
                    new("\uE709", "Aviation & Instruments", "Airspace, navigation, flight principles, aircraft systems, and instruments"),
                }),
            new(
                "Study Anywhere",
                new List<FeatureRow>
                {
                    new("\uE8EA", "Study Offline", "Sign in once, then keep studying even when internet is unavailable"),
                    new("\uE709", "Built for Deployment", "Ideal for deployment, travel, or other low-connectivity environments"),
                    new("\uE753", "Secure Cloud Backup", "Your progress syncs and backs up the next time you are online"),
                }),
    };

    public OnboardingFeatureTourView()
    {
        InitializeComponent();
        // Rendering in the constructor makes the first display match the manager's current page
        // instead of whatever the XAML shows by default.
        RenderCurrentPage();
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        // The advance must come before rendering, because RenderCurrentPage reads the page number
        // back from the manager rather than keeping its own.
        OnboardingManager.Instance.AdvanceToNextState();
        RenderCurrentPage();
    }

    private void RenderCurrentPage()
    {
        var manager = OnboardingManager.Instance;
        // Clamps the manager's page into 0..Count-1, so a value of 7 shows page 3 and -1 shows
        // page 0 instead of throwing on the list index.
        var index = Math.Max(0, Math.Min(Pages.Count - 1, manager.CurrentFeatureTourPage));
        var page = Pages[index];

        PageTitleTextBlock.Text = page.PageTitle;
        // Without clearing first, rows from the previous page would stay and the new rows would be
        // appended below them.
        FeatureRowsPanel.Children.Clear();
        foreach (var row in page.Rows)
        {
            FeatureRowsPanel.Children.Add(BuildFeatureRow(row));
        }

        UpdateDots(index);
        // Only the last page, index 3 with four pages, gets the account prompt label; every
        // earlier page shows Next.
        var isFinalPage = index == Pages.Count - 1;
        NextButton.Content = BuildNavButtonContent(isFinalPage ? "Create Account or Log In" : "Next");
    }

    /// <summary>
    /// Content is rebuilt on each render, so the same button carries a new icon and label panel
    /// every time.
    /// </summary>
    private StackPanel BuildNavButtonContent(string label)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        panel.Children.Add(new FontIcon
        {
            Glyph = "\uE76C",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = AccentBlue,
            VerticalAlignment = VerticalAlignment.Center,
        });

        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = AccentBlue,
            VerticalAlignment = VerticalAlignment.Center,
        });

        return panel;
    }

    /// <summary>
    /// A fixed 36-unit icon column plus a star column lets the title and subtitle take the
    /// remaining width and wrap without pushing the icon around.
    /// </summary>
    private UIElement BuildFeatureRow(FeatureRow row)
    {
        Grid grid = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var iconText = new TextBlock
        {
            Text = row.Glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 29,
            Foreground = AccentBlue,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        Grid.SetColumn(iconText, 0);

        var textStack = new StackPanel { Spacing = 3, Margin = new Thickness(10, 0, 0, 0) };
        textStack.Children.Add(new TextBlock
        {
            Text = row.Title,
            FontSize = 21,
            FontWeight = FontWeights.Bold,
            Foreground = AccentBlue,
            TextWrapping = TextWrapping.Wrap,
        });
        textStack.Children.Add(new TextBlock
        {
            Text = row.Subtitle,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = AccentBlue70,
            TextWrapping = TextWrapping.Wrap,
        });
        Grid.SetColumn(textStack, 1);

        grid.Children.Add(iconText);
        grid.Children.Add(textStack);
        return grid;
    }

    private void UpdateDots(int activePage)
    {
        var dots = new[] { Dot0, Dot1, Dot2, Dot3 };
        for (var i = 0; i < dots.Length; i++)
        {
            // Inactive dots get a new brush in the accent color at alpha 76 (about 30% opacity),
            // so only the active page's dot is fully opaque.
            dots[i].Fill = i == activePage ? AccentBlue : new SolidColorBrush(Windows.UI.Color.FromArgb(76, 0, 0x2E, 0x80));
        }
    }

    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        const double targetWidth = 980.0;
        const double targetHeight = 780.0;

        var widthScale = e.NewSize.Width / targetWidth;
        var heightScale = e.NewSize.Height / targetHeight;
        // The smaller of the two ratios keeps the tour inside both dimensions: a 1960x780 area
        // gives min(2.0, 1.0) = 1.0, while 490x780 gives 0.5, which is raised to the 0.80 floor.
        var scale = Math.Max(0.80, Math.Min(1.12, Math.Min(widthScale, heightScale)));

        FeatureTourScaleTransform.ScaleX = scale;
        FeatureTourScaleTransform.ScaleY = scale;
    }

    /// <summary>
    /// Glyph is a character in the Segoe MDL2 Assets font, which BuildFeatureRow applies when
    /// drawing it.
    /// </summary>
    private sealed record FeatureRow(string Glyph, string Title, string Subtitle);
    private sealed record TourPage(string PageTitle, IReadOnlyList<FeatureRow> Rows);
}
