/*
 * Renders a summary card for one completed full-test run. Setting RunData triggers a rebuild of
 * the title, the completion date and two sections of score cells. Subtest cells are laid out as
 * centered horizontal rows of up to four fixed-width cells. Special-test cells go into a
 * three-column star-sized grid. Each section shows only when the preset's layout allows it and the
 * run has cells for it. Clicking the card asks the main window to open the detailed result for
 * this run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AFOQTTBASPrep.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using WindowsColor = Windows.UI.Color;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// Grid summary card for a completed Full AFOQT or Full TBAS session.
/// </summary>
public sealed partial class FullAfoqtTestCard : UserControl
{
    /// <summary>
    /// Fixed width keeps cells the same size across rows, so a short last row still lines up when
    /// centered.
    /// </summary>
    private const double SubtestCellWidth = 88;
    private const int SubtestsColumns = 4;

    /// <summary>
    /// The change callback rebuilds the whole card whenever a new run is assigned; the default is
    /// null, so nothing is drawn until data arrives.
    /// </summary>
    public static readonly DependencyProperty RunDataProperty =
        DependencyProperty.Register(
            nameof(RunData),
            typeof(FullAfoqtRunCardData),
            typeof(FullAfoqtTestCard),
            new PropertyMetadata(null, OnRunDataChanged));

    public FullAfoqtRunCardData? RunData
    {
        get => (FullAfoqtRunCardData?)GetValue(RunDataProperty);
        set => SetValue(RunDataProperty, value);
    }

    /// <summary>
    /// These have no change notification of their own; bindings see new values only through
    /// Bindings.Update at the end of UpdateDisplay.
    /// </summary>
    public string TitleText { get; private set; } = "Full AFOQT Test";
    public string DateTakenText { get; private set; } = string.Empty;

    public FullAfoqtTestCard()
    {
        InitializeComponent();
    }

    private static void OnRunDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FullAfoqtTestCard card)
            card.UpdateDisplay();
    }

    private void UpdateDisplay()
    {
        // On null the card keeps whatever text and cells it showed before.
        if (RunData == null)
            return;

        TitleText = FullAfoqtUserProgressCardTitle.Format(RunData.PresetKey);
        DateTakenText = FormatDateTaken(RunData.CompletedAt);

        // Both conditions must hold: a preset that allows special tests but has zero special cells
        // still hides that header.
        var showSubtests = FullAfoqtUserProgressCardLayout.ShowsSubtestsSection(RunData.PresetKey)
            && RunData.SubtestCells.Count > 0;
        var showSpecialTests = FullAfoqtUserProgressCardLayout.ShowsSpecialTestsSection(RunData.PresetKey)
            && RunData.SpecialTestCells.Count > 0;

        SubtestsHeader.Visibility = showSubtests ? Visibility.Visible : Visibility.Collapsed;
        SpecialTestsHeader.Visibility = showSpecialTests ? Visibility.Visible : Visibility.Collapsed;

        // Passing an empty array when hidden makes the builders clear old children and collapse
        // the panel, so a reused card shows no stale cells.
        BuildSubtestsPanel(showSubtests ? RunData.SubtestCells : Array.Empty<FullAfoqtComponentCellData>());
        BuildCellGrid(SpecialTestsPanel, showSpecialTests ? RunData.SpecialTestCells : Array.Empty<FullAfoqtComponentCellData>(), 3);

        // Refreshes x:Bind bindings so TitleText and DateTakenText reach the UI after being
        // reassigned above.
        Bindings.Update();
    }

    private void BuildSubtestsPanel(IReadOnlyList<FullAfoqtComponentCellData> cells)
    {
        SubtestsPanel.Children.Clear();

        if (cells.Count == 0)
        {
            SubtestsPanel.Visibility = Visibility.Collapsed;
            return;
        }

        SubtestsPanel.Visibility = Visibility.Visible;

        // Cells are chunked four at a time; for example, 10 cells give offsets 0, 4 and 8, which
        // produce rows of 4, 4 and 2.
        for (var offset = 0; offset < cells.Count; offset += SubtestsColumns)
        {
            var rowCells = cells.Skip(offset).Take(SubtestsColumns).ToList();
            var rowPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 8
            };

            foreach (var cell in rowCells)
                rowPanel.Children.Add(CreateCellBorder(cell, stretchHorizontally: false));

            SubtestsPanel.Children.Add(rowPanel);
        }
    }

    private static void BuildCellGrid(
        Grid grid,
        IReadOnlyList<FullAfoqtComponentCellData> cells,
        int columns)
    {
        // Row and column definitions are cleared too, since each run may need a different row
        // count.
        grid.Children.Clear();
        grid.RowDefinitions.Clear();
        grid.ColumnDefinitions.Clear();

        if (cells.Count == 0)
        {
            grid.Visibility = Visibility.Collapsed;
            return;
        }

        grid.Visibility = Visibility.Visible;

        // For example, 7 cells in 3 columns give ceil(2.33) = 3 rows, and cell index 5 lands in
        // row 1, column 2.
        var rowCount = (int)Math.Ceiling(cells.Count / (double)columns);
        for (var row = 0; row < rowCount; row++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (var col = 0; col < columns; col++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (var i = 0; i < cells.Count; i++)
        {
            var border = CreateCellBorder(cells[i], stretchHorizontally: true);
            Grid.SetRow(border, i / columns);
            Grid.SetColumn(border, i % columns);
            grid.Children.Add(border);
        }
    }

    /// <summary>
    /// stretchHorizontally picks between an auto width that fills a star grid column and the fixed
    /// width used for centered rows.
    /// </summary>
    private static Border CreateCellBorder(FullAfoqtComponentCellData cell, bool stretchHorizontally)
    {
        var borderBrush = BorderBrushForCell(cell);
        var textBrush = TextBrushForCell(cell, borderBrush);

        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(2),
            BorderBrush = borderBrush,
            Background = CellGrayBrush(),
            Padding = new Thickness(6, 8, 6, 8),
            Width = stretchHorizontally ? double.NaN : SubtestCellWidth,
            HorizontalAlignment = stretchHorizontally ? HorizontalAlignment.Stretch : HorizontalAlignment.Center
        };

        var inner = new StackPanel
        {
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        inner.Children.Add(new TextBlock
        {
            Text = cell.ShortCode,
            FontFamily = new FontFamily("Times New Roman"),
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = textBrush
        });

        inner.Children.Add(new TextBlock
        {
            Text = cell.ValueText,
            FontFamily = new FontFamily("Times New Roman"),
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = textBrush
        });

        border.Child = inner;
        return border;
    }

    /// <summary>
    /// Special-test text takes the same green, red or gray as its border; other cells use black
    /// text.
    /// </summary>
    private static Brush TextBrushForCell(FullAfoqtComponentCellData cell, Brush borderBrush)
    {
        if (!cell.IsSpecialTest)
            return BlackBrush();

        return borderBrush;
    }

    private static Brush BorderBrushForCell(FullAfoqtComponentCellData cell)
    {
        // For non-special cells only Pending turns gray; every other kind, including Pass and
        // Fail, gets a black border.
        if (!cell.IsSpecialTest)
        {
            return cell.BorderKind == FullAfoqtCellBorderKind.Pending
                ? GrayBrush()
                : BlackBrush();
        }

        // For special tests, any kind other than Pass or Fail, Pending included, falls back to
        // gray.
        return cell.BorderKind switch
        {
            FullAfoqtCellBorderKind.Pass => GreenBrush(),
            FullAfoqtCellBorderKind.Fail => RedBrush(),
            _ => GrayBrush()
        };
    }

    private static SolidColorBrush BlackBrush() =>
        new(Microsoft.UI.Colors.Black);

    /// <summary>
    /// Looked up in application resources on every call, so these cell colors follow the app's
    /// resource dictionary rather than fixed values.
    /// </summary>
    private static SolidColorBrush CellGrayBrush() =>
        (SolidColorBrush)Application.Current.Resources["UserProgressCellGrayBrush"];

    /// <summary>
    /// A new brush is created on each call, unlike the shared resource brushes.
    /// </summary>
    private static SolidColorBrush GrayBrush() =>
        new(WindowsColor.FromArgb(255, 142, 142, 147));

    private static SolidColorBrush GreenBrush() =>
        (SolidColorBrush)Application.Current.Resources["UserProgressCellGreenBrush"];

    private static SolidColorBrush RedBrush() =>
        (SolidColorBrush)Application.Current.Resources["UserProgressCellRedBrush"];

    private void OnCardClick(object sender, RoutedEventArgs e)
    {
        if (RunData == null)
            return;

        // Navigation happens only when the current window is a MainWindow; otherwise the click
        // does nothing.
        if (App.CurrentWindow is MainWindow mainWindow)
        {
            mainWindow.NavigateToFullAfoqtResultFromUserProgress(
                RunData.PresetKey,
                RunData.AttemptIdsByIndex,
                RunData.RunSessionId);
        }
    }

    private static string FormatDateTaken(DateTime dateTaken)
    {
        // UTC values are converted to local time; Local and Unspecified values are shown as
        // stored.
        var local = dateTaken.Kind == DateTimeKind.Utc
            ? dateTaken.ToLocalTime()
            : dateTaken;

        // A fixed en-US culture keeps the month abbreviation and AM/PM marker the same regardless
        // of the user's regional settings.
        return local.ToString("MMM d, yyyy 'at' h:mm tt", CultureInfo.GetCultureInfo("en-US"));
    }
}

internal static class FullAfoqtUserProgressCardTitle
{
    public const double TitleFontSize = 25;
    public const double BodyFontSize = 21;

    /// <summary>
    /// The title text for a preset key comes from FullAfoqtRunPlan.
    /// </summary>
    public static string Format(string presetKey) =>
        FullAfoqtRunPlan.UserProgressCardTitle(presetKey);
}
