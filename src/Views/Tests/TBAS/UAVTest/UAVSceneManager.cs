/*
 * Runs a menu, a game and a result scene, with one active at a time chosen by currentSceneType;
 * Update and Draw pass each frame to that scene. Scene callbacks call TransitionToScene, which
 * starts a fade to black. UpdateTransition then advances the transition each frame: at the halfway
 * point it disposes the old scene and builds the new one, and at full progress it ends the fade.
 * The sprite batch, particle and animation systems and data service are created once and shared by
 * every scene. Finishing a test switches straight to the result scene without a fade and starts a
 * background save, which Dispose waits up to two seconds for.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Animation;
    using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Effects;
    using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;
    using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.ResultScene;
    using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.GameScene;
    using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;

    public class UAVSceneManager : IDisposable
    {
        #region Fields

        private GraphicsDevice graphicsDevice;
        private SpriteBatch spriteBatch;
        private Microsoft.Xna.Framework.Content.ContentManager content;
        /// <summary>
        /// currentSceneType selects the scene for Update, Draw and cleanup, and nextSceneType holds
        /// the target during a transition. CompleteTransition copies one into the other, and the
        /// check in UpdateTransition relies on that so the swap runs only once.
        /// </summary>
        private UAVSceneType currentSceneType;
        private UAVSceneType nextSceneType;
        private bool isTransitioning;
        /// <summary>
        /// Runs from 0 to 1 over TransitionDuration seconds; at 60 frames per second each frame
        /// adds about 0.0167 / 0.5 = 0.033, so a transition takes about 30 frames.
        /// </summary>
        private float transitionProgress;
        private const float TransitionDuration = 0.5f;
        private UAVMenuSceneGame menuScene;
        private UAVGameScene gameScene;
        private UAVResultScene resultScene;
        private ParticleSystem particleSystem;
        private AnimationSystem animationSystem;
        private SoundManager soundManager;
        private UAVDataService dataService;
        private Texture2D fadeTexture;
        /// <summary>
        /// Supplies the overlay colour during a transition and is set to null once the transition
        /// ends.
        /// </summary>
        private ColorAnimation fadeAnimation;
        /// <summary>
        /// Holds the latest save task so Dispose can wait on it; each new save replaces it.
        /// </summary>
        private System.Threading.Tasks.Task backgroundDataTask;

        #endregion

        #region Properties

        /// <summary>
        /// Invoked when user wants to navigate back to the main app (e.g. Menu back button)
        /// </summary>
        public Action OnExitSimulator { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// The sprite batch must exist before InitializeSharedSystems, because the particle system
        /// receives it. The menu is then built directly, with no fade.
        /// </summary>
        public UAVSceneManager(GraphicsDevice device, Microsoft.Xna.Framework.Content.ContentManager contentManager)
        {
            graphicsDevice = device;
            content = contentManager;
            spriteBatch = new SpriteBatch(graphicsDevice);

            InitializeSharedSystems();

            currentSceneType = UAVSceneType.Menu;
            // Load MenuScene directly without transition
            LoadMenuScene();
        }

        private void InitializeSharedSystems()
        {
            particleSystem = new ParticleSystem(graphicsDevice, spriteBatch);
            animationSystem = new AnimationSystem(graphicsDevice, particleSystem);
            // A shared instance rather than one created here, so Dispose does not dispose it.
            soundManager = SoundManager.Instance;
            dataService = new UAVDataService();

            // Create fade texture
            fadeTexture = new Texture2D(graphicsDevice, 1, 1);
            // A single black pixel that Draw stretches over the viewport and tints with the fade
            // colour.
            fadeTexture.SetData(new[] { Color.Black });
        }

        #endregion

        #region Scene Management

        private void LoadMenuScene()
        {
            menuScene = new UAVMenuSceneGame(graphicsDevice, spriteBatch, soundManager)
            {
                OnStartGame = HandleStartGame,
                OnNavigateBack = HandleNavigateBack,
                OnShowHelp = HandleShowHelp
            };
        }

        private void HandleStartGame()
        {
            TransitionToScene(UAVSceneType.Game);
        }

        private void HandleNavigateBack()
        {
            // What back does depends on the active scene: leave the simulator from the menu,
            // return to the menu from the game or the results.
            switch (currentSceneType)
            {
                case UAVSceneType.Menu:
                    // Exit simulator entirely
                    OnExitSimulator?.Invoke();
                    break;
                case UAVSceneType.Game:
                    // ShowQuitConfirmation invokes its action at once, so back in the game goes
                    // straight to a transition to the menu.
                    ShowQuitConfirmation(() =>
                    {
                        TransitionToScene(UAVSceneType.Menu);
                    });
                    break;
                case UAVSceneType.Result:
                    TransitionToScene(UAVSceneType.Menu);
                    break;
            }
        }

        private void HandleShowHelp()
        {
        }

        private void ShowQuitConfirmation(Action onConfirm)
        {
            onConfirm?.Invoke();
        }

        private void TransitionToScene(UAVSceneType newScene)
        {
            // A request made while a transition is running is ignored, so repeated clicks cannot
            // restart the fade or overwrite nextSceneType.
            if (isTransitioning)
                return;

            isTransitioning = true;
            nextSceneType = newScene;
            // The 0.25 s fade-out is half of TransitionDuration, so the screen is fully black at
            // progress 0.5, when the scenes are swapped.
            transitionProgress = 0;

            // Start fade out
            fadeAnimation = animationSystem.CreateColorAnimation(
                Color.Transparent,
                Color.Black,
                0.25f,
                Animation.Easing.EaseInQuad
            );
        }

        /// <summary>
        /// Runs at the midpoint behind the black overlay. It disposes the outgoing scene, switches
        /// the type, builds the incoming scene and starts the 0.25 s fade-in that fills the second
        /// half.
        /// </summary>
        private void CompleteTransition()
        {
            CleanupCurrentScene();
            
            currentSceneType = nextSceneType;
            
            switch (currentSceneType)
            {
                case UAVSceneType.Menu:
                    LoadMenuScene();
                    break;
                case UAVSceneType.Game:
                    LoadGameScene();
                    break;
                // No scene is created here, and the null-conditional calls in Update and Draw skip
                // a null resultScene.
                case UAVSceneType.Result:
                    // Result scene needs data - will be loaded separately
                    break;
            }

            // Start fade in
            fadeAnimation = animationSystem.CreateColorAnimation(
                Color.Black,
                Color.Transparent,
                0.25f,
                Animation.Easing.EaseOutQuad
            );
        }

        private void LoadGameScene()
        {
            gameScene = new UAVGameScene(graphicsDevice, spriteBatch)
            {
                OnNavigateBack = HandleNavigateBack,
                OnTestComplete = HandleTestComplete
            };
        }

        /// <summary>
        /// The save starts first, then the result scene is built, then the type is switched with no
        /// fade. The result scene's retry and back buttons use TransitionToScene, which disposes
        /// the result scene at the midpoint.
        /// </summary>
        private void HandleTestComplete(List<TargetData> testData)
        {
            // Save data immediately but without cleaning up the current scene
            SaveTestDataAsync(testData);
            
            // Create result scene
            resultScene = new UAVResultScene(graphicsDevice, spriteBatch, testData)
            {
                OnNavigateBack = () => TransitionToScene(UAVSceneType.Menu),
                OnRetryTest = () => TransitionToScene(UAVSceneType.Game),
                OnShareResults = HandleShareResults
            };
            
            // Change current scene type directly without transition
            currentSceneType = UAVSceneType.Result;
        }

        /// <summary>
        /// Stores the Task.Run task and returns at once. The try/catch inside the task swallows
        /// save errors, so the task completes without faulting and Dispose's Wait does not throw
        /// for them.
        /// </summary>
        private async void SaveTestDataAsync(List<TargetData> testData)
        {
            backgroundDataTask = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await dataService.SaveTestDataAsync(testData);
                }
                catch (Exception)
                {
                    // Silently handle errors
                }
            });
        }

        private void HandleShareResults(UAVTestResult result)
        {
        }

        /// <summary>
        /// Disposes only the scene that matches currentSceneType and nulls its field, so later
        /// null-conditional calls skip it. It also clears particles so effects do not carry over
        /// into the next scene.
        /// </summary>
        private void CleanupCurrentScene()
        {
            switch (currentSceneType)
            {
                case UAVSceneType.Menu:
                    menuScene?.Dispose();
                    menuScene = null;
                    break;
                case UAVSceneType.Game:
                    gameScene?.Dispose();
                    gameScene = null;
                    break;
                case UAVSceneType.Result:
                    resultScene?.Dispose();
                    resultScene = null;
                    break;
            }
            particleSystem?.Clear();
        }

        #endregion

        #region Update & Draw

        /// <summary>
        /// The shared systems update every frame, even during a transition, so the fade animation
        /// keeps advancing while the active scene is paused.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // Update shared systems
            particleSystem?.Update(gameTime);
            animationSystem?.Update(gameTime);

            // Handle transition
            if (isTransitioning)
            {
                UpdateTransition(gameTime);
            }
            else
            {
                // Update current scene
                switch (currentSceneType)
                {
                    case UAVSceneType.Menu:
                        menuScene?.Update(gameTime);
                        break;
                    case UAVSceneType.Game:
                        gameScene?.Update(gameTime);
                        break;
                    case UAVSceneType.Result:
                        resultScene?.Update(gameTime);
                        break;
                }
            }
        }

        private void UpdateTransition(GameTime gameTime)
        {
            // Progress is elapsed seconds divided by the duration; a 16 ms frame adds 0.016 / 0.5
            // = 0.032.
            transitionProgress += (float)gameTime.ElapsedGameTime.TotalSeconds / TransitionDuration;

            // Once CompleteTransition sets currentSceneType to nextSceneType, this check fails, so
            // the swap happens once. If the target equals the current scene, only the fade plays.
            if (transitionProgress >= 0.5f && currentSceneType != nextSceneType)
            {
                // Midway point - cleanup old scene and prepare new one
                CompleteTransition();
            }

            // Clearing the flag lets Update resume the scene and stops Draw from drawing the
            // overlay.
            if (transitionProgress >= 1.0f)
            {
                isTransitioning = false;
                fadeAnimation = null;
            }
        }

        /// <summary>
        /// Draw order is clear, scene, shared particles, then the fade overlay, so the overlay
        /// covers everything during a transition.
        /// </summary>
        public void Draw(GameTime gameTime)
        {
            // Clear with black background
            graphicsDevice.Clear(Color.Black);

            // Draw current scene
            switch (currentSceneType)
            {
                case UAVSceneType.Menu:
                    menuScene?.Draw(gameTime);
                    break;
                case UAVSceneType.Game:
                    gameScene?.Draw(gameTime);
                    break;
                case UAVSceneType.Result:
                    resultScene?.Draw(gameTime);
                    break;
            }

            // Draw particles (shared across scenes)
            particleSystem?.Draw();

            // Draw fade overlay for transitions
            if (isTransitioning && fadeAnimation != null)
            {
                spriteBatch.Begin();
                var viewport = graphicsDevice.Viewport;
                // The alpha of CurrentColor, animated between transparent and black, sets how dark
                // the screen is.
                spriteBatch.Draw(fadeTexture, new Microsoft.Xna.Framework.Rectangle(0, 0, viewport.Width, viewport.Height), fadeAnimation.CurrentColor);
                spriteBatch.End();
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// The wait is capped at two seconds, so shutdown is not held up indefinitely by a slow
        /// save; disposal continues after the timeout either way.
        /// </summary>
        public void Dispose()
        {
            // Wait for background data saving to complete
            backgroundDataTask?.Wait(System.TimeSpan.FromSeconds(2.0));
            
            CleanupCurrentScene();
            particleSystem?.Clear();
            dataService?.Dispose();
            fadeTexture?.Dispose();
            spriteBatch?.Dispose();
        }

        #endregion
    }
}
