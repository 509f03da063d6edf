// Models/HellfireMissile.cs
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models
{
    public class HellfireMissile
    {
        /// <summary>
        /// Built once in the constructor and reused by every Draw call.
        /// </summary>
        private Texture2D missileTexture;
        private readonly GraphicsDevice graphicsDevice;

        public HellfireMissile(GraphicsDevice graphicsDevice)
        {
            this.graphicsDevice = graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice));
            CreateMissileTexture();
        }

        private void CreateMissileTexture()
        {
            // Create a simple missile texture (50x10 pixels: body + nose)
            missileTexture = new Texture2D(graphicsDevice, 50, 10);
            // The 50x10 image is laid out row by row, so pixel (x, y) is at index y * 50 + x.
            Color[] data = new Color[500];
            for (int y = 0; y < 10; y++)
                for (int x = 0; x < 50; x++)
                    data[y * 50 + x] = Color.Transparent;

            // Draw missile body and nose cone (gray)
            Color bodyColor = new Color(169, 169, 169); // Gray
            Color noseColor = new Color(105, 105, 105); // Dark Gray
            // Rows 3 to 6 form a four-pixel-tall body running from x = 5 to x = 44.
            for (int y = 3; y < 7; y++)
            {
                for (int x = 5; x < 45; x++)
                    data[y * 50 + x] = bodyColor;
                // The nose narrows toward x = 49. At x = 45, where 50 - x = 5, all four rows pass.
                // At x = 48 only rows 4 and 5 pass, since 0.5 * 2 = 1 < 2. At x = 49 no row
                // passes.
                for (int x = 45; x < 50; x++)
                    if (Math.Abs(y - 4.5) * 2 < (50 - x))
                        data[y * 50 + x] = bodyColor;
            }
            // Draw fins (dark gray)
            for (int y = 1; y < 9; y++)
                for (int x = 5; x < 15; x++)
                    if (y < 3 || y > 6)
                        data[y * 50 + x] = noseColor;

            // Uploads the finished pixel array to the texture; until this call the texture holds
            // no drawn pixels.
            missileTexture.SetData(data);
        }

        public void Draw(SpriteBatch spriteBatch, Vector2 position, float rotation, float scale)
        {
            // A centre origin of (25, 5) makes position the missile's centre and makes rotation
            // and scale pivot around it.
            Vector2 origin = new Vector2(missileTexture.Width / 2f, missileTexture.Height / 2f);
            spriteBatch.Draw(missileTexture, position, null, Color.White, rotation, origin, scale, SpriteEffects.None, 0f);
        }
    }
}
