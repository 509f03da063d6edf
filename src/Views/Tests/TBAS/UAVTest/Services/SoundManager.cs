/*
 * Plays short WAV effects through Windows MediaPlayer, creating a new player for each playback.
 * The lazily created singleton maps logical sound names to absolute paths when it is constructed.
 * PlaySound looks a name up and starts an un-awaited task that builds a player from decrypted
 * bytes or the plain file, tracks it in a shared set and starts it. Players leave the set and are
 * disposed when playback ends or fails, or all at once through StopAllSounds. syncRoot guards that
 * set because playback events, volume changes and pause or resume calls all touch it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using AFOQTTBASPrep.Services;
using System.Runtime.InteropServices;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;

/// <summary>
/// Manages sound effects and audio playback for the UAV test
/// </summary>
public class SoundManager
{
    private static SoundManager? _instance;
    private readonly object syncRoot = new();
    /// <summary>
    /// Case-insensitive, so "beep" and "Beep" reach the same entry. A name is present once its path
    /// resolves, whether or not the file exists.
    /// </summary>
    private readonly Dictionary<string, string> logicalPathsBySoundName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Players that have been started and have not yet ended, failed or been stopped.
    /// </summary>
    private readonly HashSet<Windows.Media.Playback.MediaPlayer> activePlayers = new();
    private bool isSoundEnabled = true;
    /// <summary>
    /// Starting volume for new players, kept within 0.0–1.0 by SetVolume.
    /// </summary>
    private double playbackVolume = 0.7;
    private bool isInitialized;

    public static SoundManager Instance => _instance ??= new SoundManager();

    /// <summary>
    /// Gets or sets whether sound effects are enabled
    /// </summary>
    public bool IsSoundEnabled
    {
        get => isSoundEnabled;
        set
        {
            isSoundEnabled = value;
            // Disabling stops and disposes every playing sound. Re-enabling restarts nothing; it
            // only lets later PlaySound calls through.
            if (!value) StopAllSounds();
        }
    }

    private SoundManager()
    {
        // Private constructor for singleton
        LoadSounds();
        // Set only after every sound name has been mapped; PlaySound returns early while it is
        // false.
        isInitialized = true;
    }

    /// <summary>
    /// Load all sound effects from assets
    /// </summary>
    private void LoadSounds()
    {
        // Each call only records a path. File existence is checked at play time, so a missing file
        // means that sound silently does not play.
        LoadSound("Beep", "ms-appx:///Assets/Audio/RC/Beep.wav");
        LoadSound("MissileLaunch", "ms-appx:///Assets/Audio/UAV/MissileLaunch.wav");
        LoadSound("MissileImpact", "ms-appx:///Assets/Audio/UAV/MissileImpact.wav");
        LoadSound("Incorrect", "ms-appx:///Assets/Audio/UAV/incorrect.wav");
        LoadSound("LSKToggle", "ms-appx:///Assets/Audio/RC/LSK Key Toggle Sound.wav");
        LoadSound("RapidFireCorrect", "ms-appx:///Assets/Audio/UAV/dingCorrectRapidFire.wav");
        LoadSound("TargetNBuilding", "ms-appx:///Assets/Audio/UAV/uav_tgt_n_bldg_voice.wav");
        LoadSound("TargetEBuilding", "ms-appx:///Assets/Audio/UAV/uav_tgt_e_bldg_voice.wav");
        LoadSound("TargetSBuilding", "ms-appx:///Assets/Audio/UAV/uav_tgt_s_bldg_voice.wav");
        LoadSound("TargetWBuilding", "ms-appx:///Assets/Audio/UAV/uav_tgt_w_bldg_voice.wav");
        LoadSound("TGTChange", "ms-appx:///Assets/Audio/RC/TGTChange.wav");
        LoadSound("DesiredTGTChange", "ms-appx:///Assets/Audio/RC/DesiredTGTChangeSound.wav");
        LoadSound("CockpitBackgroundNoise", "ms-appx:///Assets/Audio/RC/CockpitBackgroundNoise.wav");
        LoadSound("EnemyMissileIncoming", "ms-appx:///Assets/Audio/RC/EnemyMissileIncoming.wav");
        LoadSound("UserAircraftHitSound", "ms-appx:///Assets/Audio/RC/UserAircraftHitSound.wav");
        LoadSound("AircraftExplosion", "ms-appx:///Assets/Audio/RC/SoundsEffectsExplodeCan.wav");
        LoadSound("RadarTrackingSound", "ms-appx:///Assets/Audio/RC/RadarTrackingSound(Repeat).wav");
    }

    private void LoadSound(string soundName, string assetPath)
    {
        string logicalPath = ResolveAssetPath(assetPath);
        if (string.IsNullOrWhiteSpace(logicalPath))
        {
            return;
        }
        logicalPathsBySoundName[soundName] = logicalPath;
    }

    private static string ResolveAssetPath(string assetPath)
    {
        try
        {
            if (assetPath.StartsWith("ms-appx:///", StringComparison.OrdinalIgnoreCase))
            {
                const string prefix = "ms-appx:///";
                string relativePath = assetPath[prefix.Length..].Replace('/', Path.DirectorySeparatorChar);
                return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, relativePath));
            }

            // Other absolute URIs are kept only when they are file URIs. Anything else yields an
            // empty string, which LoadSound treats as unmapped.
            if (Uri.TryCreate(assetPath, UriKind.Absolute, out var uri))
            {
                return uri.IsFile ? uri.LocalPath : string.Empty;
            }

            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, assetPath));
        }
        catch
        {
            // A malformed path makes GetFullPath throw; returning an empty string keeps one bad
            // entry from aborting construction.
            return string.Empty;
        }
    }

    /// <summary>
    /// Play a sound effect by name
    /// </summary>
    public void PlaySound(string soundName)
    {
        if (!isSoundEnabled || !isInitialized) return;
        if (!logicalPathsBySoundName.TryGetValue(soundName, out var mappedPath)) return;
        // The returned task is discarded, so PlaySound returns at once, and repeated calls for the
        // same name overlap instead of replacing one another.
        _ = PlayFromLogicalPathAsync(soundName, mappedPath);
    }

    /// <summary>
    /// Play beep sound
    /// </summary>
    public void PlayBeep()
    {
        PlaySound("Beep");
    }

    /// <summary>
    /// Play LSK toggle sound
    /// </summary>
    public void PlayLSKToggle()
    {
        PlaySound("LSKToggle");
    }

    /// <summary>
    /// Play missile launch sound
    /// </summary>
    public void PlayMissileLaunch()
    {
        PlaySound("MissileLaunch");
    }

    /// <summary>
    /// Play missile impact sound
    /// </summary>
    public void PlayMissileImpact()
    {
        PlaySound("MissileImpact");
    }

    /// <summary>
    /// Play incorrect answer sound
    /// </summary>
    public void PlayIncorrect()
    {
        PlaySound("Incorrect");
    }

    /// <summary>
    /// Play rapid fire correct sound
    /// </summary>
    public void PlayRapidFireCorrect()
    {
        PlaySound("RapidFireCorrect");
    }

    /// <summary>
    /// Play target callout sound for given direction (N, E, S, W)
    /// </summary>
    public void PlayTargetCallout(string direction)
    {
        // Matching ignores case and accepts full names or initials, so "north" and "n" both play
        // TargetNBuilding. Any other string plays nothing.
        switch (direction.ToUpperInvariant())
        {
            case "NORTH":
            case "N":
                PlaySound("TargetNBuilding");
                break;
            case "EAST":
            case "E":
                PlaySound("TargetEBuilding");
                break;
            case "SOUTH":
            case "S":
                PlaySound("TargetSBuilding");
                break;
            case "WEST":
            case "W":
                PlaySound("TargetWBuilding");
                break;
        }
    }

    /// <summary>
    /// Play target callout for RequestedTarget enum
    /// </summary>
    public void PlayTargetCallout(RequestedTarget target)
    {
        // Enum values other than these four play nothing.
        switch (target)
        {
            case RequestedTarget.N:
                PlayTargetCallout("N");
                break;
            case RequestedTarget.E:
                PlayTargetCallout("E");
                break;
            case RequestedTarget.S:
                PlayTargetCallout("S");
                break;
            case RequestedTarget.W:
                PlayTargetCallout("W");
                break;
        }
    }

    /// <summary>
    /// Play button click sound (alias for LSK toggle)
    /// </summary>
    public void PlayButtonClick()
    {
        PlayLSKToggle();
    }

    /// <summary>
    /// Play correct answer sound (alias for rapid fire correct)
    /// </summary>
    public void PlayCorrect()
    {
        PlayRapidFireCorrect();
    }

    /// <summary>
    /// Play cockpit background noise sound
    /// </summary>
    public void PlayCockpitBackgroundNoise()
    {
        PlaySound("CockpitBackgroundNoise");
    }

    /// <summary>
    /// Play enemy missile incoming warning sound
    /// </summary>
    public void PlayEnemyMissileIncoming()
    {
        PlaySound("EnemyMissileIncoming");
    }

    /// <summary>
    /// Play user aircraft hit sound
    /// </summary>
    public void PlayUserAircraftHit()
    {
        PlaySound("UserAircraftHitSound");
    }

    /// <summary>
    /// Play aircraft explosion sound
    /// </summary>
    public void PlayAircraftExplosion()
    {
        PlaySound("AircraftExplosion");
    }

    /// <summary>
    /// Play radar tracking sound (repeating)
    /// </summary>
    public void PlayRadarTrackingSound()
    {
        PlaySound("RadarTrackingSound");
    }

    /// <summary>
    /// Play aircraft explosion sound with specific volume control
    /// </summary>
    public void PlayAircraftExplosion(double volumeOverride)
    {
        if (!isSoundEnabled || !isInitialized) return;
        if (!logicalPathsBySoundName.TryGetValue("AircraftExplosion", out var mappedPath)) return;
        // The override is clamped to 0.0–1.0 (1.5 becomes 1.0, -0.2 becomes 0.0) and applies only
        // to this player. playbackVolume is unchanged, though a later SetVolume also overwrites
        // this player's volume.
        _ = PlayFromLogicalPathAsync("AircraftExplosion", mappedPath, Math.Max(0.0, Math.Min(1.0, volumeOverride)));
    }

    /// <summary>
    /// Stop background music (no background music is played)
    /// </summary>
    public void StopBackgroundMusic()
    {
    }

    /// <summary>
    /// Pause all sound effects
    /// </summary>
    public void PauseAll()
    {
        lock (syncRoot)
        {
            foreach (var player in activePlayers)
            {
                // Each call is wrapped separately, so a player that throws does not stop the rest
                // from pausing.
                try { player.Pause(); } catch { }
            }
        }
    }

    /// <summary>
    /// Resume all paused sounds
    /// </summary>
    public void ResumeAll()
    {
        lock (syncRoot)
        {
            foreach (var player in activePlayers)
            {
                // Play is called on every tracked player, whether or not PauseAll paused it.
                try { player.Play(); } catch { }
            }
        }
    }

    /// <summary>
    /// Set master volume for all sounds
    /// </summary>
    public void SetMasterVolume(float volume)
    {
        // Master, effects and callout volume all set the same single level; there is no
        // per-category volume.
        SetVolume(volume);
    }

    /// <summary>
    /// Set effects volume for all sound effects
    /// </summary>
    public void SetEffectsVolume(float volume)
    {
        SetVolume(volume);
    }

    /// <summary>
    /// Set callout volume for voice callouts
    /// </summary>
    public void SetCalloutVolume(float volume)
    {
        SetVolume(volume);
    }

    /// <summary>
    /// Set volume level (0.0 to 1.0)
    /// </summary>
    public void SetVolume(double volume)
    {
        // The value is clamped (1.3 becomes 1.0), applied to players already sounding, and stored
        // for new ones.
        playbackVolume = Math.Max(0.0, Math.Min(1.0, volume));
        lock (syncRoot)
        {
            foreach (var player in activePlayers)
            {
                player.Volume = playbackVolume;
            }
        }
    }

    /// <summary>
    /// Stop all currently playing sounds
    /// </summary>
    public void StopAllSounds()
    {
        List<Windows.Media.Playback.MediaPlayer> toDispose;
        lock (syncRoot)
        {
            // A snapshot is taken under the lock and the players are disposed outside it, so
            // DisposePlayer never runs while syncRoot is held.
            toDispose = activePlayers.ToList();
            activePlayers.Clear();
        }
        foreach (var player in toDispose)
        {
            DisposePlayer(player);
        }
    }

    /// <summary>
    /// Clears the name map and resets isInitialized, after which every play method on this instance
    /// returns early. Instance still returns this same object.
    /// </summary>
    public void Dispose()
    {
        StopBackgroundMusic();
        StopAllSounds();
        logicalPathsBySoundName.Clear();
        isInitialized = false;
    }

    private async Task PlayFromLogicalPathAsync(string soundName, string logicalPath, double? volumeOverride = null)
    {
        Windows.Media.Playback.MediaPlayer? player = null;
        // Captured before the awaits, so a SetVolume call made while the bytes are being decrypted
        // does not reach this player, which is not yet in activePlayers.
        double appliedVolume = volumeOverride ?? playbackVolume;

        try
        {
            // An encrypted copy takes priority. Its bytes are copied into an in-memory stream,
            // rewound with Seek(0) so the media source reads from the start, and labelled as WAV.
            if (SecureContentManager.EncryptedFileExists(logicalPath))
            {
                var bytes = await SecureContentManager.DecryptBytesAsync(logicalPath);
                if (bytes != null && bytes.Length > 0)
                {
                    var stream = new InMemoryRandomAccessStream();
                    await stream.WriteAsync(bytes.AsBuffer());
                    stream.Seek(0);
                    player = new Windows.Media.Playback.MediaPlayer
                    {
                        Source = MediaSource.CreateFromStream(stream, "audio/wav"),
                        AudioCategory = Windows.Media.Playback.MediaPlayerAudioCategory.GameEffects,
                        IsLoopingEnabled = false,
                        AutoPlay = false,
                        Volume = appliedVolume
                    };
                }
            }

            // Falls back to the plain file when no encrypted copy exists or its decrypted data was
            // empty.
            if (player == null && File.Exists(logicalPath))
            {
                player = new Windows.Media.Playback.MediaPlayer
                {
                    Source = MediaSource.CreateFromUri(new Uri(logicalPath, UriKind.Absolute)),
                    AudioCategory = Windows.Media.Playback.MediaPlayerAudioCategory.GameEffects,
                    IsLoopingEnabled = false,
                    AutoPlay = false,
                    Volume = appliedVolume
                };
            }

            // Neither source was usable, so the sound is skipped without error.
            if (player == null)
            {
                return;
            }

            // Turning off the CommandManager keeps these short effects from being attached to the
            // system media transport controls.
            player.CommandManager.IsEnabled = false;
            // Handlers are attached and the player is tracked before Play, with AutoPlay off, so
            // an ended or failed event finds the player in activePlayers and releases it.
            player.MediaEnded += OnPlaybackCompleted;
            player.MediaFailed += OnPlaybackFailed;

            lock (syncRoot)
            {
                activePlayers.Add(player);
            }

            player.Play();
            player = null;
        }
        catch (Exception)
        {
            // Swallow audio playback failures so gameplay is never interrupted.
        }
    }

    private void OnPlaybackCompleted(Windows.Media.Playback.MediaPlayer sender, object args)
    {
        // Both the ended and failed paths untrack and dispose the player, so finished players do
        // not pile up in activePlayers.
        ReleasePlayer(sender);
    }

    private void OnPlaybackFailed(Windows.Media.Playback.MediaPlayer sender, Windows.Media.Playback.MediaPlayerFailedEventArgs args)
    {
        ReleasePlayer(sender);
    }

    private void ReleasePlayer(Windows.Media.Playback.MediaPlayer player)
    {
        lock (syncRoot)
        {
            // Removing a player that StopAllSounds already took out of the set has no effect.
            activePlayers.Remove(player);
        }
        DisposePlayer(player);
    }

    private void DisposePlayer(Windows.Media.Playback.MediaPlayer player)
    {
        try
        {
            // Handlers are detached first so a late ended or failed event does not call
            // ReleasePlayer on a player being torn down. The source is cleared before Dispose.
            player.MediaEnded -= OnPlaybackCompleted;
            player.MediaFailed -= OnPlaybackFailed;
            player.Pause();
            player.Source = null;
            player.Dispose();
        }
        catch
        {
            // Ignore shutdown races during app lifetime transitions.
        }
    }
}
