/*
 * Validates content version identifiers, orders them, and decides whether the bundled baseline
 * outranks a downloaded dataset. An id is a prefix followed by four underscore-separated numbers;
 * the channel prefixes testing, draft and archived are rewritten to "v" before parsing, so the
 * numbers decide order and the prefix only breaks exact ties. IsNewer compares year, month, day
 * and sequence numerically, and falls back to ordinal string comparison when either side fails to
 * parse.
 */
using System.Text.RegularExpressions;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Bundled content baseline + strict version eligibility. No Firestore, no HTTP.
/// </summary>
public static class DatabaseVersionConfig
{
    /// <summary>
    /// Matches production ids like <c>v2026_07_22_001</c>, plus channel-prefixed ids
    /// (<c>testing</c>, <c>draft</c>, <c>archived</c>).
    /// </summary>
    private static readonly Regex StrictVersionIdRegex =
        new(@"^(v|testing|draft|archived)\d{4}_\d{2}_\d{2}_\d{3}$", RegexOptions.Compiled);

    /// <summary>
    /// ToReadableVersion returns the readable form of this constant when given blank input.
    /// </summary>
    public const string BundledBaseVersion = "v2026_07_22_001";
    public const string BundledBaseVersionReadable = "2026.07.22.001";
    public const string BundledBaseDescription = "July 2026 - AFOQT/TBAS content rebase (PST Improvements)";

    /// <summary>
    /// Null or whitespace gives false; the anchored pattern is matched against the trimmed value,
    /// so surrounding spaces pass but any other extra text fails.
    /// </summary>
    public static bool IsStrictVersionId(string version)
    {
        return !string.IsNullOrWhiteSpace(version) && StrictVersionIdRegex.IsMatch(version.Trim());
    }

    /// <summary>
    /// A blank or malformed downloaded id always yields false. Equal ids also yield false, because
    /// IsNewer demands strictly greater.
    /// </summary>
    public static bool BundleSupersedesDownloaded(string downloadedVersion)
    {
        if (!IsStrictVersionId(downloadedVersion))
        {
            return false;
        }

        return IsNewer(BundledBaseVersion, downloadedVersion.Trim());
    }

    public static bool IsNewer(string version1, string version2)
    {
        // Prefixes are read from the raw input because normalization replaces them with "v".
        var prefix1 = ExtractPrefix(version1);
        var prefix2 = ExtractPrefix(version2);

        var normalized1 = NormalizeVersionForParsing(version1);
        var normalized2 = NormalizeVersionForParsing(version2);

        var parsed1 = ExtractVersionComponents(normalized1);
        var parsed2 = ExtractVersionComponents(normalized2);

        // Unparseable input falls back to ordinal comparison of the normalized strings, so "abd"
        // counts as newer than "abc".
        if (!parsed1.HasValue || !parsed2.HasValue)
        {
            return string.CompareOrdinal(normalized1, normalized2) > 0;
        }

        // Numeric comparison matters when widths differ: for "v1_2_3_10" against "v1_2_3_9",
        // sequence 10 > 9 gives true, where ordinal comparison would give false.
        if (parsed1.Value.Year != parsed2.Value.Year)
        {
            return parsed1.Value.Year > parsed2.Value.Year;
        }

        if (parsed1.Value.Month != parsed2.Value.Month)
        {
            return parsed1.Value.Month > parsed2.Value.Month;
        }

        if (parsed1.Value.Day != parsed2.Value.Day)
        {
            return parsed1.Value.Day > parsed2.Value.Day;
        }

        if (parsed1.Value.Sequence != parsed2.Value.Sequence)
        {
            return parsed1.Value.Sequence > parsed2.Value.Sequence;
        }

        // Reached only when all four numbers match; ranks make v beat testing, testing beat draft,
        // and draft beat archived.
        return PrefixRank(prefix1) > PrefixRank(prefix2);
    }

    /// <summary>
    /// Ignores the channel and letter case: "testing1_2_3_4" and "V1_2_3_4" both normalize to
    /// "v1_2_3_4" and count as equal, though IsNewer ranks the v form higher.
    /// </summary>
    public static bool AreEqual(string version1, string version2)
    {
        var normalized1 = NormalizeVersionForParsing(version1);
        var normalized2 = NormalizeVersionForParsing(version2);
        return string.Equals(normalized1, normalized2, StringComparison.OrdinalIgnoreCase);
    }

    public static string ToReadableVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return BundledBaseVersionReadable;
        }

        var normalized = NormalizeVersionForParsing(version);
        return normalized
            .TrimStart('v', 'V')
            .Replace('_', '.');
    }

    private static (int Year, int Month, int Day, int Sequence)? ExtractVersionComponents(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        var normalized = version.Trim().TrimStart('v', 'V');
        // Dropping empty entries lets doubled underscores through: "v1__2_3_4" still yields four
        // parts.
        var parts = normalized.Split('_', StringSplitOptions.RemoveEmptyEntries);

        // Anything other than exactly four parts, such as an extra suffix segment, returns null so
        // the caller falls back to string comparison.
        if (parts.Length != 4)
        {
            return null;
        }

        if (!int.TryParse(parts[0], out var year))
        {
            return null;
        }

        if (!int.TryParse(parts[1], out var month))
        {
            return null;
        }

        if (!int.TryParse(parts[2], out var day))
        {
            return null;
        }

        if (!int.TryParse(parts[3], out var sequence))
        {
            return null;
        }

        return (year, month, day, sequence);
    }

    /// <summary>
    /// Only the prefix is rewritten; the rest keeps its original case, and an uppercase "V" becomes
    /// lowercase "v".
    /// </summary>
    private static string NormalizeVersionForParsing(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return string.Empty;
        }

        var trimmed = version.Trim();
        var lower = trimmed.ToLowerInvariant();

        if (lower.StartsWith("testing", StringComparison.Ordinal))
        {
            return "v" + trimmed["testing".Length..];
        }

        if (lower.StartsWith("draft", StringComparison.Ordinal))
        {
            return "v" + trimmed["draft".Length..];
        }

        if (lower.StartsWith("archived", StringComparison.Ordinal))
        {
            return "v" + trimmed["archived".Length..];
        }

        if (lower.StartsWith("v", StringComparison.Ordinal))
        {
            return "v" + trimmed[1..];
        }

        return trimmed;
    }

    /// <summary>
    /// Ids with no recognized prefix, such as "1_2_3_4", report "unknown".
    /// </summary>
    private static string ExtractPrefix(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return "unknown";
        }

        var normalized = version.Trim().ToLowerInvariant();

        if (normalized.StartsWith("testing", StringComparison.Ordinal))
        {
            return "testing";
        }

        if (normalized.StartsWith("draft", StringComparison.Ordinal))
        {
            return "draft";
        }

        if (normalized.StartsWith("archived", StringComparison.Ordinal))
        {
            return "archived";
        }

        if (normalized.StartsWith("v", StringComparison.Ordinal))
        {
            return "v";
        }

        return "unknown";
    }

    /// <summary>
    /// "unknown" shares rank 0 with archived, so neither of those two counts as newer than the
    /// other.
    /// </summary>
    private static int PrefixRank(string prefix)
    {
        return prefix switch
        {
            "v" => 3,
            "testing" => 2,
            "draft" => 1,
            "archived" => 0,
            _ => 0
        };
    }
}
