/*
 * Plays four short feedback sounds through Windows MediaPlayer, creating a new player on each
 * call. Each key maps to a file name looked up under Assets/Audio, first in the RC folder and then
 * in UAV. An encrypted copy is decrypted into memory and played from a stream; otherwise the plain
 * file is played by URI. Live players are kept in a set under one lock, so volume changes reach
 * them and StopAll can dispose them, and each player removes and disposes itself when playback
 * ends or fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace AFOQTTBASPrep.Services;

public sealed class AudioService
{
    private readonly object _syncRoot = new();

    /// <summary>
    /// Per-key sound file names. Files may be encrypted or plain and are looked up
    /// in the RC folder first, then the UAV folder.
    /// </summary>
    private readonly Dictionary<string, string> _fileNamesByKey = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Beep"] = "Beep.wav",
        ["Correct"] = "dingCorrectRapidFire.wav",
        ["Incorrect"] = "incorrect.wav",
        ["Toggle"] = "LSK Key Toggle Sound.wav",
    };

    /// <summary>
    /// Filled once by the constructor; keys whose file is found in neither folder are left out.
    /// </summary>
    private readonly Dictionary<string, string> _resolvedAudioPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Players that have started and not yet ended, failed or been stopped; guarded by _syncRoot.
    /// </summary>
    private readonly HashSet<MediaPlayer> _activePlayers = new();

    private static readonly Lazy<AudioService> _instance =
        new(() => new AudioService());

    public static AudioService Instance => _instance.Value;

    /// <summary>
    /// Applied to each new player at creation; SetVolume keeps it between 0 and 1.
    /// </summary>
    private double _volume = 1.0;

    private AudioService()
    {
        CacheResolvedPaths();
    }

    private void CacheResolvedPaths()
    {
        lock (_syncRoot)
        {
            _resolvedAudioPaths.Clear();

            foreach (var key in _fileNamesByKey)
            {
                var resolved = ResolveAudioPath(key.Value);
                if (resolved is not null)
                {
                    _resolvedAudioPaths[key.Key] = resolved;
                }
            }
        }
    }

    private static string? ResolveAudioPath(string fileName)
    {
        // RC is checked before UAV, and the first folder holding either the encrypted or the plain
        // file wins; null means neither folder has it.
        foreach (var moduleDir in new[] { "RC", "UAV" })
        {
            var path = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Assets", "Audio", moduleDir, fileName));
            if (SecureContentManager.EncryptedFileExists(path) || File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    private static async Task<(string? SourcePath, byte[]? Data)> ResolveAudioAsync(string fileName)
    {
        string? sourcePath = ResolveAudioPath(fileName);
        if (sourcePath is null)
        {
            return (null, null);
        }

        // An encrypted file at the path takes priority and its decrypted bytes are returned
        // without a path; otherwise only the path is returned.
        if (SecureContentManager.EncryptedFileExists(sourcePath))
        {
            var data = await SecureContentManager.DecryptBytesAsync(sourcePath);
            return (null, data);
        }

        return (sourcePath, null);
    }

    public void PlayBeep() => PlaySound("Beep");
    public void PlayCorrect() => PlaySound("Correct");
    public void PlayIncorrect() => PlaySound("Incorrect");
    public void PlayToggle() => PlaySound("Toggle");

    /// <summary>
    /// This is async void, so both try blocks swallow every failure instead of letting it escape;
    /// an unknown key returns silently.
    /// </summary>
    private async void PlaySound(string key)
    {
        try
        {
            string fileName;
            lock (_syncRoot)
            {
                if (!_fileNamesByKey.TryGetValue(key, out var resolvedKey))
                {
                    return;
                }

                fileName = resolvedKey;
            }

            string? sourcePath = null;
            byte[]? data = null;

            (sourcePath, data) = await ResolveAudioAsync(fileName);

            MediaPlayer? player = null;

            try
            {
                // Decrypted bytes win over a path; empty bytes fall through to the path, which is
                // null in that case, so nothing plays.
                if (data is { Length: > 0 })
                {
                    var stream = new InMemoryRandomAccessStream();
                    await stream.WriteAsync(data.AsBuffer());
                    // The write leaves the position at the end, so the stream is rewound before
                    // the player reads it.
                    stream.Seek(0);

                    player = new MediaPlayer
                    {
                        Source = MediaSource.CreateFromStream(stream, "audio/wav"),
                        AudioCategory = MediaPlayerAudioCategory.GameChat,
                        Volume = _volume,
                        IsLoopingEnabled = false,
                        AutoPlay = false
                    };
                }
                else if (!string.IsNullOrWhiteSpace(sourcePath))
                {
                    player = new MediaPlayer
                    {
                        Source = MediaSource.CreateFromUri(new Uri(sourcePath, UriKind.Absolute)),
                        AudioCategory = MediaPlayerAudioCategory.GameChat,
                        Volume = _volume,
                        IsLoopingEnabled = false,
                        AutoPlay = false
                    };
                }
                else
                {
                    return;
                }

                // Keeps these short clips off the system media transport controls.
                player.CommandManager.IsEnabled = false;
                // These handlers release the player once playback ends or fails, which keeps the
                // active set from growing.
                player.MediaEnded += OnPlaybackCompleted;
                player.MediaFailed += OnPlaybackFailed;

                lock (_syncRoot)
                {
                    // Added before Play so that a player which ends at once is already in the set
                    // when its handler removes it.
                    _activePlayers.Add(player);
                }

                player.Play();
            }
            catch (Exception)
            {
            }
        }
        catch (Exception)
        {
        }
    }

    public void SetVolume(double volume)
    {
        lock (_syncRoot)
        {
            // Out-of-range values are clamped, so 1.5 becomes 1.0 and -0.2 becomes 0.0, and every
            // live player is updated immediately.
            _volume = Math.Clamp(volume, 0.0, 1.0);

            foreach (var player in _activePlayers)
            {
                player.Volume = _volume;
            }
        }
    }

    public void StopAll()
    {
        List<MediaPlayer> playersSnapshot;

        lock (_syncRoot)
        {
            // The set is copied and emptied under the lock, and the players are disposed outside
            // it.
            playersSnapshot = _activePlayers.ToList();
            _activePlayers.Clear();
        }

        foreach (var player in playersSnapshot)
        {
            DisposePlayer(player);
        }
    }

    public void Dispose()
    {
        StopAll();
    }
    
    public void DiagnoseAudio()
    {
        lock (_syncRoot)
        {
            foreach (var key in _fileNamesByKey)
            {
                if (!_resolvedAudioPaths.TryGetValue(key.Key, out var path))
                {
                    path = ResolveAudioPath(key.Value);
                }

                _ = path is not null ? string.Empty : string.Empty;
            }
        }
    }

    private void OnPlaybackCompleted(MediaPlayer sender, object args)
    {
        ReleasePlayer(sender);
    }

    private void OnPlaybackFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
    {
        ReleasePlayer(sender);
    }

    private void ReleasePlayer(MediaPlayer player)
    {
        lock (_syncRoot)
        {
            _activePlayers.Remove(player);
        }

        DisposePlayer(player);
    }

    private void DisposePlayer(MediaPlayer player)
    {
        try
        {
            // Handlers are detached first so a disposed player cannot call back into
            // ReleasePlayer; any failure during teardown is ignored.
            player.MediaEnded -= OnPlaybackCompleted;
            player.MediaFailed -= OnPlaybackFailed;

            player.Pause();
            player.Source = null;
            player.Dispose();
        }
        catch
        {
        }
    }
}
