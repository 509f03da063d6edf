/*
 * Wraps creation of MatrixControl and MatrixElement instances so that callers get a placeholder or
 * null instead of an exception. The array overload of CreateMatrix is the path the List, int and
 * identity overloads converge on; it builds the control with GlobalTextScaleFactor, which is fixed
 * at 1.0. Bad input yields a 1x1 "?" (or "0" or "1") placeholder from the CreateMatrix and
 * CreateMatrixElement families, while the CreateMatrixSafe pair runs a stricter validation first
 * and returns null when it fails. The update methods push a scale factor onto existing controls
 * and swallow any error.
 */
using System.Collections.Generic;
using System.Linq;
using System;
namespace AFOQTTBASPrep.Extensions.Math
{
    /// <summary>
    /// Helper class for easy MatrixControl integration with the AFOQT study app
    /// SELF-CONTAINED: No external dependencies on other helpers
    /// </summary>
    public static class MatrixHelper
    {
        // ✅ Default settings for consistency
        public const double DefaultBaseFontSize = 21;

        /// <summary>
        /// Global text scale factor used for created matrices
        /// This is a simplified implementation that works independently
        /// </summary>
        public static double GlobalTextScaleFactor
        {
            // Constant 1.0, so creation and updates that omit a factor always use unscaled text.
            get
            {
                // ✅ Simplified implementation - return 1.0 as default
                return 1.0;
            }
        }

        // ✅ Create MatrixControl from 2D string array using the global text scale factor
        public static MatrixControl CreateMatrix(
            string[][] matrix,
            double baseFontSize = DefaultBaseFontSize,
            bool centered = true)
        {
            try
            {
                // Any exception from the control's constructor is caught and replaced by a 1x1 "?"
                // control at scale 1.0; that fallback itself is not guarded.
                return new MatrixControl(
                    matrix,
                    baseFontSize,
                    GlobalTextScaleFactor
                );
            }
            catch (Exception)
            {
                // Return a simple fallback matrix on error
                return new MatrixControl(new[] { new[] { "?" } }, baseFontSize, 1.0);
            }
        }

        // ✅ Create MatrixControl from List<List<string>>
        public static MatrixControl CreateMatrix(
            List<List<string>> matrix,
            double baseFontSize = DefaultBaseFontSize,
            bool centered = true)
        {
            try
            {
                // Null or empty lists skip conversion and go straight to the "?" placeholder.
                if (matrix == null || matrix.Count == 0)
                {
                    return CreateMatrix(new[] { new[] { "?" } }, baseFontSize, centered);
                }
                
                // A null row stays null in the array and is left for the array overload to handle.
                var matrixArray = matrix.Select(row => row?.ToArray()).ToArray();
                return CreateMatrix(matrixArray, baseFontSize, centered);
            }
            catch (Exception)
            {
                return CreateMatrix(new[] { new[] { "?" } }, baseFontSize, centered);
            }
        }

        // ✅ Create MatrixControl from numeric matrix (converts to strings)
        public static MatrixControl CreateMatrix(
            int[][] matrix,
            double baseFontSize = DefaultBaseFontSize,
            bool centered = true)
        {
            try
            {
                if (matrix == null || matrix.Length == 0)
                {
                    return CreateMatrix(new[] { new[] { "0" } }, baseFontSize, centered);
                }
                
                // A null row is replaced by the single cell "0", so {{1,2},null} becomes
                // {{"1","2"},{"0"}}, which can leave rows of different length.
                var stringMatrix = matrix.Select(row => row?.Select(e => e.ToString()).ToArray() ?? new[] { "0" }).ToArray();
                return CreateMatrix(stringMatrix, baseFontSize, centered);
            }
            catch (Exception)
            {
                return CreateMatrix(new[] { new[] { "0" } }, baseFontSize, centered);
            }
        }

        // ✅ Create identity matrix
        public static MatrixControl CreateIdentityMatrix(
            int size,
            double baseFontSize = DefaultBaseFontSize)
        {
            try
            {
                // Thrown only to reach the catch below, which turns a non-positive size into a 1x1
                // "1" control.
                if (size <= 0)
                    throw new ArgumentException("Size must be positive", nameof(size));
                
                var matrix = new string[size][];
                for (int i = 0; i < size; i++)
                {
                    matrix[i] = new string[size];
                    for (int j = 0; j < size; j++)
                    {
                        matrix[i][j] = (i == j) ? "1" : "0";
                    }
                }
                return CreateMatrix(matrix, baseFontSize);
            }
            catch (Exception)
            {
                return CreateMatrix(new[] { new[] { "1" } }, baseFontSize);
            }
        }

        // ✅ Create MatrixElement for parsing integration
        public static MatrixElement CreateMatrixElement(string[][] matrix)
        {
            try
            {
                // Null, empty or ragged input makes the constructor throw, and the catch
                // substitutes a 1x1 "?" element.
                return new MatrixElement(matrix);
            }
            catch (Exception)
            {
                return new MatrixElement(new[] { new[] { "?" } });
            }
        }

        /// <summary>
        /// Same fallback as the array overload; a null list or null row surfaces as a constructor
        /// exception and becomes "?".
        /// </summary>
        public static MatrixElement CreateMatrixElement(List<List<string>> matrix)
        {
            try
            {
                return new MatrixElement(matrix);
            }
            catch (Exception)
            {
                return new MatrixElement(new[] { new[] { "?" } });
            }
        }

        // ✅ Update TextScaleFactor for existing matrix
        public static void UpdateMatrixTextSize(
            MatrixControl matrixControl,
            double? newScaleFactor = null)
        {
            try
            {
                // A null control does nothing; a null factor falls back to GlobalTextScaleFactor.
                matrixControl?.UpdateTextScaleFactor(newScaleFactor ?? GlobalTextScaleFactor);
            }
            catch (Exception)
            {
                // Ignore update errors
            }
        }

        // ✅ Update multiple matrices
        public static void UpdateMultipleMatricesTextSize(
            IEnumerable<MatrixControl> matrixControls,
            double? newScaleFactor = null)
        {
            try
            {
                var scaleFactor = newScaleFactor ?? GlobalTextScaleFactor;
                // A null sequence is treated as empty and null entries are skipped; an exception
                // from one control ends the loop, so controls after it keep their old factor.
                foreach (var matrixControl in matrixControls ?? Enumerable.Empty<MatrixControl>())
                {
                    matrixControl?.UpdateTextScaleFactor(scaleFactor);
                }
            }
            catch (Exception)
            {
                // Ignore update errors
            }
        }

        // ✅ Validate matrix input
        public static bool ValidateMatrixInput(string[][] matrix)
        {
            // Applies the same shape rules as the MatrixElement constructor but also rejects null
            // cells.
            if (matrix == null || matrix.Length == 0)
                return false;

            int expectedColumns = matrix[0]?.Length ?? 0;
            if (expectedColumns == 0)
                return false;

            for (int i = 0; i < matrix.Length; i++)
            {
                if (matrix[i] == null || matrix[i].Length != expectedColumns)
                    return false;

                for (int j = 0; j < matrix[i].Length; j++)
                {
                    if (matrix[i][j] == null)
                        return false;
                }
            }

            return true;
        }

        // ✅ Safe matrix creation with validation
        public static MatrixControl CreateMatrixSafe(
            string[][] matrix,
            double baseFontSize = DefaultBaseFontSize)
        {
            // Invalid input gives null here, unlike CreateMatrix's placeholder; valid input can
            // still come back as a "?" control if the control's constructor throws.
            if (!ValidateMatrixInput(matrix))
                return null;

            return CreateMatrix(matrix, baseFontSize);
        }

        public static MatrixControl CreateMatrixSafe(
            List<List<string>> matrix,
            double baseFontSize = DefaultBaseFontSize)
        {
            try
            {
                // A null or empty list gives null; null rows pass through conversion and are
                // rejected by ValidateMatrixInput.
                if (matrix == null || matrix.Count == 0)
                    return null;

                var matrixArray = matrix.Select(row => row?.ToArray()).ToArray();
                return CreateMatrixSafe(matrixArray, baseFontSize);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
