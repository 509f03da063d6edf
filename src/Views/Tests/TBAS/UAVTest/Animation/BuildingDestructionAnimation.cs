/*
 * Plays a building destruction as a single pass through a flipbook. Initialize stores the frames
 * and particle system and picks a clamped time per frame. Update steps the frame index and, once
 * after a fixed delay, spawns an explosion and rising dust. Draw shows the current frame with a
 * shake that weakens as frames advance. After the last frame the final image stays on screen
 * without shake, and nothing here sets IsComplete to true. Initialize must run before Update or
 * Draw, because it sets the frames array and the random generator.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Effects;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Animation
{
    /// <summary>
    /// Building destruction animation with cycling frames and particle effects
    /// </summary>
    public class BuildingDestructionAnimation : IAnimation
    {
        private Vector2 position;
        private Rectangle drawBounds;
        private Texture2D[] frames;
        private int currentFrame;
        private float frameTime;
        private float frameDuration;
        private ParticleSystem? particleSystem;
        private bool hasAddedFire;
        private bool hasAddedSmoke;
        
        /// <summary>
        /// Constant per-frame duration.
        /// Set to ~0.08s (12.5 fps) so the sequence reads as a slow detonation.
        /// Override via UAVSettings.BuildingDestructionFrameDurationSeconds (0.03–0.25).
        /// </summary>
        private const float DEFAULT_FRAME_TIME = 0.08f;
        /// <summary>
        /// Seconds after Initialize before the explosion and dust are spawned.
        /// </summary>
        private const float FIRE_DELAY = 0.4f;
        private const float TOTAL_DURATION = 9999f; // Don't auto-complete
        
        private float totalElapsed;
        private Random shakeRandom;
        
        public bool IsComplete { get; private set; }

        public void Initialize(Vector2 pos, Rectangle bounds, Texture2D[] destructionFrames, 
            float totalDuration, ParticleSystem? particles)
        {
            this.position = pos;
            this.drawBounds = bounds;
            this.frames = destructionFrames;
            this.particleSystem = particles;
            this.currentFrame = 0;
            this.frameTime = 0f;
            this.totalElapsed = 0f;
            
            // Flat, non-accelerating frame rate: the same dwell time per frame.
            UAVSettings settings = UAVSettings.Instance;
            float configured = settings != null ? (float)settings.BuildingDestructionFrameDurationSeconds : DEFAULT_FRAME_TIME;
            // The configured value is clamped to 0.03–0.25 s, so 0.5 becomes 0.25 and 0.01 becomes
            // 0.03. If UAVSettings.Instance is null, the 0.08 default is used. An empty frames
            // array gets 0.1 instead.
            this.frameDuration = frames.Length > 0
                ? Math.Max(0.03f, Math.Min(0.25f, configured))
                : 0.1f;
            
            this.IsComplete = false;
            this.hasAddedFire = false;
            this.hasAddedSmoke = false;
            this.shakeRandom = new Random();
        }

        public void Update(float deltaTime)
        {
            if (IsComplete) return;

            totalElapsed += deltaTime;
            frameTime += deltaTime;

            // Update frame - just cycle through all frames once
            if (frameTime >= frameDuration && currentFrame < frames.Length)
            {
                frameTime = 0f;
                currentFrame++;
            }

            // Add fire after delay
            if (!hasAddedFire && totalElapsed >= FIRE_DELAY)
            {
                hasAddedFire = true;
                particleSystem!.CreateExplosion(position, 0.8f);
                
                // Add rising smoke
                CreateRisingSmoke();
            }
        }

        private void CreateRisingSmoke()
        {
            if (hasAddedSmoke) return;
            
            hasAddedSmoke = true;
            particleSystem!.CreateBuildingDust(position, 100f);
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            if (frames.Length == 0) return;

            // Clamping the index keeps the last frame visible once currentFrame has reached
            // frames.Length.
            int idx = Math.Min(currentFrame, frames.Length - 1);
            if (frames[idx] == null) return;

            Texture2D frame = frames[idx];
            
            // Apply shake that fades as the frames advance
            Vector2 shake = Vector2.Zero;
            if (currentFrame < frames.Length)
            {
                // Intensity falls linearly from 3 at the first frame. With 10 frames it is 1.5 at
                // frame 5. Each offset is random within half the intensity on either side.
                float intensity = (1.0f - (float)currentFrame / frames.Length) * 3f;
                shake = new Vector2(
                    (float)(shakeRandom.NextDouble() - 0.5) * intensity,
                    (float)(shakeRandom.NextDouble() - 0.5) * intensity
                );
            }
            
            float stretch = 1.0f;
            
            // The shake offset is cut to whole pixels when it is moved into the integer rectangle.
            Rectangle adjustedBounds = new Rectangle(
                (int)(drawBounds.X + shake.X),
                (int)(drawBounds.Y + shake.Y),
                drawBounds.Width,
                drawBounds.Height
            );

            // Draw current frame
            spriteBatch.Draw(
                frame,
                adjustedBounds,
                null,
                Color.White * stretch,
                0f,
                Vector2.Zero,
                SpriteEffects.None,
                0.5f
            );
        }

        /// <summary>
        /// Restarts timing and clears the once-only particle flags. The frames, bounds, frame
        /// duration and particle system from Initialize are kept.
        /// </summary>
        public void Reset()
        {
            IsComplete = false;
            currentFrame = 0;
            frameTime = 0f;
            totalElapsed = 0f;
            hasAddedFire = false;
            hasAddedSmoke = false;
        }
    }
}
