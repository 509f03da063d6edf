/*
 * Renders a jagged grid of strings as a bracketed matrix image. CreateMatrixImageAsync scales the
 * font, and CalculateMatrixLayout measures every cell with a throwaway TextBlock to size the
 * columns and rows. CreateMatrixCanvas places centered TextBlocks and six bracket lines on a
 * Canvas, and RenderCanvasToImageAsync captures that Canvas into a RenderTargetBitmap through the
 * dispatcher. The layout object is the only state passed between the steps, and the canvas is
 * drawn and rendered from that same layout. Empty input, a zero-size layout, an empty canvas, a
 * failed render or an exception all end in the small bitmap from CreateSimpleFallbackImage, which
 * can itself be null.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Extensions.Math;

public static class MatrixImageRenderer
{
    /// <summary>
    /// The text size is fontSize times textScaleFactor, so the defaults give 21. Every guard, and
    /// the catch, goes to CreateErrorImageAsync instead of throwing. Callers therefore get an
    /// image, or null only if even the fallback bitmap cannot be created.
    /// </summary>
    public static async Task<ImageSource> CreateMatrixImageAsync(string[][] matrix, double fontSize = Config.DefaultFontSize, double textScaleFactor = 1.0)
    {
        try
        {
            if (matrix == null || matrix.Length == 0) return await CreateErrorImageAsync();

            double scaled = fontSize * textScaleFactor;
            var layoutInfo = CalculateMatrixLayout(matrix, scaled);
            if (layoutInfo.TotalWidth <= 0 || layoutInfo.TotalHeight <= 0) return await CreateErrorImageAsync();

            var canvas = CreateMatrixCanvas(matrix, layoutInfo);
            if (canvas == null || canvas.Children.Count == 0) return await CreateErrorImageAsync();

            var img = await RenderCanvasToImageAsync(canvas, layoutInfo);
            if (img != null) return img;
            return await CreateErrorImageAsync();
        }
        catch (Exception ex)
        {
            _ = ex;
            return await CreateErrorImageAsync();
        }
    }

    // Overload for a 2D List<List<string>> matrix
    public static async Task<ImageSource> CreateMatrixImageAsync(List<List<string>> matrix, double fontSize = Config.DefaultFontSize, double textScaleFactor = 1.0)
    {
        try
        {
            if (matrix == null || matrix.Count == 0) return await CreateErrorImageAsync();
            // Each row is copied to an array. A null inner list becomes a null row, which the
            // layout and drawing loops skip.
            var arr = matrix.Select(row => row?.ToArray()).ToArray();
            return await CreateMatrixImageAsync(arr, fontSize, textScaleFactor);
        }
        catch (Exception ex)
        {
            _ = ex;
            return await CreateErrorImageAsync();
        }
    }

    /// <summary>
    /// The layout is computed once and shared by drawing and rendering. Each column width and row
    /// height is the largest measured cell in it. XPositions and YPositions hold the left and top
    /// edge of each column and row, and the totals size the canvas.
    /// </summary>
    private class MatrixLayoutInfo
    {
        public List<double> ColumnWidths { get; set; } = new();
        public List<double> RowHeights { get; set; } = new();
        public List<double> XPositions { get; set; } = new();
        public List<double> YPositions { get; set; } = new();
        public double TotalWidth { get; set; }
        public double TotalHeight { get; set; }
        public double FontSize { get; set; }
    }

    private static MatrixLayoutInfo CalculateMatrixLayout(string[][] matrix, double fontSize)
    {
        var layoutInfo = new MatrixLayoutInfo { FontSize = fontSize };

        int rows = matrix.Length;
        // The column count comes from the first row only. Shorter rows leave their missing cells
        // empty, longer rows are cut to this count, and a null first row gives zero columns. A
        // null row keeps height 0 but still takes a Y slot plus RowSpacing.
        int cols = matrix[0]?.Length ?? 0;
        layoutInfo.ColumnWidths = Enumerable.Repeat(0.0, cols).ToList();
        layoutInfo.RowHeights = Enumerable.Repeat(0.0, rows).ToList();

        for (int i = 0; i < rows; i++)
        {
            var row = matrix[i];
            if (row == null) continue;
            for (int j = 0; j < System.Math.Min(cols, row.Length); j++)
            {
                var text = row[j] ?? string.Empty;
                var size = MeasureTextSize(text, fontSize);
                layoutInfo.ColumnWidths[j] = System.Math.Max(layoutInfo.ColumnWidths[j], size.Width);
                layoutInfo.RowHeights[i] = System.Math.Max(layoutInfo.RowHeights[i], size.Height);
            }
        }

        // X positions
        layoutInfo.XPositions = new List<double>();
        // Columns start 13 pixels in, past the left bracket, with ElementSpacing between them;
        // e.g. widths 20 and 30 give XPositions 13 and 48 and leave x at 93.
        double x = 13.0;
        for (int j = 0; j < cols; j++)
        {
            layoutInfo.XPositions.Add(x);
            x += layoutInfo.ColumnWidths[j] + Config.ElementSpacing;
        }

        // Y positions
        layoutInfo.YPositions = new List<double>();
        // Rows start 10 pixels down, the same y where DrawBrackets starts the brackets; e.g. two
        // rows of height 25 give YPositions 10 and 43 and leave y at 76.
        double y = 10.0;
        for (int i = 0; i < rows; i++)
        {
            layoutInfo.YPositions.Add(y);
            y += layoutInfo.RowHeights[i] + Config.RowSpacing;
        }

        // Total dims include bracket width and a small safety pad
        layoutInfo.TotalWidth = (x - Config.ElementSpacing) + Config.CellPadding + Config.BracketWidth;
        layoutInfo.TotalHeight = (y - Config.RowSpacing) + 20.0;
        return layoutInfo;
    }

    private static Windows.Foundation.Size MeasureTextSize(string text, double fontSize)
    {
        try
        {
            // An empty cell gets a nominal 0.5 by 1.2 times the font size, so it still takes up
            // space. A zero, negative or infinite measurement, or an exception, falls back to 0.6
            // by 1.2 times the font size. The TextBlock's font size is at least 1.
            if (string.IsNullOrEmpty(text)) return new Windows.Foundation.Size(fontSize * 0.5, fontSize * 1.2);
            var tb = new TextBlock { Text = text, FontFamily = new FontFamily("Times New Roman"), FontSize = System.Math.Max(1.0, fontSize) };
            tb.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            var desired = tb.DesiredSize;
            if (desired.Width <= 0 || desired.Height <= 0 || double.IsInfinity(desired.Width) || double.IsInfinity(desired.Height))
                return new Windows.Foundation.Size(fontSize * 0.6, fontSize * 1.2);
            return desired;
        }
        catch (Exception)
        {
            return new Windows.Foundation.Size(fontSize * 0.6, fontSize * 1.2);
        }
    }

    private static Canvas CreateMatrixCanvas(string[][] matrix, MatrixLayoutInfo layoutInfo)
    {
        var canvas = new Canvas
        {
            Width = layoutInfo.TotalWidth,
            Height = layoutInfo.TotalHeight,
            Background = new SolidColorBrush(Colors.Transparent)
        };

        // Text is added before the brackets, so the bracket lines come later in Children and draw
        // over any text they overlap.
        DrawMatrixElements(canvas, matrix, layoutInfo);
        DrawBrackets(canvas, layoutInfo);
        return canvas;
    }

    private static void DrawBrackets(Canvas canvas, MatrixLayoutInfo layoutInfo)
    {
        var stroke = new SolidColorBrush(Colors.Black);
        // The brackets run from y 10 to TotalHeight - 10. With TotalHeight 88 that is 10 to 78,
        // which is 10 pixels past the bottom of a last row ending at 68. Each bracket is a
        // vertical line with 6-pixel ends pointing inward.
        double eqL = layoutInfo.TotalHeight - 20.0; // total height minus the bracket overhang
        double ySt = 10.0;
        double ySt2 = ySt + eqL;
        double xSt = 1.5;

        // Left top horizontal
        canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = xSt, Y1 = ySt, X2 = xSt + 6.0, Y2 = ySt, Stroke = stroke, StrokeThickness = Config.BracketThickness });
        // Left vertical
        canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = xSt, Y1 = ySt, X2 = xSt, Y2 = ySt2, Stroke = stroke, StrokeThickness = Config.BracketThickness });
        // Left bottom horizontal
        canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = xSt, Y1 = ySt2, X2 = xSt + 6.0, Y2 = ySt2, Stroke = stroke, StrokeThickness = Config.BracketThickness });

        // The right bracket sits 1.5 pixels in from the canvas edge, mirroring the left one at x
        // 1.5.
        double xEnd = layoutInfo.TotalWidth - 1.5; // right side bracket

        // Right top horizontal
        canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = xEnd - 6.0, Y1 = ySt, X2 = xEnd, Y2 = ySt, Stroke = stroke, StrokeThickness = Config.BracketThickness });
        // Right vertical
        canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = xEnd, Y1 = ySt, X2 = xEnd, Y2 = ySt2, Stroke = stroke, StrokeThickness = Config.BracketThickness });
        // Right bottom horizontal
        canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line { X1 = xEnd - 6.0, Y1 = ySt2, X2 = xEnd, Y2 = ySt2, Stroke = stroke, StrokeThickness = Config.BracketThickness });
    }

    private static void DrawMatrixElements(Canvas canvas, string[][] matrix, MatrixLayoutInfo layoutInfo)
    {
        for (int i = 0; i < matrix.Length; i++)
        {
            var row = matrix[i];
            if (row == null) continue;
            for (int j = 0; j < System.Math.Min(layoutInfo.ColumnWidths.Count, row.Length); j++)
            {
                var text = row[j] ?? string.Empty;
                var size = MeasureTextSize(text, layoutInfo.FontSize);

                // Each cell is measured again with the same text and font, so the offset centers
                // the text within its column and row; e.g. text 20 wide in a 30-wide column
                // starting at 48 is placed at 53. These values are the TextBlock's left and top
                // edges.
                double cellCenterX = layoutInfo.XPositions[j] + (layoutInfo.ColumnWidths[j] - size.Width) / 2.0;
                double cellCenterY = layoutInfo.YPositions[i] + (layoutInfo.RowHeights[i] - size.Height) / 2.0;

                var tb = new TextBlock
                {
                    Text = text,
                    FontFamily = new FontFamily("Times New Roman"),
                    FontSize = layoutInfo.FontSize,
                    Foreground = new SolidColorBrush(Colors.Black)
                };
                Canvas.SetLeft(tb, cellCenterX);
                Canvas.SetTop(tb, cellCenterY);
                canvas.Children.Add(tb);
            }
        }
    }


    private static async Task<ImageSource> RenderCanvasToImageAsync(Canvas canvas, MatrixLayoutInfo layoutInfo)
    {
        try
        {
            var dispatcher = DispatcherQueue.GetForCurrentThread();
            // If there is no dispatcher for the current thread, or it lacks thread access, the
            // work is queued to that dispatcher when one exists and run inline when none does.
            // With access, it runs directly. Every path awaits a TaskCompletionSource that
            // RenderCanvasToImageSync completes.
            if (dispatcher?.HasThreadAccess != true)
            {
                var tcs = new TaskCompletionSource<ImageSource>();
                var target = dispatcher ?? DispatcherQueue.GetForCurrentThread();
                if (target != null)
                {
                    target.TryEnqueue(() => RenderCanvasToImageSync(canvas, layoutInfo, tcs));
                    return await tcs.Task;
                }

                var tcsFallback = new TaskCompletionSource<ImageSource>();
                RenderCanvasToImageSync(canvas, layoutInfo, tcsFallback);
                return await tcsFallback.Task;
            }

            var tcsDirect = new TaskCompletionSource<ImageSource>();
            RenderCanvasToImageSync(canvas, layoutInfo, tcsDirect);
            return await tcsDirect.Task;
        }
        catch (Exception)
        {
            // Only exceptions raised here, outside the render method's own catch, return the
            // fallback image from this method.
            return CreateSimpleFallbackImage();
        }
    }

    /// <summary>
    /// This method is async void, so results and failures reach the caller only through tcs. The
    /// size guard, the success path and the catch each call SetResult once. A path that skipped it
    /// would leave the awaiting caller waiting forever.
    /// </summary>
    private static async void RenderCanvasToImageSync(Canvas canvas, MatrixLayoutInfo layoutInfo, TaskCompletionSource<ImageSource> tcs)
    {
        // RenderTargetBitmap captures only content in the live visual tree, so the canvas is put
        // beneath the window's content for the render and taken out again afterwards.
        var host = App.CurrentWindow?.Content as Panel;
        try
        {
            if (layoutInfo.TotalWidth <= 0 || layoutInfo.TotalHeight <= 0)
            {
                tcs.SetResult(CreateSimpleFallbackImage());
                return;
            }

            var bmp = new RenderTargetBitmap();
            // The render size is at least 10 by 10, and both the canvas and the bitmap use these
            // adjusted values, not the raw layout totals.
            double width = System.Math.Max(10.0, layoutInfo.TotalWidth);
            double height = System.Math.Max(10.0, layoutInfo.TotalHeight);

            canvas.Width = width;
            canvas.Height = height;
            host?.Children.Insert(0, canvas);
            // The canvas is measured and arranged by hand at its own size before rendering.
            canvas.Measure(new Windows.Foundation.Size(width, height));
            canvas.Arrange(new Windows.Foundation.Rect(0, 0, width, height));
            canvas.UpdateLayout();

            // RenderAsync gets the size rounded up to whole pixels, so a 91 by 88.4 canvas renders
            // at 91 by 89.
            await bmp.RenderAsync(canvas, (int)System.Math.Ceiling(width), (int)System.Math.Ceiling(height));
            tcs.SetResult(bmp);
        }
        catch (Exception)
        {
            tcs.SetResult(CreateSimpleFallbackImage());
        }
        finally
        {
            // The finally removes the canvas from the host whether the render succeeded or failed.
            // When there is no host panel, nothing was inserted and nothing is removed.
            host?.Children.Remove(canvas);
        }
    }

    /// <summary>
    /// Completes synchronously with CreateSimpleFallbackImage's result.
    /// </summary>
    private static async Task<ImageSource> CreateErrorImageAsync()
    {
        return CreateSimpleFallbackImage();
    }

    /// <summary>
    /// Returns a blank 60 by 30 WriteableBitmap. If even that constructor throws, it returns null,
    /// and callers pass the null on unchanged.
    /// </summary>
    private static ImageSource CreateSimpleFallbackImage()
    {
        try { return new WriteableBitmap(60, 30); }
        catch { return null; }
    }
    /// <summary>
    /// Always returns 1.0, so the global-scale overloads render at the plain font size.
    /// </summary>
    public static double GetGlobalTextScaleFactor()
    {
        try
        {
            return 1.0;
        }
        catch { return 1.0; }
    }

    public static async Task<ImageSource> CreateMatrixImageWithGlobalScaleAsync(string[][] matrix, double fontSize = Config.DefaultFontSize)
    {
        return await CreateMatrixImageAsync(matrix, fontSize, GetGlobalTextScaleFactor());
    }

    // Overload helper for list-of-lists when using the global scale factor
    public static async Task<ImageSource> CreateMatrixImageWithGlobalScaleAsync(List<List<string>> matrix, double fontSize = Config.DefaultFontSize)
    {
        return await CreateMatrixImageAsync(matrix, fontSize, GetGlobalTextScaleFactor());
    }

    /// <summary>
    /// Shared layout constants. ElementSpacing and RowSpacing separate columns and rows,
    /// CellPadding and BracketWidth widen the total width, and BracketThickness is the bracket
    /// stroke. DefaultFontSize is the default for every public entry point.
    /// </summary>
    public static class Config
    {
        public const double DefaultFontSize = 21.0;
        public const double CellPadding = 10.0;
        public const double BracketWidth = 3.0;
        public const double BracketThickness = 2.0;
        public const double ElementSpacing = 15.0;
        public const double RowSpacing = 8.0;
        public const double DpiScale = 96.0;
    }
}
