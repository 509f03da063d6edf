/*
 * Renders a jagged string matrix as a WinUI ImageSource using SkiaSharp.
 * CreateMatrixImageForAnswer first measures every cell to build a MatrixLayout of column widths,
 * row heights, cell origins and total size. It then draws centered Times New Roman text and square
 * brackets into a transparent bitmap of that size. Finally it encodes the bitmap as PNG into an
 * in-memory stream that a BitmapImage reads. A null or zero-row matrix, or any exception on the
 * way, yields a fixed 100x50 error image instead, and null comes back if even that conversion
 * fails.
 */
using System.IO;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SkiaSharp;

namespace AFOQTTBASPrep.Extensions.Math
{
    /// <summary>
    /// Matrix-specific helpers for SkiaSharp image generation.
    /// </summary>
    public static class MatrixAnswerImageRenderer
    {
        /// <summary>
        /// Pads the content area on every side; the left and right sides also get an extra 3-unit
        /// gap, which leaves room for the brackets drawn near the bitmap edges.
        /// </summary>
        private const float CellPadding = 10f;
        private const float BracketWidth = 3f;
        private const float BracketThickness = 2f;
        /// <summary>
        /// Separates columns only: it is added after every column and subtracted once when the
        /// total width is computed, so the last column has no trailing gap.
        /// </summary>
        private const float ElementSpacing = 15f;
        private const float RowSpacing = 8f;

        /// <summary>
        /// Creates a matrix image for answer display with proper mathematical rendering.
        /// </summary>
        /// <param name="matrix">Matrix data as string arrays</param>
        /// <param name="baseFontSize">Base font size to use</param>
        /// <returns>ImageSource for use in WinUI controls</returns>
        public static ImageSource? CreateMatrixImageForAnswer(string[][] matrix, double baseFontSize)
        {
            try
            {
                // Only a null or zero-row matrix is caught here; a null or empty first row passes
                // through and gives a layout with zero columns.
                if (matrix == null || matrix.Length == 0)
                {
                    return CreateErrorImage("Empty matrix");
                }

                // The same size goes to the measuring paint and the drawing paint, so the measured
                // extents match the drawn text.
                float fontSize = (float)baseFontSize;

                // Step 1: Calculate matrix dimensions based on content
                MatrixLayout layout = CalculateMatrixLayout(matrix, fontSize);

                // Step 2: Create the matrix bitmap with proper brackets
                SKBitmap matrixBitmap = CreateMatrixBitmap(matrix, layout, fontSize);

                // Step 3: Convert to ImageSource for WinUI
                return ConvertSkiaBitmapToImageSource(matrixBitmap);
            }
            catch (System.Exception ex)
            {
                // Any failure in layout, drawing or PNG conversion falls back to the error image.
                return CreateErrorImage($"Error: {ex.Message}");
            }
        }

        private static MatrixLayout CalculateMatrixLayout(string[][] matrix, float fontSize)
        {
            int rows = matrix.Length;
            // The column count comes from the first row only; later rows that are longer are cut
            // to it, and shorter rows leave their missing cells unmeasured.
            int cols = matrix[0]?.Length ?? 0;

            float[] columnWidths = new float[cols];
            float[] rowHeights = new float[rows];

            // Measure each element to determine dimensions
            using (SKPaint paint = new SKPaint())
            {
                paint.TextSize = fontSize;
                paint.Typeface = SKTypeface.FromFamilyName("Times New Roman", SKFontStyle.Normal);
                paint.IsAntialias = true;

                for (int row = 0; row < rows; row++)
                {
                    for (int col = 0; col < System.Math.Min(cols, matrix[row]?.Length ?? 0); col++)
                    {
                        string text = matrix[row][col] ?? "";

                        SKRect bounds = new SKRect();
                        // MeasureText fills bounds with the text's tight ink box, so sizes follow
                        // glyph extents rather than line height, and an empty string measures
                        // zero.
                        paint.MeasureText(text, ref bounds);

                        // Track max width/height for this column/row
                        columnWidths[col] = System.Math.Max(columnWidths[col], bounds.Width);
                        rowHeights[row] = System.Math.Max(rowHeights[row], bounds.Height);
                    }
                }
            }

            // Calculate positions for each cell
            float[] xPositions = new float[cols];
            // Example: with two columns of widths 20 and 30, the x positions are 13 and 48
            // (13+20+15), currentX ends at 93, and the total width is 93-15+13 = 91.
            float currentX = CellPadding + 3f; // Left padding + gap
            for (int col = 0; col < cols; col++)
            {
                xPositions[col] = currentX;
                currentX += columnWidths[col] + ElementSpacing;
            }

            float totalContentHeight = 0;
            for (int row = 0; row < rows; row++)
            {
                totalContentHeight += rowHeights[row];
                // RowSpacing goes only between rows; for example, three rows of height 16 give 48
                // + 2*8 = 64.
                if (row < rows - 1) totalContentHeight += RowSpacing;
            }

            float matrixTotalWidth = currentX - ElementSpacing + CellPadding + 3f; // Right padding + gap
            // Continuing the example, 64 of content plus two paddings of 10 gives a total height
            // of 84.
            float matrixTotalHeight = totalContentHeight + (CellPadding * 2); // Top/bottom padding

            // Calculate Y positions
            float[] yPositions = new float[rows];
            // The bracketed term is zero by construction because the total height is the content
            // plus both paddings, so the first row always starts at CellPadding.
            float currentY = CellPadding + (matrixTotalHeight - (CellPadding * 2) - totalContentHeight) / 2f;
            for (int row = 0; row < rows; row++)
            {
                yPositions[row] = currentY;
                currentY += rowHeights[row] + RowSpacing;
            }

            return new MatrixLayout
            {
                ColumnWidths = columnWidths,
                RowHeights = rowHeights,
                XPositions = xPositions,
                YPositions = yPositions,
                TotalWidth = matrixTotalWidth,
                TotalHeight = matrixTotalHeight
            };
        }

        private static SKBitmap CreateMatrixBitmap(string[][] matrix, MatrixLayout layout, float fontSize)
        {
            // Rounding up keeps fractional layout sizes from clipping the right or bottom edge;
            // for example, 90.4 becomes 91.
            int totalWidth = (int)System.Math.Ceiling(layout.TotalWidth);
            int totalHeight = (int)System.Math.Ceiling(layout.TotalHeight);

            SKBitmap bitmap = new SKBitmap(totalWidth, totalHeight);
            using (SKCanvas canvas = new SKCanvas(bitmap))
            {
                // The clear gives a transparent background, so only the text and brackets are
                // opaque in the final PNG.
                canvas.Clear(SKColors.Transparent);

                using (SKPaint textPaint = new SKPaint())
                using (SKPaint bracketPaint = new SKPaint())
                {
                    textPaint.TextSize = fontSize;
                    textPaint.Typeface = SKTypeface.FromFamilyName("Times New Roman", SKFontStyle.Normal);
                    textPaint.Color = SKColors.Black;
                    textPaint.IsAntialias = true;
                    // With center alignment, the x passed to DrawText is the middle of the string,
                    // and DrawMatrixElements supplies the column midpoint for it.
                    textPaint.TextAlign = SKTextAlign.Center; // Center text

                    bracketPaint.Color = SKColors.Black;
                    bracketPaint.StrokeWidth = BracketThickness;
                    bracketPaint.Style = SKPaintStyle.Stroke;
                    bracketPaint.StrokeCap = SKStrokeCap.Round;
                    bracketPaint.IsAntialias = true;

                    // Draw matrix elements
                    DrawMatrixElements(canvas, matrix, layout, textPaint);

                    // Draw matrix brackets
                    DrawMatrixBrackets(canvas, layout, bracketPaint);

                    // Returning here disposes the canvas and paints, but the bitmap itself stays
                    // alive for the PNG conversion.
                    return bitmap;
                }
            }
        }

        private static void DrawMatrixElements(SKCanvas canvas, string[][] matrix, MatrixLayout layout, SKPaint textPaint)
        {
            int rows = matrix.Length;

            for (int row = 0; row < rows; row++)
            {
                // The loop is bounded by both the layout's column count and this row's length, so
                // a ragged row never indexes past either array.
                for (int col = 0; col < System.Math.Min(layout.XPositions.Length, matrix[row]?.Length ?? 0); col++)
                {
                    string text = matrix[row][col] ?? "";
                    if (string.IsNullOrEmpty(text)) continue;

                    // Calculate center position for this cell
                    float centerX = layout.XPositions[col] + layout.ColumnWidths[col] / 2f;
                    // The vertical cell center is the middle of the row's tallest measured ink
                    // box.
                    float cellY = layout.YPositions[row] + layout.RowHeights[row] / 2f;

                    // Calculate baseline for vertical centering
                    SKFontMetrics metrics = textPaint.FontMetrics;
                    float textHeight = metrics.Descent - metrics.Ascent;
                    float baselineOffset = -metrics.Ascent;
                    // The baseline is placed so that the font's ascent-to-descent band is centered
                    // on cellY. Example: with ascent -16 and descent 4, textHeight is 20 and the
                    // baseline is cellY - 10 + 16 = cellY + 6.
                    float baselineY = cellY - textHeight / 2f + baselineOffset;

                    // Draw centered text
                    canvas.DrawText(text, centerX, baselineY, textPaint);
                }
            }
        }

        private static void DrawMatrixBrackets(SKCanvas canvas, MatrixLayout layout, SKPaint bracketPaint)
        {
            // Draw brackets closer to the matrix elements
            float bracketY1 = CellPadding;
            // This reduces to TotalHeight - CellPadding, so the brackets span the content band;
            // with a height of 84 they run from 10 to 74.
            float bracketY2 = CellPadding + layout.TotalHeight - (CellPadding * 2);

            // Position left bracket closer to matrix elements
            float leftBracketX = 1.5f; // Slightly left of content area
            // The vertical stroke sits at x = 1.5, inside the 13-unit left margin, and its hooks
            // reach 3 units toward the content.
            canvas.DrawLine(leftBracketX, bracketY1, leftBracketX, bracketY2, bracketPaint);
            canvas.DrawLine(leftBracketX, bracketY1, leftBracketX + 3, bracketY1, bracketPaint); // Top hook
            canvas.DrawLine(leftBracketX, bracketY2, leftBracketX + 3, bracketY2, bracketPaint); // Bottom hook

            // Position right bracket closer to matrix elements
            float rightBracketX = layout.TotalWidth - 1.5f; // Slightly right of content area
            // The right bracket mirrors the left one, measured from the bitmap's right edge.
            canvas.DrawLine(rightBracketX, bracketY1, rightBracketX, bracketY2, bracketPaint);
            canvas.DrawLine(rightBracketX - 3, bracketY1, rightBracketX, bracketY1, bracketPaint); // Top hook
            canvas.DrawLine(rightBracketX - 3, bracketY2, rightBracketX, bracketY2, bracketPaint); // Bottom hook
        }

        private static ImageSource? CreateErrorImage(string errorMessage)
        {
            try
            {
                // Create a simple error image
                SKBitmap errorBitmap = new SKBitmap(100, 50);
                using (SKCanvas canvas = new SKCanvas(errorBitmap))
                {
                    canvas.Clear(SKColors.LightGray);

                    using (SKPaint paint = new SKPaint())
                    {
                        paint.TextSize = 12;
                        paint.Color = SKColors.Red;
                        paint.IsAntialias = true;
                        paint.TextAlign = SKTextAlign.Center;

                        // With center alignment, x = 50 is the midpoint of the 100-wide bitmap; y
                        // = 25 is the text baseline, so the glyphs sit above the vertical center.
                        canvas.DrawText("Matrix Error", 50, 25, paint);
                        return ConvertSkiaBitmapToImageSource(errorBitmap);
                    }
                }
            }
            catch
            {
                // Callers of CreateMatrixImageForAnswer can therefore receive null.
                return null;
            }
        }

        private static ImageSource? ConvertSkiaBitmapToImageSource(SKBitmap bitmap)
        {
            try
            {
                using (var image = SKImage.FromBitmap(bitmap))
                {
                    // PNG is lossless and keeps the alpha channel, so the transparent background
                    // survives the conversion.
                    using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                    {
                        // BitmapImage.SetSource takes a WinRT random-access stream, and
                        // AsStreamForWrite wraps it as a .NET Stream that SKData.SaveTo can write
                        // to.
                        var randomAccessStream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                        using (var stream = randomAccessStream.AsStreamForWrite())
                        {
                            data.SaveTo(stream);
                            stream.Flush();
                            // Flushing pushes buffered bytes through to the stream, and the rewind
                            // lets SetSource read from the start; without the rewind the image
                            // would be read from the end of the stream.
                            randomAccessStream.Seek(0);

                            var bitmapImage = new BitmapImage();
                            bitmapImage.SetSource(randomAccessStream);
                            return bitmapImage;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                // Any encoding or stream failure produces null rather than an exception.
                return null;
            }
        }
    }
}
