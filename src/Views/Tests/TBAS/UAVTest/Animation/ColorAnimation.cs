/*
 * Blends between two colors over a fixed duration, shaping progress with the supplied easing
 * function. Draw renders nothing, so callers read CurrentColor after each Update and apply it
 * themselves.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Animation
{
    /// <summary>
    /// Animates color from start to end with easing
    /// </summary>
    public class ColorAnimation : IAnimation
    {
        private Color startColor;
        private Color endColor;
        private float duration;
        private float elapsedTime;
        private EasingFunction easingFunction;
        
        public Color CurrentColor { get; private set; }
        public bool IsComplete { get; private set; }

        public ColorAnimation(Color start, Color end, float dur, EasingFunction easing)
        {
            startColor = start;
            endColor = end;
            duration = dur;
            easingFunction = easing;
            CurrentColor = start;
            elapsedTime = 0f;
            IsComplete = false;
        }

        /// <summary>
        /// With a duration of 2 and 0.5 s elapsed, t is 0.25 and is eased before the lerp. When
        /// elapsed time reaches the duration, t clamps to 1 and the animation completes on that
        /// same update.
        /// </summary>
        public void Update(float deltaTime)
        {
            if (IsComplete) return;

            elapsedTime += deltaTime;
            float t = Math.Min(elapsedTime / duration, 1f);
            float easedT = easingFunction(t);

            CurrentColor = Color.Lerp(startColor, endColor, easedT);

            if (t >= 1f)
            {
                IsComplete = true;
            }
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            // Color animations don't draw anything themselves
        }

        /// <summary>
        /// Rewinds to the start color and keeps the endpoints, duration and easing, so the same
        /// animation can replay.
        /// </summary>
        public void Reset()
        {
            elapsedTime = 0f;
            CurrentColor = startColor;
            IsComplete = false;
        }
    }
}
