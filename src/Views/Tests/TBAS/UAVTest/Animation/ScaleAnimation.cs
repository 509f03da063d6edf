/*
 * Tweens one scale factor between two values over a fixed duration using the given easing. The
 * result is exposed as CurrentScale for callers to apply, while Draw renders nothing.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Animation
{
    /// <summary>
    /// Animates scale from start to end with easing
    /// </summary>
    public class ScaleAnimation : IAnimation
    {
        private float startScale;
        private float endScale;
        private float duration;
        private float elapsedTime;
        private EasingFunction easingFunction;
        
        public float CurrentScale { get; private set; }
        public bool IsComplete { get; private set; }

        public ScaleAnimation(float start, float end, float dur, EasingFunction easing)
        {
            startScale = start;
            endScale = end;
            duration = dur;
            easingFunction = easing;
            CurrentScale = start;
            elapsedTime = 0f;
            IsComplete = false;
        }

        /// <summary>
        /// Take a start of 1, an end of 2 and a duration of 0.5. After 0.25 s, t is 0.5, and with
        /// linear easing CurrentScale is 1.5. Once t clamps to 1 the animation is marked complete,
        /// and later calls return at once.
        /// </summary>
        public void Update(float deltaTime)
        {
            if (IsComplete) return;

            elapsedTime += deltaTime;
            float t = Math.Min(elapsedTime / duration, 1f);
            float easedT = easingFunction(t);

            CurrentScale = MathHelper.Lerp(startScale, endScale, easedT);

            if (t >= 1f)
            {
                IsComplete = true;
            }
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            // Scale animations don't draw anything themselves
        }

        /// <summary>
        /// Rewinds to the start scale and keeps the endpoints, duration and easing, so the
        /// animation can replay.
        /// </summary>
        public void Reset()
        {
            elapsedTime = 0f;
            CurrentScale = startScale;
            IsComplete = false;
        }
    }
}
