/*
 * Emits, moves and draws the particles of one effect, such as an explosion burst, a smoke plume or
 * a missile trail. Initialize stores the emission and appearance settings and restarts the
 * emitter. Each Update spends an emission budget into new particles, ages and moves the live ones,
 * and works out IsActive. Draw renders every live particle with the emitter's texture. Particle
 * holds each particle's own state and interpolates its scale and color from birth to death.
 * Emitters are made to be reused, so Initialize must run again after Reset before the emitter is
 * updated or drawn.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Effects;

public class ParticleEmitter
{
    private List<Particle> particles;
    private Random random;
    private Texture2D texture;

    // Emission parameters
    private float duration;
    private float elapsedTime;
    private float emissionRate;
    /// <summary>
    /// Fractional particles owed; emissionRate 20 at 1/60 s per frame adds 0.333, so one particle
    /// appears about every third frame.
    /// </summary>
    private float emissionAccumulator;
    /// <summary>
    /// Caps the total number of particles emitted over the emitter's life; emission stops at zero
    /// even when the emitter is continuous.
    /// </summary>
    private int particlesRemaining;

    // Particle properties
    private float startVelocity;
    private float endVelocity;
    private float startScale;
    private float endScale;
    private Color startColor;
    private Color endColor;
    private Vector2 gravity;
    private float spread;

    // Spatial properties
    public Vector2 Position { get; set; }
    private Vector2 emissionArea;

    // Lifetime properties
    private float particleLifetime;
    private float rotationSpeed;

    public ParticleType Type { get; private set; }
    public bool IsActive { get; private set; }
    public bool IsContinuous { get; set; }

    public ParticleEmitter()
    {
        particles = new List<Particle>(100);
        random = new Random();
    }

    /// <summary>
    /// Resets timing, the remaining count and the particle list, so a pooled emitter restarts
    /// cleanly. When the lifetime and rotation speed are omitted, they are drawn once here and
    /// shared by every particle of this run: the lifetime falls in 1 to 1.5 s and the rotation
    /// speed in -1 to 1.
    /// </summary>
    public void Initialize(
        Vector2 position,
        ParticleType type,
        Texture2D particleTexture,
        int particleCount,
        float duration,
        float emissionRate,
        float startVelocity,
        float endVelocity,
        float startScale,
        float endScale,
        Color startColor,
        Color endColor,
        Vector2 gravity,
        float spread,
        bool isContinuous = false,
        Vector2? emissionArea = null,
        float? particleLifetime = null,
        float? rotationSpeed = null)
    {
        Position = position;
        Type = type;
        this.texture = particleTexture;
        this.duration = duration;
        this.emissionRate = emissionRate;
        this.startVelocity = startVelocity;
        this.endVelocity = endVelocity;
        this.startScale = startScale;
        this.endScale = endScale;
        this.startColor = startColor;
        this.endColor = endColor;
        this.gravity = gravity;
        this.spread = spread;
        this.emissionArea = emissionArea ?? Vector2.Zero;
        this.particleLifetime = particleLifetime ?? (1f + (float)(random.NextDouble() * 0.5));
        this.rotationSpeed = rotationSpeed ?? (float)(random.NextDouble() - 0.5) * 2f;
        IsContinuous = isContinuous;

        IsActive = true;
        elapsedTime = 0;
        emissionAccumulator = 0;
        particlesRemaining = particleCount;
        particles.Clear();
    }

    public void Update(float deltaTime)
    {
        elapsedTime += deltaTime;

        // Once the duration has passed, activity follows whether any particles were alive at the
        // start of this frame. An emitter that stopped with particles still owed therefore ends
        // once its particles have died, one frame after the last one dies.
        if (!IsContinuous && elapsedTime >= duration)
        {
            IsActive = particles.Count > 0;
        }

        // Emit new particles
        if (particlesRemaining > 0)
        {
            // Emission happens only inside the duration window unless the emitter is continuous.
            // For example, rate 3 over 8 s gives at most 24 particles, so a count of 25 is never
            // reached.
            if (IsContinuous || elapsedTime < duration)
            {
                emissionAccumulator += emissionRate * deltaTime;

                while (emissionAccumulator >= 1f && particlesRemaining > 0)
                {
                    EmitParticle();
                    emissionAccumulator -= 1f;
                    particlesRemaining--;
                }
            }
        }

        // Update existing particles
        for (int i = particles.Count - 1; i >= 0; i--)
        {
            var particle = particles[i];
            particle.Update(deltaTime);

            if (!particle.IsAlive)
            {
                particles.RemoveAt(i);
            }
        }

        // Check if emitter is finished
        if (!IsContinuous && particles.Count == 0 && particlesRemaining == 0)
        {
            IsActive = false;
        }
    }

    private void EmitParticle()
    {
        // Offsets are uniform within plus or minus half the emission area on each axis; a zero
        // area puts every particle exactly at Position.
        Vector2 randomOffset = new Vector2(
            (float)(random.NextDouble() - 0.5) * emissionArea.X,
            (float)(random.NextDouble() - 0.5) * emissionArea.Y
        );

        // The angle is centred on the +X axis and spans the full spread, so a spread of 2π
        // scatters particles in every direction.
        float angle = (float)(random.NextDouble() - 0.5) * spread;
        Vector2 direction = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));

        Vector2 particleVelocity = direction * startVelocity;

        // A sideways gravity adds a random kick of between 0 and gravity.X to each particle, so
        // particles spread apart along X instead of drifting as one.
        if (gravity.X != 0)
        {
            particleVelocity.X += gravity.X * (float)random.NextDouble();
        }

        var particle = new Particle
        {
            Position = Position + randomOffset,
            Velocity = particleVelocity,
            StartVelocity = startVelocity,
            EndVelocity = endVelocity,
            Scale = startScale,
            StartScale = startScale,
            EndScale = endScale,
            Color = startColor,
            StartColor = startColor,
            EndColor = endColor,
            Rotation = (float)(random.NextDouble() * MathHelper.TwoPi),
            RotationSpeed = rotationSpeed != 0 ? (float)(random.NextDouble() - 0.5) * rotationSpeed : 0,
            Lifetime = particleLifetime,
            Age = 0,
            Gravity = gravity
        };

        particles.Add(particle);
    }

    public void Draw(SpriteBatch spriteBatch)
    {
        foreach (var particle in particles)
        {
            // The origin is the texture centre, so rotation and scaling happen about the
            // particle's middle.
            Vector2 origin = new Vector2(texture.Width / 2, texture.Height / 2);

            spriteBatch.Draw(
                texture,
                particle.Position,
                null,
                particle.Color,
                particle.Rotation,
                origin,
                particle.Scale,
                SpriteEffects.None,
                0f
            );
        }
    }

    /// <summary>
    /// Clears the particles and flags but not the stored settings, so a reused emitter depends on
    /// Initialize to set them again.
    /// </summary>
    public void Reset()
    {
        particles.Clear();
        IsActive = false;
        IsContinuous = false;
    }
}

/// <summary>
/// Holds one particle's state. Velocity drives Position, Gravity drives Velocity, and Age divided
/// by Lifetime drives the scale and color interpolation.
/// </summary>
public class Particle
{
    public Vector2 Position { get; set; }
    public Vector2 Velocity { get; set; }
    public float StartVelocity { get; set; }
    public float EndVelocity { get; set; }
    public float Scale { get; set; }
    public float StartScale { get; set; }
    public float EndScale { get; set; }
    public Color Color { get; set; }
    public Color StartColor { get; set; }
    public Color EndColor { get; set; }
    public float Rotation { get; set; }
    public float RotationSpeed { get; set; }
    public float Lifetime { get; set; }
    public float Age { get; set; }
    public Vector2 Gravity { get; set; }

    public bool IsAlive => Age < Lifetime;

    public void Update(float deltaTime)
    {
        // Age is advanced first, so the last update only marks the particle dead and leaves its
        // final scale and color in place.
        Age += deltaTime;

        if (!IsAlive) return;

        // Position moves with the velocity from before this frame's gravity, which is then added
        // for the next frame.
        Position += Velocity * deltaTime;
        Velocity += Gravity * deltaTime;
        Rotation += RotationSpeed * deltaTime;

        // At lifetime 0.5 s and age 0.25 s this is 0.5, so scale and color sit halfway between
        // their start and end values.
        float normalizedAge = Age / Lifetime;
        // Drag of 10% per second; at 1/60 s the velocity is multiplied by about 0.9983 each frame.
        Velocity *= 1f - (0.1f * deltaTime);
        Scale = MathHelper.Lerp(StartScale, EndScale, normalizedAge);

        Color = Color.Lerp(StartColor, EndColor, normalizedAge);
    }
}
