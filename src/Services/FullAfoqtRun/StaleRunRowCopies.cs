/*
 * Decides which local completed-test rows are stale copies of full-run rows already in the cloud.
 * Rows match on a key made of test UUID and subject. A local row without a FullRunId whose key is
 * among the cloud run-row keys counts as stale. Such a row is kept out of uploads, and it is
 * marked for removal unless a stamped local row shares its key.
 */
using System.Text.Json;
using AFOQTTBASPrep.Models;

namespace AFOQTTBASPrep.Services.FullAfoqtRun;

public static class StaleRunRowCopies
{
    public static bool IsCloudRunRow(JsonElement doc) =>
        doc.ValueKind == JsonValueKind.Object
        && doc.TryGetProperty("fullRunId", out var runId)
        && runId.ValueKind == JsonValueKind.String;

    /// <summary>
    /// Uses the 32-digit GUID form followed by a colon and the subject name.
    /// </summary>
    public static string Key(Guid testUuid, TestSubject subject) =>
        $"{testUuid:N}:{subject}";

    public static bool IsStaleCopy(
        CompletedTestData? local,
        ISet<string> cloudRunRowKeys) =>
        local is not null
        && string.IsNullOrWhiteSpace(local.FullRunId)
        && cloudRunRowKeys.Contains(Key(local.TestUUID, local.Subject));

    /// <summary>
    /// A key is left out of the result when any local row with the same key has a FullRunId.
    /// </summary>
    public static HashSet<string> KeysToRemove(
        IEnumerable<CompletedTestData?> local,
        ISet<string> cloudRunRowKeys)
    {
        var rows = local.Where(row => row is not null).ToList();
        var stamped = new HashSet<string>(
            rows.Where(row => !string.IsNullOrWhiteSpace(row.FullRunId))
                .Select(row => Key(row.TestUUID, row.Subject)),
            StringComparer.OrdinalIgnoreCase);

        return new HashSet<string>(
            rows.Where(row => IsStaleCopy(row, cloudRunRowKeys))
                .Select(row => Key(row.TestUUID, row.Subject))
                .Where(key => !stamped.Contains(key)),
            StringComparer.OrdinalIgnoreCase);
    }

    public static List<CompletedTestData> UploadRows(
        IEnumerable<CompletedTestData?> local,
        ISet<string> cloudRunRowKeys,
        Func<CompletedTestData, bool> isUploadRow) =>
        local
            .Where(row => row is not null
                && isUploadRow(row)
                && !IsStaleCopy(row, cloudRunRowKeys))
            .ToList()!;
}
