/*
 * Keeps an encrypted JSON manifest of image files on disk and uses it to decide which source image
 * URLs still need downloading. A single lazily created instance loads the manifest once, and it
 * holds its semaphore whenever it writes the manifest or saves it. The static BuildDownloadPlan
 * holds the decision rules: manifest hit, then a local probe that hashes the file's bytes, then a
 * fresh download. Callers record downloads through AddOrUpdateImageAsync and prune entries that
 * are no longer referenced with CleanupObsoleteImagesAsync. Lookups search a cloud-sync root
 * before a root under the app's base directory, and files under the base directory are never
 * deleted.
 */
using System.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Linq;

namespace AFOQTTBASPrep.Services;

public sealed class ImageManifestService
{
    /// <summary>
    /// Lazy's default mode is thread-safe, so concurrent first calls to Instance still construct
    /// one object.
    /// </summary>
    private static readonly Lazy<ImageManifestService> Singleton = new(() => new ImageManifestService());
    public static ImageManifestService Instance => Singleton.Value;

    private ImageManifestService() { }

    private const string ManifestFileName = "image_manifest.json";
    /// <summary>
    /// Guards every read-modify-save of the manifest and the one-time load. It is non-reentrant, so
    /// methods that already hold it must call SaveManifestCoreAsync directly and must not call back
    /// into a public method.
    /// </summary>
    private readonly SemaphoreSlim manifestLock = new(1, 1);
    /// <summary>
    /// Starts empty and is replaced by the loaded manifest inside EnsureLoadedAsync, so every
    /// public method must await that first.
    /// </summary>
    private ImageManifest manifest = new();
    private bool isLoaded = false;

    // Persists download metadata for local logical paths and exposes deterministic
    // per-source download planning for verified local copies.
    internal sealed class ImageDownloadPlan
    {
        /// <summary>
        /// Each counter counts distinct URLs, and every URL lands in exactly one of the six
        /// counters. Only the redownload and new-download paths also add to UrlsToDownload.
        /// </summary>
        public int SkippedManifest { get; set; }
        public int SkippedLocal { get; set; }
        public int RedownloadMissingFile { get; set; }
        public int RedownloadHashMismatch { get; set; }
        public int NewDownloads { get; set; }
        public int Unparsable { get; set; }
        public List<string> UrlsToDownload { get; } = new();

        /// <summary>
        /// LOCAL/BUNDLED images whose on-disk bytes hashed to the expected content hash embedded
        /// in the filename. These are considered confirmed; the caller should register them in
        /// the manifest so subsequent cold launches skip both hashing and re-downloading them.
        /// </summary>
        public List<VerifiedLocalImage> VerifiedLocal { get; } = new();
    }

    /// <summary>
    /// A local copy whose computed hash matched the one carried by its URL, with the decrypted byte
    /// count used as the size.
    /// </summary>
    internal sealed record VerifiedLocalImage(string Url, string FilePath, string Hash, long SizeBytes);

    /// <summary>Result of probing a local/bundled image file: its path plus computed content hash and size.</summary>
    internal sealed record LocalImageProbe(string FilePath, string? Hash, long SizeBytes);

    /// <summary>
    /// Classifies each distinct source URL as skip / redownload / new download using the
    /// manifest, the expected content hash embedded in the URL, and the local file's computed
    /// hash. Pure and deterministic — all I/O decisions come in as delegates so the logic can
    /// be unit tested without touching the file system.
    /// </summary>
    internal static ImageDownloadPlan BuildDownloadPlan(
        IReadOnlyList<string> sourceUrls,
        IReadOnlyCollection<ImageManifestEntry> manifestEntries,
        Func<string, bool> manifestFileExists,
        Func<string, LocalImageProbe?> probeLocalImage,
        CancellationToken cancellationToken = default)
    {
        // Manifest entries are indexed two ways: by file base name, which tolerates URL changes
        // for the same image, and by source URL as a fallback.
        var plan = new ImageDownloadPlan();
        var entriesByBaseName = new Dictionary<string, ImageManifestEntry>(StringComparer.OrdinalIgnoreCase);
        var entriesBySourceUrl = new Dictionary<string, ImageManifestEntry>(StringComparer.OrdinalIgnoreCase);

        // On a duplicate base name or URL, TryAdd keeps the first entry seen. A null entry
        // collection is treated as empty.
        foreach (var entry in manifestEntries ?? Array.Empty<ImageManifestEntry>())
        {
            // FilePath stands in when FileName is blank. For example, FilePath
            // "…/Charts/fig_ab12.png" gives base name "fig_ab12".
            var baseName = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(entry.FileName)
                ? entry.FilePath
                : entry.FileName);
            if (!string.IsNullOrWhiteSpace(baseName))
                entriesByBaseName.TryAdd(baseName, entry);
            if (!string.IsNullOrWhiteSpace(entry.SourceUrl))
                entriesBySourceUrl.TryAdd(entry.SourceUrl, entry);
        }

        foreach (var sourceUrl in sourceUrls ?? Array.Empty<string>())
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A URL the resolver cannot turn into a storage file name counts as unparsable and is
            // neither downloaded nor skipped.
            var logicalPath = AcademicImageNameResolver.GetPrimaryStorageFileName(sourceUrl);
            if (string.IsNullOrWhiteSpace(logicalPath))
            {
                plan.Unparsable++;
                continue;
            }

            var expectedHash = AcademicImageNameResolver.TryExtractExpectedContentHash(sourceUrl);

            ImageManifestEntry? existing = null;
            // TryGetValue writes null into existing on every miss, so after a loop with no match
            // existing is null and the URL lookup below runs.
            foreach (var lookupBase in AcademicImageNameResolver.GetLookupBaseNames(logicalPath))
            {
                if (entriesByBaseName.TryGetValue(lookupBase, out existing))
                    break;
            }

            existing ??= entriesBySourceUrl.GetValueOrDefault(sourceUrl);

            if (existing is not null)
            {
                // A manifest hit whose file is gone from both encrypted and plaintext storage is
                // downloaded again.
                if (!manifestFileExists(existing.FilePath))
                {
                    plan.RedownloadMissingFile++;
                    plan.UrlsToDownload.Add(sourceUrl);
                    continue;
                }

                // The stored hash is compared only when both sides have one. An entry with no
                // recorded hash, or a URL with no embedded hash, is skipped without checking.
                if (expectedHash is not null
                    && !string.IsNullOrWhiteSpace(existing.Hash)
                    && !string.Equals(existing.Hash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    plan.RedownloadHashMismatch++;
                    plan.UrlsToDownload.Add(sourceUrl);
                    continue;
                }

                plan.SkippedManifest++;
                continue;
            }

            // Reached only with no manifest entry. The probe searches the local roots and hashes
            // the bytes it finds, which is the costly step that manifest registration lets later
            // runs avoid.
            var localProbe = probeLocalImage(logicalPath);
            if (localProbe is null)
            {
                plan.NewDownloads++;
                plan.UrlsToDownload.Add(sourceUrl);
                continue;
            }

            // A probe that found a file but could not read it, or read zero bytes, has a null hash
            // and falls through to the trust-as-is skip below.
            if (expectedHash is not null && !string.IsNullOrWhiteSpace(localProbe.Hash))
            {
                // The filename carries a content hash. Accept the local copy only if its bytes
                // actually hash to that value; otherwise it is a stale mismatched file.
                if (string.Equals(localProbe.Hash, expectedHash, StringComparison.OrdinalIgnoreCase))
                {
                    plan.SkippedLocal++;
                    plan.VerifiedLocal.Add(new VerifiedLocalImage(sourceUrl, localProbe.FilePath, localProbe.Hash, localProbe.SizeBytes));
                }
                else
                {
                    plan.RedownloadHashMismatch++;
                    plan.UrlsToDownload.Add(sourceUrl);
                }
                continue;
            }

            // Legacy / non-hashed URL with a usable local file: trust it (no expected hash to verify).
            plan.SkippedLocal++;
        }

        return plan;
    }

    /// <summary>
    /// Decides, per source URL, whether its logical image already exists locally (either in the
    /// manifest or in storage) or still needs to be downloaded. Local files verified against their
    /// expected content hash are registered in the manifest so cold starts don't re-verify work.
    /// </summary>
    public async Task<HashSet<string>> GetImagesToDownloadAsync(
        IEnumerable<string> sourceUrls,
        CancellationToken cancellationToken = default)
    {
        // Loading happens before the URL list is built, so a cancelled load throws before any work
        // is done.
        await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);

        // Blank URLs are dropped and case-insensitive duplicates collapse, so "A.png" and "a.png"
        // are planned once.
        var distinctUrls = sourceUrls
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        try
        {
            // The plan works on a copied list, so later changes to the dictionary cannot disturb
            // its enumeration.
            var entriesSnapshot = manifest.Images.Values.ToList();
            // Runs on the thread pool because the probe delegate decrypts and hashes files
            // synchronously.
            var plan = await Task.Run(() => BuildDownloadPlan(
                distinctUrls,
                entriesSnapshot,
                path => SecureContentManager.EncryptedFileExists(path) || File.Exists(path),
                fileName => ProbeLocalImageWithHash(fileName, cancellationToken),
                cancellationToken), cancellationToken).ConfigureAwait(false);

            // Registration swallows every error except cancellation, so a failed manifest write
            // never reaches the download-everything fallback below.
            if (plan.VerifiedLocal.Count > 0)
                await RegisterVerifiedLocalImagesAsync(plan.VerifiedLocal, cancellationToken).ConfigureAwait(false);

            return plan.UrlsToDownload.ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than answered with the full URL list.
            throw;
        }
        catch (Exception)
        {
            // Last-resort fallback: download everything. It is safer to re-request an image than
            // to silently skip one the user may legitimately be missing.
            return distinctUrls.ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
    }

    public async Task AddOrUpdateImageAsync(
        string logicalPath,
        string sourceUrl,
        string version,
        string? contentHash = null,
        CancellationToken cancellationToken = default)
    {
        // Blank inputs return before the manifest loads, so nothing is recorded.
        if (string.IsNullOrWhiteSpace(logicalPath) || string.IsNullOrWhiteSpace(sourceUrl))
            return;

        await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);

        await manifestLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Returns with no save when logicalPath ends in a separator and so has no file name.
            var fileName = Path.GetFileName(logicalPath);
            if (string.IsNullOrWhiteSpace(fileName))
                return;

            // The id is keyed on the URL, so a second download of the same URL overwrites its
            // entry instead of adding one.
            var imageId = CreateImageId(sourceUrl, fileName);
            manifest.Images[imageId] = new ImageManifestEntry
            {
                ImageId = imageId,
                FileName = fileName,
                FilePath = logicalPath,
                SourceUrl = sourceUrl,
                Version = string.IsNullOrWhiteSpace(version) ? "downloaded" : version,
                LastUpdatedUtc = DateTime.UtcNow,
                FileSizeBytes = GetStoredFileSize(logicalPath),
                Hash = contentHash,
                Source = "downloaded"
            };

            await SaveManifestCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            manifestLock.Release();
        }
    }

    private async Task RegisterVerifiedLocalImagesAsync(IReadOnlyList<VerifiedLocalImage> verifiedImages, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation while waiting for the lock propagates. Any other failure, including a
            // failed save, is ignored and the images are probed again on the next run.
            await manifestLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                foreach (var verified in verifiedImages)
                {
                    var fileName = Path.GetFileName(verified.FilePath);
                    if (string.IsNullOrWhiteSpace(fileName))
                        continue;

                    var imageId = CreateImageId(verified.Url, fileName);
                    manifest.Images[imageId] = new ImageManifestEntry
                    {
                        ImageId = imageId,
                        FileName = fileName,
                        FilePath = verified.FilePath,
                        SourceUrl = verified.Url,
                        Version = "verified",
                        LastUpdatedUtc = DateTime.UtcNow,
                        FileSizeBytes = verified.SizeBytes,
                        Hash = verified.Hash,
                        Source = IsUnderBaseDirectory(verified.FilePath) ? "bundled" : "adopted"
                    };
                }

                // One save covers the whole batch instead of one write per image.
                await SaveManifestCoreAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                manifestLock.Release();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
        }
    }

    private static LocalImageProbe? ProbeLocalImageWithHash(string fileName, CancellationToken cancellationToken)
    {
        // No file at any lookup location returns null, which the planner counts as a new download.
        var localPath = FindLocalImagePath(fileName);
        if (localPath is null)
            return null;

        try
        {
            byte[]? bytes;

            // The encrypted form takes precedence, so the hash is computed over decrypted content
            // rather than over ciphertext.
            if (SecureContentManager.EncryptedFileExists(localPath))
                bytes = SecureContentManager.DecryptBytesAsync(localPath, cancellationToken).GetAwaiter().GetResult();
            else if (File.Exists(localPath))
                bytes = File.ReadAllBytes(localPath);
            else
                bytes = null;

            // A found but empty or unreadable file keeps its path with a null hash and size 0.
            if (bytes is null || bytes.Length <= 0)
                return new LocalImageProbe(localPath, null, 0L);

            return new LocalImageProbe(localPath, AcademicImageNameResolver.ComputeSha256Lower(bytes), bytes.LongLength);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return new LocalImageProbe(localPath, null, 0L);
        }
    }

    private static string? FindLocalImagePath(string fileName)
    {
        // Each lookup name is tried in the cloud root and then the bundled root before the next
        // name. An earlier name found only in the bundled root therefore wins over a later name
        // present in the cloud root.
        foreach (var lookupName in AcademicImageNameResolver.GetLookupFileNames(fileName))
        {
            var cloudRoot = CloudSyncPaths.GetBaseAcademicAssetsPath();
            var cloudMatch = FindFileNamePathInRoot(cloudRoot, lookupName);
            if (cloudMatch is not null)
                return cloudMatch;

            var bundledRoot = Path.Combine(AppContext.BaseDirectory, "Assets", "Base Academic Assets");
            var bundledMatch = FindFileNamePathInRoot(bundledRoot, lookupName);
            if (bundledMatch is not null)
                return bundledMatch;
        }

        return null;
    }

    private static string? FindFileNamePathInRoot(string rootPath, string fileName)
    {
        if (string.IsNullOrWhiteSpace(rootPath) || string.IsNullOrWhiteSpace(fileName))
            return null;

        // Probes the known category folders directly first, which avoids a recursive directory
        // scan in the common case.
        foreach (var folderName in AcademicImageNameResolver.AcademicImageCategoryFolders)
        {
            var folderPath = Path.Combine(rootPath, folderName.Replace('/', Path.DirectorySeparatorChar), fileName);
            if (SecureContentManager.EncryptedFileExists(folderPath) || File.Exists(folderPath))
                return folderPath;
        }

        if (!Directory.Exists(rootPath))
            return null;

        try
        {
            // A recursive scan runs as the fallback and returns the first match in enumeration
            // order. Errors such as denied access count as not found.
            return Directory.EnumerateFiles(rootPath, fileName, SearchOption.AllDirectories).FirstOrDefault();
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static bool IsUnderBaseDirectory(string? filePath)
        => IsUnderRoot(filePath, AppContext.BaseDirectory);

    /// <summary>
    /// Compares the full paths case-insensitively against the root with a trailing separator, so
    /// root "/app" becomes "/app/" and "/application/x" does not match.
    /// </summary>
    internal static bool IsUnderRoot(string? filePath, string? root)
    {
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(root))
            return false;

        try
        {
            var fullPath = Path.GetFullPath(filePath);
            var fullRoot = Path.GetFullPath(root);
            if (!fullRoot.EndsWith(Path.DirectorySeparatorChar))
                fullRoot += Path.DirectorySeparatorChar;

            return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // A path that cannot be normalized counts as inside the root, so cleanup leaves its
            // file in place.
            return true;
        }
    }

    internal static List<ImageManifestEntry> SelectObsoleteEntries(
        IReadOnlyCollection<ImageManifestEntry> entries,
        IEnumerable<string> referencedUrls)
    {
        // Expands each referenced URL into all of its lookup base names, so an entry stays
        // referenced if it matches any name variant.
        var referencedBaseNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var url in referencedUrls ?? Array.Empty<string>())
        {
            var fileName = AcademicImageNameResolver.GetPrimaryStorageFileName(url);
            if (string.IsNullOrWhiteSpace(fileName))
                continue;

            foreach (var baseName in AcademicImageNameResolver.GetLookupBaseNames(fileName))
                referencedBaseNames.Add(baseName);
        }

        // When no referenced name can be derived, for example from an empty list, nothing is
        // obsolete. This keeps a missing reference list from wiping the manifest.
        if (referencedBaseNames.Count == 0)
            return new List<ImageManifestEntry>();

        return (entries ?? Array.Empty<ImageManifestEntry>())
            .Where(entry =>
            {
                var baseName = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(entry.FileName)
                    ? entry.FilePath
                    : entry.FileName);
                // Entries with no derivable base name are never selected.
                return !string.IsNullOrWhiteSpace(baseName) && !referencedBaseNames.Contains(baseName);
            })
            .ToList();
    }

    public async Task CleanupObsoleteImagesAsync(
        IEnumerable<string> activeSourceUrls,
        CancellationToken cancellationToken = default)
    {
        await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);

        await manifestLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Runs under the lock so that selecting, deleting and removing see one consistent
            // manifest.
            var obsolete = SelectObsoleteEntries(manifest.Images.Values.ToList(), activeSourceUrls);

            foreach (var entry in obsolete)
            {
                // Never delete anything that ships with the app.
                var isBundled = string.Equals(entry.Source, "bundled", StringComparison.OrdinalIgnoreCase)
                    || IsUnderBaseDirectory(entry.FilePath);
                if (!isBundled)
                    SecureContentManager.DeleteEncryptedAndPlaintext(entry.FilePath);

                // The entry is dropped even when its bundled file is kept, so the image goes
                // through the local probe again if it is later referenced.
                manifest.Images.Remove(entry.ImageId);
            }

            // The manifest is written only when at least one entry was removed.
            if (obsolete.Count > 0)
                await SaveManifestCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            manifestLock.Release();
        }
    }
    /// <summary>
    /// Checks only that the content is present and non-empty, with no hash comparison. An encrypted
    /// copy takes precedence, and it must decrypt to at least one byte.
    /// </summary>
    public async Task<bool> VerifyImageIntegrityAsync(string logicalPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(logicalPath))
            return false;

        try
        {
            if (SecureContentManager.EncryptedFileExists(logicalPath))
            {
                var bytes = await SecureContentManager.DecryptBytesAsync(logicalPath, cancellationToken).ConfigureAwait(false);
                return bytes is not null && bytes.Length > 0;
            }

            return File.Exists(logicalPath) && new FileInfo(logicalPath).Length > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true when ANY lookup candidate of the image name exists locally.
    /// </summary>
    internal static bool IsImageNameAvailableAcrossRoots(string imageName)
    {
        // Blank names return false without touching the file system.
        if (string.IsNullOrWhiteSpace(imageName))
            return false;

        foreach (var candidateName in AcademicImageNameResolver.GetLookupFileNames(imageName))
        {
            if (IsFileNameAvailableAcrossRoots(candidateName))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Uses the same two roots as FindLocalImagePath, cloud before bundled, but checks per
    /// candidate name and returns only a yes or no.
    /// </summary>
    private static bool IsFileNameAvailableAcrossRoots(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        return IsFileNameAvailableInRoot(CloudSyncPaths.GetBaseAcademicAssetsPath(), fileName)
            || IsFileNameAvailableInRoot(Path.Combine(AppContext.BaseDirectory, "Assets", "Base Academic Assets"), fileName);
    }

    /// <summary>
    /// Follows the same category-folder-then-recursive-scan order as FindFileNamePathInRoot,
    /// returning a bool instead of a path.
    /// </summary>
    private static bool IsFileNameAvailableInRoot(string rootPath, string fileName)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
            return false;

        foreach (var folderName in AcademicImageNameResolver.AcademicImageCategoryFolders)
        {
            var folderPath = Path.Combine(rootPath, folderName.Replace('/', Path.DirectorySeparatorChar), fileName);
            if (SecureContentManager.EncryptedFileExists(folderPath) || File.Exists(folderPath))
                return true;
        }

        if (!Directory.Exists(rootPath))
            return false;

        try
        {
            return Directory.EnumerateFiles(rootPath, fileName, SearchOption.AllDirectories).Any();
        }
        catch (Exception)
        {
            return false;
        }
    }

    private async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        // The unlocked check is a fast path once loaded. The second check under the lock stops two
        // concurrent first callers from loading twice.
        if (isLoaded)
            return;

        await manifestLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (isLoaded)
                return;

            var loadedManifest = await LoadManifestCoreAsync(cancellationToken).ConfigureAwait(false);
            manifest = loadedManifest;
            // Set only after the assignment, so a cancelled or failed load leaves isLoaded false
            // and the next call retries.
            isLoaded = true;
        }
        finally
        {
            manifestLock.Release();
        }
    }

    private static async Task<ImageManifest> LoadManifestCoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A missing, unreadable or undecryptable manifest yields an empty one, so every URL
            // goes through planning again instead of failing.
            var decodedManifest = await SecureContentManager.DecryptJsonWithMigrationAsync<ImageManifest>(GetManifestPath(), cancellationToken).ConfigureAwait(false);
            if (decodedManifest is null)
                return new ImageManifest();

            // A stored manifest with a null Images map is given an empty case-insensitive
            // dictionary so later indexing cannot throw.
            decodedManifest.Images ??= new Dictionary<string, ImageManifestEntry>(StringComparer.OrdinalIgnoreCase);
            return decodedManifest;
        }
        catch (Exception)
        {
            return new ImageManifest();
        }
    }

    /// <summary>
    /// Callers must hold manifestLock. The timestamp is updated before the whole in-memory manifest
    /// is encrypted to its path.
    /// </summary>
    private Task SaveManifestCoreAsync(CancellationToken cancellationToken)
    {
        manifest.LastUpdatedUtc = DateTime.UtcNow;
        var savedManifest = manifest;
        return SecureContentManager.EncryptJsonAsync(GetManifestPath(), savedManifest, cancellationToken);
    }

    private static string GetManifestPath()
    {
        var basePath = CloudSyncPaths.GetBaseAcademicAssetsPath();
        return Path.Combine(basePath, ManifestFileName);
    }

    private static string CreateImageId(string sourceUrl, string fileName)
    {
        var seed = string.IsNullOrWhiteSpace(sourceUrl) ? fileName : sourceUrl;
        var normalized = seed.Trim().ToLowerInvariant();
        var bytes = Encoding.UTF8.GetBytes(normalized);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static long GetStoredFileSize(string logicalPath)
    {
        try
        {
            // The encrypted storage file's length wins when present. Otherwise the plaintext
            // length is used, with 0 for a missing file or any error.
            var encryptedPath = SecureContentManager.GetEncryptedStoragePath(logicalPath);
            if (File.Exists(encryptedPath))
                return new FileInfo(encryptedPath).Length;

            return File.Exists(logicalPath) ? new FileInfo(logicalPath).Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    internal sealed class ImageManifestEntry
    {
        /// <summary>
        /// Matches the dictionary key in ImageManifest.Images. Cleanup uses it to remove the entry.
        /// </summary>
        public string ImageId { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string FilePath { get; set; } = string.Empty;
        public string SourceUrl { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public DateTime LastUpdatedUtc { get; set; }
        public long FileSizeBytes { get; set; }
        public string? Hash { get; set; }
        /// <summary>
        /// Set to "downloaded", "bundled" or "adopted" by this class. Only "bundled", or a path
        /// under the base directory, protects a file from deletion.
        /// </summary>
        public string? Source { get; set; }
    }

    internal sealed class ImageManifest
    {
        public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Case-insensitive keys only when created here. For a deserialized manifest the comparer
        /// depends on the serializer.
        /// </summary>
        public Dictionary<string, ImageManifestEntry> Images { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
