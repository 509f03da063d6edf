/*
 * Shows a plain menu scene that fills the viewport with dark green and starts the game after one
 * second of game time. The host passes in the graphics device, sprite batch and sound manager and
 * sets the navigation actions.
 */
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest;

public class UAVMenuSceneGame : IDisposable
{
    private GraphicsDevice graphicsDevice;
    private SpriteBatch spriteBatch;
    private SoundManager soundManager;

    // Actions for navigation
    public Action OnStartGame { get; set; }
    public Action OnNavigateBack { get; set; }
    public Action OnShowHelp { get; set; }

    public UAVMenuSceneGame(GraphicsDevice device, SpriteBatch batch, SoundManager sound)
    {
        graphicsDevice = device;
        spriteBatch = batch;
        soundManager = sound;
    }

    public void Update(GameTime gameTime)
    {
        // TotalGameTime counts from game start, not from when this scene was made. At 1.2 s, each
        // Update call invokes OnStartGame if it is set.
        if (gameTime.TotalGameTime.TotalSeconds > 1)
        {
            OnStartGame?.Invoke();
        }
    }

    public void Draw(GameTime gameTime)
    {
        spriteBatch.Begin();
        
        // Draw background
        var rectangle = graphicsDevice.Viewport.Bounds;
        // A 1x1 texture is stretched over the viewport bounds.
        var pixel = new Texture2D(graphicsDevice, 1, 1);
        pixel.SetData(new[] { Color.DarkGreen });
        spriteBatch.Draw(pixel, rectangle, Color.White);

        spriteBatch.End();
        // The pixel texture is disposed only after End, because the default deferred batch draws
        // at End.
        pixel.Dispose();
    }

    public void Dispose()
    {
    }
}
