using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// Service for managing user documents via the shared Functions gateway.
/// </summary>
public sealed class UserDocumentService
{
    /// <summary>
    /// Packaged installs keep the id under this settings key; unpackaged installs fall back to the
    /// marker file below.
    /// </summary>
    private const string LocalSettingsKey = "afoqtInstallDeviceId";
    private const string UnpackagedFolderName = "AFOQTPrep";
    private const string UnpackagedFileName = "install_device_id";
    
    /// <summary>
    /// Gets the singleton instance of UserDocumentService.
    /// </summary>
    public static UserDocumentService Instance => Singleton.Value;
    
    private readonly object _lock = new();
    private string? _cachedDeviceId;
    
    private UserDocumentService()
    {
    }
    
    /// <summary>
    /// Gets or creates the install device ID.
    /// Reads from cache, then LocalSettings (packaged), then the unpackaged marker file, else generates a new ID.
    /// </summary>
    /// <returns>The install device ID.</returns>
    public string GetOrCreateInstallDeviceId()
    {
        lock (_lock)
        {
            // The first id found or made is cached for the life of the process, so later calls
            // never touch settings or disk again.
            if (!string.IsNullOrWhiteSpace(_cachedDeviceId))
                return _cachedDeviceId;

            // LocalSettings throws when the app runs unpackaged; the empty catch lets lookup fall
            // through to the marker file.
            try
            {
                var settings = ApplicationData.Current.LocalSettings.Values;
                if (settings != null && settings.TryGetValue(LocalSettingsKey, out var fromSettings))
                {
                    // A stored value that is not a non-blank string is ignored.
                    if (fromSettings is string stored && !string.IsNullOrWhiteSpace(stored))
                    {
                        _cachedDeviceId = stored;
                        return stored;
                    }
                }
            }
            catch
            {
            }

            var markerPath = GetUnpackagedFilePath();
            try
            {
                if (File.Exists(markerPath))
                {
                    // Trim drops a trailing newline or spaces left in the file by hand edits, so
                    // the id matches what was written.
                    var stored = File.ReadAllText(markerPath).Trim();
                    if (!string.IsNullOrWhiteSpace(stored))
                    {
                        _cachedDeviceId = stored;
                        // Copies the file id into LocalSettings so a packaged run reads the same
                        // id from settings next time.
                        TryPersistToLocalSettings(stored);
                        return stored;
                    }
                }
            }
            catch (Exception)
            {
            }

            // A file or settings failure on every earlier step ends here with a fresh id each
            // process, since nothing may have been persisted. "N" gives 32 hex digits with no
            // dashes, after the "win-" prefix.
            var newId = $"win-{Guid.NewGuid():N}";
            _cachedDeviceId = newId;
            TryPersistToLocalSettings(newId);

            // Write failures are swallowed; the id is still returned and cached, but another
            // process start may generate a different one.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
                File.WriteAllText(markerPath, newId);
            }
            catch (Exception)
            {
            }

            return newId;
        }
    }
    
    /// <summary>
    /// Initializes user root state after sign-in via the Windows Functions gateway.
    /// </summary>
    public async Task InitializeUserAsync()
    {
        var auth = AuthService.Instance;
        // Anonymous or uid-less sessions get no remote root document.
        if (auth.IsAnonymous || string.IsNullOrWhiteSpace(auth.CurrentUid))
            return;

        var payload = new Dictionary<string, object?>
        {
            ["operation"] = "root_merge",
            ["rootData"] = new Dictionary<string, object?>
            {
                ["platform"] = "Windows",
                ["source"] = "AFOQTPrep-Windows-App",
                ["lastSignInDeviceId"] = GetOrCreateInstallDeviceId()
            }
        };

        try
        {
            var response = await WindowsFunctionsGatewayService.Instance
                .PostAsync("windowsUpsertUserDocument", payload, true)
                .ConfigureAwait(false);
            // The response outcome is discarded; a failed upsert is not retried or reported.
            _ = response.IsSuccess;
        }
        catch (Exception)
        {
            // Swallow: shell must not block on remote user root.
        }
    }
    
    /// <summary>
    /// Persists the device ID to local settings (packaged apps only).
    /// </summary>
    /// <param name="id">The device ID to persist.</param>
    private static void TryPersistToLocalSettings(string id)
    {
        try
        {
            ApplicationData.Current.LocalSettings.Values[LocalSettingsKey] = id;
        }
        catch
        {
            // Unpackaged: ApplicationData.Current throws — marker file is used instead.
        }
    }
    
    /// <summary>
    /// Gets the file path for unpackaged app device ID storage.
    /// </summary>
    /// <returns>The file path.</returns>
    private static string GetUnpackagedFilePath()
    {
        // Roaming application data folder, so the marker lives at
        // AppData\Roaming\AFOQTPrep\install_device_id.
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(folder, UnpackagedFolderName, UnpackagedFileName);
    }

    private static readonly Lazy<UserDocumentService> Singleton = new(() => new UserDocumentService());
}
