/*
 * Turns image download URLs or stored names into the file names used for the local image cache,
 * and checks downloaded image bytes before they are kept. NormalizeStorageDownloadUrl cleans the
 * raw reference, and ExtractImageFileName then decodes it and cuts out the last path segment.
 * GetLookupBaseNames builds stems from that segment, and GetLookupFileNames adds an extension to
 * each stem, giving an ordered list whose first entry is the primary name.
 * ValidateDownloadedImageBytes rejects a payload in this order: when it is empty, when its leading
 * signature is unknown, or when the URL carries a content hash that the bytes do not match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Single source of truth for academic image download URL → on-disk filename.
/// Manifests and Firebase Storage names are immutable; never rewrite them. Apply
/// aliases ONLY when opening a cached file on disk (known on-disk prefix variants).
///
/// Storage paths are under Syllabus/ and Tests/{Category}/ folders (see
/// AcademicImageCategoryFolders for the full matrix). The folder is purely
/// organizational since filename is the unique key.
/// </summary>
public static class AcademicImageNameResolver
{
    /// <summary>
    /// The order matters: ExtractImageFileName tries these in array order and stops at the first
    /// one found anywhere in the text. That first match need not be the one nearest the end.
    /// </summary>
    public static readonly string[] SupportedExtensions =
    {
        ".png",
        ".jpg",
        ".jpeg",
        ".webp"
    };

    /// <summary>
    /// Top-level folders used to organize academic image entries.
    /// </summary>
    public static readonly string[] AcademicImageCategoryFolders =
    {
        "Syllabus/Aviation",
        "Syllabus/Math",
        "Syllabus/Overview",
        "Syllabus/PuzzleSolving",
        "Syllabus/Reading",
        "Syllabus/Science",
        "Syllabus/TBAS",
        "Syllabus/Unknown",
        "Tests/MathKnowledge",
        "Tests/ArithmeticReasoning",
        "Tests/WordKnowledge",
        "Tests/VerbalAnalogies",
        "Tests/ReadingComprehension",
        "Tests/PhysicalScience",
        "Tests/AviationInformation",
        "Tests/Unknown",
    };

    /// <summary>
    /// Trim whitespace, cut at the first comma and strip trailing '.' or ';' before using a reference.
    /// </summary>
    public static string NormalizeStorageDownloadUrl(string url)
    {
        // Null or blank input gives an empty string, so every caller that extracts a name also
        // gets an empty name.
        if (string.IsNullOrWhiteSpace(url))
        {
            return string.Empty;
        }

        var trimmed = url.Trim();
        var separator = trimmed.IndexOf(',');
        if (separator > 0)
        {
            trimmed = trimmed[..separator];
        }

        // Strips any run of trailing dots and semicolons, so "a.png;" and "a.png.." both become
        // "a.png".
        return trimmed.TrimEnd('.', ';');
    }

    /// <summary>
    /// Manifest imageName is the immutable Firebase Storage object name (do not rewrite).
    /// </summary>
    public static string GetPrimaryStorageFileName(string urlOrFileName) =>
        ExtractImageFileName(urlOrFileName);

    /// <summary>
    /// Alternate filenames to try <em>after</em> the primary name misses on disk.
    /// Callers MUST try <see cref="GetPrimaryStorageFileName"/> first.
    /// </summary>
    public static IReadOnlyList<string> GetLookupBaseNames(string urlOrImageName)
    {
        var primaryName = ExtractImageFileName(urlOrImageName);
        // Falls back to sanitizing the raw input. If both attempts are blank, the stem ends up
        // empty and AddDistinct skips it, so the returned list is empty.
        if (string.IsNullOrWhiteSpace(primaryName))
        {
            primaryName = SanitizeFileName(urlOrImageName);
        }

        var stem = Path.GetFileNameWithoutExtension(primaryName);
        // A name that is only an extension, such as ".png", has an empty stem. The whole name is
        // then used as the stem.
        if (string.IsNullOrWhiteSpace(stem))
        {
            stem = primaryName;
        }

        var candidates = new List<string>();
        AddDistinct(candidates, stem);

        // On-disk cache alias: crop condition 30 (manifest stores fractionsQuestion*).
        if (stem.StartsWith("fractionsQuestion", StringComparison.OrdinalIgnoreCase))
        {
            // The prefix match ignores case, but the suffix keeps its original casing. For
            // example, "fractionsQuestion3.png" gives the stems ["fractionsQuestion3",
            // "fractionAdditionExample3"].
            var suffix = stem["fractionsQuestion".Length..];
            AddDistinct(candidates, "fractionAdditionExample" + suffix);
        }
        else if (stem.StartsWith("fractionAdditionExample", StringComparison.OrdinalIgnoreCase))
        {
            var suffix = stem["fractionAdditionExample".Length..];
            AddDistinct(candidates, "fractionsQuestion" + suffix);
        }

        // Returns stems without extensions; the primary stem always comes first.
        return candidates;
    }

    /// <summary>
    /// Ordered lookup list: primary first, then on-disk aliases.
    /// </summary>
    public static IReadOnlyList<string> GetLookupFileNames(string urlOrFileName)
    {
        var primaryName = ExtractImageFileName(urlOrFileName);
        // Every candidate takes the primary name's extension, and ".png" is used when it has none.
        // For example, "q7" gives "q7.png".
        var extension = Path.GetExtension(primaryName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".png";
        }

        // Two stems can differ only by case, and this Distinct removes such duplicates.
        return GetLookupBaseNames(urlOrFileName)
            .Select(baseName => baseName + extension)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public static string ExtractImageFileName(string urlOrFileName)
    {
        var normalized = NormalizeStorageDownloadUrl(urlOrFileName);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // Percent-decoding comes first so that encoded slashes become real '/' characters and
        // split the path.
        var working = Uri.UnescapeDataString(normalized);
        foreach (var ext in SupportedExtensions)
        {
            // Trace: "Tests%2FMath%2Fq1.png?alt=media" decodes to "Tests/Math/q1.png?alt=media".
            // The text is then cut just after ".png", and the part after the last '/' is kept,
            // giving "q1.png".
            var idx = working.LastIndexOf(ext, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                var trimmed = working[..(idx + ext.Length)];
                var lastSlash = trimmed.LastIndexOf('/');
                var candidateName = lastSlash >= 0 ? trimmed[(lastSlash + 1)..] : trimmed;
                return SanitizeFileName(candidateName);
            }
        }

        // This is reached only when no supported extension occurs anywhere in the text. The query
        // is dropped, and the last path segment is kept when a separator is present.
        var queryIndex = working.IndexOf('?');
        if (queryIndex >= 0)
        {
            working = working[..queryIndex];
        }

        return SanitizeFileName(working.Contains('/') || working.Contains('\\')
            ? Path.GetFileName(working)
            : working);
    }

    /// <summary>
    /// The match needs exactly 64 hex characters with a '/' on each side, the length of a SHA-256
    /// hex digest.
    /// </summary>
    private static readonly Regex ContentHashPathRegex = new(
        @"/hash/([0-9a-fA-F]{64})/",
        RegexOptions.Compiled);

    private static readonly byte[] PngSignature =
    {
        0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A,
    };

    /// <summary>
    /// Returns the digest in lower case, or null when the URL has no hash segment. With null,
    /// ValidateDownloadedImageBytes skips the hash comparison.
    /// </summary>
    public static string? TryExtractExpectedContentHash(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var decoded = Uri.UnescapeDataString(url.Trim());
        var match = ContentHashPathRegex.Match(decoded);
        return match.Success ? match.Groups[1].Value.ToLowerInvariant() : null;
    }

    public static string ComputeSha256Lower(byte[]? bytes)
    {
        // Null or empty input gives an empty string, not the digest of zero bytes.
        if (bytes is null || bytes.Length == 0)
        {
            return string.Empty;
        }

        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Accepts three leading-byte patterns, one for each format named in
    /// ValidateDownloadedImageBytes's error text. The length checks keep indexing inside the array,
    /// and the third pattern does not compare bytes 4 to 7.
    /// </summary>
    public static bool HasSupportedImageSignature(byte[]? bytes)
    {
        if (bytes is null)
        {
            return false;
        }

        if (bytes.Length >= PngSignature.Length &&
            bytes.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature))
        {
            return true;
        }

        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return true;
        }

        if (bytes.Length >= 12 &&
            bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 &&
            bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
        {
            return true;
        }

        return false;
    }

    public static void ValidateDownloadedImageBytes(string? url, byte[]? bytes)
    {
        // The name is only used in exception messages; a null URL gives an empty name there.
        var fileName = GetPrimaryStorageFileName(url ?? string.Empty);
        if (bytes is null || bytes.Length == 0)
        {
            throw new InvalidOperationException($"Downloaded image is empty: {fileName}");
        }

        if (!HasSupportedImageSignature(bytes))
        {
            throw new InvalidOperationException(
                $"Downloaded payload is not a supported image (PNG/JPEG/WebP signature missing): {fileName}");
        }

        var expectedHash = TryExtractExpectedContentHash(url);
        if (expectedHash is not null)
        {
            var actualHash = ComputeSha256Lower(bytes);
            // Both sides are already lower case, so comparing while ignoring case is only a guard.
            if (!string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"Downloaded image hash mismatch for {fileName}: expected {expectedHash}, got {actualHash}");
            }
        }
    }

    /// <summary>
    /// Keeps insertion order and skips blank or case-insensitive duplicate values, so an alias can
    /// never push the primary stem out of first place.
    /// </summary>
    private static void AddDistinct(List<string> candidates, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        if (!candidates.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            candidates.Add(value);
        }
    }

    private static string SanitizeFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return string.Empty;
        }

        var invalidChars = Path.GetInvalidFileNameChars();
        // Each character that is invalid in a file name on the current platform becomes '_'. A
        // result that is only whitespace becomes empty.
        var cleaned = new string(fileName.Select(ch => invalidChars.Contains(ch) ? '_' : ch).ToArray());
        return string.IsNullOrWhiteSpace(cleaned) ? string.Empty : cleaned;
    }
}
