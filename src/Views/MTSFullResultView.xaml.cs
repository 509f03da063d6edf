using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

namespace AFOQTTBASPrep.Views;

/// <summary>
/// In-exam summary view shown when a Mirror, Tracking, Scanning (MTS) full-mode exam
/// finishes: an inline overlay with Done and Help that returns to the start screen. The Help
/// overlay has no Back button of its own here; the only way out is Done. Text colours are
/// set from fixed brushes so the view reads identically in light and dark themes and never
/// depends on ResourceDictionary lookups. Composition lives in MTSFullResults; this is
/// wiring only.
/// </summary>
public sealed partial class MTSFullResultView : UserControl
{
    // Fixed, theme-independent colours so a tile or symbol reads identically in light and
    // dark: green (#FF47FF3E) for pass, red (#FFC91600) for fail and black for plain text.
    private static readonly SolidColorBrush PassBrush =
        new(global::Windows.UI.Color.FromArgb(255, 0x47, 0xFF, 0x3E));
    private static readonly SolidColorBrush FailBrush =
        new(global::Windows.UI.Color.FromArgb(255, 0xC9, 0x16, 0x00));
    private static readonly SolidColorBrush StaticBlackBrush =
        new(global::Windows.UI.Color.FromArgb(255, 0x00, 0x00, 0x00));

    private readonly MTSFullModeData fullModeData;
    private readonly Grid overlayContainer;
    private MTSFullResultHelpView? helpView;

    public event EventHandler? DoneRequested;

    /// <summary>
    /// overlayContainer is a host owned by the caller. This view clears its children and toggles
    /// its visibility, so it must not hold anything the caller still needs when help opens or this
    /// view unloads.
    /// </summary>
    public MTSFullResultView(MTSFullModeData fullModeData, Grid overlayContainer)
    {
        InitializeComponent();
        this.fullModeData = fullModeData;
        this.overlayContainer = overlayContainer;
        Loaded += OnLoaded;

        // Unloaded unhooks the help overlay.
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Populate runs on every Loaded, so the content is rebuilt from fullModeData each time the
    /// view enters the tree.
    /// </summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        Populate();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        HideHelpOverlay();
    }

    private void Populate()
    {
        var passed = MTSFullResults.OverallPassed(fullModeData);

        // PASSED and the per-tile/per-cell values use green/red because they carry
        // pass/fail meaning; the captions and summary sentence are plain black text.
        PassFailHeader.Text = passed ? "PASSED" : "NOT PASSED";
        // The XAML gives the header no Foreground, so this assignment is its only colour.
        PassFailHeader.Foreground = passed ? PassBrush : FailBrush;

        SummarySentence.Text = MTSFullResults.BuildSummarySentence(fullModeData);
        SummarySentence.Foreground = StaticBlackBrush;

        // The suffix begins with ". ", so the caption from MTSFullResults should come without its
        // own closing full stop.
        BaselineCaption.Text = MTSFullResults.BaselineProgressCaption(fullModeData)
            + ". Shown to compare; not part of the pass.";
        BaselineCaption.Foreground = StaticBlackBrush;

        ScoredCaption.Text = MTSFullResults.ScoredCaption(fullModeData);
        ScoredCaption.Foreground = StaticBlackBrush;

        // Baseline tiles are built in code so each tile can carry its own pass/fail colour.
        BaselineTiles.Items.Clear();
        foreach (var tile in MTSFullResults.BuildBaselineTiles(fullModeData))
        {
            BaselineTiles.Items.Add(BuildBaselineBorder(tile));
        }

        // Cleared before refilling because Loaded can fire again when the view re-enters the tree.
        // Without it the rows would double up.
        ScoredRowsPanel.Children.Clear();
        foreach (var row in MTSFullResults.BuildScoredRows(fullModeData))
        {
            ScoredRowsPanel.Children.Add(BuildScoredRow(row));
        }
    }

    /// <summary>
    /// Static because it reads only the static brushes and the tile passed in.
    /// </summary>
    private static Border BuildBaselineBorder(MTSFullBaselineTile tile)
    {
        var brush = tile.Passed ? PassBrush : FailBrush;
        var border = new Border
        {
            BorderBrush = brush,
            BorderThickness = new Thickness(4),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(20, 14, 20, 14),
            Margin = new Thickness(4, 0, 4, 0),
            MinWidth = 260
        };

        // Round number and window label in black, then the shown value in the tile's colour.
        var label = new TextBlock
        {
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };
        label.Inlines.Add(new Run
        {
            Text = $"{tile.RoundNumber}  {tile.WindowLabel}  ",
            Foreground = StaticBlackBrush,
            FontSize = 22,
            FontWeight = FontWeights.Normal
        });
        label.Inlines.Add(new Run
        {
            Text = tile.Shown,
            Foreground = brush,
            FontSize = 26,
            FontWeight = FontWeights.SemiBold
        });
        border.Child = label;
        return border;
    }

    private Border BuildScoredRow(MTSFullScoredRow row)
    {
        var roundBrush = row.RoundPassed ? PassBrush : FailBrush;
        var border = new Border
        {
            BorderBrush = roundBrush,
            BorderThickness = new Thickness(4),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 14, 12, 14)
        };

        // Round label, then the window cells in four star columns, then a status column
        // in the round's pass/fail colour.
        var grid = new Grid();
        // Six columns in all: 0 is the round label, 1 to 4 hold the window cells, and 5 holds the
        // status.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        for (var i = 0; i < 4; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });

        var roundText = new TextBlock
        {
            Text = $"Round {row.RoundNumber}",
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = StaticBlackBrush,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(roundText, 0);
        grid.Children.Add(roundText);

        // Window i goes to column i + 1, so window 0 lands in column 1 and window 3 in column 4.
        // With fewer than four windows, some star columns stay empty. A fifth window would share
        // column 5 with the status.
        for (var i = 0; i < row.Windows.Count; i++)
        {
            var cell = row.Windows[i];
            var cellBrush = cell.Passed ? PassBrush : FailBrush;
            var text = new TextBlock
            {
                Text = cell.Shown,
                FontSize = 26,
                FontWeight = FontWeights.Bold,
                Foreground = cellBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(text, i + 1);
            grid.Children.Add(text);
        }

        var status = new TextBlock
        {
            Text = row.RoundPassed ? "PASSED" : "NOT PASSED",
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            Foreground = roundBrush,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // This must stay the last column index, matching the 120, four stars, 140 layout above.
        Grid.SetColumn(status, 5);
        grid.Children.Add(status);

        border.Child = grid;
        return border;
    }

    private void OnDoneClick(object sender, RoutedEventArgs e)
    {
        DoneRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        // Ignore Help while something already occupies the overlay host (such as the
        // confirmation shown after Done), so the help overlay can't pile up over it.
        if (overlayContainer.Visibility == Visibility.Visible)
        {
            return;
        }

        ShowHelpOverlay();
    }

    private void ShowHelpOverlay()
    {
        // A fresh help view is created on each open, so no state carries over from an earlier
        // visit.
        helpView = new MTSFullResultHelpView
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        helpView.BackRequested += OnHelpBackRequested;

        // Done and Help sit inside ResultContent, so neither can be clicked until the help view is
        // hidden.
        ResultContent.Visibility = Visibility.Collapsed;
        // Reached only while the host is collapsed. Clearing drops any leftover child, so the help
        // view is the only one shown.
        overlayContainer.Children.Clear();
        overlayContainer.Children.Add(helpView);
        overlayContainer.Visibility = Visibility.Visible;
    }

    private void OnHelpBackRequested(object? sender, EventArgs e)
    {
        HideHelpOverlay();
    }

    /// <summary>
    /// Also runs on Unloaded, where it clears the shared host of whatever it holds at that moment,
    /// not just the help view.
    /// </summary>
    private void HideHelpOverlay()
    {
        // helpView is null when help was never opened or is already closed. The host is still
        // collapsed and cleared either way.
        if (helpView != null)
        {
            // Unhooked before the reference is dropped, so a detached help view can no longer call
            // back into this instance.
            helpView.BackRequested -= OnHelpBackRequested;
            helpView = null;
        }

        overlayContainer.Visibility = Visibility.Collapsed;
        overlayContainer.Children.Clear();
        ResultContent.Visibility = Visibility.Visible;
    }
}
