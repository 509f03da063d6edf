/*
 * Easing delegate maps a progress float; animations update by elapsed time, draw, report
 * completion, reset.
 */
using Microsoft.Xna.Framework.Graphics;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Animation;

public delegate float EasingFunction(float t);

public interface IAnimation
{
    bool IsComplete { get; }
    void Update(float deltaTime);
    void Draw(SpriteBatch spriteBatch);
    void Reset();
}
