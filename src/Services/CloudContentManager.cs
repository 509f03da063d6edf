/*
 * Checks for and installs content updates. CheckForUpdatesAsync compares the gateway's published
 * version with the version in the encrypted download manifest, and uses the bundled baseline when
 * nothing has been downloaded. DownloadLatestContentAsync runs under a one-slot semaphore and
 * builds a fixed step list: lessons, one ordering document per subject, one question file per
 * subject folder, then the profiles. It fetches each step with transient retries, encrypts it into
 * a fresh temp folder, writes the manifest last and then moves the folder's top-level entries over
 * the installed content. Every step reports to DownloadProgressTracker and to the optional
 * progress callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using static AFOQTTBASPrep.Services.WindowsFunctionsGatewayService;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Checks the published content version and installs a newer one: the lessons, the ordering
/// documents, the questions of each standard subject and the test profiles are fetched through the
/// gateway into a temp folder beside CloudSchemaData, stored encrypted, and swapped in only when
/// every part arrived. Progress goes through the shared DownloadProgressTracker.
/// </summary>
public sealed class CloudContentManager
{
    /// <summary>
    /// The channel name is sent to the gateway and stored both in the check result and in the
    /// manifest.
    /// </summary>
    private const string PublishedChannel = "published";
    private const string ProfilesFolderName = "testProfiles";
    private const string ProfilesFileName = "profiles.json";
    private const string ManifestFileName = "download_manifest.json";

    /// <summary>
    /// One ordering document per syllabus subject, named by the cloud subject key.
    /// </summary>
    private static readonly string[] OrderingDocumentNames =
    [
        "overview",
        "math",
        "reading",
        "science",
        "aviation",
        "puzzleSolving",
        "selfDescriptionInventory",
        "tbas"
    ];

    /// <summary>
    /// Shared by manifest writing and reading, so property names round-trip in camel case; reading
    /// also accepts other casings.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static CloudContentManager Instance => Singleton.Value;

    private readonly ICloudContentGateway gateway;
    /// <summary>
    /// One permit: a second download waits until the first releases it in finally, so two installs
    /// never write the content folder at once.
    /// </summary>
    private readonly SemaphoreSlim downloadLock = new(1, 1);

    private CloudContentManager()
        : this(WindowsFunctionsGatewayService.Instance)
    {
    }

    /// <summary>
    /// Lets another gateway be supplied; the singleton passes the Windows functions gateway.
    /// </summary>
    internal CloudContentManager(ICloudContentGateway gateway)
    {
        this.gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
    }

    /// <summary>
    /// The version of the installed download, or an empty string when only bundled content is in
    /// place (the prompt shows that as "Bundled").
    /// </summary>
    public async Task<string> GetCurrentLocalVersionAsync(CancellationToken cancellationToken = default)
    {
        var manifest = await ReadManifestAsync(cancellationToken).ConfigureAwait(false);
        // A missing or unreadable manifest yields null here, and so the empty string.
        return manifest?.Version ?? string.Empty;
    }

    /// <summary>
    /// Never throws except on cancellation: a failed check returns a result with no update and an
    /// ErrorMessage. In testing mode a staged testing database is offered first.
    /// </summary>
    public async Task<CloudUpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken)
    {
        // Declared outside the try so the error result can still report any version read before
        // the failure.
        var currentVersion = string.Empty;
        try
        {
            currentVersion = await GetCurrentLocalVersionAsync(cancellationToken).ConfigureAwait(false);

            // A non-null testing result replaces the published check entirely.
            if (CloudSyncSettings.EnableTestingMode)
            {
                var testing = await TestingDatabaseService.Instance.CheckForTestingDatabaseAsync(currentVersion, cancellationToken).ConfigureAwait(false);
                if (testing is not null)
                    return testing;
            }

            var response = await gateway.GetContentVersionAsync(PublishedChannel, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccess || response.Payload is null)
            {
                return new CloudUpdateCheckResult
                {
                    CurrentVersion = currentVersion,
                    ErrorMessage = response.ErrorMessage ?? "The content version could not be checked."
                };
            }

            var payload = response.Payload.Value;
            // A missing or non-string versionId becomes empty, which then fails the strict version
            // check below.
            var latestVersion = ReadString(payload, "versionId") ?? string.Empty;
            // When statistics is absent, the default element has Undefined kind, so ReadCount
            // returns 0 for every count.
            var statistics = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("statistics", out var statisticsElement)
                ? statisticsElement
                : default;

            // With nothing downloaded the bundled baseline is what the device holds.
            var installedVersion = string.IsNullOrWhiteSpace(currentVersion)
                ? DatabaseVersionConfig.BundledBaseVersion
                : currentVersion;
            // The published id must pass the strict format check before it is compared. With
            // nothing downloaded, the comparison is against the bundled baseline rather than
            // against an empty string.
            var isNewer = DatabaseVersionConfig.IsStrictVersionId(latestVersion)
                && DatabaseVersionConfig.IsNewer(latestVersion, installedVersion);

            // With ForceShowUpdatePrompt set, any non-empty latest version is reported as an
            // update even when it is not newer.
            return new CloudUpdateCheckResult
            {
                IsUpdateAvailable = isNewer || (CloudSyncSettings.ForceShowUpdatePrompt && !string.IsNullOrWhiteSpace(latestVersion)),
                CurrentVersion = currentVersion,
                LatestVersion = latestVersion,
                DisplayName = ReadString(payload, "displayName") ?? string.Empty,
                Channel = PublishedChannel,
                QuestionCount = ReadCount(statistics, "questionsCount"),
                LessonCount = ReadCount(statistics, "lessonsCount"),
                ImageCount = ReadCount(statistics, "imagesCount"),
                ProfileCount = ReadCount(statistics, "testProfilesCount")
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the only exception passed to the caller; every other exception
            // becomes ErrorMessage.
            throw;
        }
        catch (Exception ex)
        {
            return new CloudUpdateCheckResult
            {
                CurrentVersion = currentVersion,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Downloads and installs the version of <paramref name="updateInfo"/>. A failure is recorded
    /// on the tracker and returned; the installed content is left as it was. Cancellation throws.
    /// </summary>
    public async Task<CloudContentDownloadResult> DownloadLatestContentAsync(
        CloudUpdateCheckResult updateInfo,
        IProgress<CloudContentDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var version = updateInfo.LatestVersion;
        var tracker = DownloadProgressTracker.Instance;
        // A non-null Level switches every gateway fetch to its level-scoped variant.
        var levelVersion = updateInfo.Level is not null;

        // This wait is outside the try, so if it is cancelled no permit was taken and the finally
        // that releases one is never reached.
        await downloadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? tempPath = null;
        try
        {
            // The session starts before any validation, so even an early failure has a tracker
            // session to mark as failed.
            var steps = BuildSteps(version, levelVersion);
            tracker.StartSession(version, steps.Count);

            if (string.IsNullOrWhiteSpace(version))
                return Fail(tracker, version, "No content version was given to download.");

            // The needed space is estimated from the counts in the check result. Only
            // InsufficientSpace stops the download; any other outcome continues.
            var storage = StorageSpaceValidator.Instance.ValidateStorageForDownload(
                StorageSpaceValidator.Instance.EstimateDatabaseSize(updateInfo.QuestionCount, updateInfo.LessonCount, updateInfo.ImageCount));
            if (storage.Result == StorageValidationResult.InsufficientSpace)
                return Fail(tracker, version, storage.Message);

            // Each step is registered with one unit of work, so the tracker counts steps rather
            // than bytes.
            foreach (var step in steps)
                tracker.AddDownloadTask(step.TaskId, step.DisplayName, 1);
            tracker.UpdateSessionStatus(DownloadSessionStatus.Downloading);

            // A new random folder name for every attempt keeps a leftover temp folder from
            // colliding with this one.
            tempPath = CloudSyncPaths.GetCloudSchemaTempPath(Guid.NewGuid().ToString("N"));
            string? lessonsJson = null;
            var completed = 0;
            foreach (var step in steps)
            {
                // Checked before every step, so a cancel does not start another fetch.
                cancellationToken.ThrowIfCancellationRequested();
                var response = await FetchWithRetryAsync(step.Fetch, cancellationToken).ConfigureAwait(false);
                // The gateway turns a cancelled request into a timeout reply, so the token is
                // checked again before the reply is judged.
                cancellationToken.ThrowIfCancellationRequested();
                // One failed step aborts the whole download. The message gives the gateway error
                // code, or the HTTP status when there is no code.
                if (!response.IsSuccess || response.Payload is null)
                {
                    return Fail(
                        tracker,
                        version,
                        $"Could not download {step.DisplayName} ({response.ErrorCode ?? response.StatusCode.ToString()}): {response.ErrorMessage}");
                }

                var json = response.Payload.Value.GetRawText();
                // Only the lessons payload is rewritten: a downloadedAt timestamp is added, and
                // the rewritten text is kept for admission after the loop. A payload that is not a
                // JSON object throws and fails the download through the general catch.
                if (step.IsLessons)
                {
                    var lessonsNode = JsonNode.Parse(json) as JsonObject
                        ?? throw new JsonException("The lesson collection is not a JSON object.");
                    lessonsNode["downloadedAt"] = DateTimeOffset.UtcNow;
                    lessonsJson = json = lessonsNode.ToJsonString();
                }

                // Each part is written encrypted under its relative path inside the temp folder,
                // mirroring the installed layout.
                await SecureContentManager.EncryptJsonAsync(Path.Combine(tempPath, step.RelativePath), json, cancellationToken).ConfigureAwait(false);
                tracker.CompleteTask(step.TaskId);
                completed++;
                // Reports the fraction done after each step; with 20 steps, the third one reports
                // 3 / 20 = 0.15.
                progress?.Report(new CloudContentDownloadProgress
                {
                    Progress = (double)completed / steps.Count,
                    Message = $"Downloaded {step.DisplayName}",
                    CompletedItems = completed,
                    TotalItems = steps.Count
                });
            }

            tracker.UpdateSessionStatus(DownloadSessionStatus.Validating);
            // The lessons step always runs first, so lessonsJson is set whenever the loop
            // completes. The number of admitted lessons is recorded in the manifest.
            var admission = CloudLessonLoaderService.AdmitCollection(lessonsJson ?? "{}");
            var manifest = new DownloadManifest
            {
                Version = version,
                Channel = updateInfo.Channel,
                Level = updateInfo.Level,
                DownloadedAtUtc = DateTimeOffset.UtcNow,
                LessonCount = admission.Lessons.Count
            };
            // The manifest is written last, so it reaches the temp folder only after every part
            // has arrived.
            await SecureContentManager.EncryptJsonAsync(
                Path.Combine(tempPath, ManifestFileName),
                JsonSerializer.Serialize(manifest, ManifestJsonOptions),
                cancellationToken).ConfigureAwait(false);

            // This is the last cancellation point before the move into the installed folder
            // begins.
            cancellationToken.ThrowIfCancellationRequested();
            InstallDownloadedContent(tempPath, CloudSyncPaths.GetCloudSchemaDataPath());

            // The caches are cleared after the move, so later reads load the new content.
            CloudLessonLoaderService.Instance.ClearCache();
            TestQuestionReconstructionService.Instance.ClearCache();

            return new CloudContentDownloadResult
            {
                IsSuccess = true,
                Version = version
            };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return Fail(tracker, version, ex.Message);
        }
        finally
        {
            // The temp folder is removed on every outcome; after an install its parts have already
            // moved out, so only leftovers are deleted. The lock is released last.
            TryDeleteDirectory(tempPath);
            downloadLock.Release();
        }
    }

    /// <summary>
    /// Ends a level-scoped download the user skipped or cancelled: the pending image tail of a
    /// partial install is dropped, so nothing resumes from it.
    /// </summary>
    public Task EndContentLevelDownloadAsync(string reason)
    {
        // The store is cleared synchronously, so the returned task is already complete.
        new ContentLevelPartialImageStore(CloudSyncPaths.GetCloudSchemaDataPath()).Clear();
        return Task.CompletedTask;
    }

    private List<DownloadStep> BuildSteps(string version, bool levelVersion)
    {
        // The lessons step always comes first and is the only step marked IsLessons.
        var steps = new List<DownloadStep>
        {
            new("lessons", "lessons", Path.Combine("lessons", "allLessons.json"), true,
                ct => gateway.GetContentLessonsAsync(version, ct, levelVersion))
        };

        foreach (var documentName in OrderingDocumentNames)
        {
            // Task ids join a kind prefix and a name, which keeps every step id unique.
            steps.Add(new DownloadStep(
                "ordering:" + documentName,
                $"{documentName} lesson order",
                Path.Combine("ordering", documentName + ".json"),
                false,
                ct => gateway.GetContentOrderingAsync(version, documentName, ct, levelVersion)));
        }

        // Every subject is mapped to its folder. Subjects with no folder are skipped, and subjects
        // that share a folder give only one step.
        foreach (var subjectFolder in Enum.GetValues<TestSubject>()
                     .Select(QuestionLoaderService.GetSubjectFolder)
                     .Where(folder => !string.IsNullOrEmpty(folder))
                     .Distinct())
        {
            steps.Add(new DownloadStep(
                "questions:" + subjectFolder,
                $"{subjectFolder} questions",
                Path.Combine("testQuestions", subjectFolder, "questions.json"),
                false,
                ct => gateway.GetContentQuestionsAsync(version, subjectFolder, ct, levelVersion)));
        }

        steps.Add(new DownloadStep(
            "profiles",
            "test profiles",
            Path.Combine(ProfilesFolderName, ProfilesFileName),
            false,
            ct => gateway.GetContentProfilesAsync(version, ct, levelVersion)));
        return steps;
    }

    /// <summary>
    /// Network errors, timeouts and server errors are retried after the policy's delays; any other
    /// failure is returned at once.
    /// </summary>
    private static async Task<GatewayResponse> FetchWithRetryAsync(
        Func<CancellationToken, Task<GatewayResponse>> fetch,
        CancellationToken cancellationToken)
    {
        // The loop ends only by returning. With N retry delays there are at most N + 1 fetches, so
        // two delays give three attempts.
        for (var attempt = 0; ; attempt++)
        {
            var response = await fetch(cancellationToken).ConfigureAwait(false);
            // A failure is transient when its error code is network_error or timeout, or its
            // status is 500 or above; a 404, for example, returns at once.
            var isTransient = !response.IsSuccess
                && (response.ErrorCode is "network_error" or "timeout" || response.StatusCode >= 500);
            // When the token is cancelled, the latest reply is returned instead of waiting, and
            // the caller's token check then throws.
            if (!isTransient || attempt >= TransientNetworkPolicy.RetryDelays.Length || cancellationToken.IsCancellationRequested)
                return response;

            // Task.Delay with the token throws if cancellation comes during the wait.
            await Task.Delay(TransientNetworkPolicy.RetryDelays[attempt], cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each top-level part of the download replaces the installed part of the same name. Encrypted
    /// names hash the path below the content root, so they stay valid after the move.
    /// </summary>
    private static void InstallDownloadedContent(string sourceRoot, string targetRoot)
    {
        // An existing target directory is deleted first because Directory.Move fails when the
        // target exists; files use overwrite instead.
        foreach (var directory in Directory.GetDirectories(sourceRoot))
        {
            var target = Path.Combine(targetRoot, Path.GetFileName(directory));
            if (Directory.Exists(target))
                Directory.Delete(target, recursive: true);
            Directory.Move(directory, target);
        }

        foreach (var file in Directory.GetFiles(sourceRoot))
            File.Move(file, Path.Combine(targetRoot, Path.GetFileName(file)), overwrite: true);
    }

    private static async Task<DownloadManifest?> ReadManifestAsync(CancellationToken cancellationToken)
    {
        try
        {
            var json = await CloudLessonLoaderService.ReadDownloadedTextAsync(CloudSyncPaths.GetDownloadManifestPath(), cancellationToken).ConfigureAwait(false);
            // An absent manifest gives null text, and so a null result.
            return json is null ? null : JsonSerializer.Deserialize<DownloadManifest>(json, ManifestJsonOptions);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // An unreadable manifest counts as no download, so the latest version is offered.
            return null;
        }
    }

    /// <summary>
    /// Marks the tracker session failed and builds the matching result, so both always carry the
    /// same message.
    /// </summary>
    private static CloudContentDownloadResult Fail(DownloadProgressTracker tracker, string version, string message)
    {
        tracker.FailSession(message);
        return new CloudContentDownloadResult
        {
            IsSuccess = false,
            Version = version,
            ErrorMessage = message
        };
    }

    /// <summary>
    /// All errors are swallowed, so a cleanup failure never replaces the download's own result.
    /// </summary>
    private static void TryDeleteDirectory(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns null alike for a non-object payload, a missing property and a non-string value.
    /// </summary>
    private static string? ReadString(JsonElement payload, string propertyName)
    {
        return payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Numbers outside the Int32 range or with a fractional part count as 0, the same as missing
    /// ones.
    /// </summary>
    private static int ReadCount(JsonElement statistics, string propertyName)
    {
        return statistics.ValueKind == JsonValueKind.Object
            && statistics.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var count)
            ? count
            : 0;
    }

    /// <summary>
    /// Fetch takes the token, so every retry of a step shares the caller's cancellation.
    /// </summary>
    private sealed record DownloadStep(
        string TaskId,
        string DisplayName,
        string RelativePath,
        bool IsLessons,
        Func<CancellationToken, Task<GatewayResponse>> Fetch);

    /// <summary>
    /// What is installed: CloudSchemaData/download_manifest.json.
    /// </summary>
    private sealed class DownloadManifest
    {
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the published channel.
        /// </summary>
        public string Channel { get; set; } = PublishedChannel;
        /// <summary>
        /// Null for a full download and set for a level-scoped one.
        /// </summary>
        public int? Level { get; set; }
        public DateTimeOffset DownloadedAtUtc { get; set; }
        public int LessonCount { get; set; }
    }

    /// <summary>
    /// Lazy creation is thread-safe by default, so exactly one instance, using the Windows gateway,
    /// is built on the first read of Instance.
    /// </summary>
    private static readonly Lazy<CloudContentManager> Singleton = new(() => new CloudContentManager());
}
