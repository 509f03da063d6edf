/*
 * Holds a normalized matrix-v1 answer as a grid of cell text, along with the outcome of
 * normalizing it. Rows are copied on the way in and on the way out, so no caller can change the
 * stored grid. Results come only from Success or Failure.
 */
using System.Collections.Generic;
using System.Linq;

namespace AFOQTTBASPrep.Models;

/// <summary>
/// Normalized matrix-v1 value as an immutable grid of visible cell text.
/// </summary>
public sealed class MatrixV1Value
{
    private readonly string[][] _rows;

    internal MatrixV1Value(IEnumerable<IEnumerable<string>> rows)
    {
        // Enumerates each row once and copies it, so later changes to the source sequences have no
        // effect.
        _rows = rows
            .Select(row => row.ToArray())
            .ToArray();
    }

    public int RowCount => _rows.Length;

    /// <summary>
    /// Counts only the first row's cells and gives 0 when there are no rows.
    /// </summary>
    public int ColumnCount => _rows.Length == 0 ? 0 : _rows[0].Length;

    /// <summary>
    /// Returns fresh row arrays on every call.
    /// </summary>
    public string[][] ToArray()
        => _rows.Select(row => row.ToArray()).ToArray();
}

/// <summary>
/// Outcome of normalizing one matrix-v1 answer value.
/// </summary>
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

    internal static MatrixV1NormalizationResult Success(MatrixV1Value value, string canonicalMarkup)
        => new(accepted: true, value: value, canonicalMarkup: canonicalMarkup, errorCategory: null);

    /// <summary>
    /// A failure carries only its category. Value and CanonicalMarkup stay null.
    /// </summary>
    internal static MatrixV1NormalizationResult Failure(MatrixV1ErrorCategory category)
        => new(accepted: false, value: null, canonicalMarkup: null, errorCategory: category);
}
