/*
 * Parses, checks and rewrites v1 matrix tokens. Text input is scanned for the token prefix, the
 * JSON object after it is bounded by counting brackets, and the parsed rows go through
 * NormalizeStructuredMatrix and then Normalize, which enforces the row and cell rules. On success
 * Normalize returns the value with markup rebuilt by CanonicalMarkup. PrepareForRendering replaces
 * every token with a numbered reference and keeps the accepted values under those ids.
 * ValidateMarkupText runs the same pass, then adds a capability check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace AFOQTTBASPrep.Models;

/// <summary>
/// The v1 matrix contract. In markup a matrix is the token <c>[matrix:{"rows":[{"cells":[..]},..]}]</c>;
/// a structured answer carries the same envelope as <c>{"matrix":{"rows":[..]}}</c>. Cells are
/// non-blank strings or numbers; at most 20 rows and 20 columns; all rows the same width; no
/// matrix inside a cell.
/// </summary>
public static class MatrixV1Contract
{
    public const string TokenPrefix = "[matrix:";
    public const int MaxRows = 20;
    public const int MaxColumns = 20;

    /// <summary>
    /// Capability names match any of these spellings, with case ignored.
    /// </summary>
    private static readonly string[] SupportedCapabilities = ["matrix.v1", "matrixV1", "matrix_v1"];

    public static string CanonicalMarkup(string[][] rows)
    {
        // Null rows give an empty rows array, and a null row gives an empty cells array. Each cell
        // is serialized as a JSON string, so quotes and backslashes are escaped and numeric cells
        // come out quoted: rows [["1","a"]] give [matrix:{"rows":[{"cells":["1","a"]}]}].
        var builder = new StringBuilder(TokenPrefix).Append("{\"rows\":[");
        for (var i = 0; i < (rows?.Length ?? 0); i++)
        {
            if (i > 0) builder.Append(',');
            builder.Append("{\"cells\":[")
                .Append(string.Join(",", (rows![i] ?? []).Select(cell => JsonSerializer.Serialize(cell))))
                .Append("]}");
        }

        return builder.Append("]}]").ToString();
    }

    public static MatrixV1NormalizationResult NormalizeStructuredMatrix(JsonElement matrix)
    {
        if (matrix.ValueKind != JsonValueKind.Object
            || !matrix.TryGetProperty("rows", out var rowsElement)
            || rowsElement.ValueKind != JsonValueKind.Array)
        {
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.MalformedPayload);
        }

        var rows = new List<string[]>();
        foreach (var rowElement in rowsElement.EnumerateArray())
        {
            if (rowElement.ValueKind != JsonValueKind.Object
                || !rowElement.TryGetProperty("cells", out var cellsElement)
                || cellsElement.ValueKind != JsonValueKind.Array)
            {
                return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.MalformedPayload);
            }

            var cells = new List<string>();
            foreach (var cell in cellsElement.EnumerateArray())
            {
                // A null cell counts as EmptyCell, not InvalidCellType. Strings are trimmed, so a
                // blank string becomes "" and Normalize then rejects it as EmptyCell. Numbers keep
                // their raw text, so 1.50 stays "1.50". Booleans, arrays and objects fail as
                // InvalidCellType.
                switch (cell.ValueKind)
                {
                    case JsonValueKind.Null:
                        return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.EmptyCell);
                    case JsonValueKind.String:
                        cells.Add(cell.GetString()!.Trim());
                        break;
                    case JsonValueKind.Number:
                        cells.Add(cell.GetRawText());
                        break;
                    default:
                        return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.InvalidCellType);
                }
            }

            rows.Add(cells.ToArray());
        }

        return Normalize(rows.ToArray());
    }

    /// <summary>
    /// Accepts text that is exactly one matrix token (surrounding white space aside).
    /// </summary>
    public static MatrixV1NormalizationResult NormalizeAnswerText(string text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        if (!trimmed.StartsWith(TokenPrefix, StringComparison.Ordinal))
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.UnsupportedToken);

        var result = ReadToken(trimmed, 0, out var end);
        // Trailing text after a valid token, as in "[matrix:{...}] x", makes the whole answer
        // malformed. A token that fails keeps its own error category.
        if (result.Accepted && end != trimmed.Length)
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.MalformedPayload);

        return result;
    }

    /// <summary>
    /// "none" when there is no error, else the category in snake case, e.g. "ragged_rows".
    /// </summary>
    public static string GetStableErrorName(MatrixV1ErrorCategory? category)
    {
        if (category is null)
            return "none";

        var name = category.Value.ToString();
        var builder = new StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            // Each capital after the first starts a new underscore-separated word, so RaggedRows
            // becomes "ragged_rows".
            if (i > 0 && char.IsUpper(name[i])) builder.Append('_');
            builder.Append(char.ToLowerInvariant(name[i]));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Null when every matrix token in the text is valid and every matrix capability asked for is
    /// supported; otherwise the first error. The prepared text is returned either way.
    /// </summary>
    public static MatrixV1ErrorCategory? ValidateMarkupText(
        string? text,
        IReadOnlyList<string>? requiredCapabilities,
        out MatrixV1RenderingPreparation preparation)
    {
        preparation = PrepareForRendering(text ?? string.Empty, out var firstError);

        // Preparation has already run, so the out value is set on every return. Capabilities that
        // do not mention "matrix" are ignored, and an unsupported matrix capability is reported
        // before any token error.
        foreach (var capability in requiredCapabilities ?? [])
        {
            if (capability != null
                && capability.Contains("matrix", StringComparison.OrdinalIgnoreCase)
                && !SupportedCapabilities.Contains(capability, StringComparer.OrdinalIgnoreCase))
            {
                return MatrixV1ErrorCategory.UnsupportedCapability;
            }
        }

        return firstError;
    }

    /// <summary>
    /// This check is looser than the token prefix: it ignores case and needs no colon, so "[Matrix"
    /// also counts.
    /// </summary>
    public static bool ContainsMatrixLikeToken(string? text) =>
        !string.IsNullOrEmpty(text) && text.Contains("[matrix", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Replaces each matrix token with <c>[matrixV1Ref:ID]</c>. Valid tokens get their value under
    /// ID; a rejected token keeps a reference with no value, which renders as "Matrix unavailable".
    /// </summary>
    public static MatrixV1RenderingPreparation PrepareForRendering(string text) =>
        PrepareForRendering(text ?? string.Empty, out _);

    private static MatrixV1RenderingPreparation PrepareForRendering(string text, out MatrixV1ErrorCategory? firstError)
    {
        firstError = null;
        var values = new Dictionary<string, MatrixV1Value>(StringComparer.Ordinal);
        var builder = new StringBuilder();
        var index = 0;
        var count = 0;

        while (index < text.Length)
        {
            // The search is ordinal, so "[Matrix:" is not treated as a token and is copied through
            // as plain text.
            var start = text.IndexOf(TokenPrefix, index, StringComparison.Ordinal);
            if (start < 0)
            {
                builder.Append(text, index, text.Length - index);
                break;
            }

            builder.Append(text, index, start - index);
            var result = ReadToken(text, start, out var end);
            // The counter advances for every token, accepted or not, so ids are unique across both
            // kinds: m0, x1, m2. The x marks a token with no stored value.
            var id = (result.Accepted ? "m" : "x") + count++;
            if (result.Accepted && result.Value != null)
                values[id] = result.Value;
            else
                firstError ??= result.ErrorCategory;

            builder.Append("[matrixV1Ref:").Append(id).Append(']');
            // When the JSON cannot be bounded, end sits just past the prefix, so the scan resumes
            // inside the broken token's body and that body is copied out as text after its
            // reference.
            index = end;
        }

        return new MatrixV1RenderingPreparation(builder.ToString(), values);
    }

    /// <summary>
    /// Reads the token at <paramref name="start"/>; <paramref name="end"/> is the index just past
    /// it, or past the prefix when its JSON cannot be read.
    /// </summary>
    private static MatrixV1NormalizationResult ReadToken(string text, int start, out int end)
    {
        var jsonStart = start + TokenPrefix.Length;
        end = jsonStart;
        var jsonLength = FindJsonObjectLength(text, jsonStart);
        // The object must be followed at once by ']'. The length test keeps the index read inside
        // the string; a token cut off at the end of the text is malformed.
        if (jsonLength <= 0 || jsonStart + jsonLength >= text.Length || text[jsonStart + jsonLength] != ']')
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.MalformedPayload);

        end = jsonStart + jsonLength + 1;
        try
        {
            // Only the bounded object is handed to the parser.
            using var document = JsonDocument.Parse(text.Substring(jsonStart, jsonLength));
            return NormalizeStructuredMatrix(document.RootElement);
        }
        catch (JsonException)
        {
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.MalformedPayload);
        }
    }

    /// <summary>
    /// Length of the balanced JSON object starting at <paramref name="start"/>, honouring strings;
    /// 0 when none.
    /// </summary>
    private static int FindJsonObjectLength(string text, int start)
    {
        if (start >= text.Length || text[start] != '{')
            return 0;

        // Braces and brackets share one depth count. For {"rows":[]} the depth runs 1, 2, 1, 0,
        // and the method returns 11. A '}' that closes a '[' is not caught here; the JSON parse
        // that follows rejects it.
        var depth = 0;
        var inString = false;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (inString)
            {
                // Skipping the next character keeps an escaped quote from ending the string.
                if (c == '\\') i++;
                else if (c == '"') inString = false;
                continue;
            }

            if (c == '"') inString = true;
            else if (c == '{' || c == '[') depth++;
            else if ((c == '}' || c == ']') && --depth == 0) return i - start + 1;
        }

        return 0;
    }

    private static MatrixV1NormalizationResult Normalize(string[][] rows)
    {
        // The order of these checks decides which error is reported. For example, a 21-row matrix
        // that is also ragged reports LimitExceeded rather than RaggedRows.
        if (rows.Length == 0 || rows.Any(row => row.Length == 0))
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.EmptyMatrix);
        if (rows.Length > MaxRows || rows.Any(row => row.Length > MaxColumns))
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.LimitExceeded);
        if (rows.Any(row => row.Length != rows[0].Length))
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.RaggedRows);
        if (rows.Any(row => row.Any(string.IsNullOrWhiteSpace)))
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.EmptyCell);
        // A cell whose text holds a matrix opener in any case counts as nesting, even when it is
        // not a full token.
        if (rows.Any(row => row.Any(cell => cell.Contains("[matrix", StringComparison.OrdinalIgnoreCase))))
            return MatrixV1NormalizationResult.Failure(MatrixV1ErrorCategory.NestedMatrix);

        var value = new MatrixV1Value(rows);
        // The canonical markup is rebuilt from the stored cells, so spacing in the source and
        // whitespace around string cells are gone, and numbers appear as quoted strings.
        return MatrixV1NormalizationResult.Success(value, CanonicalMarkup(value.ToArray()));
    }
}
