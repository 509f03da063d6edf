using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Linq;
using System.Text;
using Windows.UI.Text;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Extensions.Math;

/// <summary>
/// A custom control for displaying mathematical matrices with proper bracket formatting
/// </summary>
public sealed partial class MatrixControl : UserControl
{
    #region Dependency Properties

    /// <summary>
    /// Gets or sets the 2D array of string elements to display in the matrix
    /// </summary>
    public static readonly DependencyProperty ElementsProperty =
        DependencyProperty.Register(nameof(Elements), typeof(string[][]), 
            typeof(MatrixControl), new PropertyMetadata(null, OnElementsChanged));

    /// <summary>
    /// Gets or sets the base font size for matrix elements
    /// </summary>
    public static readonly DependencyProperty BaseFontSizeProperty =
        DependencyProperty.Register(nameof(BaseFontSize), typeof(double), 
            typeof(MatrixControl), new PropertyMetadata(21.0, OnFontSizeChanged));

    /// <summary>
    /// Gets or sets the text scaling factor
    /// </summary>
    public static readonly DependencyProperty TextScaleFactorProperty =
        DependencyProperty.Register(nameof(TextScaleFactor), typeof(double), 
            typeof(MatrixControl), new PropertyMetadata(1.0, OnFontSizeChanged));

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the 2D array of elements to display in the matrix
    /// </summary>
    public string[][] Elements
    {
        get => (string[][])GetValue(ElementsProperty);
        set => SetValue(ElementsProperty, value);
    }

    /// <summary>
    /// Gets or sets the base font size for matrix elements
    /// </summary>
    public double BaseFontSize
    {
        get => (double)GetValue(BaseFontSizeProperty);
        set => SetValue(BaseFontSizeProperty, value);
    }

    /// <summary>
    /// Gets or sets the text scaling factor
    /// </summary>
    public double TextScaleFactor
    {
        get => (double)GetValue(TextScaleFactorProperty);
        set => SetValue(TextScaleFactorProperty, value);
    }

    /// <summary>
    /// Gets the dimensions of the matrix as a formatted string
    /// </summary>
    public string Dimensions => $"{Elements?.Length ?? 0}x{Elements?.FirstOrDefault()?.Length ?? 0}";
    /// <summary>
    /// Falls back to the localized unavailable text whenever the elements fail the same validity
    /// rule used for rendering.
    /// </summary>
    public string AccessibleDescription => HasValidElements() ? BuildAccessibleDescription() : GetLocalizedMatrixUnavailable();

    #endregion

    #region Fields

    private bool _isUpdating = false;
    private SolidColorBrush? _inlineForeground = null;
    private FontWeight? _inlineFontWeight = null;
    private FontStyle? _inlineFontStyle = null;
    /// <summary>
    /// Infinity means no width constraint yet; font-size changes reuse the last width so the fit is
    /// reapplied against it.
    /// </summary>
    private double _lastAvailableWidth = double.PositiveInfinity;

    /// <summary>
    /// Exact scale needed for full-size glyphs to fit. A value above 1 is
    /// only diagnostic evidence of detected overflow; it never grows content.
    /// </summary>
    public double RequiredFitScale { get; private set; } = 1.0;

    /// <summary>
    /// Actual matrix font after fit application. This can be no greater than
    /// BaseFontSize * TextScaleFactor and no smaller than the shared six-point floor.
    /// </summary>
    public double RenderedFontSize { get; private set; } = 21.0;

    /// <summary>
    /// Any this small residual layout-unit correction remaining after legal
    /// font shrinking, bounded to preserve matrix geometry and alignment.
    /// </summary>
    public double ContentScale { get; private set; } = 1.0;

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the MatrixControl
    /// </summary>
    public MatrixControl()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Initializes a new instance of the MatrixControl with initial values
    /// </summary>
    /// <param name="value">Matrix value</param>
    /// <param name="baseFontSize">Base font size</param>
    /// <param name="textScaleFactor">Text scaling factor</param>
    public MatrixControl(MatrixV1Value value, double baseFontSize = 21.0, double textScaleFactor = 1.0) : this()
    {
        ArgumentNullException.ThrowIfNull(value);
        Elements = value.ToArray();
        BaseFontSize = baseFontSize;
        TextScaleFactor = textScaleFactor;
    }

    public MatrixControl(string[][] elements, double baseFontSize = 21.0, double textScaleFactor = 1.0) : this()
    {
        BaseFontSize = baseFontSize;
        TextScaleFactor = textScaleFactor;
        try
        {
            // Input is run through canonical markup and answer normalization; anything rejected or
            // throwing becomes an empty matrix, which displays as unavailable.
            var normalized = MatrixV1Contract.NormalizeAnswerText(
                MatrixV1Contract.CanonicalMarkup(elements));
            Elements = normalized.Accepted && normalized.Value != null
                ? normalized.Value.ToArray()
                : [];
        }
        catch
        {
            Elements = [];
        }
    }

    #endregion

    #region Event Handlers

    private static void OnElementsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MatrixControl control)
        {
            control.UpdateMatrixDisplay();
        }
    }

    private static void OnFontSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is MatrixControl control)
        {
            // A font change only refits the existing cells; it does not rebuild them.
            control.ApplySurfaceFit(control._lastAvailableWidth);
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateMatrixDisplay();
        // OnLoaded rebuilds, and the rebuild already ends with a refit, so the fit runs twice
        // here; both use the same remembered width.
        ApplySurfaceFit(_lastAvailableWidth);
    }

    #endregion

    #region Matrix Display Logic

    /// <summary>
    /// Updates the matrix display based on current elements and settings
    /// </summary>
    private void UpdateMatrixDisplay()
    {
        // The flag stops a rebuild from re-entering itself, and the null check covers property
        // callbacks that fire before InitializeComponent has created the grid.
        if (_isUpdating || ContentGrid == null)
            return;
        
        try
        {
            _isUpdating = true;
            ContentGrid.Children.Clear();
            ContentGrid.RowDefinitions.Clear();
            ContentGrid.ColumnDefinitions.Clear();

            if (!HasValidElements())
            {
                ShowMatrixUnavailable();
                return;
            }
            
                int rows = Elements.Length;
                int cols = Elements[0].Length;

                // The spoken name carries the whole matrix, while each cell is hidden from the
                // accessibility tree below, so a screen reader reads it once.
                AutomationProperties.SetName(this, AccessibleDescription);

                // Define grid structure
                for (int i = 0; i < rows; i++)
                {
                    ContentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                }
                
                for (int j = 0; j < cols; j++)
                {
                    ContentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                }

                // Add text elements
                for (int i = 0; i < rows; i++)
                {
                    for (int j = 0; j < cols; j++)
                    {
                        var textBlock = new TextBlock
                        {
                            Text = Elements[i][j],
                            FontFamily = new FontFamily("Times New Roman"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(5, 2, 5, 2),
                            IsTextSelectionEnabled = false
                        };
                        AutomationProperties.SetAccessibilityView(textBlock, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);

                        Grid.SetRow(textBlock, i);
                        Grid.SetColumn(textBlock, j);
                        ContentGrid.Children.Add(textBlock);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowMatrixUnavailable();
            }
            finally
            {
                _isUpdating = false;
            }
        
        // Runs after the finally block has cleared the flag, because ApplySurfaceFit returns early
        // while an update is in progress.
        ApplySurfaceFit(_lastAvailableWidth);
    }
    
    private bool HasValidElements()
    {
        if (Elements == null || Elements.Length == 0 || Elements[0] == null || Elements[0].Length == 0)
            return false;

        var columns = Elements[0].Length;
        // Rejects ragged, oversized (over 20 by 20) and blank-celled matrices so that every later
        // loop can index Elements[i][j] with the first row's width.
        return Elements.Length <= MatrixV1Contract.MaxRows && columns <= MatrixV1Contract.MaxColumns &&
            Elements.All(row => row != null && row.Length == columns &&
                row.All(cell => !string.IsNullOrWhiteSpace(cell)));
    }

    /// <summary>
    /// Measures, without changing rendered cells, how much shrinking this exact
    /// matrix needs to preserve all full-size glyphs within the provided width.
    /// Non-positive widths mean "no constraint" and yield a scale of one.
    /// </summary>
    public double MeasureRequiredFitScale(double availableWidth)
    {
        if (ContentGrid == null || ContentGrid.Children.Count == 0 || availableWidth <= 0)
            return 1.0;

        // The 0.1 floor keeps a zero or negative base size or scale factor from producing an
        // unusable font size.
        var fullFontSize = System.Math.Max(0.1, BaseFontSize * TextScaleFactor);
        // Cells are reset to full size before measuring, so the result is the unshrunk intrinsic
        // width, not the width of an earlier fit.
        ApplyCellPresentation(fullFontSize, 1.0);
        var intrinsicWidth = MeasureCurrentPresentationWidthUnconstrained();
        RequiredFitScale = MatrixV1LayoutPolicy.RequiredTextScale(
            intrinsicWidth, availableWidth, fullFontSize);
        return RequiredFitScale;
    }

    /// <summary>
    /// Applies the shared dynamic-type scale first, shrinks glyphs and cell
    /// metrics only when required, and keeps residual scaling below the small
    /// correction limit. Never cuts off columns or introduces horizontal scroll.
    /// </summary>
    public void ApplySurfaceFit(double availableWidth)
    {
        if (_isUpdating || ContentGrid == null || ContentGrid.Children.Count == 0)
            return;
        _lastAvailableWidth = availableWidth > 0 ? availableWidth : double.PositiveInfinity;

        var fullFontSize = System.Math.Max(0.1, BaseFontSize * TextScaleFactor);
        RequiredFitScale = double.IsPositiveInfinity(_lastAvailableWidth)
            ? 1.0
            : MeasureRequiredFitScale(_lastAvailableWidth);

        // Keep legible scale-one presentation when possible. The shared producer
        // clamps only the renderer's legal minimum font, never the input scale.
        RenderedFontSize = System.Math.Max(System.Math.Min(fullFontSize, 6.0), fullFontSize * System.Math.Min(1.0, RequiredFitScale));
        // Cell margins and brackets shrink with the raw fit scale, while the font may stop at its
        // floor; any width still left over is reported through ContentScale.
        ApplyCellPresentation(RenderedFontSize, RequiredFitScale);
        var fittedWidth = MeasureCurrentPresentationWidthUnconstrained();
        ContentScale = MatrixV1LayoutPolicy.ResidualContentScale(
            fittedWidth, _lastAvailableWidth);
        // Capping the Viewbox at the available width lets its DownOnly stretch shrink the matrix
        // further, never enlarge it.
        MatrixFitViewbox.MaxWidth = double.IsPositiveInfinity(_lastAvailableWidth)
            ? double.PositiveInfinity
            : _lastAvailableWidth;
    }

    public void ApplyInlineFormatting(FontWeight? fontWeight, FontStyle? fontStyle, SolidColorBrush? foreground)
    {
        _inlineFontWeight = fontWeight;
        _inlineFontStyle = fontStyle;
        _inlineForeground = foreground;
        ApplySurfaceFit(_lastAvailableWidth);
    }

    private double MeasureCurrentPresentationWidthUnconstrained()
    {
        // Measuring needs the Viewbox cap removed and ContentScale reset, or the reading would
        // include the previous fit; the callers set both again afterwards.
        MatrixFitViewbox.MaxWidth = double.PositiveInfinity;
        ContentScale = 1.0;
        MatrixContainer.InvalidateMeasure();
        MatrixFitViewbox.InvalidateMeasure();
        MatrixContainer.Measure(new global::Windows.Foundation.Size(
            double.PositiveInfinity, double.PositiveInfinity));
        return MatrixContainer.DesiredSize.Width;
    }

    private void ApplyCellPresentation(double fontSize, double fitScale)
    {
        // Spacing never drops below 35% of its base. Example: a fit of 0.2 still leaves cell
        // margins of 1.75 by 0.7.
        var cellScale = System.Math.Clamp(fitScale, 0.35, 1.0);
        ContentGrid.Margin = new Thickness(10 * cellScale, 5 * cellScale, 10 * cellScale, 5 * cellScale);
        foreach (var textBlock in ContentGrid.Children.OfType<TextBlock>())
        {
            textBlock.FontSize = fontSize;
            textBlock.Margin = new Thickness(5 * cellScale, 2 * cellScale, 5 * cellScale, 2 * cellScale);
            if (_inlineFontWeight.HasValue) textBlock.FontWeight = _inlineFontWeight.Value;
            if (_inlineFontStyle.HasValue) textBlock.FontStyle = _inlineFontStyle.Value;
            if (_inlineForeground != null) textBlock.Foreground = _inlineForeground;
        }

        // Brackets keep at least 5 units of width and 1 of stroke so they stay visible at small
        // scales.
        var bracketWidth = System.Math.Max(5, 10 * cellScale);
        var thickness = System.Math.Max(1, 2 * cellScale);
        LeftBracket.Width = bracketWidth;
        RightBracket.Width = bracketWidth;
        LeftBracket.StrokeThickness = thickness;
        RightBracket.StrokeThickness = thickness;
        if (_inlineForeground != null)
        {
            LeftBracket.Stroke = _inlineForeground;
            RightBracket.Stroke = _inlineForeground;
        }
    }

    private string BuildAccessibleDescription()
    {
        var builder = new StringBuilder($"Matrix, {Elements.Length} rows by {Elements[0].Length} columns.");
        for (var row = 0; row < Elements.Length; row++)
        {
            builder.Append(" Row ").Append(row + 1).Append(": ");
            builder.Append(string.Join(", ", Elements[row]));
            builder.Append('.');
        }
        return builder.ToString();
    }

    private void ShowMatrixUnavailable()
    {
        if (ContentGrid == null) return;
        var text = GetLocalizedMatrixUnavailable();
        ContentGrid.Children.Clear();
        ContentGrid.RowDefinitions.Clear();
        ContentGrid.ColumnDefinitions.Clear();
        ContentGrid.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = System.Math.Max(0.1, BaseFontSize * TextScaleFactor),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        });
        // The accessible name is replaced as well, so a screen reader does not announce a stale
        // matrix description.
        AutomationProperties.SetName(this, text);
    }

    internal static string GetLocalizedMatrixUnavailable()
    {
        try
        {
            var text = global::Windows.ApplicationModel.Resources.ResourceLoader
                .GetForViewIndependentUse().GetString("MatrixUnavailable");
            // A missing or blank resource string falls back to the English text, as does any
            // failure of the resource loader.
            return string.IsNullOrWhiteSpace(text) ? "Matrix unavailable" : text;
        }
        catch
        {
            return "Matrix unavailable";
        }
    }
    
    /// <summary>
    /// Updates the text scaling factor
    /// </summary>
    /// <param name="newScaleFactor">New scaling factor to apply</param>
    public void UpdateTextScaleFactor(double newScaleFactor)
    {
            TextScaleFactor = newScaleFactor;
        
    }
    #endregion
}
