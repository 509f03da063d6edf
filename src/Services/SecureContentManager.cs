/*
 * Keeps content files encrypted with AES-GCM under hashed names beside the plain paths that
 * callers use. Callers always pass the plain path; GetEncryptedPath trims it to the part after a
 * known content root, hashes that with SHA-256 and puts <hash>.dat in the plain file's directory.
 * The same logical file therefore gets the same name under any of those roots and in temp download
 * folders. Writes serialize to JSON or take raw bytes, encrypt them with a fresh random nonce,
 * replace the .dat through a temp file and then delete the plain file. Reads decrypt the .dat, and
 * the migration variants fall back to a plain file, encrypting it once and returning its bytes.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Imaging;

namespace AFOQTTBASPrep.Services;

// Secure content management using AES-GCM for cloud-synced content files.
public static class SecureContentManager
{
    /// <summary>
    /// GCM's 12-byte nonce and 16-byte tag form a 28-byte header in front of each ciphertext, so a
    /// stored file is always 28 bytes longer than its plaintext.
    /// </summary>
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;
    private const string EncryptedFileExtension = ".dat";

    // Split-key encryption constants (placeholder key material)
    private static readonly byte[] KeyPartA = new byte[32];

    private static readonly byte[] KeyPartB = new byte[32];

    /// <summary>
    /// Static initializers run in text order, so both key parts must stay declared above this line.
    /// If they were moved below it, BuildKey would read null arrays and the type would fail to
    /// initialize.
    /// </summary>
    private static readonly byte[] Key = BuildKey();

    /// <summary>
    /// Shared by writes and reads: null properties are left out when writing, and property names
    /// match regardless of case when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    };

    // Encrypt and save a file with AES-GCM.
    public static Task EncryptAndSaveAsync<T>(
        string filePath,
        T payload,
        CancellationToken cancellationToken = default)
        => EncryptJsonAsync(filePath, payload, cancellationToken);

    // Decrypt and load a file with AES-GCM, or return null if not found or decryption fails.
    public static Task<T?> DecryptAndLoadAsync<T>(
        string filePath,
        CancellationToken cancellationToken = default)
        => DecryptJsonWithMigrationAsync<T>(filePath, cancellationToken);

    // Encrypt a JSON payload to a dedicated binary file and remove plaintext JSON if present.
    public static async Task EncryptJsonAsync<T>(
        string filePath,
        T payload,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path is required for encryption.", nameof(filePath));

        // A string payload is stored as its own text, not as a quoted JSON string.
        // DeserializeJsonPayload mirrors this by returning the raw text when T is string.
        var json = payload is string text
            ? text
            : JsonSerializer.Serialize(payload, JsonOptions);

        var plaintext = Encoding.UTF8.GetBytes(json);
        await EncryptBytesInternalAsync(filePath, plaintext, deletePlaintextFile: true, cancellationToken).ConfigureAwait(false);
    }

    // Decrypt a file to JSON and deserialize when encrypted payload exists.
    public static async Task<T?> DecryptJsonAsync<T>(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // Reads only the encrypted file, so a plain file at filePath is ignored and the result is
        // default.
        var plaintext = await DecryptBytesStrictAsync(filePath, cancellationToken).ConfigureAwait(false);
        return DeserializeJsonPayload<T>(plaintext);
    }

    // Decrypt a file to JSON with one-time plaintext migration fallback for legacy clients.
    public static async Task<T?> DecryptJsonWithMigrationAsync<T>(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        var plaintext = await DecryptBytesWithMigrationAsync(filePath, cancellationToken).ConfigureAwait(false);
        return DeserializeJsonPayload<T>(plaintext);
    }

    // Encrypt raw bytes (e.g., image payloads) and remove plaintext bytes if present.
    public static Task EncryptBytesAsync(
        string filePath,
        byte[] payload,
        CancellationToken cancellationToken = default)
        => EncryptBytesInternalAsync(filePath, payload, deletePlaintextFile: true, cancellationToken);

    // Decrypt an encrypted sidecar file. Returns null when no encrypted file exists.
    public static Task<byte[]?> DecryptBytesAsync(
        string filePath,
        CancellationToken cancellationToken = default)
        => DecryptBytesStrictAsync(filePath, cancellationToken);

    // Decrypt encrypted bytes; if missing and plaintext exists, migrate it once as encrypted.
    public static async Task<byte[]?> DecryptBytesWithMigrationAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return null;

        // A .dat that exists but fails to decrypt throws here and never reaches the plain-file
        // fallback below.
        var encrypted = await DecryptBytesStrictAsync(filePath, cancellationToken).ConfigureAwait(false);
        if (encrypted is not null)
            return encrypted;

        if (!File.Exists(filePath))
            return null;

        var plaintext = await File.ReadAllBytesAsync(filePath, cancellationToken).ConfigureAwait(false);
        try
        {
            // Stores the bytes under the hashed name and then deletes the plain file. Any failure,
            // including cancellation, is swallowed and leaves the plain file for a later call,
            // while this caller still gets the bytes just read.
            await EncryptBytesInternalAsync(filePath, plaintext, deletePlaintextFile: true, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Best effort migration.
        }

        return plaintext;
    }

    public static bool EncryptedFileExists(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return false;

        return File.Exists(GetEncryptedPath(filePath));
    }

    public static string GetEncryptedStoragePath(string filePath) => GetEncryptedPath(filePath);

    public static void DeleteEncryptedAndPlaintext(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        var encryptedPath = GetEncryptedPath(filePath);
        // The two deletes are tried separately, so failing to remove the .dat still lets the plain
        // file be removed.
        try
        {
            if (File.Exists(encryptedPath))
                File.Delete(encryptedPath);
        }
        catch
        {
        }

        try
        {
            if (File.Exists(filePath) && !string.Equals(filePath, encryptedPath, StringComparison.OrdinalIgnoreCase))
                File.Delete(filePath);
        }
        catch
        {
        }
    }

    private static T? DeserializeJsonPayload<T>(byte[]? plaintext)
    {
        // Null, empty or whitespace-only content gives default(T), for example null for a class or
        // 0 for int, rather than a JSON error.
        if (plaintext is null || plaintext.Length == 0)
            return default;

        var json = Encoding.UTF8.GetString(plaintext);
        if (string.IsNullOrWhiteSpace(json))
            return default;

        if (typeof(T) == typeof(string))
            return (T)(object)json;

        // Malformed JSON throws JsonException to the caller.
        return JsonSerializer.Deserialize<T>(json, JsonOptions);
    }

    private static async Task<byte[]?> DecryptBytesStrictAsync(
        string filePath,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return null;

        // Only the hashed sidecar is read. A missing one returns null, but a present one that is
        // too short or fails the tag check throws.
        var encryptedPath = GetEncryptedPath(filePath);
        if (!File.Exists(encryptedPath))
            return null;

        var encrypted = await File.ReadAllBytesAsync(encryptedPath, cancellationToken).ConfigureAwait(false);
        return DecryptPayload(encrypted);
    }

    private static async Task EncryptBytesInternalAsync(
        string filePath,
        byte[] payload,
        bool deletePlaintextFile,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("File path is required for encryption.", nameof(filePath));

        // A null array is encrypted as empty, which gives a 28-byte file that decrypts to zero
        // bytes.
        var encrypted = EncryptPayload(payload ?? Array.Empty<byte>());
        var encryptedPath = GetEncryptedPath(filePath);

        var directory = Path.GetDirectoryName(encryptedPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // The new ciphertext goes to <hash>.dat.tmp first, so the previous .dat stays intact until
        // the whole file is on disk. File.Move below cannot overwrite an existing file, which is
        // why the old .dat is deleted before the move.
        var tempPath = encryptedPath + ".tmp";
        await File.WriteAllBytesAsync(tempPath, encrypted, cancellationToken).ConfigureAwait(false);

        if (File.Exists(encryptedPath))
            File.Delete(encryptedPath);

        File.Move(tempPath, encryptedPath);

        // The plain file is removed only after the encrypted one is in place, and the path check
        // keeps the file just written from being deleted.
        if (deletePlaintextFile
            && File.Exists(filePath)
            && !string.Equals(filePath, encryptedPath, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(filePath);
        }
    }

    /// <summary>
    /// XORs the two parts byte by byte into a 32-byte AES-256 key. The loop length comes from
    /// KeyPartA, so KeyPartB must be at least as long.
    /// </summary>
    private static byte[] BuildKey()
    {
        var derived = new byte[KeyPartA.Length];
        for (var i = 0; i < derived.Length; i++)
        {
            derived[i] = (byte)(KeyPartA[i] ^ KeyPartB[i]);
        }

        return derived;
    }

    /// <summary>
    /// Example: C:\Data\CloudSchemaData\Lessons\a.json has the logical path Lessons/a.json, so the
    /// result is C:\Data\CloudSchemaData\Lessons\&lt;64 hex digits&gt;.dat. The directory comes
    /// from the original path, not from the logical one.
    /// </summary>
    private static string GetEncryptedPath(string filePath)
    {
        var logicalPath = NormalizeLogicalPath(filePath);
        var hashedName = ComputeSha256Hex(logicalPath);
        var directory = Path.GetDirectoryName(filePath) ?? string.Empty;
        return Path.Combine(directory, hashedName + EncryptedFileExtension);
    }

    private static string NormalizeLogicalPath(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return string.Empty;

        var normalized = filePath.Replace('\\', '/');
        const string TbasRoot = "/CloudSchemaData/";
        // Roots are tried in this order, and the first one found wins even when a later root
        // appears earlier in the path. For example, /UAV/CloudTestData/x.png yields x.png because
        // CloudTestData is checked before UAV.
        var rootIndex = normalized.IndexOf(TbasRoot, StringComparison.OrdinalIgnoreCase);
        if (rootIndex >= 0)
            return normalized[(rootIndex + TbasRoot.Length)..];

        const string CloudTempRoot = "/CloudSchemaData_temp_";
        var tempRootIndex = normalized.IndexOf(CloudTempRoot, StringComparison.OrdinalIgnoreCase);
        if (tempRootIndex >= 0)
        {
            // A temp folder has an extra name after the prefix.
            // /CloudSchemaData_temp_123/Lessons/a.json becomes 123/Lessons/a.json and then
            // Lessons/a.json, the same logical path as the final copy. With no slash, or nothing
            // after it, the search moves on to the next roots.
            var tempRelative = normalized[(tempRootIndex + CloudTempRoot.Length)..];
            var slash = tempRelative.IndexOf('/');
            if (slash >= 0 && slash + 1 < tempRelative.Length)
                return tempRelative[(slash + 1)..];
        }

        const string CloudLessonRoot = "/CloudLessonData/";
        var lessonRootIndex = normalized.IndexOf(CloudLessonRoot, StringComparison.OrdinalIgnoreCase);
        if (lessonRootIndex >= 0)
            return normalized[(lessonRootIndex + CloudLessonRoot.Length)..];

        const string CloudTestRoot = "/CloudTestData/";
        var testRootIndex = normalized.IndexOf(CloudTestRoot, StringComparison.OrdinalIgnoreCase);
        if (testRootIndex >= 0)
            return normalized[(testRootIndex + CloudTestRoot.Length)..];

        const string PbmPracticeRoot = "/Base Academic Assets/";
        var pbmPracticeRootIndex = normalized.IndexOf(PbmPracticeRoot, StringComparison.OrdinalIgnoreCase);
        if (pbmPracticeRootIndex >= 0)
            return normalized[(pbmPracticeRootIndex + PbmPracticeRoot.Length)..];

        const string PbmAssetsRoot = "/PBM Assets/";
        var pbmAssetsRootIndex = normalized.IndexOf(PbmAssetsRoot, StringComparison.OrdinalIgnoreCase);
        if (pbmAssetsRootIndex >= 0)
            return normalized[(pbmAssetsRootIndex + PbmAssetsRoot.Length)..];

        const string CloudDataRoot = "/SpecialTestImages/";
        var cloudRootIndex = normalized.IndexOf(CloudDataRoot, StringComparison.OrdinalIgnoreCase);
        if (cloudRootIndex >= 0)
            return normalized[(cloudRootIndex + CloudDataRoot.Length)..];

        const string UavRoot = "/UAV/";
        var uavRootIndex = normalized.IndexOf(UavRoot, StringComparison.OrdinalIgnoreCase);
        if (uavRootIndex >= 0)
            return normalized[(uavRootIndex + UavRoot.Length)..];

        const string MtsRoot = "/MTS/";
        var mtsRootIndex = normalized.IndexOf(MtsRoot, StringComparison.OrdinalIgnoreCase);
        if (mtsRootIndex >= 0)
            return normalized[(mtsRootIndex + MtsRoot.Length)..];

        const string AudioRoot = "/Audio/";
        var audioRootIndex = normalized.IndexOf(AudioRoot, StringComparison.OrdinalIgnoreCase);
        if (audioRootIndex >= 0)
            return normalized[(audioRootIndex + AudioRoot.Length)..];

        const string TbasTempRoot = "/TBAS/";
        var tbasTempRootIndex = normalized.IndexOf(TbasTempRoot, StringComparison.OrdinalIgnoreCase);
        if (tbasTempRootIndex >= 0)
            return normalized[(tbasTempRootIndex + TbasTempRoot.Length)..];

        // When no root matches, the whole normalized path, drive included, is hashed, so the name
        // then depends on where the file sits.
        return normalized;
    }

    private static string ComputeSha256Hex(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return string.Empty;

        // Lowercasing before hashing makes Lessons/A.json and lessons/a.json map to one encrypted
        // file.
        var normalized = input.Replace('\\', '/').ToLowerInvariant();
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(normalized);
        var hashBytes = sha256.ComputeHash(bytes);
        var builder = new StringBuilder(hashBytes.Length * 2);
        foreach (var b in hashBytes)
        {
            builder.Append(b.ToString("x2"));
        }

        return builder.ToString();
    }

    private static byte[] EncryptPayload(byte[] plaintext)
    {
        var nonce = new byte[NonceSizeBytes];
        // A new random nonce for each write means the same content encrypts to different files,
        // and GCM requires that a nonce never repeat under one key.
        RandomNumberGenerator.Fill(nonce);

        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSizeBytes];

        using var aesGcm = new AesGcm(Key);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // The layout is nonce, then tag, then ciphertext, so a 100-byte plaintext gives 12 + 16 +
        // 100 = 128 bytes.
        var output = new byte[nonce.Length + tag.Length + ciphertext.Length];
        Buffer.BlockCopy(nonce, 0, output, 0, nonce.Length);
        Buffer.BlockCopy(tag, 0, output, nonce.Length, tag.Length);
        Buffer.BlockCopy(ciphertext, 0, output, nonce.Length + tag.Length, ciphertext.Length);
        return output;
    }

    private static byte[] DecryptPayload(byte[] encrypted)
    {
        // Fewer than 28 bytes cannot hold the header; exactly 28 bytes decrypts to an empty array.
        if (encrypted is null || encrypted.Length < NonceSizeBytes + TagSizeBytes)
            throw new CryptographicException("Encrypted payload is too small.");

        var nonce = new byte[NonceSizeBytes];
        var tag = new byte[TagSizeBytes];
        var ciphertext = new byte[encrypted.Length - NonceSizeBytes - TagSizeBytes];

        Buffer.BlockCopy(encrypted, 0, nonce, 0, nonce.Length);
        Buffer.BlockCopy(encrypted, nonce.Length, tag, 0, tag.Length);
        Buffer.BlockCopy(encrypted, nonce.Length + tag.Length, ciphertext, 0, ciphertext.Length);

        var plaintext = new byte[ciphertext.Length];
        using var aesGcm = new AesGcm(Key);
        // Decrypt checks the tag first, so a changed file or a different key throws
        // CryptographicException, and no method in this class catches it.
        aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
        return plaintext;
    }
}
