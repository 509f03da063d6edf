/*
 * Builds a centered, fixed-width white card titled "Special Tests" with one bordered tile for each
 * special-test leg. Each tile's border and text are green, red or gray according to the leg's pass
 * state. Build makes the card and its title, BuildTilesHost adds a tile for each leg in list
 * order, and WrapWithShadow places the card over an offset translucent rounded rectangle. Green
 * and red come from application resources, so those keys must exist in
 * Application.Current.Resources before Build runs.
 */
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Collections.Generic;
using Windows.UI;

namespace AFOQTTBASPrep.Views;

/// <summary>Builds the white results card for the special-test legs.</summary>
internal static class FullAfoqtSpecialTestsSynopsisCardBuilder
{
    /// <summary>
    /// The card and the shadow grid share this width, so the shadow rectangle lines up with the
    /// card's edges.
    /// </summary>
    private const double CardWidth = 420;
    private const double TileBorderThickness = 2.5;
    private const double TileSpacing = 10;

    public static Border Build(IReadOnlyList<FullAfoqtResultLeg> specialLegs)
    {
        var card = new Border
        {
            Width = CardWidth,
            HorizontalAlignment = HorizontalAlignment.Center,
            CornerRadius = new CornerRadius(15),
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x1A, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20, 18, 20, 20)
        };

        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(new TextBlock
        {
            Text = "Special Tests",
            FontFamily = new FontFamily("Times New Roman"),
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        });
        // An empty list still produces a card, showing only the title above an empty tile stack.
        content.Children.Add(BuildTilesHost(specialLegs));
        card.Child = content;

        return WrapWithShadow(card);
    }

    private static StackPanel BuildTilesHost(IReadOnlyList<FullAfoqtResultLeg> specialLegs)
    {
        var host = new StackPanel { Spacing = TileSpacing };
        foreach (var leg in specialLegs)
            host.Children.Add(BuildTile(leg));

        return host;
    }

    private static Border BuildTile(FullAfoqtResultLeg leg)
    {
        // One brush serves as both the tile border and the text color, so the title and metric
        // lines match the leg's pass state.
        var border = BorderBrushForLeg(leg);
        var metricLines = MetricLinesForLeg(leg);
        var lines = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        lines.Children.Add(Line(FullAfoqtResultChrome.SubjectTabLabel(leg.Subject), border, isTitle: true));
        foreach (var text in metricLines)
            lines.Children.Add(Line(text, border, isTitle: false));

        return new Border
        {
            BorderBrush = border,
            BorderThickness = new Thickness(TileBorderThickness),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, TileSpacing, 12, TileSpacing),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = lines
        };
    }

    private static IReadOnlyList<string> MetricLinesForLeg(FullAfoqtResultLeg leg)
    {
        // A leg with no recorded attempt gets this single message, and BorderBrushForLeg gives it
        // a gray border.
        if (leg.Attempt is not { } attempt)
            return ["Not found on this device."];

        var correctLine = $"Correct answers selected: {attempt.QuestionsCorrect}/{attempt.QuestionsAnswered}";
        // Instrument Comprehension reports only the correct count, with no reaction-time line.
        if (leg.Subject == TestSubject.InstrumentComprehension)
            return [correctLine];

        var avg = attempt.AverageTimeToAnswerQuestions;
        // Zero, negative or infinite averages print as NA; otherwise the value is shown to two
        // decimals, so 1.234 becomes "1.23".
        var avgLine = avg <= 0 || double.IsInfinity(avg)
            ? "NA"
            : $"{avg:0.00}";

        return
        [
            correctLine,
            $"Average reaction time (s): {avgLine}"
        ];
    }

    private static Brush BorderBrushForLeg(FullAfoqtResultLeg leg)
    {
        if (leg.Attempt is not { } attempt)
            return GrayBrush();

        // Any border kind other than Pass or Fail falls through to gray.
        return FullAfoqtRunPassEvaluator.BorderForSpecial(leg.Subject, attempt) switch
        {
            FullAfoqtCellBorderKind.Pass => GreenBrush(),
            FullAfoqtCellBorderKind.Fail => RedBrush(),
            _ => GrayBrush()
        };
    }

    private static TextBlock Line(string text, Brush accent, bool isTitle) =>
        new()
        {
            Text = text,
            FontFamily = new FontFamily("Times New Roman"),
            FontSize = isTitle ? 18 : 15,
            FontWeight = isTitle ? FontWeights.Bold : FontWeights.Normal,
            Foreground = accent,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };

    private static Border WrapWithShadow(UIElement card)
    {
        var shadowPanel = new Grid
        {
            Width = CardWidth,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // This border is added before the card, so it is drawn behind it. Its 2-pixel left and top
        // margin shifts it down and right, and its 18 radius is larger than the card's 15.
        shadowPanel.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x26, 0x80, 0x80, 0x80)),
            CornerRadius = new CornerRadius(18),
            Margin = new Thickness(2, 2, 0, 0)
        });
        shadowPanel.Children.Add(card);

        return new Border
        {
            Child = shadowPanel,
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    /// <summary>
    /// The cast requires the resource to be a SolidColorBrush. The same shared resource instance is
    /// returned on every call.
    /// </summary>
    private static SolidColorBrush GreenBrush() =>
        (SolidColorBrush)Application.Current.Resources["UserProgressCellGreenBrush"];

    private static SolidColorBrush RedBrush() =>
        (SolidColorBrush)Application.Current.Resources["UserProgressCellRedBrush"];

    /// <summary>
    /// Unlike the green and red resource brushes, gray is a new brush created on each call.
    /// </summary>
    private static SolidColorBrush GrayBrush() =>
        new(Color.FromArgb(0xFF, 0x8E, 0x8E, 0x93));
}
