using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Effects;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Animation
{
    /// <summary>
    /// Hellfire missile animation from launch point to target
    /// </summary>
    public class HellfireAnimation : IAnimation
    {
        private Vector2 position;
        private Vector2 startPosition;
        private Vector2 targetPosition;
        private HellfireMissile missile;
        private ParticleSystem? particleSystem;
        private ParticleEmitter? trailEmitter;
        private Action? onImpact;
        
        private float progress; // 0 to 1
        private const float ANIMATION_DURATION = 1.5f; // seconds
        private float rotation;
        private float currentScale;
        private bool hasImpacted;
        
        public bool IsComplete { get; private set; }

        public void Initialize(Vector2 start, Vector2 target, HellfireMissile missile, 
            ParticleSystem? particles, Action? impactCallback)
        {
            this.startPosition = start;
            this.targetPosition = target;
            this.position = start;
            this.missile = missile;
            this.particleSystem = particles;
            this.onImpact = impactCallback;
            this.progress = 0f;
            this.currentScale = 1.0f;
            this.hasImpacted = false;
            this.IsComplete = false;
            
            // Calculate rotation to face target
            float dx = target.X - start.X;
            float dy = target.Y - start.Y;
            this.rotation = (float)Math.Atan2(dy, dx);

            // Create trail emitter
            trailEmitter = particleSystem?.CreateMissileTrail(start);
        }

        public void Update(float deltaTime)
        {
            if (IsComplete) return;

            // Progress based on duration
            progress += deltaTime / ANIMATION_DURATION;
            
            // Progress is capped at 1.1 below; the missile holds at the target between 1 and 1.1
            // and IsComplete is set once 1.1 is reached.
            if (progress >= 1f)
            {
                progress = Math.Min(progress, 1.1f);
                
                // Trigger impact
                if (!hasImpacted)
                {
                    // Stop trail before explosion so smoke can rise freely
                    if (trailEmitter != null)
                    {
                        trailEmitter.IsContinuous = false;
                    }
                    
                    // The trail is switched off before the callback runs, so an explosion created
                    // by the callback starts with no new trail puffs.
                    onImpact?.Invoke();
                    hasImpacted = true;
                }
                
                if (progress >= 1.1f)
                {
                    IsComplete = true;
                }
            }

            // Lerp position towards target
            position = Vector2.Lerp(startPosition, targetPosition, Math.Min(progress, 1f));
            
            // Subtle shrink as it approaches (perspective effect)
            currentScale = MathHelper.Lerp(1.0f, 0.15f, Math.Min(progress, 1f));
            
            // Update trail emitter
            if (trailEmitter != null && progress < 1f)
            {
                trailEmitter.Position = position;
                
                // Stop trail when close to target
                if (progress > 0.5f)
                {
                    float lateProgress = (progress - 0.5f) * 2f;
                    trailEmitter.IsContinuous = lateProgress < 0.8f;
                }
            }
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            // Nothing is drawn in the first 1% of the flight, which is about 15 ms.
            if (!IsComplete && progress > 0.01f)
            {
                missile.Draw(spriteBatch, position, rotation, currentScale);
            }
        }

        public void Reset()
        {
            IsComplete = false;
            hasImpacted = false;
            progress = 0f;
            currentScale = 1.0f;
            // Reset keeps the start, target and callback but drops the emitter, so the trail is
            // not moved or stopped again until Initialize runs.
            trailEmitter = null;
        }
    }
}
