/*
 * Kinds of particle effect, from smoke and fire to missile trails.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Effects;

public enum ParticleType
{
    Smoke,
    Fire,
    Explosion,
    Debris,
    Spark,
    MissileTrail
}
