/*
 * Runs and pools the scene's short-lived animations: missile launches, building destruction, and
 * simple scale, position and color tweens. The launch and destroy calls take a pooled animation
 * (or make one), initialize it with the shared ParticleSystem and add it to an active list. Update
 * advances every active animation, drops finished ones and returns only the missile and
 * destruction types to the pool after Reset. Draw renders active animations in the order they were
 * added, so callers should call Update before Draw each frame.
 */
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Effects;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Animation;

public class AnimationSystem
{
    /// <summary>
    /// Animations that Update and Draw still visit; a finished animation is removed in Update.
    /// </summary>
    private List<IAnimation> activeAnimations;
    /// <summary>
    /// Reusable missile and destruction animations, seeded with 10 of each (20 in all) by the
    /// constructor.
    /// </summary>
    private Queue<IAnimation> animationPool;
    private GraphicsDevice graphicsDevice;
    private ParticleSystem particleSystem;

    public AnimationSystem(GraphicsDevice device, ParticleSystem particles)
    {
        graphicsDevice = device;
        particleSystem = particles;
        activeAnimations = new List<IAnimation>();
        animationPool = new Queue<IAnimation>();

        for (int i = 0; i < 10; i++)
        {
            animationPool.Enqueue(new HellfireAnimation());
            animationPool.Enqueue(new BuildingDestructionAnimation());
        }
    }

    /// <summary>
    /// The callback is handed to the animation, which decides when to invoke it; this class only
    /// adds the animation to the active list.
    /// </summary>
    public void LaunchHellfire(Vector2 startPos, Vector2 targetPos, HellfireMissile missile, Action onImpact)
    {
        var animation = GetAnimation<HellfireAnimation>();
        animation.Initialize(startPos, targetPos, missile, particleSystem, onImpact);
        activeAnimations.Add(animation);
    }

    public void DestroyBuilding(Vector2 position, Rectangle drawBounds, Texture2D[] destructionFrames, float duration)
    {
        var animation = GetAnimation<BuildingDestructionAnimation>();
        animation.Initialize(position, drawBounds, destructionFrames, duration, particleSystem);
        activeAnimations.Add(animation);
    }

    /// <summary>
    /// Tween animations are created fresh, never pooled, and returned so the caller can read their
    /// current value each frame; easing defaults to Linear.
    /// </summary>
    public ScaleAnimation CreateScaleAnimation(float startScale, float endScale, float duration, EasingFunction easing = null)
    {
        var animation = new ScaleAnimation(startScale, endScale, duration, easing ?? Easing.Linear);
        activeAnimations.Add(animation);
        return animation;
    }

    /// <summary>
    /// Unlike the scale and color tweens, position defaults to EaseInOutQuad easing.
    /// </summary>
    public PositionAnimation CreatePositionAnimation(Vector2 startPos, Vector2 endPos, float duration, EasingFunction easing = null)
    {
        var animation = new PositionAnimation(startPos, endPos, duration, easing ?? Easing.EaseInOutQuad);
        activeAnimations.Add(animation);
        return animation;
    }

    public ColorAnimation CreateColorAnimation(Color startColor, Color endColor, float duration, EasingFunction easing = null)
    {
        var animation = new ColorAnimation(startColor, endColor, duration, easing ?? Easing.Linear);
        activeAnimations.Add(animation);
        return animation;
    }

    /// <summary>
    /// A Queue cannot remove an item from its middle, so the first pooled instance of T is taken
    /// out by rebuilding the queue without it. The field is replaced and the method returns at
    /// once, so the old enumerator is never advanced after the change. If no T is pooled, a new one
    /// is built.
    /// </summary>
    private T GetAnimation<T>() where T : IAnimation, new()
    {
        foreach (var anim in animationPool)
        {
            if (anim is T typedAnim)
            {
                animationPool = new Queue<IAnimation>(animationPool.Where(pooled => !ReferenceEquals(pooled, anim)));
                return typedAnim;
            }
        }

        return new T();
    }

    public void Update(GameTime gameTime)
    {
        float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

        // Walks backward so RemoveAt does not shift entries still to be visited.
        for (int i = activeAnimations.Count - 1; i >= 0; i--)
        {
            var animation = activeAnimations[i];
            animation.Update(deltaTime);

            if (animation.IsComplete)
            {
                activeAnimations.RemoveAt(i);

                // Only these two types are reset and pooled; finished tweens are simply dropped.
                if (animation is HellfireAnimation || animation is BuildingDestructionAnimation)
                {
                    animation.Reset();
                    animationPool.Enqueue(animation);
                }
            }
        }
    }

    public void Draw(SpriteBatch spriteBatch)
    {
        foreach (var animation in activeAnimations)
        {
            animation.Draw(spriteBatch);
        }
    }

    /// <summary>
    /// Only empties the active list; the pool is left as it is and cleared animations are not
    /// returned to it.
    /// </summary>
    public void Clear()
    {
        activeAnimations.Clear();
    }
}
