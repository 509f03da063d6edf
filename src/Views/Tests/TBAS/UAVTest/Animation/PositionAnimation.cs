/*
 * Moves a point from a start position to an end position over a fixed duration with easing. It
 * only computes CurrentPosition, which callers apply to sprites after each Update.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Animation
{
    /// <summary>
    /// Animates position from start to end with easing
    /// </summary>
    public class PositionAnimation : IAnimation
    {
        private Vector2 startPosition;
        private Vector2 endPosition;
        private float duration;
        private float elapsedTime;
        private EasingFunction easingFunction;
        
        public Vector2 CurrentPosition { get; private set; }
        public bool IsComplete { get; private set; }

        public PositionAnimation(Vector2 start, Vector2 end, float dur, EasingFunction easing)
        {
            startPosition = start;
            endPosition = end;
            duration = dur;
            easingFunction = easing;
            CurrentPosition = start;
            elapsedTime = 0f;
            IsComplete = false;
        }

        /// <summary>
        /// t is elapsed time divided by duration, capped at 1, so 0.3 s of a 1.2 s animation gives
        /// 0.25 before easing. The eased value goes straight into Vector2.Lerp, so an easing that
        /// returns values outside 0–1 moves the point past the endpoints. Completion is set on the
        /// update where t reaches 1, and later calls return at once.
        /// </summary>
        public void Update(float deltaTime)
        {
            if (IsComplete) return;

            elapsedTime += deltaTime;
            float t = Math.Min(elapsedTime / duration, 1f);
            float easedT = easingFunction(t);

            CurrentPosition = Vector2.Lerp(startPosition, endPosition, easedT);

            if (t >= 1f)
            {
                IsComplete = true;
            }
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            // Position animations don't draw anything themselves
            // They're applied to sprites externally
        }

        /// <summary>
        /// Rewinds to the start position so the animation can replay with its original endpoints,
        /// duration and easing.
        /// </summary>
        public void Reset()
        {
            elapsedTime = 0f;
            CurrentPosition = startPosition;
            IsComplete = false;
        }
    }
}
