/*
 * Shows one full-mode MTS result as a card with three chip rows: baseline windows, clickable
 * scored rounds, and the per-window details of one expanded round. Setting MTSTestData runs
 * UpdateDisplay, which rebuilds every chip grid from the row and tile lists that MTSFullResults
 * builds. It then calls Bindings.Update, because the bound display properties raise no change
 * notifications. Clicking a round chip toggles _expandedScoredRound and runs UpdateDisplay again,
 * and the expanded round is dropped when the session id changes. UseWhiteResultSurface separately
 * switches the card chrome between the gray resource brush and white.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace AFOQTTBASPrep.Views;

public sealed partial class MTSFullSimulatorCard : UserControl
{
  private const double ResultChipFontSize = 14;
  private const double ResultChipMinHeight = 64;

  /// <summary>
  /// Horizontal padding is 3 and vertical padding is ResultChipMinHeight / 8, which is 8 at the top
  /// and 8 at the bottom.
  /// </summary>
  private static readonly Thickness ResultChipPadding = new(
    3,
    ResultChipMinHeight / 8,
    3,
    ResultChipMinHeight / 8);

  /// <summary>
  /// Any new value, including null, rebuilds the whole card through UpdateDisplay.
  /// </summary>
  public static readonly DependencyProperty MTSTestDataProperty = DependencyProperty.Register(
    nameof(MTSTestData),
    typeof(MTSTestData),
    typeof(MTSFullSimulatorCard),
    new PropertyMetadata(null, OnMTSTestDataChanged));

  /// <summary>
  /// The default is false, which gives the gray surface.
  /// </summary>
  public static readonly DependencyProperty UseWhiteResultSurfaceProperty = DependencyProperty.Register(
    nameof(UseWhiteResultSurface),
    typeof(bool),
    typeof(MTSFullSimulatorCard),
    new PropertyMetadata(false, OnSurfaceStyleChanged));

  public MTSTestData? MTSTestData
  {
    get => (MTSTestData?)GetValue(MTSTestDataProperty);
    set => SetValue(MTSTestDataProperty, value);
  }

  public bool UseWhiteResultSurface
  {
    get => (bool)GetValue(UseWhiteResultSurfaceProperty);
    set => SetValue(UseWhiteResultSurfaceProperty, value);
  }

  /// <summary>
  /// The chrome properties from here down to CardOutlineThickness are written only by
  /// ApplyResultSurfaceChrome, and bindings see them only after Bindings.Update.
  /// </summary>
  public Visibility CardPracticeDropShadowVisibility { get; private set; }

  public Thickness CardResultShadowMargin { get; private set; }

  public double CardResultShadowOpacity { get; private set; }

  public Brush CardSurfaceBrush { get; private set; } =
    (Brush)Application.Current.Resources["UserProgressCellGrayBrush"];

  public Visibility CardResultShadowVisibility { get; private set; } = Visibility.Collapsed;

  public Brush CardOutlineBrush { get; private set; } = UserProgressSimulatorCardChrome.OutlineBrush(false);

  public Thickness CardOutlineThickness { get; private set; }

  public string TestTitleText { get; private set; } = "MTS Test - FULL";

  public string DateTakenText { get; private set; } = string.Empty;

  public string PassingLineText { get; private set; } = string.Empty;

  public string BaselineCaptionText { get; private set; } = string.Empty;

  public string ScoredCaptionText { get; private set; } = string.Empty;

  public Visibility ExpandedDetailsVisibility { get; private set; } = Visibility.Collapsed;

  public string ExpandedDetailsTitleText { get; private set; } = string.Empty;

  /// <summary>
  /// Holds the round number whose details are open, or null when none is open. It is compared with
  /// each row's RoundNumber to pick the chevron and the details row.
  /// </summary>
  int? _expandedScoredRound;
  /// <summary>
  /// Holds the session id from the last full-mode render, so an expanded round is not carried over
  /// to a different session.
  /// </summary>
  string? _lastBoundSessionId;

  public MTSFullSimulatorCard()
  {
    InitializeComponent();
    // The change callback fires only when the value changes, so the chrome for the default false
    // value is applied here.
    ApplyResultSurfaceChrome(UseWhiteResultSurface);
  }

  static void OnSurfaceStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    if (d is not MTSFullSimulatorCard card)
    {
      return;
    }

    card.ApplyResultSurfaceChrome((bool)e.NewValue);
    // Without this call, the new brushes and shadow values would not reach the bound XAML.
    card.Bindings.Update();
  }

  private void ApplyResultSurfaceChrome(bool useWhite)
  {
    CardSurfaceBrush = useWhite
      ? new SolidColorBrush(Colors.White)
      : (Brush)Application.Current.Resources["UserProgressCellGrayBrush"];
    CardPracticeDropShadowVisibility = UserProgressSimulatorCardChrome.PracticeDropShadowVisibility(useWhite);
    CardResultShadowVisibility = UserProgressSimulatorCardChrome.ResultSoftShadowVisibility(useWhite);
    CardResultShadowMargin = UserProgressSimulatorCardChrome.ResultSoftShadowMargin(useWhite);
    CardResultShadowOpacity = UserProgressSimulatorCardChrome.ResultSoftShadowOpacity(useWhite);
    CardOutlineBrush = UserProgressSimulatorCardChrome.OutlineBrush(useWhite);
    CardOutlineThickness = UserProgressSimulatorCardChrome.OutlineThickness(useWhite);
  }

  static void OnMTSTestDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    if (d is MTSFullSimulatorCard card)
    {
      card.UpdateDisplay();
    }
  }

  private void UpdateDisplay()
  {
    MTSFullModeData? fullData = MTSTestData?.FullModeData;
    // With null test data, or data that has no full-mode part, the card is blanked. If the test
    // data exists, the date is still shown.
    if (fullData == null)
    {
      SetDefaults();
      if (MTSTestData != null)
      {
        DateTakenText = FormatDateTaken(MTSTestData.DateTaken);
      }

      Bindings.Update();
      return;
    }

    // Re-rendering the same session, as after a round click, keeps the expanded round. A different
    // id collapses it. SetDefaults nulls the stored id, so after a blank render a session with a
    // non-null id always counts as new.
    if (MTSTestData?.TestSessionId != _lastBoundSessionId)
    {
      _expandedScoredRound = null;
      _lastBoundSessionId = MTSTestData?.TestSessionId;
    }

    TestTitleText = "MTS Test - FULL";
    // MTSTestData cannot be null here, because fullData was read from it.
    DateTakenText = FormatDateTaken(MTSTestData!.DateTaken);
    PassingLineText = MTSBuiltInSettings.PassingLine(fullData.PassThreshold);
    BaselineCaptionText = MTSFullResults.BaselineProgressCaption(fullData);
    ScoredCaptionText = MTSFullResults.ScoredProgressCaption(fullData);

    PopulateBaselineTiles(fullData);
    PopulateScoredRoundButtons(fullData);
    // This runs after the round buttons are built. It may reset _expandedScoredRound if that round
    // is no longer among the rows, and in that case no button showed an up chevron anyway.
    UpdateExpandedDetails(fullData);

    Bindings.Update();
  }

  /// <summary>
  /// Builds one star-width column per baseline tile, each holding a chip. The chip is green when
  /// the tile passed and red when it did not, with the window label above the shown value.
  /// </summary>
  private void PopulateBaselineTiles(MTSFullModeData data)
  {
    IReadOnlyList<MTSFullBaselineTile> tiles = MTSFullResults.BuildBaselineTiles(data);
    // ClearChipGrid also removes the columns, so EnsureEqualColumns never takes its early return
    // here and always recreates them.
    ClearChipGrid(BaselineTilesGrid);
    EnsureEqualColumns(BaselineTilesGrid, tiles.Count);

    for (int i = 0; i < tiles.Count; i++)
    {
      MTSFullBaselineTile tile = tiles[i];
      SolidColorBrush brush = tile.Passed ? GreenBrush() : RedBrush();
      Border chip = CreateResultChipBorder(brush, includeChevron: false,
        new TextBlock
        {
          FontFamily = new FontFamily("Times New Roman"),
          FontSize = ResultChipFontSize,
          TextAlignment = TextAlignment.Center,
          TextWrapping = TextWrapping.NoWrap,
          Foreground = brush,
          Text = tile.WindowLabel
        },
        new TextBlock
        {
          FontFamily = new FontFamily("Times New Roman"),
          FontSize = ResultChipFontSize,
          TextAlignment = TextAlignment.Center,
          TextWrapping = TextWrapping.NoWrap,
          Foreground = brush,
          Text = tile.Shown
        });
      PlaceChipInGrid(BaselineTilesGrid, i, chip);
    }
  }

  /// <summary>
  /// Wraps each scored round's chip in a transparent, borderless Button. Its Tag holds RoundNumber
  /// as an int for the click handler to read. The expanded round shows an up chevron and every
  /// other round shows a down chevron.
  /// </summary>
  private void PopulateScoredRoundButtons(MTSFullModeData data)
  {
    IReadOnlyList<MTSFullScoredRow> rows = MTSFullResults.BuildScoredRows(data);
    ClearChipGrid(ScoredRoundsGrid);
    EnsureEqualColumns(ScoredRoundsGrid, rows.Count);

    for (int i = 0; i < rows.Count; i++)
    {
      MTSFullScoredRow row = rows[i];
      SolidColorBrush brush = row.RoundPassed ? GreenBrush() : RedBrush();
      string chevron = _expandedScoredRound == row.RoundNumber ? "\u2303" : "\u2304";
      Button button = new()
      {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Background = new SolidColorBrush(Colors.Transparent),
        BorderThickness = new Thickness(0),
        Padding = new Thickness(0),
        Tag = row.RoundNumber,
        Content = CreateResultChipBorder(brush, includeChevron: true,
        new TextBlock
        {
          Text = $"Round {row.RoundNumber}",
          FontFamily = new FontFamily("Times New Roman"),
          FontSize = ResultChipFontSize,
          TextAlignment = TextAlignment.Center,
          TextWrapping = TextWrapping.NoWrap,
          Foreground = brush
        },
        new TextBlock
        {
          Text = FormatRoundPercent(row),
          FontFamily = new FontFamily("Times New Roman"),
          FontSize = ResultChipFontSize,
          TextAlignment = TextAlignment.Center,
          TextWrapping = TextWrapping.NoWrap,
          Foreground = brush
        },
        new TextBlock
        {
          Text = chevron,
          FontFamily = new FontFamily("Times New Roman"),
          FontSize = ResultChipFontSize,
          TextAlignment = TextAlignment.Center,
          Foreground = brush
        })
      };
      // Each rebuild creates new buttons, so each handler is attached once. The old buttons leave
      // the grid through Children.Clear.
      button.Click += ScoredRoundButton_Click;
      PlaceChipInGrid(ScoredRoundsGrid, i, button);
    }
  }

  /// <summary>
  /// Returns early when the count already matches. Otherwise it replaces every column with equal
  /// star widths. With a count of zero the grid ends up with no columns.
  /// </summary>
  static void EnsureEqualColumns(Grid grid, int columnCount)
  {
    if (grid.ColumnDefinitions.Count == columnCount)
    {
      return;
    }

    grid.ColumnDefinitions.Clear();
    for (int i = 0; i < columnCount; i++)
    {
      grid.ColumnDefinitions.Add(new ColumnDefinition
      {
        Width = new GridLength(1, GridUnitType.Star)
      });
    }
  }

  static void PlaceChipInGrid(Grid grid, int columnIndex, FrameworkElement chip)
  {
    // Stretching makes every chip fill its equal column, so the chips in a row share the same
    // width.
    chip.HorizontalAlignment = HorizontalAlignment.Stretch;
    chip.VerticalAlignment = VerticalAlignment.Stretch;
    Grid.SetColumn(chip, columnIndex);
    grid.Children.Add(chip);
  }

  static void ClearChipGrid(Grid grid)
  {
    grid.Children.Clear();
    grid.ColumnDefinitions.Clear();
  }

  /// <summary>
  /// Stacks the given lines with 2 units of spacing inside a rounded border of width 2. With a
  /// chevron the minimum height is 64 + 8 = 72, which leaves room for the third line.
  /// </summary>
  static Border CreateResultChipBorder(SolidColorBrush brush, bool includeChevron,
    params TextBlock[] lines)
  {
    StackPanel stack = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
    foreach (TextBlock line in lines)
    {
      stack.Children.Add(line);
    }

    return new Border
    {
      BorderBrush = brush,
      BorderThickness = new Thickness(2),
      CornerRadius = new CornerRadius(5),
      Padding = ResultChipPadding,
      MinHeight = includeChevron ? ResultChipMinHeight + 8 : ResultChipMinHeight,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      VerticalAlignment = VerticalAlignment.Stretch,
      Child = stack
    };
  }

  private void ScoredRoundButton_Click(object sender, RoutedEventArgs e)
  {
    // Ignores clicks that arrive while the card has no full-mode data.
    if (MTSTestData?.FullModeData == null)
    {
      return;
    }

    // The sender must be a Button whose Tag is a boxed int, as PopulateScoredRoundButtons sets it.
    if (sender is not Button button ||
        button.Tag is not int round)
    {
      return;
    }

    // This toggles the round. For example, with round 2 open, clicking round 3 opens round 3, and
    // clicking round 3 again sets the value to null and closes the details.
    _expandedScoredRound = _expandedScoredRound == round ? null : round;
    UpdateDisplay();
  }

  private void UpdateExpandedDetails(MTSFullModeData data)
  {
    // When no round is expanded, the details are hidden and their grid is emptied.
    if (_expandedScoredRound is not int round)
    {
      ExpandedDetailsVisibility = Visibility.Collapsed;
      ExpandedDetailsTitleText = string.Empty;
      ClearChipGrid(ExpandedWindowsGrid);
      return;
    }

    // The rows are rebuilt to find the expanded round. If more than one row had that number,
    // FirstOrDefault would take the first.
    MTSFullScoredRow? row = MTSFullResults.BuildScoredRows(data)
      .FirstOrDefault(r => r.RoundNumber == round);
    if (row == null)
    {
      // The stored round is missing from the current rows, so it is cleared and the details are
      // hidden as if nothing were expanded.
      _expandedScoredRound = null;
      ExpandedDetailsVisibility = Visibility.Collapsed;
      ExpandedDetailsTitleText = string.Empty;
      ClearChipGrid(ExpandedWindowsGrid);
      return;
    }

    ExpandedDetailsVisibility = Visibility.Visible;
    ExpandedDetailsTitleText = $"Round {round} Details";
    ClearChipGrid(ExpandedWindowsGrid);

    IReadOnlyList<MTSFullWindowCell> windows = row.Windows;
    // One column per window of the round, with each chip showing the window's label over its shown
    // value.
    EnsureEqualColumns(ExpandedWindowsGrid, windows.Count);

    for (int i = 0; i < windows.Count; i++)
    {
      MTSFullWindowCell cell = windows[i];
      SolidColorBrush brush = cell.Passed ? GreenBrush() : RedBrush();
      Border chip = CreateResultChipBorder(brush, includeChevron: false,
        new TextBlock
        {
          FontFamily = new FontFamily("Times New Roman"),
          FontSize = ResultChipFontSize,
          TextAlignment = TextAlignment.Center,
          TextWrapping = TextWrapping.NoWrap,
          Foreground = brush,
          Text = cell.Label
        },
        new TextBlock
        {
          FontFamily = new FontFamily("Times New Roman"),
          FontSize = ResultChipFontSize,
          TextAlignment = TextAlignment.Center,
          TextWrapping = TextWrapping.NoWrap,
          Foreground = brush,
          Text = cell.Shown
        });
      PlaceChipInGrid(ExpandedWindowsGrid, i, chip);
    }
  }

  /// <summary>
  /// The round chip's second line is the text that MTSFullResults.ScoredTileValue returns.
  /// </summary>
  static string FormatRoundPercent(MTSFullScoredRow row) =>
    MTSFullResults.ScoredTileValue(row);

  /// <summary>
  /// Clears the expanded round, the remembered session and every chip grid, so a later session
  /// starts collapsed. The title stays fixed.
  /// </summary>
  private void SetDefaults()
  {
    _expandedScoredRound = null;
    _lastBoundSessionId = null;
    TestTitleText = "MTS Test - FULL";
    DateTakenText = string.Empty;
    PassingLineText = string.Empty;
    BaselineCaptionText = string.Empty;
    ScoredCaptionText = string.Empty;
    ExpandedDetailsVisibility = Visibility.Collapsed;
    ExpandedDetailsTitleText = string.Empty;
    ClearChipGrid(BaselineTilesGrid);
    ClearChipGrid(ScoredRoundsGrid);
    ClearChipGrid(ExpandedWindowsGrid);
  }

  static string FormatDateTaken(DateTime dateTaken)
  {
    // UTC values are converted to local time, while Local and Unspecified values are shown as they
    // are.
    DateTime localDate = dateTaken.Kind == DateTimeKind.Utc
      ? dateTaken.ToLocalTime()
      : dateTaken;
    // A fixed en-US culture keeps English month names and AM/PM markers whatever the user's
    // culture is. For example, a time of 14:05 renders as "2:05 PM" after "at".
    CultureInfo enUs = CultureInfo.GetCultureInfo("en-US");
    return localDate.ToString("MMM d, yyyy 'at' h:mm tt", enUs);
  }

  /// <summary>
  /// Both brushes come from application resources and are cast to SolidColorBrush, so chips share
  /// these brush objects rather than getting copies.
  /// </summary>
  static SolidColorBrush GreenBrush() =>
    (SolidColorBrush)Application.Current.Resources["UserProgressCellGreenBrush"];

  static SolidColorBrush RedBrush() =>
    (SolidColorBrush)Application.Current.Resources["UserProgressCellRedBrush"];
}
