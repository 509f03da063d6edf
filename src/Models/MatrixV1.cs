/*
 * Holds a matrix of string cells and the outcome of normalizing input into one. MatrixV1Value
 * copies its rows into jagged arrays when built and hands out fresh copies. A normalization result
 * can be built only through Success, which carries a value and canonical markup, or through
 * Failure, which carries only an error category.
 */
using System.Linq;

namespace AFOQTTBASPrep.Models;

public sealed class MatrixV1Value
{
    private readonly string[][] _rows;

    internal MatrixV1Value(System.Collections.Generic.IEnumerable<System.Collections.Generic.IEnumerable<string>> rows)
    {
        _rows = rows.Select(row => row.ToArray()).ToArray();
    }

    public int RowCount => _rows.Length;
    /// <summary>
    /// Reads only the first row. Rows are not checked here to have equal lengths.
    /// </summary>
    public int ColumnCount => _rows.Length == 0 ? 0 : _rows[0].Length;

    public string[][] ToArray()
    {
        // Copies each row, so changes to the returned arrays leave _rows as they were.
        return _rows.Select(row => row.ToArray()).ToArray();
    }
}

public sealed class MatrixV1NormalizationResult
{
    private MatrixV1NormalizationResult(
        bool accepted,
        MatrixV1Value? value,
        string? canonicalMarkup,
        MatrixV1ErrorCategory? errorCategory)
    {
        Accepted = accepted;
        Value = value;
        CanonicalMarkup = canonicalMarkup;
        ErrorCategory = errorCategory;
    }

    public bool Accepted { get; }
    public MatrixV1Value? Value { get; }
    public string? CanonicalMarkup { get; }
    public MatrixV1ErrorCategory? ErrorCategory { get; }

    internal static MatrixV1NormalizationResult Success(MatrixV1Value value, string canonicalMarkup) =>
        new(accepted: true, value: value, canonicalMarkup: canonicalMarkup, errorCategory: null);

    internal static MatrixV1NormalizationResult Failure(MatrixV1ErrorCategory category) =>
        new(accepted: false, value: null, canonicalMarkup: null, errorCategory: category);
}
