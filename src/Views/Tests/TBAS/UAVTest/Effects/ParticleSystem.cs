/*
 * Builds layered particle effects from pooled emitters and owns their textures, update loop and
 * two-pass drawing. The constructor creates the pool and then the textures, which need the
 * graphics device already stored. The Create methods each take one or more emitters, configure
 * them from fixed values scaled by the shared UAVSettings, and add them to the active list. Update
 * advances every emitter and returns inactive ones to the pool. Draw begins and ends the sprite
 * batch itself, drawing glowing types additively and the rest with alpha blending. Clear returns
 * all active emitters to the pool at once.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;
using System;
using System.Collections.Generic;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Effects;

public class ParticleSystem
{
    private List<ParticleEmitter> activeEmitters;
    /// <summary>
    /// Starts with 20 emitters and grows whenever more emitters are returned than were taken from
    /// it.
    /// </summary>
    private Queue<ParticleEmitter> emitterPool;
    private GraphicsDevice graphicsDevice;
    private SpriteBatch spriteBatch;
    private Random random;
    /// <summary>
    /// Every ParticleType used by the Create methods is filled in LoadParticleTextures, so their
    /// lookups find a key.
    /// </summary>
    private Dictionary<ParticleType, Texture2D> particleTextures;

    public ParticleSystem(GraphicsDevice device, SpriteBatch batch)
    {
        graphicsDevice = device;
        spriteBatch = batch;
        random = new Random();

        activeEmitters = new List<ParticleEmitter>();
        emitterPool = new Queue<ParticleEmitter>();
        particleTextures = new Dictionary<ParticleType, Texture2D>();

        for (int i = 0; i < 20; i++)
        {
            emitterPool.Enqueue(new ParticleEmitter());
        }

        LoadParticleTextures();
    }

    private void LoadParticleTextures()
    {
        var smokeTex = AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services.AssetLoader.LoadTexture("TBAS/UAV/Environment/Smoke.png");
        // Falls back to a generated soft grey circle when the smoke image does not load.
        particleTextures[ParticleType.Smoke] = smokeTex ?? CreateCircleTexture(64, Color.LightGray);

        particleTextures[ParticleType.Fire] = CreateCircleTexture(24, Color.OrangeRed);
        particleTextures[ParticleType.Explosion] = CreateCircleTexture(48, Color.Yellow);
        particleTextures[ParticleType.Debris] = CreateRectangleTexture(8, 8, Color.DarkGray);
        particleTextures[ParticleType.Spark] = CreateCircleTexture(4, Color.White);

        particleTextures[ParticleType.MissileTrail] = CreateCircleTexture(16, Color.LightGray);
    }

    /// <summary>
    /// Draws a radial fade whose alpha is 1 at the centre and 0 at the rim. For diameter 24, the
    /// corner pixel at offset (-12, -12) lies about 16.97 from the centre, beyond radius 12, so it
    /// is left transparent.
    /// </summary>
    private Texture2D CreateCircleTexture(int diameter, Color color)
    {
        var texture = new Texture2D(graphicsDevice, diameter, diameter);
        Color[] colors = new Color[diameter * diameter];

        float radius = diameter / 2f;
        float radiusSquared = radius * radius;

        for (int y = 0; y < diameter; y++)
        {
            for (int x = 0; x < diameter; x++)
            {
                int index = x + y * diameter;
                Vector2 pos = new Vector2(x - radius, y - radius);
                float distSquared = pos.LengthSquared();

                if (distSquared <= radiusSquared)
                {
                    float alpha = 1f - (pos.Length() / radius);
                    // LightGray circles, which are the smoke fallback and the missile trail, are
                    // faded further to 60%.
                    if (color == Color.LightGray)
                    {
                        // Multiplying a Color by a float scales all four channels, giving a
                        // premultiplied fade.
                        colors[index] = color * (alpha * 0.6f);
                    }
                    else
                    {
                        colors[index] = color * alpha;
                    }
                }
                else
                {
                    colors[index] = Color.Transparent;
                }
            }
        }

        texture.SetData(colors);
        return texture;
    }

    private Texture2D CreateRectangleTexture(int width, int height, Color color)
    {
        var texture = new Texture2D(graphicsDevice, width, height);
        Color[] colors = new Color[width * height];

        for (int i = 0; i < colors.Length; i++)
        {
            colors[i] = color;
        }

        texture.SetData(colors);
        return texture;
    }

    /// <summary>
    /// Stacks four emitters at one point: a flash, rising fire, drifting smoke and falling debris.
    /// Intensity is multiplied by the ParticleIntensity setting, and the counts are truncated to
    /// whole numbers. At intensity 1 with a setting of 0.5, this gives 25 flash, 15 fire, 20 smoke
    /// and 7 debris particles.
    /// </summary>
    public void CreateExplosion(Vector2 position, float intensity = 1f)
    {
        var settings = AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.UAVSettings.Instance;
        float explosionRadiusMod = (float)settings.ExplosionRadius;
        float particleIntensityMod = (float)settings.ParticleIntensity;
        intensity *= particleIntensityMod;

        var explosionEmitter = GetEmitter();
        // Rate 100 over 0.5 s allows at most 50 emissions, so a count above 50 from a higher
        // intensity is never fully emitted.
        explosionEmitter.Initialize(
            position,
            ParticleType.Explosion,
            particleTextures[ParticleType.Explosion],
            particleCount: (int)(50 * intensity),
            duration: 0.5f,
            emissionRate: 100f,
            startVelocity: 400f * intensity * explosionRadiusMod,
            endVelocity: 50f * explosionRadiusMod,
            startScale: 1.5f * intensity * explosionRadiusMod,
            endScale: 0.1f * explosionRadiusMod,
            startColor: Color.Yellow,
            endColor: Color.Red * 0.3f,
            gravity: Vector2.Zero,
            spread: (float)(Math.PI * 2),
            particleLifetime: 0.5f,
            rotationSpeed: 2f + (float)(random.NextDouble() * 4)
        );
        activeEmitters.Add(explosionEmitter);

        var fireEmitter = GetEmitter();
        // Negative Y gravity pulls the fire upward on screen, since screen Y grows downward; the
        // spread of π fans particles within a half circle.
        fireEmitter.Initialize(
            position,
            ParticleType.Fire,
            particleTextures[ParticleType.Fire],
            particleCount: (int)(30 * intensity),
            duration: 1f,
            emissionRate: 30f,
            startVelocity: 200f * intensity * explosionRadiusMod,
            endVelocity: 20f * explosionRadiusMod,
            startScale: 1.2f * intensity * explosionRadiusMod,
            endScale: 0.2f * explosionRadiusMod,
            startColor: Color.OrangeRed,
            endColor: Color.DarkRed * 0.2f,
            gravity: new Vector2(0, -100f * explosionRadiusMod),
            spread: (float)Math.PI,
            particleLifetime: 0.8f,
            rotationSpeed: 1f
        );
        activeEmitters.Add(fireEmitter);

        var smokeEmitter = GetEmitter();
        // Smoke scales with the SmokeRadius setting rather than ExplosionRadius.
        float smokeRadiusMod = (float)settings.SmokeRadius;
        // Rate 15 over 4 s allows 60 emissions, so the 40 × intensity count is the real cap up to
        // intensity 1.5; the random gravity X gives each plume its own sideways drift.
        smokeEmitter.Initialize(
            position,
            ParticleType.Smoke,
            particleTextures[ParticleType.Smoke],
            particleCount: (int)(40 * intensity),
            duration: 4f,
            emissionRate: 15f,
            startVelocity: 80f * intensity * smokeRadiusMod,
            endVelocity: 20f * smokeRadiusMod,
            startScale: 0.8f * intensity * smokeRadiusMod,
            endScale: 4f * intensity * smokeRadiusMod,
            gravity: new Vector2(((float)random.NextDouble() - 0.5f) * 20f * smokeRadiusMod, -60f * smokeRadiusMod),
            spread: (float)(Math.PI / 4),
            startColor: new Color(0.6f, 0.6f, 0.6f, 0.7f),
            endColor: new Color(0.2f, 0.2f, 0.2f, 0f),
            particleLifetime: 3.5f,
            rotationSpeed: 0.3f
        );
        activeEmitters.Add(smokeEmitter);

        var debrisEmitter = GetEmitter();
        // Rate 50 over 0.3 s gives exactly the 15 emissions needed at intensity 1; positive Y
        // gravity makes the debris fall.
        debrisEmitter.Initialize(
            position,
            ParticleType.Debris,
            particleTextures[ParticleType.Debris],
            particleCount: (int)(15 * intensity),
            duration: 0.3f,
            emissionRate: 50f,
            startVelocity: 500f * intensity * explosionRadiusMod,
            endVelocity: 100f * explosionRadiusMod,
            startScale: 1f * explosionRadiusMod,
            endScale: 1f * explosionRadiusMod,
            startColor: Color.DarkGray,
            endColor: Color.DarkGray * 0.5f,
            gravity: new Vector2(0, 400f * explosionRadiusMod),
            spread: (float)(Math.PI * 2),
            particleLifetime: 1f,
            rotationSpeed: 3f
        );
        activeEmitters.Add(debrisEmitter);
    }

    /// <summary>
    /// The trail is continuous, so it keeps emitting 20 per second until its 100 particles are
    /// spent and never deactivates by itself. The emitter is returned so the caller can move
    /// Position, and later clear IsContinuous, as the missile flies. Its lifetime and rotation
    /// speed are omitted, so Initialize draws them at random.
    /// </summary>
    public ParticleEmitter CreateMissileTrail(Vector2 startPosition)
    {
        var trailEmitter = GetEmitter();
        trailEmitter.Initialize(
            position: startPosition,
            type: ParticleType.MissileTrail,
            particleTexture: particleTextures[ParticleType.MissileTrail],
            particleCount: 100,
            duration: 5f,
            emissionRate: 20f,
            startVelocity: 10f,
            endVelocity: 5f,
            startScale: 0.8f,
            endScale: 1.5f,
            startColor: Color.White * 0.8f,
            endColor: Color.Gray * 0.1f,
            gravity: Vector2.Zero,
            spread: (float)Math.PI / 4,
            isContinuous: true
        );
        activeEmitters.Add(trailEmitter);

        return trailEmitter;
    }

    /// <summary>
    /// Spreads brown dust across an area 1.2 times the building width. Positive Y gravity lets the
    /// dust settle, and the settings scale the count, speed and size; no intensity argument is
    /// taken here.
    /// </summary>
    public void CreateBuildingDust(Vector2 position, float width)
    {
        var settings = AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.UAVSettings.Instance;
        float smokeRadiusMod = (float)settings.SmokeRadius;
        float particleIntensity = (float)settings.ParticleIntensity;

        var dustEmitter = GetEmitter();
        dustEmitter.Initialize(
            position: position,
            type: ParticleType.Smoke,
            particleTexture: particleTextures[ParticleType.Smoke],
            particleCount: (int)(50 * particleIntensity),
            duration: 4.5f,
            emissionRate: 25f,
            startVelocity: 120f * smokeRadiusMod,
            endVelocity: 15f * smokeRadiusMod,
            startScale: 1.2f * smokeRadiusMod,
            endScale: 5f * smokeRadiusMod,
            startColor: new Color(139, 90, 43) * 0.7f,
            endColor: new Color(139, 90, 43) * 0f,
            gravity: new Vector2((float)(random.NextDouble() - 0.5) * 25f * smokeRadiusMod, 80f * smokeRadiusMod),
            spread: (float)(Math.PI * 1.2),
            isContinuous: false,
            emissionArea: new Vector2(width * 1.2f * smokeRadiusMod, 20f * smokeRadiusMod),
            particleLifetime: 4f,
            rotationSpeed: 0.5f
        );
        activeEmitters.Add(dustEmitter);
    }

    public void CreateLingeringSmoke(Vector2 position, float intensity = 1f)
    {
        var settings = AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models.UAVSettings.Instance;
        float smokeRadiusMod = (float)settings.SmokeRadius;
        float particleIntensity = (float)settings.ParticleIntensity;
        intensity *= particleIntensity;

        var smokeEmitter = GetEmitter();
        // Rate 3 over 8 s allows only 24 emissions, so at intensity 1 one of the 25 particles is
        // never emitted. This emitter ends through the duration check in ParticleEmitter.Update,
        // not because its count runs out.
        smokeEmitter.Initialize(
            position: position,
            type: ParticleType.Smoke,
            particleTexture: particleTextures[ParticleType.Smoke],
            particleCount: (int)(25 * intensity),
            duration: 8f,
            emissionRate: 3f,
            startVelocity: 30f * intensity * smokeRadiusMod,
            endVelocity: 10f * smokeRadiusMod,
            startScale: 1.5f * intensity * smokeRadiusMod,
            endScale: 6f * intensity * smokeRadiusMod,
            startColor: new Color(0.4f, 0.4f, 0.4f, 0.5f),
            endColor: new Color(0.1f, 0.1f, 0.1f, 0f),
            gravity: new Vector2((float)(random.NextDouble() - 0.5) * 15f * smokeRadiusMod, -20f * smokeRadiusMod),
            spread: (float)(Math.PI * 2),
            particleLifetime: 7f,
            rotationSpeed: 0.2f,
            isContinuous: false
        );
        activeEmitters.Add(smokeEmitter);
    }

    /// <summary>
    /// A pooled emitter keeps its old settings until the caller's Initialize overwrites them.
    /// </summary>
    private ParticleEmitter GetEmitter()
    {
        if (emitterPool.Count > 0)
        {
            return emitterPool.Dequeue();
        }
        return new ParticleEmitter();
    }

    private void ReturnEmitter(ParticleEmitter emitter)
    {
        emitter.Reset();
        emitterPool.Enqueue(emitter);
    }

    /// <summary>
    /// Iterates backward so removing a finished emitter does not skip the next one.
    /// </summary>
    public void Update(GameTime gameTime)
    {
        float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

        for (int i = activeEmitters.Count - 1; i >= 0; i--)
        {
            var emitter = activeEmitters[i];
            emitter.Update(deltaTime);
            if (!emitter.IsActive)
            {
                activeEmitters.RemoveAt(i);
                ReturnEmitter(emitter);
            }
        }
    }

    /// <summary>
    /// The additive pass runs first, so smoke, dust, debris and trails are alpha-blended over the
    /// glow. Begin and End are called here, so the shared batch must not already be open.
    /// </summary>
    public void Draw()
    {
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive);
        foreach (var emitter in activeEmitters)
        {
            if (emitter.Type == ParticleType.Fire ||
                emitter.Type == ParticleType.Explosion ||
                emitter.Type == ParticleType.Spark)
            {
                emitter.Draw(spriteBatch);
            }
        }
        spriteBatch.End();

        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
        foreach (var emitter in activeEmitters)
        {
            if (emitter.Type != ParticleType.Fire &&
                emitter.Type != ParticleType.Explosion &&
                emitter.Type != ParticleType.Spark)
            {
                emitter.Draw(spriteBatch);
            }
        }
        spriteBatch.End();
    }

    /// <summary>
    /// Every emitter is reset and pooled before the active list is emptied, so none is left in both
    /// places.
    /// </summary>
    public void Clear()
    {
        foreach (var emitter in activeEmitters)
        {
            ReturnEmitter(emitter);
        }
        activeEmitters.Clear();
    }
}
