using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// The partial-install image tail: a deduplicated list of image paths persisted as its own small
/// file beside the other sync files.
/// </summary>
public sealed class ContentLevelPartialImageStore
{
    public const string FileName = "content_level_partial_images.json";

    private readonly string documentsRoot;

    public ContentLevelPartialImageStore(string documentsRoot)
    {
        if (string.IsNullOrWhiteSpace(documentsRoot))
            throw new System.ArgumentException("a documents root is required", nameof(documentsRoot));
        this.documentsRoot = documentsRoot;
    }

    public string StorePath => Path.Combine(documentsRoot, FileName);

    private string TempPath => StorePath + ".tmp";

    /// <summary>
    /// The pending tail. Never throws: an unreadable store is reported as empty.
    /// </summary>
    public List<string> Load()
    {
        try
        {
            if (!File.Exists(StorePath))
                return new List<string>();
            var paths = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(StorePath, Encoding.UTF8));
            // Blank entries are dropped, and a JSON null document yields an empty list.
            return paths?.Where(path => !string.IsNullOrWhiteSpace(path)).ToList() ?? new List<string>();
        }
        catch (System.Exception)
        {
            // A later Add then starts from an empty list and replaces the unreadable file.
            return new List<string>();
        }
    }

    /// <summary>
    /// Adds paths to the tail, deduplicated and order-preserving. Returns false, leaving the previous
    /// store untouched, when the merge cannot be persisted.
    /// </summary>
    public bool Add(IEnumerable<string> paths)
    {
        // A null sequence, or one holding only blank paths, reports success without touching the
        // file.
        var incoming = (paths ?? System.Array.Empty<string>()).Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        if (incoming.Count == 0)
            return true;
        try
        {
            var merged = new List<string>();
            // Matching ignores case and keeps the first spelling: "a/B.png" followed by "A/b.png"
            // keeps only "a/B.png".
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var path in Load().Concat(incoming))
                if (seen.Add(path))
                    merged.Add(path);

            Directory.CreateDirectory(documentsRoot);
            // Writing to a temp file and then renaming it means a failed write leaves the old
            // store intact.
            File.WriteAllText(TempPath, JsonSerializer.Serialize(merged), new UTF8Encoding(false));
            File.Move(TempPath, StorePath, overwrite: true);
            return true;
        }
        catch (System.Exception)
        {
            TryDelete(TempPath);
            return false;
        }
    }

    public bool Clear()
    {
        TryDelete(TempPath);
        return TryDelete(StorePath);
    }

    private static bool TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
            return !File.Exists(path);
        }
        catch (System.Exception)
        {
            return false;
        }
    }
}
