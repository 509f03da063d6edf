/*
 * Holds a rectangular grid of strings as a validated matrix, derives its shape, a text rendering,
 * rough pixel-size estimates and content-based equality and hashing from it, and hands the same
 * grid to a MatrixControl for drawing. The constructor is the single gate: every other member
 * assumes at least one row, at least one column and equal-length non-null rows. A static factory
 * builds common shapes (identity, zero, 2x2, 3x3) and funnels each through that constructor, so
 * all instances pass the same checks. Cell values themselves may be null; members that read cells
 * treat null as empty or zero.
 */
using System.Collections.Generic;
using System;
using System.Linq;
namespace AFOQTTBASPrep.Extensions.Math
{
    /// <summary>
    /// MatrixElement class for mathematical matrix representation
    /// </summary>
    public class MatrixElement : MathElement
    {
        // ✅ Matrix data
        public string[][] Matrix { get; }

        // ✅ Dimensions
        public int Rows => Matrix.Length;
        /// <summary>
        /// After construction this is at least 1, since the constructor rejects an empty first row;
        /// the fallback to 0 only matters if the array is emptied later.
        /// </summary>
        public int Columns => Matrix.FirstOrDefault()?.Length ?? 0;
        public string Dimensions => $"{Rows}x{Columns}";

        // ✅ MatrixElement identifier
        public string MatrixIdentifier => $"matrix_{Dimensions}_{GetHashCode()}";

        // ✅ Constructor
        public MatrixElement(string[][] matrix)
        {
            // Stores the caller's array itself rather than a copy, so later writes to that array
            // show through in every property, in Equals and in the hash.
            Matrix = matrix ?? throw new ArgumentNullException(nameof(matrix));
            
            if (matrix.Length == 0)
                throw new ArgumentException("Matrix cannot be empty", nameof(matrix));
            
            // The first row fixes the expected width; a null first row gives 0 and is rejected as
            // empty, and later rows are checked against it.
            int expectedColumns = matrix[0]?.Length ?? 0;
            if (expectedColumns == 0)
                throw new ArgumentException("Matrix rows cannot be empty", nameof(matrix));
            
            // Validate all rows have the same number of columns
            for (int i = 0; i < matrix.Length; i++)
            {
                // A null row anywhere, or a row of different length, is rejected; individual null
                // cells are allowed through.
                if (matrix[i] == null || matrix[i].Length != expectedColumns)
                    throw new ArgumentException($"All matrix rows must have {expectedColumns} columns", nameof(matrix));
            }
        }

        /// <summary>
        /// Constructor from List<List<string>> (for compatibility with existing code)
        /// </summary>
        public MatrixElement(List<List<string>> matrix) 
            : this(matrix?.Select(row => row?.ToArray()).ToArray())
        {
        }

        // ✅ Display properties following MathElement pattern
        public override string DisplayText
        {
            get
            {
                // Each row becomes "[a, b]", so {{"1","2"},{"3","4"}} renders as "Matrix 2x2:",
                // "[1, 2]" and "[3, 4]" on separate lines.
                var rows = Matrix.Select(row => "[" + string.Join(", ", row) + "]");
                return $"Matrix {Dimensions}:\n" + string.Join("\n", rows);
            }
        }

        public override double EstimatedWidth
        {
            get
            {
                // Calculate based on matrix dimensions and content
                double totalWidth = 0;
                
                // For each column, find the maximum width needed
                for (int col = 0; col < Columns; col++)
                {
                    // A column is as wide as its longest cell at 12 units per character, plus 15
                    // padding; the whole grid adds 40. For {{"10","2"},{"3","4"}}: column 0 gives
                    // 24+15=39, column 1 gives 12+15=27, total 39+27+40=106.
                    double maxColumnWidth = 0;
                    for (int row = 0; row < Rows; row++)
                    {
                        double elementWidth = (Matrix[row][col]?.Length ?? 0) * 12; // Approximate char width
                        maxColumnWidth = System.Math.Max(maxColumnWidth, elementWidth);
                    }
                    totalWidth += maxColumnWidth + 15; // + padding
                }
                
                return totalWidth + 40; // + margins
            }
        }

        public override double EstimatedHeight
        {
            get
            {
                // Rows * row height + spacing + padding
                return (Rows * 30) + ((Rows - 1) * 8) + 20;
            }
        }

        // ✅ Utility methods for matrix operations
        public string GetElement(int row, int column)
        {
            // Indices are not checked here; out-of-range values raise the array's own
            // IndexOutOfRangeException.
            return Matrix[row][column];
        }

        public string[] GetRow(int row)
        {
            // Returns the stored row array itself, so writes to it change this element.
            return Matrix[row];
        }

        public string[] GetColumn(int column)
        {
            // Unlike GetRow, builds a fresh array by reading the given column from each row in
            // order.
            var col = new string[Rows];
            for (int i = 0; i < Rows; i++)
            {
                col[i] = Matrix[i][column];
            }
            return col;
        }

        // ✅ Create MatrixControl for actual UI rendering
        public MatrixControl CreateControl(
            double baseFontSize = 21,
            double textScaleFactor = 1.0)
        {
            return new MatrixControl(Matrix, baseFontSize, textScaleFactor);
        }

        // ✅ Matrix operation validation
        public bool HasSameDimensionsAs(MatrixElement other)
        {
            // A null other gives false rather than throwing.
            return other != null && Rows == other.Rows && Columns == other.Columns;
        }

        /// <summary>
        /// A 1x1 matrix is square and scalar but neither a row nor a column vector, since those two
        /// require the other dimension to exceed 1.
        /// </summary>
        public bool IsSquare => Rows == Columns;
        public bool IsRowVector => Rows == 1 && Columns > 1;
        public bool IsColumnVector => Columns == 1 && Rows > 1;
        public bool IsScalar => Rows == 1 && Columns == 1;

        // ✅ Matrix cloning for operations
        public MatrixElement Clone()
        {
            // Allocates new row arrays and copies the cell references, then reruns the constructor
            // checks on the copy.
            var newMatrix = new string[Rows][];
            for (int i = 0; i < Rows; i++)
            {
                newMatrix[i] = new string[Columns];
                for (int j = 0; j < Columns; j++)
                {
                    newMatrix[i][j] = Matrix[i][j];
                }
            }
            return new MatrixElement(newMatrix);
        }

        public override string ToString()
        {
            // The identifier embeds GetHashCode, so two equal matrices print the same text.
            return $"MatrixElement {Dimensions}: {MatrixIdentifier}";
        }

        public override int GetHashCode()
        {
            // unchecked lets the running multiply-and-add wrap on overflow instead of throwing.
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + Rows.GetHashCode();
                hash = hash * 23 + Columns.GetHashCode();
                
                for (int i = 0; i < Rows; i++)
                {
                    for (int j = 0; j < Columns; j++)
                    {
                        // Mixes rows, columns, then each cell in row-major order, with null cells
                        // contributing 0, so equal grids per Equals always hash alike.
                        hash = hash * 23 + (Matrix[i][j]?.GetHashCode() ?? 0);
                    }
                }
                
                return hash;
            }
        }

        public override bool Equals(object obj)
        {
            // Any MatrixElement, including a derived type, can compare equal; other types never
            // do.
            if (obj is not MatrixElement other)
                return false;

            if (Rows != other.Rows || Columns != other.Columns)
                return false;

            for (int i = 0; i < Rows; i++)
            {
                for (int j = 0; j < Columns; j++)
                {
                    // String != compares values ordinally, and two null cells count as equal.
                    if (Matrix[i][j] != other.Matrix[i][j])
                        return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Factory class for creating MatrixElement instances
    /// </summary>
    public static class MatrixElementFactory
    {
        /// <summary>
        /// Creates a simple matrix from a 2D string array
        /// </summary>
        public static MatrixElement CreateMatrix(string[][] matrix)
        {
            return new MatrixElement(matrix);
        }

        /// <summary>
        /// Creates a matrix from List<List<string>> (for compatibility)
        /// </summary>
        public static MatrixElement CreateMatrix(List<List<string>> matrix)
        {
            return new MatrixElement(matrix);
        }

        /// <summary>
        /// Creates an identity matrix
        /// </summary>
        public static MatrixElement CreateIdentityMatrix(int size)
        {
            // The size is checked first so a bad size reports on the size parameter rather than on
            // the matrix.
            if (size <= 0)
                throw new ArgumentException("Size must be positive", nameof(size));

            var matrix = new string[size][];
            for (int i = 0; i < size; i++)
            {
                matrix[i] = new string[size];
                for (int j = 0; j < size; j++)
                {
                    // For size 3 this yields rows "1 0 0", "0 1 0", "0 0 1".
                    matrix[i][j] = (i == j) ? "1" : "0";
                }
            }
            return new MatrixElement(matrix);
        }

        /// <summary>
        /// Creates a zero matrix
        /// </summary>
        public static MatrixElement CreateZeroMatrix(int rows, int columns)
        {
            // Both dimensions must be at least 1, matching the constructor's rule against empty
            // matrices and empty rows.
            if (rows <= 0 || columns <= 0)
                throw new ArgumentException("Dimensions must be positive");

            var matrix = new string[rows][];
            for (int i = 0; i < rows; i++)
            {
                matrix[i] = new string[columns];
                for (int j = 0; j < columns; j++)
                {
                    matrix[i][j] = "0";
                }
            }
            return new MatrixElement(matrix);
        }

        /// <summary>
        /// Creates a 2x2 matrix with common values
        /// </summary>
        public static MatrixElement Create2x2(string a11, string a12, string a21, string a22)
        {
            // Cells may be null; the constructor checks only the row shape.
            return new MatrixElement(new[]
            {
                new[] { a11, a12 },
                new[] { a21, a22 }
            });
        }

        /// <summary>
        /// Creates a 3x3 matrix with common values
        /// </summary>
        public static MatrixElement Create3x3(
            string a11, string a12, string a13,
            string a21, string a22, string a23,
            string a31, string a32, string a33)
        {
            return new MatrixElement(new[]
            {
                new[] { a11, a12, a13 },
                new[] { a21, a22, a23 },
                new[] { a31, a32, a33 }
            });
        }
    }
}
