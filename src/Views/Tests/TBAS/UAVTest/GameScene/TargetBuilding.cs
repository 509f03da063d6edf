/*
 * Plain data holders for scene trees and target buildings, carrying only their position, texture
 * and drawing values, with no behaviour.
 */
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Effects;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.GameScene;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using SkiaSharp;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.GameScene;

public class TreeSprite
{
    public Vector2 Position { get; set; }
    public Texture2D Texture { get; set; }
    public float Scale { get; set; }
    public float Depth { get; set; }
}

/// <summary>
/// Only stores state; nothing here keeps Bounds in step with Position or changes IsDestroyed, so
/// callers must set these together.
/// </summary>
public class TargetBuilding
{
    public int Index { get; set; }
    public Vector2 Position { get; set; }
    public Rectangle Bounds { get; set; }
    public Texture2D Texture { get; set; }
    public bool IsDestroyed { get; set; }
    public float Rotation { get; set; }
    public Vector2 Origin { get; set; }
}
