/*
 * Plays the test's sounds. Countdown beeps and toggle clicks go through the shared AudioService.
 * Lock tones play a tracking sound file whose volume rises with the lock level. PlayLockTone
 * rate-limits tones with one timestamp shared by all levels. PlayRadarClick falls back to a beep
 * when the file is missing or player setup throws.
 */
using System;
using System.IO;
using AFOQTTBASPrep.Services;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace AFOQTTBASPrep.Views.Tests.TBAS.RCSTest.Services;

public sealed class RCSSoundPlayer
{
    private DateTime lastLockToneUtc = DateTime.MinValue;

    public void PlayCountdownBeep()
    {
        AudioService.Instance.PlayBeep();
    }

    public void PlayLskClick()
    {
        AudioService.Instance.PlayToggle();
    }

    public void PlayLockTone(RCSLockToneLevel level)
    {
        // Minimum gap before another tone may play: High 0.35 s, Medium 0.8 s, any other level 1.3
        // s.
        double cooldown = level == RCSLockToneLevel.Medium ? 0.8 :
                          level == RCSLockToneLevel.High ? 0.35 :
                          1.3;

        DateTime now = DateTime.UtcNow;
        // The gap is measured from the last tone of any level. Starting from MinValue lets the
        // first call always play. Example: a High tone 0.2 s after the last one is dropped.
        if ((now - lastLockToneUtc).TotalSeconds < cooldown)
        {
            return;
        }
        lastLockToneUtc = now;

        PlayRadarClick(level);
    }

    private static void PlayRadarClick(RCSLockToneLevel level)
    {
        string clickFile = Path.Combine(AppContext.BaseDirectory, "Assets", "Audio", "RC", "RadarTrackingSound(Repeat).wav");
        if (!File.Exists(clickFile))
        {
            AudioService.Instance.PlayBeep();
            return;
        }

        // Volume rises with the level: 0.4, then 0.65, then 0.9.
        double volume = level == RCSLockToneLevel.High ? 0.9 :
                        level == RCSLockToneLevel.Medium ? 0.65 :
                        0.4;

        try
        {
            // Each tone gets its own player, which starts as soon as it is created. The handlers
            // below dispose it when playback ends or fails.
            var player = new MediaPlayer
            {
                Source = MediaSource.CreateFromUri(new Uri(clickFile, UriKind.Absolute)),
                AudioCategory = MediaPlayerAudioCategory.GameChat,
                IsLoopingEnabled = false,
                AutoPlay = true,
                Volume = volume
            };

            // Unassign the source when playback finishes so the player can be released.
            player.CommandManager.IsEnabled = false;
            player.MediaEnded += (_, _) =>
            {
                player.Source = null;
                player.Dispose();
            };
            player.MediaFailed += (_, _) =>
            {
                player.Source = null;
                player.Dispose();
            };
        }
        catch
        {
            AudioService.Instance.PlayBeep();
        }
    }
}
