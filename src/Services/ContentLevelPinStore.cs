using System;
using System.IO;
using System.Text;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Persistence for the content-level pin, kept as its own small file.
///
/// The file is written and then read straight back before the pin is trusted: a pin that cannot be
/// proven on disk is removed and reported as not saved.
/// </summary>
public sealed class ContentLevelPinStore
{
    public const string FileName = "content_level_pin.json";

    private readonly string documentsRoot;

    public ContentLevelPinStore(string documentsRoot)
    {
        if (string.IsNullOrWhiteSpace(documentsRoot))
            throw new ArgumentException("a documents root is required", nameof(documentsRoot));
        this.documentsRoot = documentsRoot;
    }

    public string PinPath => Path.Combine(documentsRoot, FileName);

    /// <summary>
    /// The temp file sits in the same folder as the pin, so the move is a rename.
    /// </summary>
    private string TempPath => PinPath + ".tmp";

    /// <summary>
    /// Writes the pin and proves it by reading it back. Returns false when the proof fails, in which
    /// case nothing is left behind.
    /// </summary>
    public bool Save(ContentLevelRecord record)
    {
        // Marks that the pin has been replaced, so the catch knows it must remove the new pin too.
        var persisted = false;
        try
        {
            var json = ContentLevels.PinJson(record);
            // No byte-order mark, so the file holds exactly the JSON text.
            var bytes = new UTF8Encoding(false).GetBytes(json);

            Directory.CreateDirectory(documentsRoot);
            // WriteThrough plus Flush(true) push the bytes to disk before the rename.
            using (var stream = new FileStream(TempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }
            // The pin is replaced whole by rename, so a reader sees the old file or the new one,
            // never a half-written one.
            File.Move(TempPath, PinPath, overwrite: true);
            persisted = true;

            var readBack = File.ReadAllText(PinPath, Encoding.UTF8);
            // Proof needs the exact text back and a reparse matching all four identity fields;
            // Statistics is not compared.
            var proven = string.Equals(readBack, json, StringComparison.Ordinal)
                         && ContentLevels.TryReadPin(readBack, out var stored)
                         && stored != null
                         && stored.VersionId == record.VersionId
                         && stored.Generation == record.Generation
                         && stored.Level == record.Level
                         && stored.Channel == record.Channel;
            if (!proven)
                TryDelete(PinPath);
            return proven;
        }
        catch (Exception)
        {
            // A failure before the move leaves the previous pin in place; a failure after it
            // removes the new pin.
            TryDelete(TempPath);
            if (persisted)
                TryDelete(PinPath);
            return false;
        }
    }

    /// <summary>
    /// Reads the pin, retrying transient sharing collisions. A genuine parse failure is not retried:
    /// it is reported as <see cref="ContentLevelPinState.Damaged"/> so the caller can stop trusting a
    /// pin it cannot read instead of guessing at it.
    /// </summary>
    public (ContentLevelPinState State, ContentLevelRecord? Record) Load()
    {
        // Three tries, sleeping 50 ms and then 100 ms between them, so at most 150 ms of waiting
        // before reporting Damaged.
        const int attempts = 3;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                if (!File.Exists(PinPath))
                    return (ContentLevelPinState.None, null);
                // Text that parses to a null record counts as Damaged, the same as text that fails
                // to parse.
                if (ContentLevels.TryReadPin(File.ReadAllText(PinPath, Encoding.UTF8), out var record)
                    && record != null)
                    return (ContentLevelPinState.Present, record);
                return (ContentLevelPinState.Damaged, null);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                if (attempt == attempts)
                    return (ContentLevelPinState.Damaged, null);
                System.Threading.Thread.Sleep(50 * attempt);
            }
        }
        return (ContentLevelPinState.Damaged, null);
    }

    public bool Exists()
    {
        try
        {
            // Any error reads as false, so absent and unreadable look the same here.
            return File.Exists(PinPath);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool Clear()
    {
        TryDelete(TempPath);
        // The result reflects only the pin; a leftover temp file does not make Clear fail.
        return TryDelete(PinPath);
    }

    private static bool TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
            // Success means the file is gone afterwards, so an already-absent file counts as
            // deleted.
            return !File.Exists(path);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
