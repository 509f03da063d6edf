/*
 * Keeps the user's settings in one in-memory Data object, loaded from a JSON file under local app
 * data when the service is first created. Property setters change memory only; nothing reaches
 * disk until SaveAsync runs, except the three app-update setters, which each start a save and do
 * not wait for it. Saves are serialized by a semaphore and written to a temporary file that then
 * replaces the real one. A missing, unreadable or invalid file gives the defaults in Data.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Services;

/// <summary>
/// The user's local preferences (text sizes, content-update and app-update prompt state, simulator
/// menu choices), kept in one JSON file under the app's local data folder.
/// </summary>
public sealed class UserSettingsService
{
    public static UserSettingsService Instance => Singleton.Value;

    private static readonly Lazy<UserSettingsService> Singleton = new(() => new UserSettingsService());

    /// <summary>
    /// Indented output only changes the layout of the file; reading accepts it either way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Allows one save at a time, so overlapping fire-and-forget saves cannot write the same
    /// temporary file together.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private readonly string _path;
    /// <summary>
    /// The single live copy of all settings; every property reads and writes it directly.
    /// </summary>
    private Data _data;

    private UserSettingsService()
    {
        _path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AFOQTTBASPrep",
            "user_settings.json");
        // ReadFromDisk returns null on any read or parse failure and when the file holds JSON
        // null, so the service always starts with a usable Data.
        _data = ReadFromDisk() ?? new Data();
    }

    /// <summary>
    /// These setters do not save; callers must call SaveAsync to keep a change across restarts.
    /// </summary>
    public int LessonTextSize { get => _data.LessonTextSize; set => _data.LessonTextSize = value; }
    public int FlashcardTextSize { get => _data.FlashcardTextSize; set => _data.FlashcardTextSize = value; }

    public string? SkippedContentVersion { get => _data.SkippedContentVersion; set => _data.SkippedContentVersion = value; }
    public DateTimeOffset? LastContentUpdatePromptUtc { get => _data.LastContentUpdatePromptUtc; set => _data.LastContentUpdatePromptUtc = value; }

    public QuestionAnswerLayoutMode LayoutMode { get => _data.LayoutMode; set => _data.LayoutMode = value; }
    public double LayoutGuidelinePercent { get => _data.LayoutGuidelinePercent; set => _data.LayoutGuidelinePercent = value; }

    public int MTSDurationSeconds { get => _data.MTSDurationSeconds; set => _data.MTSDurationSeconds = value; }
    public bool MTSMemorizationEnabled { get => _data.MTSMemorizationEnabled; set => _data.MTSMemorizationEnabled = value; }
    public bool MTSCalculationEnabled { get => _data.MTSCalculationEnabled; set => _data.MTSCalculationEnabled = value; }
    public bool MTSGaugeEnabled { get => _data.MTSGaugeEnabled; set => _data.MTSGaugeEnabled = value; }
    public bool MTSRadioEnabled { get => _data.MTSRadioEnabled; set => _data.MTSRadioEnabled = value; }
    public string MTSSessionMode { get => _data.MTSSessionMode; set => _data.MTSSessionMode = value; }

    public int RCSDurationSeconds { get => _data.RCSDurationSeconds; set => _data.RCSDurationSeconds = value; }
    public string RCSTrainingMode { get => _data.RCSTrainingMode; set => _data.RCSTrainingMode = value; }
    public string RCSControllerType { get => _data.RCSControllerType; set => _data.RCSControllerType = value; }
    public string RCSSessionMode { get => _data.RCSSessionMode; set => _data.RCSSessionMode = value; }

    public int ICQuestionCount { get => _data.ICQuestionCount; set => _data.ICQuestionCount = value; }

    public bool UAVDatabaseMovedV1 { get => _data.UAVDatabaseMovedV1; set => _data.UAVDatabaseMovedV1 = value; }

    /// <summary>
    /// Older builds kept the RCS full mode as the training mode "Full". Moves it to the session mode
    /// and returns true when something changed.
    /// </summary>
    public bool ApplyRcsSessionModeBridge()
    {
        // Matches "Full" in any casing; afterwards the training mode is "ATT", so a second call
        // returns false. The change is in memory only until SaveAsync runs.
        if (!string.Equals(_data.RCSTrainingMode, "Full", StringComparison.OrdinalIgnoreCase))
            return false;
        _data.RCSSessionMode = "full";
        _data.RCSTrainingMode = "ATT";
        return true;
    }

    /// <summary>Reads the lesson text size straight from the file, ignoring what is in memory.</summary>
    public int TryReadLessonTextSizeFromDisk() => (ReadFromDisk() ?? _data).LessonTextSize;

    public DateTimeOffset? LoadAppUpdateLastCheckTime() => _data.AppUpdateLastCheckTime;
    /// <summary>
    /// The save is started but not awaited; a failure is swallowed inside SaveAsync, so the value
    /// stays in memory and is written by a later save.
    /// </summary>
    public void SaveAppUpdateLastCheckTime(DateTimeOffset? value) { _data.AppUpdateLastCheckTime = value; _ = SaveAsync(); }
    public string? LoadAppUpdateLastResultJson() => _data.AppUpdateLastResultJson;
    public void SaveAppUpdateLastResultJson(string? value) { _data.AppUpdateLastResultJson = value; _ = SaveAsync(); }
    public string? LoadAppUpdateLastShownVersion() => _data.AppUpdateLastShownVersion;
    public void SaveAppUpdateLastShownVersion(string? value) { _data.AppUpdateLastShownVersion = value; _ = SaveAsync(); }

    public async Task SaveAsync()
    {
        // The release in finally runs even when the write throws, so a failed save never blocks
        // later ones.
        await _saveGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Creates the AFOQTTBASPrep folder on first save; it does nothing if the folder
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing the whole text to a side file first means the old settings file is only
            // replaced after the new text is fully written.
            var temp = _path + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(_data, JsonOptions)).ConfigureAwait(false);
            // Overwrite lets the move replace the previous settings file.
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception)
        {
            // A failed write keeps the values in memory; the next save tries again.
        }
        finally
        {
            _saveGate.Release();
        }
    }

    private Data? ReadFromDisk()
    {
        try
        {
            // Properties absent from the file keep the initializer defaults in Data, so a file
            // from a build with fewer settings still loads.
            return File.Exists(_path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(_path)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The shape of the JSON file; property names are serialized as written here.
    /// </summary>
    private sealed class Data
    {
        /// <summary>
        /// Text sizes default to 100 and the layout guideline to 0.5.
        /// </summary>
        public int LessonTextSize { get; set; } = 100;
        public int FlashcardTextSize { get; set; } = 100;
        public string? SkippedContentVersion { get; set; }
        public DateTimeOffset? LastContentUpdatePromptUtc { get; set; }
        public QuestionAnswerLayoutMode LayoutMode { get; set; }
        public double LayoutGuidelinePercent { get; set; } = 0.5;
        public DateTimeOffset? AppUpdateLastCheckTime { get; set; }
        public string? AppUpdateLastResultJson { get; set; }
        public string? AppUpdateLastShownVersion { get; set; }
        /// <summary>
        /// Simulator defaults: 360 seconds (6 minutes) with all four parts on, RCS 300 seconds (5
        /// minutes), and 20 questions for ICQuestionCount.
        /// </summary>
        public int MTSDurationSeconds { get; set; } = 360;
        public bool MTSMemorizationEnabled { get; set; } = true;
        public bool MTSCalculationEnabled { get; set; } = true;
        public bool MTSGaugeEnabled { get; set; } = true;
        public bool MTSRadioEnabled { get; set; } = true;
        public string MTSSessionMode { get; set; } = "practice";
        public int RCSDurationSeconds { get; set; } = 300;
        public string RCSTrainingMode { get; set; } = "ATT";
        public string RCSControllerType { get; set; } = "Keyboard";
        public string RCSSessionMode { get; set; } = "practice";
        public int ICQuestionCount { get; set; } = 20;
        public bool UAVDatabaseMovedV1 { get; set; }
    }
}
