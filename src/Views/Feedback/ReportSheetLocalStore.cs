/*
 * Keeps report-sheet state on the device in two tiers. Drafts and "recently reported" markers are
 * short strings under prefixed keys. They live in packaged LocalSettings, or in a static in-memory
 * dictionary when those settings can't be reached. Both kinds expire 24 hours after they are
 * written and are deleted when a read finds them stale. Submissions still waiting to be sent are
 * kept as a JSON list in a file under the app's local folder, capped at 50 entries with the oldest
 * dropped first. Draft and queue reads turn errors into null, false or an empty queue, and queue
 * saves swallow write errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Windows.Storage;
using AFOQTTBASPrep.Services;

namespace AFOQTTBASPrep.Views.Feedback;

/// <summary>
/// Local-only drafts plus the per-content "recently submitted" signal used by the sheet pipeline.
/// </summary>
public static class ReportSheetLocalStore
{
    /// <summary>
    /// The two prefixes put drafts and submitted markers in separate key spaces, so one draft key
    /// can hold both at once.
    /// </summary>
    private const string DraftPrefix = "report_sheet_draft_v1_";
    private const string SubmittedPrefix = "report_sheet_submitted_v1_";
    private const string PendingFileName = "report_sheet_pending_v1.json";
    /// <summary>
    /// QueuePending trims back to this count by removing from the front of the list, where the
    /// earliest queued entries sit.
    /// </summary>
    private const int MaxPendingEntries = 50;
    /// <summary>
    /// Applies to draft SavedAtUtc and to submitted markers alike. For example, a draft saved 25
    /// hours ago is cleared the next time it is loaded.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromHours(24);
    /// <summary>
    /// Used only when TryGetPackagedSettings fails. Being static memory, its contents last only as
    /// long as the process.
    /// </summary>
    private static readonly Dictionary<string, string> MemoryFallback = new();
    private static readonly object MemoryLock = new();
    /// <summary>
    /// Serializes the load, modify and save steps in QueuePending and RemovePending.
    /// LoadPendingQueue and SavePendingQueue take it again while the caller already holds it, which
    /// works because C# lock is reentrant on the same thread.
    /// </summary>
    private static readonly object PendingFileLock = new();

    public static DraftRecord? LoadDraft(string draftKey)
    {
        if (string.IsNullOrWhiteSpace(draftKey))
            return null;

        try
        {
            var raw = ReadSetting(DraftPrefix + draftKey);
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            // A JSON "null" record, or one older than Retention, is deleted so later loads don't
            // reparse it. Malformed JSON throws instead and is caught below, where the setting is
            // left in place.
            var record = JsonSerializer.Deserialize<DraftRecord>(raw);
            if (record == null || DateTime.UtcNow - record.SavedAtUtc > Retention)
            {
                ClearDraft(draftKey);
                return null;
            }

            return record;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void SaveDraft(string draftKey, FeedbackManager.IssueCategory? category, string? description, string? feedbackId = null)
    {
        if (string.IsNullOrWhiteSpace(draftKey))
            return;

        // Category is stored as the enum member name, or null when none is selected, so readers
        // must parse it back. A null description is saved as empty text.
        var record = new DraftRecord
        {
            Category = category?.ToString(),
            Description = description ?? string.Empty,
            SavedAtUtc = DateTime.UtcNow,
            FeedbackId = feedbackId
        };

        WriteSetting(DraftPrefix + draftKey, JsonSerializer.Serialize(record));
    }

    public static void ClearDraft(string draftKey)
    {
        if (string.IsNullOrWhiteSpace(draftKey))
            return;

        DeleteSetting(DraftPrefix + draftKey);
    }

    /// <summary>
    /// Returns true when this content was marked reported within the retention window.
    /// </summary>
    public static bool TryGetRecentReportDate(string draftKey, out DateTime reportedAtUtc)
    {
        reportedAtUtc = default;
        if (string.IsNullOrWhiteSpace(draftKey))
            return false;

        try
        {
            var raw = ReadSetting(SubmittedPrefix + draftKey);
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            // RoundtripKind reads the trailing Z of the "O" string written by MarkReported as UTC,
            // so the subtraction from UtcNow below compares like with like.
            if (!DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out reportedAtUtc))
                return false;

            if (DateTime.UtcNow - reportedAtUtc > Retention)
            {
                DeleteSetting(SubmittedPrefix + draftKey);
                return false;
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void MarkReported(string draftKey)
    {
        if (string.IsNullOrWhiteSpace(draftKey))
            return;

        WriteSetting(SubmittedPrefix + draftKey, DateTime.UtcNow.ToString("O"));
    }

    public static void QueuePending(PendingSubmission pending)
    {
        if (pending == null)
            return;

        lock (PendingFileLock)
        {
            // Copied into a new list because the loaded queue is read-only. With 50 entries
            // stored, adding one makes 51, and the loop removes index 0.
            var queue = new List<PendingSubmission>(LoadPendingQueue());
            queue.Add(pending);
            while (queue.Count > MaxPendingEntries)
                queue.RemoveAt(0);

            SavePendingQueue(queue);
        }
    }

    public static void RemovePending(IReadOnlyCollection<string> feedbackIds)
    {
        lock (PendingFileLock)
        {
            var current = LoadPendingQueue();
            if (current.Count == 0)
                return;

            // Ordinal matching, so IDs must match exactly, including case.
            var removeSet = new HashSet<string>(feedbackIds, StringComparer.Ordinal);
            var remaining = new List<PendingSubmission>();
            foreach (var item in current)
            {
                // Entries with a blank FeedbackId are dropped as well. A call that finds such an
                // entry rewrites the file without it, even if none of the given IDs matched.
                if (string.IsNullOrWhiteSpace(item.FeedbackId) || removeSet.Contains(item.FeedbackId!))
                    continue;
                remaining.Add(item);
            }

            // The file is left untouched when nothing was removed.
            if (remaining.Count != current.Count)
                SavePendingQueue(remaining);
        }
    }

    public static IReadOnlyList<PendingSubmission> LoadPendingQueue()
    {
        try
        {
            var path = PendingFilePath();
            // A missing or blank file counts as an empty queue, and so does unreadable or
            // malformed JSON. A corrupt file is therefore overwritten by the next successful save.
            if (!File.Exists(path))
                return new List<PendingSubmission>();

            string raw;
            lock (PendingFileLock)
            {
                raw = File.ReadAllText(path);
            }

            if (string.IsNullOrWhiteSpace(raw))
                return new List<PendingSubmission>();

            return JsonSerializer.Deserialize<List<PendingSubmission>>(raw) ?? new List<PendingSubmission>();
        }
        catch (Exception)
        {
            return new List<PendingSubmission>();
        }
    }

    public static void SavePendingQueue(IReadOnlyList<PendingSubmission> queue)
    {
        try
        {
            var path = PendingFilePath();
            var json = JsonSerializer.Serialize(queue);
            lock (PendingFileLock)
            {
                // The JSON is written in full to a sibling temp file first, and the real file is
                // only replaced by the move that follows.
                var tempPath = path + ".tmp";
                File.WriteAllText(tempPath, json);
                File.Move(tempPath, path, overwrite: true);
            }
        }
        catch (Exception)
        {
        }
    }

    private static string PendingFilePath() => Path.Combine(StorageRoot(), PendingFileName);

    /// <summary>
    /// Uses the packaged app's LocalFolder. If reading it throws, for example when the process has
    /// no package identity, a per-user folder under LocalApplicationData is created and used
    /// instead.
    /// </summary>
    private static string StorageRoot()
    {
        try
        {
            return ApplicationData.Current.LocalFolder.Path;
        }
        catch
        {
            var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AFOQTTBASPrep");
            Directory.CreateDirectory(fallback);
            return fallback;
        }
    }

    private static string? ReadSetting(string key)
    {
        // Settings values are objects, so any non-null value comes back through ToString.
        if (TryGetPackagedSettings(out var settings))
        {
            if (!settings.Values.TryGetValue(key, out var value))
                return null;
            if (value == null)
                return null;
            return value.ToString();
        }

        lock (MemoryLock)
        {
            return MemoryFallback.TryGetValue(key, out var v) ? v : null;
        }
    }

    private static void WriteSetting(string key, string value)
    {
        if (TryGetPackagedSettings(out var settings))
        {
            settings.Values[key] = value;
            return;
        }

        lock (MemoryLock)
        {
            MemoryFallback[key] = value;
        }
    }

    private static void DeleteSetting(string key)
    {
        if (TryGetPackagedSettings(out var settings))
        {
            settings.Values.Remove(key);
            return;
        }

        lock (MemoryLock)
        {
            MemoryFallback.Remove(key);
        }
    }

    /// <summary>
    /// Probes ApplicationData again on every call. A failure sends only that one read, write or
    /// delete to the in-memory fallback.
    /// </summary>
    private static bool TryGetPackagedSettings(out ApplicationDataContainer settings)
    {
        settings = default!;
        try
        {
            settings = ApplicationData.Current.LocalSettings;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Serialized with default System.Text.Json options, so stored property names match these
    /// declarations. A renamed property would come back at its default from drafts already saved.
    /// </summary>
    public sealed class DraftRecord
    {
        public string? Category { get; set; }
        public string Description { get; set; } = string.Empty;
        public DateTime SavedAtUtc { get; set; }
        public string? FeedbackId { get; set; }
    }

    /// <summary>
    /// One queued submission. Question and test context travel as JSON strings, and FeedbackId is
    /// the value RemovePending matches on.
    /// </summary>
    public sealed class PendingSubmission
    {
        public ReportSheetSurface Surface { get; set; }
        public string DraftKey { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string SubjectTitle { get; set; } = string.Empty;
        public string LessonId { get; set; } = string.Empty;
        public string LessonName { get; set; } = string.Empty;
        public string? ReviewQuestionJson { get; set; }
        public string? TestQuestionJson { get; set; }
        public string? CompletedTestJson { get; set; }
        public string? FeedbackId { get; set; }
        public DateTime QueuedAtUtc { get; set; }
    }
}
