/*
 * Plays UAV test audio through the engine's SoundEffect and MediaPlayer APIs. Sound effects are
 * looked up by name and target callouts by RequestedTarget; background music is a Song. Initialize
 * must run before any play call, and play calls return silently when the player is not initialized
 * or the key is not in its dictionary. Loudness is the product of a master, an effects or callout,
 * and an optional per-call factor, each clamped to the range 0 to 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services
{
    public class UAVSoundPlayer : IDisposable
    {
        private Dictionary<string, SoundEffect> soundEffects;
        private Dictionary<RequestedTarget, SoundEffect> targetCallouts;
        private Song backgroundMusic;
        /// <summary>
        /// The shared settings instance is read on every callout, so turning callouts off takes
        /// effect on the next call.
        /// </summary>
        private UAVSettings settings;
        private bool isInitialized = false;
        
        // Audio volume controls
        private float masterVolume = 1.0f;
        /// <summary>
        /// With the defaults, a full-volume effect plays at 0.8 * 1.0 = 0.8.
        /// </summary>
        private float effectsVolume = 0.8f;
        private float calloutVolume = 1.0f;

        public UAVSoundPlayer()
        {
            soundEffects = new Dictionary<string, SoundEffect>();
            targetCallouts = new Dictionary<RequestedTarget, SoundEffect>();
            settings = UAVSettings.Instance;
        }

        /// <summary>
        /// Does nothing on repeat calls. If loading throws, the flag stays false, so every play
        /// method does nothing and Initialize can be called again.
        /// </summary>
        public void Initialize()
        {
            if (isInitialized)
                return;

            try
            {
                // Initialize sound effects (placeholder implementation)
                LoadSoundEffects();
                
                // Initialize target callouts (placeholder implementation)
                LoadTargetCallouts();
                
                // Load background music (placeholder implementation)
                LoadBackgroundMusic();
                
                isInitialized = true;
                Debug.WriteLine("UAVSoundPlayer: Successfully initialized with placeholder audio system");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVSoundPlayer: Error initializing audio system: {ex.Message}");
            }
        }

        private void LoadSoundEffects()
        {
            // Create placeholder sound effects
            CreatePlaceholderSounds();
        }

        private void LoadTargetCallouts()
        {
        }

        private void LoadBackgroundMusic()
        {
        }

        private void CreatePlaceholderSounds()
        {
            try
            {
                Debug.WriteLine("UAVSoundPlayer: Using placeholder audio system (no actual sound files loaded)");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVSoundPlayer: Error creating placeholder sounds: {ex.Message}");
            }
        }

        public void PlayTargetCallout(RequestedTarget target)
        {
            // Callouts need both a successful Initialize and the callout setting turned on.
            if (!isInitialized || !settings.IsDesiredAudioCalloutOn)
                return;

            try
            {
                if (targetCallouts.TryGetValue(target, out var sound))
                {
                    // Arguments are volume, pitch and pan, so the sound plays at normal pitch and
                    // centred.
                    sound.Play(calloutVolume * masterVolume, 0f, 0f);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVSoundPlayer: Error playing target callout: {ex.Message}");
            }
        }

        public void PlayCorrectSound()
        {
            PlaySoundEffect("Correct");
        }

        public void PlayIncorrectSound()
        {
            PlaySoundEffect("Incorrect");
        }

        public void PlayExplosionSound()
        {
            PlaySoundEffect("Explosion");
        }

        public void PlayHellfireLaunchSound()
        {
            PlaySoundEffect("Hellfire");
        }

        public void PlayButtonClickSound()
        {
            // With default volumes a click plays at 0.8 * 0.5 * 1.0 = 0.4.
            PlaySoundEffect("ButtonClick", 0.5f);
        }

        public void PlayCountdownBeep()
        {
            PlaySoundEffect("Countdown", 0.7f);
        }

        private void PlaySoundEffect(string effectName, float volumeMultiplier = 1.0f)
        {
            if (!isInitialized)
                return;

            try
            {
                if (soundEffects.TryGetValue(effectName, out var sound))
                {
                    // For example, a countdown beep after SetMasterVolume(0.5) plays at 0.8 * 0.7
                    // * 0.5 = 0.28.
                    sound.Play(effectsVolume * volumeMultiplier * masterVolume, 0f, 0f);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVSoundPlayer: Error playing sound effect '{effectName}': {ex.Message}");
            }
        }

        public void StartBackgroundMusic()
        {
            // Music only starts when a song has been loaded.
            if (!isInitialized || backgroundMusic == null)
                return;

            try
            {
                MediaPlayer.IsRepeating = true;
                // Music plays at 30% of the master level.
                MediaPlayer.Volume = 0.3f * masterVolume;
                MediaPlayer.Play(backgroundMusic);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVSoundPlayer: Error starting background music: {ex.Message}");
            }
        }

        /// <summary>
        /// MediaPlayer is static, so this stops whatever song is playing, even one not started by
        /// this player, and it works whether or not Initialize has run.
        /// </summary>
        public void StopBackgroundMusic()
        {
            try
            {
                MediaPlayer.Stop();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVSoundPlayer: Error stopping background music: {ex.Message}");
            }
        }

        /// <summary>
        /// Only MediaPlayer is paused; effects already playing finish on their own, and ResumeAll
        /// likewise only resumes MediaPlayer.
        /// </summary>
        public void PauseAll()
        {
            try
            {
                MediaPlayer.Pause();
                // Note: SoundEffectInstance doesn't have a global stop method
                // Sound effects will naturally stop when they complete
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVSoundPlayer: Error pausing audio: {ex.Message}");
            }
        }

        public void ResumeAll()
        {
            try
            {
                MediaPlayer.Resume();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"UAVSoundPlayer: Error resuming audio: {ex.Message}");
            }
        }

        public void SetMasterVolume(float volume)
        {
            // Out-of-range input is clamped, so 1.5 becomes 1; the new level applies at once to
            // music and to effects played after this call.
            masterVolume = Math.Clamp(volume, 0f, 1f);
            MediaPlayer.Volume = 0.3f * masterVolume; // Keep background music quieter
        }

        public void SetEffectsVolume(float volume)
        {
            effectsVolume = Math.Clamp(volume, 0f, 1f);
        }

        public void SetCalloutVolume(float volume)
        {
            calloutVolume = Math.Clamp(volume, 0f, 1f);
        }

        /// <summary>
        /// Stops music, disposes and removes every loaded sound, and resets the flag, so later play
        /// calls do nothing until Initialize runs again.
        /// </summary>
        public void Dispose()
        {
            StopBackgroundMusic();
            
            foreach (var sound in soundEffects.Values)
            {
                sound?.Dispose();
            }
            soundEffects.Clear();
            
            foreach (var callout in targetCallouts.Values)
            {
                callout?.Dispose();
            }
            targetCallouts.Clear();
            
            isInitialized = false;
            Debug.WriteLine("UAVSoundPlayer: Disposed successfully");
        }
    }
}
