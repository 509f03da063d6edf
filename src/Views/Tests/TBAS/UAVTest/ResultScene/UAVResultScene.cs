/*
 * Builds and runs the results screen shown after a UAV test, drawn entirely from colored
 * rectangles and small generated textures on a fixed 1600 by 1000 layout. The constructor turns
 * the per-target list into a UAVTestResult, lays out every panel and button, generates textures,
 * plays a sound chosen by accuracy and starts the score and star animations. Each frame the host
 * calls Update, which advances the animations and reads mouse and keyboard, then Draw, which
 * paints the panels back to front in one SpriteBatch pass and adds the help or question-detail
 * overlay on top. Navigation, retry and sharing are reported through the three public callbacks.
 * Solid-color textures are cached by color and released in Dispose.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Animation;
using XnaColor = Microsoft.Xna.Framework.Color;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.ResultScene
{
    /// <summary>
    /// UAV Test Result Scene showing performance summary
    /// </summary>
    public class UAVResultScene : IDisposable
    {
        // Core MonoGame
        private GraphicsDevice graphicsDevice;
        private SpriteBatch spriteBatch;

        // Scene dimensions
        private const int SceneWidth = 1600;
        private const int SceneHeight = 1000;

        // Scene bounds
        private Rectangle sceneBounds;

        // Textures
        private Texture2D backgroundTexture;
        private Texture2D panelTexture;
        private Texture2D buttonTexture;
        private Texture2D starTexture;
        private Dictionary<string, Texture2D> iconTextures;
        /// <summary>
        /// Cache of 1x1 textures keyed by the exact color requested, so each distinct color, alpha
        /// included, gets one texture that is reused on every frame; it is created with the field
        /// so CreateSolidColorTexture can run during construction.
        /// </summary>
        private Dictionary<XnaColor, Texture2D> solidColorTextures = new Dictionary<XnaColor, Texture2D>();

        // Fonts
        private SpriteFont titleFont;
        private SpriteFont headerFont;
        private SpriteFont bodyFont;
        private SpriteFont detailFont;

        // Services
        private SoundManager soundManager;
        private AnimationSystem animationSystem;

        // Animation states
        private ScaleAnimation scoreAnimation;
        private List<ScaleAnimation> starAnimations;
        /// <summary>
        /// Index into targetData of the question whose detail overlay is open; -1 means no question
        /// is selected.
        /// </summary>
        private int selectedQuestionIndex = -1;

        // Test data
        private UAVTestResult testResult;
        /// <summary>
        /// Per-question results; the breakdown grid, its click test and the detail overlay all
        /// index this same list, so its order decides which square maps to which question.
        /// </summary>
        private List<TargetData> targetData;

        // UI state
        private bool isShowingHelp = false;
        private bool isShowingDetailedBreakdown = false;
        /// <summary>
        /// Input state from the end of the previous HandleInput call, compared with the current
        /// state so a held key or button fires only once.
        /// </summary>
        private MouseState previousMouseState;
        private KeyboardState previousKeyboardState;

        // UI elements bounds
        private Rectangle mainPanelBounds;
        private Rectangle scorePanelBounds;
        private Rectangle statsPanelBounds;
        private Rectangle breakdownPanelBounds;
        private Rectangle backButtonBounds;
        private Rectangle helpButtonBounds;
        private Rectangle retryButtonBounds;
        private Rectangle shareButtonBounds;

        // Callbacks
        public Action OnNavigateBack { get; set; }
        public Action OnRetryTest { get; set; }
        /// <summary>
        /// Receives the testResult built in the constructor when the share button is clicked.
        /// </summary>
        public Action<UAVTestResult> OnShareResults { get; set; }

        /// <summary>
        /// The batch is used, not owned: Draw calls Begin and End on it but Dispose leaves it
        /// alone.
        /// </summary>
        public UAVResultScene(GraphicsDevice device, SpriteBatch batch, List<TargetData> testData)
        {
            graphicsDevice = device;
            spriteBatch = batch;
            targetData = testData;
            // Every accuracy check, star rating and statistic below reads this one summary, so it
            // has to exist before layout, content loading and animation start.
            testResult = UAVTestResult.CreateFromTargetData(testData);

            sceneBounds = new Rectangle(0, 0, SceneWidth, SceneHeight);
            
            // Order matters: LoadContent creates animationSystem, which StartAnimations needs, and
            // PlayResultSound inside LoadContent reads testResult, set above.
            InitializeUIBounds();
            LoadContent();
            StartAnimations();
        }

        /// <summary>
        /// Places all panels in scene coordinates, stacking them downward with 30 px gaps. With the
        /// main panel at (200,100,1200,800), the score panel spans y 150 to 350, statistics 380 to
        /// 580 and the breakdown 610 to 910, all at x 250 with width 1100.
        /// </summary>
        private void InitializeUIBounds()
        {
            // Main content panel
            mainPanelBounds = new Rectangle(200, 100, 1200, 800);

            // Score section
            scorePanelBounds = new Rectangle(
                mainPanelBounds.X + 50,
                mainPanelBounds.Y + 50,
                mainPanelBounds.Width - 100,
                200);

            // Statistics section
            statsPanelBounds = new Rectangle(
                mainPanelBounds.X + 50,
                scorePanelBounds.Bottom + 30,
                mainPanelBounds.Width - 100,
                200);

            // Question breakdown
            breakdownPanelBounds = new Rectangle(
                mainPanelBounds.X + 50,
                statsPanelBounds.Bottom + 30,
                mainPanelBounds.Width - 100,
                300);

            // Buttons
            backButtonBounds = new Rectangle(20, 20, 100, 40);
            helpButtonBounds = new Rectangle(1480, 20, 100, 40);
            // Retry and share sit on either side of the main panel's center x of 800: retry covers
            // x 600 to 780 and share 820 to 1000, leaving a 40 px gap, both at y 820 to 870.
            retryButtonBounds = new Rectangle(
                mainPanelBounds.X + mainPanelBounds.Width / 2 - 200,
                mainPanelBounds.Bottom - 80,
                180,
                50);
            shareButtonBounds = new Rectangle(
                mainPanelBounds.X + mainPanelBounds.Width / 2 + 20,
                mainPanelBounds.Bottom - 80,
                180,
                50);
        }

        /// <summary>
        /// Builds textures first, then fetches the shared sound manager before PlayResultSound uses
        /// it, and creates the animation system that StartAnimations relies on.
        /// </summary>
        private void LoadContent()
        {
            CreatePlaceholderTextures();
            soundManager = SoundManager.Instance;
            animationSystem = new AnimationSystem(graphicsDevice, null);
            PlayResultSound();
        }

        /// <summary>
        /// All images are generated in code; panel and button textures go through the solid-color
        /// cache, so they are the same objects stored in solidColorTextures.
        /// </summary>
        private void CreatePlaceholderTextures()
        {
            // Create gradient background
            backgroundTexture = CreateGradientTexture(
                SceneWidth, SceneHeight,
                new XnaColor(20, 30, 40),
                new XnaColor(40, 60, 80));

            // Create panel texture
            panelTexture = CreateSolidColorTexture(new XnaColor(30, 30, 30, 230));
            buttonTexture = CreateSolidColorTexture(new XnaColor(75, 180, 0, 200));

            // Star texture
            starTexture = CreateStarTexture(50, XnaColor.Gold);

            // Icon textures
            iconTextures = new Dictionary<string, Texture2D>
            {
                ["Check"] = CreateCheckmarkTexture(30, XnaColor.LightGreen),
                ["Cross"] = CreateCrossTexture(30, XnaColor.Red),
                ["Clock"] = CreateCircleTexture(30, XnaColor.LightBlue),
                ["Target"] = CreateTargetTexture(30, XnaColor.Orange)
            };
        }

        /// <summary>
        /// Fills a texture row by row with one color per row, blending from top toward bottom.
        /// </summary>
        private Texture2D CreateGradientTexture(int width, int height, XnaColor top, XnaColor bottom)
        {
            Texture2D texture = new Texture2D(graphicsDevice, width, height);
            XnaColor[] pixels = new XnaColor[width * height];

            for (int y = 0; y < height; y++)
            {
                // t runs from 0 on the first row to (height-1)/height on the last, so with height
                // 1000 the final row is 99.9% of the way to the bottom color.
                float t = (float)y / height;
                XnaColor color = XnaColor.Lerp(top, bottom, t);
                
                for (int x = 0; x < width; x++)
                {
                    pixels[y * width + x] = color;
                }
            }

            texture.SetData(pixels);
            return texture;
        }

        /// <summary>
        /// Returns the cached texture when this color was seen before; otherwise creates a 1x1
        /// texture that callers stretch to any rectangle and tint.
        /// </summary>
        private Texture2D CreateSolidColorTexture(XnaColor color)
        {
            if (solidColorTextures.TryGetValue(color, out Texture2D cached))
                return cached;
            Texture2D texture = new Texture2D(graphicsDevice, 1, 1);
            texture.SetData(new[] { color });
            solidColorTextures[color] = texture;
            return texture;
        }

        /// <summary>
        /// Stars are rendered as filled circles of the given size.
        /// </summary>
        private Texture2D CreateStarTexture(int size, XnaColor color)
        {
            return CreateCircleTexture(size, color);
        }

        /// <summary>
        /// Draws a single diagonal stroke on a transparent square. For size 30 it runs from (7,15)
        /// to (21,29), each point also coloring the pixel above and below it when those rows exist.
        /// </summary>
        private Texture2D CreateCheckmarkTexture(int size, XnaColor color)
        {
            Texture2D texture = new Texture2D(graphicsDevice, size, size);
            XnaColor[] pixels = new XnaColor[size * size];

            // Clears every pixel to transparent so only the stroke shows when tinted and blended.
            for (int i = 0; i < size * size; i++)
            {
                pixels[i] = XnaColor.Transparent;
            }

            // Draw checkmark
            for (int i = 0; i < size / 2; i++)
            {
                int x = size / 4 + i;
                int y = size / 2 + i;
                if (x < size && y < size)
                {
                    pixels[y * size + x] = color;
                    if (y > 0) pixels[(y - 1) * size + x] = color;
                    if (y < size - 1) pixels[(y + 1) * size + x] = color;
                }
            }

            texture.SetData(pixels);
            return texture;
        }

        /// <summary>
        /// Draws both diagonals of a square; pixels not written keep the array's default value,
        /// which is transparent black.
        /// </summary>
        private Texture2D CreateCrossTexture(int size, XnaColor color)
        {
            Texture2D texture = new Texture2D(graphicsDevice, size, size);
            XnaColor[] pixels = new XnaColor[size * size];

            // Draw X
            for (int i = 0; i < size; i++)
            {
                pixels[i * size + i] = color;
                pixels[i * size + (size - 1 - i)] = color;
                // Make lines thicker
                if (i > 0)
                {
                    // Thickens each diagonal by one pixel on its neighbors; starting at i = 1
                    // keeps the (i - 1) indexes inside the array.
                    pixels[(i - 1) * size + i] = color;
                    pixels[i * size + (i - 1)] = color;
                    pixels[(i - 1) * size + (size - 1 - i)] = color;
                    pixels[i * size + (size - i)] = color;
                }
            }

            texture.SetData(pixels);
            return texture;
        }

        /// <summary>
        /// Fills pixels whose offset from the texture's center, measured from each pixel's top-left
        /// corner, lies within the radius. For diameter 30 the radius is 15, so pixel (0,15) sits
        /// at offset (-15,0) with squared length 225, equal to the limit and thus colored.
        /// </summary>
        private Texture2D CreateCircleTexture(int diameter, XnaColor color)
        {
            Texture2D texture = new Texture2D(graphicsDevice, diameter, diameter);
            XnaColor[] pixels = new XnaColor[diameter * diameter];
            float radius = diameter / 2f;
            float radiusSquared = radius * radius;

            for (int y = 0; y < diameter; y++)
            {
                for (int x = 0; x < diameter; x++)
                {
                    int index = x + y * diameter;
                    Vector2 pos = new Vector2(x - radius, y - radius);
                    
                    if (pos.LengthSquared() <= radiusSquared)
                    {
                        pixels[index] = color;
                    }
                    else
                    {
                        pixels[index] = XnaColor.Transparent;
                    }
                }
            }

            texture.SetData(pixels);
            return texture;
        }

        /// <summary>
        /// Target icons reuse the filled circle, distinguished only by the orange tint passed in.
        /// </summary>
        private Texture2D CreateTargetTexture(int size, XnaColor color)
        {
            return CreateCircleTexture(size, color);
        }

        /// <summary>
        /// Creates one score animation and one star animation per earned star, so
        /// starAnimations.Count equals the rating computed here; DrawStars relies on that count.
        /// </summary>
        private void StartAnimations()
        {
            // Score reveal animation
            scoreAnimation = animationSystem.CreateScaleAnimation(
                0.5f,
                1.0f,
                0.5f,
                Easing.EaseOutElastic);

            // Star animations based on rating
            starAnimations = new List<ScaleAnimation>();
            int rating = CalculateStarRating();
            for (int i = 0; i < rating; i++)
            {
                var animation = animationSystem.CreateScaleAnimation(
                    0f,
                    1.2f,
                    0.5f,
                    Easing.EaseOutBounce);
                starAnimations.Add(animation);
            }
        }

        /// <summary>
        /// Maps accuracy to 0-5 stars in 10-point bands starting at 50. For example 85% gives 4
        /// stars, 90% exactly gives 5, and 49.9% gives 0.
        /// </summary>
        private int CalculateStarRating()
        {
            double accuracy = testResult.AccuracyPercent;
            if (accuracy >= 90) return 5;
            if (accuracy >= 80) return 4;
            if (accuracy >= 70) return 3;
            if (accuracy >= 60) return 2;
            if (accuracy >= 50) return 1;
            return 0;
        }

        /// <summary>
        /// Uses the same 80 and 60 thresholds as the score color in DrawScoreSection, so sound and
        /// color agree on the performance band.
        /// </summary>
        private void PlayResultSound()
        {
            if (testResult.AccuracyPercent >= 80)
            {
                soundManager?.PlayCorrect();
            }
            else if (testResult.AccuracyPercent >= 60)
            {
                soundManager?.PlayLSKToggle();
            }
            else
            {
                soundManager?.PlayIncorrect();
            }
        }

        /// <summary>
        /// Animations advance before input is read, so overlays opened this frame are drawn with
        /// current animation values.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            animationSystem.Update(gameTime);
            HandleInput();
        }

        /// <summary>
        /// Polls devices directly and acts only on press transitions, up in the previous frame and
        /// down now. Several shortcuts can fire in one frame if their keys go down together.
        /// </summary>
        private void HandleInput()
        {
            var mouseState = Mouse.GetState();
            var keyboardState = Keyboard.GetState();
            var mousePosition = new Point(mouseState.X, mouseState.Y);

            // Keyboard shortcuts
            if (keyboardState.IsKeyDown(Keys.Escape) && !previousKeyboardState.IsKeyDown(Keys.Escape))
            {
                // Escape and R invoke the same callbacks as the back and retry buttons, but
                // without the click sound.
                OnNavigateBack?.Invoke();
            }

            if (keyboardState.IsKeyDown(Keys.H) && !previousKeyboardState.IsKeyDown(Keys.H))
            {
                isShowingHelp = !isShowingHelp;
            }

            if (keyboardState.IsKeyDown(Keys.R) && !previousKeyboardState.IsKeyDown(Keys.R))
            {
                OnRetryTest?.Invoke();
            }

            // Mouse clicks
            if (mouseState.LeftButton == ButtonState.Pressed &&
                previousMouseState.LeftButton == ButtonState.Released)
            {
                // Only the first button containing the cursor reacts, as the checks are chained
                // with else.
                if (backButtonBounds.Contains(mousePosition))
                {
                    soundManager?.PlayLSKToggle();
                    OnNavigateBack?.Invoke();
                }
                else if (helpButtonBounds.Contains(mousePosition))
                {
                    soundManager?.PlayLSKToggle();
                    isShowingHelp = !isShowingHelp;
                }
                else if (retryButtonBounds.Contains(mousePosition))
                {
                    soundManager?.PlayLSKToggle();
                    OnRetryTest?.Invoke();
                }
                else if (shareButtonBounds.Contains(mousePosition))
                {
                    soundManager?.PlayLSKToggle();
                    OnShareResults?.Invoke(testResult);
                }

                // Check for question detail clicks
                CheckQuestionClicks(mousePosition);
            }

            // Saved last so the next call can detect new presses; skipping this would make held
            // keys and buttons fire every frame.
            previousMouseState = mouseState;
            previousKeyboardState = keyboardState;
        }

        /// <summary>
        /// Hit-tests the breakdown grid and opens the detail overlay for the clicked square. Runs
        /// for every new left click, whether or not a button was hit.
        /// </summary>
        private void CheckQuestionClicks(Point mousePos)
        {
            // Calculate grid layout for question icons (same as drawn grid)
            int iconsPerRow = 10;
            // These layout numbers must stay equal to those in DrawQuestionBreakdown, or clicks
            // will land on different squares than the ones drawn.
            int iconSize = 40;
            int spacing = 15;

            for (int i = 0; i < targetData.Count; i++)
            {
                // Ten squares per row with a 55 px pitch. For index 13: row 1, column 3, giving a
                // square at (250+20+165, 610+30+55) = (435, 695).
                int row = i / iconsPerRow;
                int col = i % iconsPerRow;
                
                Rectangle iconBounds = new Rectangle(
                    breakdownPanelBounds.X + 20 + col * (iconSize + spacing),
                    breakdownPanelBounds.Y + 30 + row * (iconSize + spacing),
                    iconSize,
                    iconSize);

                if (iconBounds.Contains(mousePos))
                {
                    selectedQuestionIndex = i;
                    isShowingDetailedBreakdown = true;
                    soundManager?.PlayLSKToggle();
                    // Stops at the first hit; squares do not overlap, so at most one can contain
                    // the point.
                    break;
                }
            }
        }

        /// <summary>
        /// Paints in call order within one deferred batch, so later elements cover earlier ones:
        /// background, panels, grid, buttons, then the help overlay and finally the detail overlay
        /// on top of it.
        /// </summary>
        public void Draw(GameTime gameTime)
        {
            // Alpha blending lets the semi-transparent panel and overlay colors show what is
            // underneath.
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                null, null, null, null,
                Matrix.Identity);

            // Draw background
            DrawBackground();

            // Draw main panel
            DrawMainPanel();

            // Draw score section
            DrawScoreSection();

            // Draw statistics
            DrawStatistics();

            // Draw question breakdown
            DrawQuestionBreakdown();

            // Draw buttons
            DrawButtons();

            // Draw help overlay if showing
            if (isShowingHelp)
            {
                DrawHelpOverlay();
            }

            // Draw detailed breakdown if showing
            if (isShowingDetailedBreakdown && selectedQuestionIndex >= 0)
            {
                // Requires both the flag and a valid index; DrawDetailedBreakdown checks the index
                // range again against targetData.
                DrawDetailedBreakdown();
            }

            spriteBatch.End();
        }

        /// <summary>
        /// Stretches the full-scene gradient over sceneBounds at its own colors.
        /// </summary>
        private void DrawBackground()
        {
            spriteBatch.Draw(backgroundTexture, sceneBounds, XnaColor.White);
        }

        private void DrawMainPanel()
        {
            spriteBatch.Draw(panelTexture, mainPanelBounds, XnaColor.White);
            // Multiplying a Color by 0.5f scales all four channels, alpha included, so the border
            // color is half-intensity and half-opaque, and it gets its own cache entry.
            DrawRectangleBorder(mainPanelBounds, XnaColor.LightGreen * 0.5f, 2);
        }

        /// <summary>
        /// Draws the score as a colored block, plus the stars and a status bar; the block's size
        /// follows the score animation, and 1 is used when no animation exists.
        /// </summary>
        private void DrawScoreSection()
        {
            // Score panel background
            spriteBatch.Draw(panelTexture, scorePanelBounds, new XnaColor(40, 40, 40, 200));

            // Animated score
            float scoreScale = scoreAnimation?.CurrentScale ?? 1f;
            string scoreText = $"{testResult.AccuracyPercent:F1}%";
            
            // Draw score (simplified without font)
            var scorePosition = new Vector2(
                scorePanelBounds.X + scorePanelBounds.Width / 2,
                scorePanelBounds.Y + 60);

            // Draw a colored rectangle to represent the score
            Rectangle scoreRect = new Rectangle(
                (int)(scorePosition.X - 100 * scoreScale),
                (int)(scorePosition.Y - 30 * scoreScale),
                (int)(200 * scoreScale),
                (int)(60 * scoreScale));
            
            // Score color based on performance
            XnaColor scoreColor = testResult.AccuracyPercent >= 80 ? XnaColor.LightGreen :
                                testResult.AccuracyPercent >= 60 ? XnaColor.Yellow :
                                XnaColor.OrangeRed;
            
            // Draw score background
            spriteBatch.Draw(CreateSolidColorTexture(scoreColor), scoreRect, XnaColor.White);

            // Draw stars
            DrawStars();

            // Draw "X of Y Correct" text
            string statusText = $"{testResult.CorrectAnswers} / {testResult.TotalQuestions} Correct";
            // Centers a 160x30 bar 30 px above the score panel's bottom edge, at x 720 to 880 and
            // y 305 to 335.
            var statusCenter = new Vector2(
                scorePanelBounds.X + scorePanelBounds.Width / 2,
                scorePanelBounds.Bottom - 30);
            var statusPosition = new Rectangle(
                (int)(statusCenter.X - 80),
                (int)(statusCenter.Y - 15),
                160,
                30);
            
            // Draw text background
            spriteBatch.Draw(buttonTexture, statusPosition, XnaColor.White * 0.7f);
        }

        /// <summary>
        /// Always draws five star slots: the first rating slots use their animation's scale and
        /// gold, the rest are fixed-size faint gray.
        /// </summary>
        private void DrawStars()
        {
            int rating = CalculateStarRating();
            int starSize = 40;
            int spacing = 50;
            // The row offset depends on the earned count, not on five slots. For rating 3,
            // totalWidth is 150, so with a center of 800 the star centers fall at 725, 775, 825,
            // 875 and 925.
            int totalWidth = rating * spacing;

            for (int i = 0; i < 5; i++)
            {
                float x = scorePanelBounds.X + scorePanelBounds.Width / 2 - totalWidth / 2 + i * spacing;
                float y = scorePanelBounds.Y + 120;

                // The count check keeps the index inside starAnimations even if the rating were
                // recomputed differently from StartAnimations.
                if (i < rating && i < starAnimations.Count)
                {
                    // Animated star
                    float scale = starAnimations[i].CurrentScale;
                    // starSize/2 is integer division (20) before scaling, so the rectangle stays
                    // centered on (x, y) at any scale; at scale 0 it has zero size.
                    Rectangle starRect = new Rectangle(
                        (int)(x - starSize/2 * scale),
                        (int)(y - starSize/2 * scale),
                        (int)(starSize * scale),
                        (int)(starSize * scale));
                    
                    spriteBatch.Draw(starTexture, starRect, XnaColor.Gold);
                }
                else
                {
                    // Empty star (grayed out)
                    Rectangle starRect = new Rectangle(
                        (int)(x - starSize/2),
                        (int)(y - starSize/2),
                        starSize,
                        starSize);
                    
                    spriteBatch.Draw(starTexture, starRect, XnaColor.Gray * 0.3f);
                }
            }
        }

        private void DrawStatistics()
        {
            // Stats panel background
            spriteBatch.Draw(panelTexture, statsPanelBounds, new XnaColor(40, 40, 40, 200));

            // Splits the panel into three equal columns using integer division: 1100 / 3 = 366,
            // leaving 2 px unused at the right.
            int columnWidth = statsPanelBounds.Width / 3;

            // Average reaction time
            DrawStatItem(
                new Rectangle(statsPanelBounds.X, statsPanelBounds.Y, columnWidth, statsPanelBounds.Height),
                "Avg Time",
                $"{testResult.AverageReactionTime:F2}s",
                iconTextures["Clock"],
                XnaColor.LightBlue);

            // Fastest time
            DrawStatItem(
                new Rectangle(statsPanelBounds.X + columnWidth, statsPanelBounds.Y, columnWidth, statsPanelBounds.Height),
                "Fastest",
                $"{testResult.FastestReactionTime:F2}s",
                iconTextures["Target"],
                XnaColor.LightGreen);

            // Slowest time
            DrawStatItem(
                new Rectangle(statsPanelBounds.X + columnWidth * 2, statsPanelBounds.Y, columnWidth, statsPanelBounds.Height),
                "Slowest",
                $"{testResult.SlowestReactionTime:F2}s",
                iconTextures["Clock"],
                XnaColor.OrangeRed);
        }

        /// <summary>
        /// Lays out one statistic column top to bottom: a 30x30 icon centered horizontally 20 px
        /// down, then a label strip at +60 and a value strip at +90. The label and value are drawn
        /// as tinted bars; the label and value strings passed in are not drawn.
        /// </summary>
        private void DrawStatItem(Rectangle bounds, string label, string value, Texture2D icon, XnaColor color)
        {
            // Icon
            Rectangle iconRect = new Rectangle(
                bounds.X + bounds.Width / 2 - 15,
                bounds.Y + 20,
                30,
                30);
            // The icon texture is tinted by color, so the same clock texture appears light blue
            // for the average and orange-red for the slowest time.
            spriteBatch.Draw(icon, iconRect, color);

            // Label
            Rectangle labelRect = new Rectangle(
                bounds.X + 10,
                bounds.Y + 60,
                bounds.Width - 20,
                25);
            // Draw label as a gray rectangle placeholder
            spriteBatch.Draw(CreateSolidColorTexture(XnaColor.Gray * 0.5f), labelRect, XnaColor.White);

            // Value
            Rectangle valueRect = new Rectangle(
                bounds.X + 10,
                bounds.Y + 90,
                bounds.Width - 20,
                35);
            // Draw value as colored rectangle placeholder
            spriteBatch.Draw(CreateSolidColorTexture(color * 0.7f), valueRect, XnaColor.White);
        }

        /// <summary>
        /// Draws one square per question, green for correct and red for incorrect, each with a
        /// lighter inner square and a small check or cross in the bottom-right corner.
        /// </summary>
        private void DrawQuestionBreakdown()
        {
            // Background
            spriteBatch.Draw(panelTexture, breakdownPanelBounds, new XnaColor(40, 40, 40, 200));

            // Title area
            Rectangle titleRect = new Rectangle(breakdownPanelBounds.X, breakdownPanelBounds.Y - 25, 200, 20);
            // The title bar sits 25 px above the panel, inside the 30 px gap between the
            // statistics and breakdown panels.
            spriteBatch.Draw(buttonTexture, titleRect, XnaColor.White * 0.5f);

            // Question grid
            int iconsPerRow = 10;
            int iconSize = 40;
            int spacing = 15;

            for (int i = 0; i < targetData.Count; i++)
            {
                int row = i / iconsPerRow;
                int col = i % iconsPerRow;

                Rectangle iconBounds = new Rectangle(
                    breakdownPanelBounds.X + 20 + col * (iconSize + spacing),
                    breakdownPanelBounds.Y + 30 + row * (iconSize + spacing),
                    iconSize,
                    iconSize);

                // Background
                XnaColor bgColor = targetData[i].IsCorrect ? 
                    new XnaColor(0, 100, 0, 200) : 
                    new XnaColor(100, 0, 0, 200);
                
                // The selected square turns yellow regardless of whether the answer was correct.
                if (i == selectedQuestionIndex)
                {
                    bgColor = XnaColor.Yellow * 0.5f;
                }
                
                // Each background color goes through the cache, so only a handful of textures are
                // created however many questions there are.
                spriteBatch.Draw(CreateSolidColorTexture(bgColor), iconBounds, XnaColor.White);

                // Icon
                Rectangle targetIconRect = new Rectangle(
                    iconBounds.X + 5,
                    iconBounds.Y + 5,
                    30, 30);
                // Draw target icon as simple colored square
                spriteBatch.Draw(CreateSolidColorTexture(XnaColor.White * 0.3f), targetIconRect, XnaColor.White);

                // Checkmark or X
                Rectangle resultIconRect = new Rectangle(
                    iconBounds.X + iconBounds.Width - 20,
                    iconBounds.Y + iconBounds.Height - 20,
                    15, 15);
                // These keys must match those set in CreatePlaceholderTextures; a missing key
                // would throw when the grid is drawn.
                Texture2D resultIcon = targetData[i].IsCorrect ? iconTextures["Check"] : iconTextures["Cross"];
                spriteBatch.Draw(resultIcon, resultIconRect, XnaColor.White);
            }
        }

        private void DrawButtons()
        {
            // Back button
            DrawButton(backButtonBounds, "Back", XnaColor.Gray);

            // Help button
            DrawButton(helpButtonBounds, "Help", XnaColor.Blue);

            // Retry button
            DrawButton(retryButtonBounds, "Retry Test", XnaColor.Orange);

            // Share button
            DrawButton(shareButtonBounds, "Share Results", XnaColor.Green);
        }

        /// <summary>
        /// Draws a button as a flat color block with a light bar standing in for its label; the
        /// text argument is not rendered.
        /// </summary>
        private void DrawButton(Rectangle bounds, string text, XnaColor color)
        {
            // The hover check polls the mouse during Draw, so highlighting follows the current
            // cursor without going through HandleInput.
            var mousePosition = Mouse.GetState().Position;
            // Scaling by 1.2f lightens the hovered button, and the lighter color becomes a
            // separate cache entry.
            XnaColor buttonColor = bounds.Contains(mousePosition) ? color * 1.2f : color;
            
            spriteBatch.Draw(CreateSolidColorTexture(buttonColor), bounds, XnaColor.White);
            
            // Simple text indicator
            Rectangle textRect = new Rectangle(
                bounds.X + 10,
                bounds.Y + bounds.Height / 2 - 10,
                bounds.Width - 20,
                20);
            spriteBatch.Draw(CreateSolidColorTexture(XnaColor.White * 0.9f), textRect, XnaColor.White);
        }

        /// <summary>
        /// Darkens the whole scene, then centers an 800x600 panel, placing its top-left at (400,
        /// 200).
        /// </summary>
        private void DrawHelpOverlay()
        {
            // Semi-transparent overlay
            spriteBatch.Draw(CreateSolidColorTexture(new XnaColor(0, 0, 0, 200)), sceneBounds, XnaColor.White);

            // Help panel
            Rectangle helpPanelBounds = new Rectangle(
                sceneBounds.Width / 2 - 400,
                sceneBounds.Height / 2 - 300,
                800, 600);
            
            spriteBatch.Draw(panelTexture, helpPanelBounds, XnaColor.White);
            DrawRectangleBorder(helpPanelBounds, XnaColor.LightGreen, 2);
        }

        /// <summary>
        /// Covers the scene with a dark layer and a centered 600x400 panel at (500, 300) with
        /// placeholder bars for the question's details, colored green or red by its result.
        /// </summary>
        private void DrawDetailedBreakdown()
        {
            // Guards against an index left over from a click if targetData no longer has that many
            // entries.
            if (selectedQuestionIndex < 0 || selectedQuestionIndex >= targetData.Count)
                return;

            var target = targetData[selectedQuestionIndex];
            
            // Semi-transparent overlay
            spriteBatch.Draw(CreateSolidColorTexture(new XnaColor(0, 0, 0, 180)), sceneBounds, XnaColor.White);

            // Detail panel
            Rectangle detailPanelBounds = new Rectangle(
                sceneBounds.Width / 2 - 300,
                sceneBounds.Height / 2 - 200,
                600, 400);
            
            spriteBatch.Draw(panelTexture, detailPanelBounds, XnaColor.White);
            DrawRectangleBorder(detailPanelBounds, XnaColor.LightBlue, 2);

            // Title area
            Rectangle titleRect = new Rectangle(
                detailPanelBounds.X + 20,
                detailPanelBounds.Y + 20,
                560,
                40);
            spriteBatch.Draw(buttonTexture, titleRect, XnaColor.White * 0.5f);

            // Question info areas
            Rectangle questionInfoRect = new Rectangle(
                detailPanelBounds.X + 20,
                detailPanelBounds.Y + 80,
                260, 30);
            spriteBatch.Draw(CreateSolidColorTexture(XnaColor.Blue * 0.5f), questionInfoRect, XnaColor.White);

            Rectangle reactionTimeRect = new Rectangle(
                detailPanelBounds.X + 300,
                detailPanelBounds.Y + 80,
                260, 30);
            spriteBatch.Draw(CreateSolidColorTexture(XnaColor.Purple * 0.5f), reactionTimeRect, XnaColor.White);

            // Result panel
            XnaColor resultColor = target.IsCorrect ? XnaColor.Green : XnaColor.Red;
            Rectangle resultPanelRect = new Rectangle(
                detailPanelBounds.X + 20,
                detailPanelBounds.Y + 130,
                560, 50);
            spriteBatch.Draw(CreateSolidColorTexture(resultColor * 0.3f), resultPanelRect, XnaColor.White);

            // Explanation panel
            Rectangle explanationRect = new Rectangle(
                detailPanelBounds.X + 20,
                detailPanelBounds.Y + 200,
                560, 40);
            spriteBatch.Draw(CreateSolidColorTexture(XnaColor.LightBlue * 0.3f), explanationRect, XnaColor.White);

            // Close button
            Rectangle closeButtonRect = new Rectangle(
                detailPanelBounds.Right - 40,
                detailPanelBounds.Y + 10,
                30, 30);
            // The cross icon acts as the close button at the panel's top-right, x 1060 to 1090 and
            // y 310 to 340.
            spriteBatch.Draw(iconTextures["Cross"], closeButtonRect, XnaColor.White);

            // Handle close button click
            var mouseState = Mouse.GetState();
            // Closing is checked here in Draw, not in HandleInput, and reacts while the button is
            // held down rather than only on a new press.
            if (mouseState.LeftButton == ButtonState.Pressed && closeButtonRect.Contains(mouseState.Position))
            {
                // Clearing both values hides the overlay from the next Draw and removes the yellow
                // highlight from the grid.
                isShowingDetailedBreakdown = false;
                selectedQuestionIndex = -1;
            }
        }

        /// <summary>
        /// Draws four strips of the given thickness along the inside of the rectangle, so the
        /// border never extends past rect and the corners are covered twice.
        /// </summary>
        private void DrawRectangleBorder(Rectangle rect, XnaColor color, int thickness)
        {
            // Top
            spriteBatch.Draw(CreateSolidColorTexture(color), 
                new Rectangle(rect.X, rect.Y, rect.Width, thickness), XnaColor.White);
            // Bottom
            spriteBatch.Draw(CreateSolidColorTexture(color), 
                new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), XnaColor.White);
            // Left
            spriteBatch.Draw(CreateSolidColorTexture(color), 
                new Rectangle(rect.X, rect.Y, thickness, rect.Height), XnaColor.White);
            // Right
            spriteBatch.Draw(CreateSolidColorTexture(color), 
                new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), XnaColor.White);
        }

        /// <summary>
        /// Releases the named textures, the icon textures and every cached solid-color texture,
        /// then empties the cache.
        /// </summary>
        public void Dispose()
        {
            backgroundTexture?.Dispose();
            panelTexture?.Dispose();
            buttonTexture?.Dispose();
            starTexture?.Dispose();
            
            if (iconTextures != null)
            {
                foreach (var texture in iconTextures.Values)
                {
                    texture?.Dispose();
                }
            }

            foreach (var texture in solidColorTextures.Values)
            {
                texture?.Dispose();
            }
            // Clearing the dictionary means a later CreateSolidColorTexture call builds a new
            // texture instead of returning a disposed one.
            solidColorTextures.Clear();
        }
    }
}
