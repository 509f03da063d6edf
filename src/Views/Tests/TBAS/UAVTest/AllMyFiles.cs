// #################################################
// FILE: AFOQTTBASPrep/Views/Tests/TBAS/UAVTest/UAV Result Scene/UAVResultView.xaml.cs
// #################################################

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.ViewModels;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI;
using SkiaSharp;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest
{
    public sealed partial class UAVResultView : UserControl
    {
        #region Fields

        private readonly UAVResultViewModel viewModel;
        private readonly List<TargetData> targetData;
        private readonly Action onNavigateBack;
        private readonly Action onPlayAgain;
        private bool isHelpPageVisible = false;

        private readonly SolidColorBrush successBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 241, 0));
        private readonly SolidColorBrush failureBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 201, 22, 0));

        #endregion

        #region Constructor

        public UAVResultView(List<TargetData> testData, Action navigateBack, Action playAgain)
        {
            this.InitializeComponent();
            this.targetData = testData;
            this.onNavigateBack = navigateBack;
            this.onPlayAgain = playAgain;

            // Both back callbacks go to HandleNavigateBack, so the view model's two exit routes
            // behave the same.
            viewModel = new UAVResultViewModel(
                HandlePlayAgain,
                HandleNavigateBack,
                HandleNavigateBack
            );

            // Set scale transforms
            RatioBorder.RenderTransform = new ScaleTransform { CenterX = 0.5, CenterY = 0.5 };
            RatioBorder.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);

            ReactionTimeBorder.RenderTransform = new ScaleTransform { CenterX = 0.5, CenterY = 0.5 };
            ReactionTimeBorder.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);

            ProcessResults();
            StartEntranceAnimation();
            // Runs after ProcessResults and the entrance animation, and is not awaited: the
            // constructor returns at the first await and the view is shown while the save
            // continues. Any exception inside the save is swallowed, so a failed save leaves the
            // screen unchanged.
            SaveResultsToDatabase();
            CheckForAppReview();

            this.IsTabStop = true;
            this.Loaded += OnLoaded;
            this.PreviewKeyDown += OnPreviewKeyDown;
        }

        #endregion

        #region Event Handlers

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Keyboard handling depends on this control having focus. IsTabStop is set in the
            // constructor so that Focus can succeed.
            Focus(FocusState.Programmatic);
        }

        #endregion

        #region Processing

        private void ProcessResults()
        {
            // On null or empty data the cells keep no text and no colour, and no results are shown
            // or sound played. The constructor still starts the animation and the save.
            if (targetData == null || targetData.Count == 0)
                return;

            int total = targetData.Count;
            int correct = targetData.Count(t => t.IsCorrect);
            // Example: 8 correct of 10 gives 80.0, which is exactly on the pass threshold and
            // shows green. The total > 0 guard never fails here, because the empty list already
            // returned above.
            double accuracy = total > 0 ? correct * 100.0 / total : 0;

            var correctTargets = targetData.Where(t => t.IsCorrect).ToList();
            // The average uses the full target list, with the helper expected to consider only
            // correct ones. It is rounded before the 2.5 s comparison, so 2.495 rounds to 2.50 and
            // shows as a fail.
            double avgReactionTime = Math.Round(UAVTestResult.CalculateAverageReactionTimeForCorrectTargets(targetData), 2, MidpointRounding.AwayFromZero);

            RatioValue.Text = $"{correct}/{total}";

            // Update ratio colors based on 80% threshold
            if (accuracy >= 80.0)
            {
                RatioBorder.BorderBrush = successBrush;
                RatioTitle1.Foreground = successBrush;
                RatioTitle2.Foreground = successBrush;
                RatioTitle3.Foreground = successBrush;
                RatioValue.Foreground = successBrush;
            }
            else
            {
                RatioBorder.BorderBrush = failureBrush;
                RatioTitle1.Foreground = failureBrush;
                RatioTitle2.Foreground = failureBrush;
                RatioTitle3.Foreground = failureBrush;
                RatioValue.Foreground = failureBrush;
            }

            // With no correct targets there is nothing to average, so the time shows "NA" and is
            // always coloured as a fail.
            if (correctTargets.Count == 0)
            {
                ReactionTimeValue.Text = "NA";
                ReactionTimeBorder.BorderBrush = failureBrush;
                ReactionTitle1.Foreground = failureBrush;
                ReactionTitle2.Foreground = failureBrush;
                ReactionTitle3.Foreground = failureBrush;
                ReactionTimeValue.Foreground = failureBrush;
            }
            else
            {
                ReactionTimeValue.Text = avgReactionTime.ToString("F2");
                
                if (avgReactionTime >= 2.5)
                {
                    ReactionTimeBorder.BorderBrush = failureBrush;
                    ReactionTitle1.Foreground = failureBrush;
                    ReactionTitle2.Foreground = failureBrush;
                    ReactionTitle3.Foreground = failureBrush;
                    ReactionTimeValue.Foreground = failureBrush;
                }
                else
                {
                    ReactionTimeBorder.BorderBrush = successBrush;
                    ReactionTitle1.Foreground = successBrush;
                    ReactionTitle2.Foreground = successBrush;
                    ReactionTitle3.Foreground = successBrush;
                    ReactionTimeValue.Foreground = successBrush;
                }
            }

            var results = new UAVGameResults
            {
                TestData = targetData,
                TotalQuestions = total,
                CorrectAnswers = correct,
                AccuracyPercent = accuracy,
                WasHardMode = targetData.FirstOrDefault()?.DifficultyIsHard ?? false,
                WasRapidFireMode = false
            };

            viewModel.DisplayResults(results);
            PlayResultSound(accuracy);
        }

        private async Task SaveResultsToDatabase()
        {
            try 
            {
                // Convert to UAVTestResult model
                var testResult = Models.UAVTestResult.CreateFromTargetData(targetData);
                var dataService = new Services.UAVDataService();
                await dataService.SaveTestResultAsync(testResult, targetData);
            }
            catch (Exception) { }
        }

        private async Task CheckForAppReview()
        {
            try 
            {
                if (targetData == null || targetData.Count == 0) return;

                int correct = targetData.Count(t => t.IsCorrect);
                int total = targetData.Count;
                double accuracy = total > 0 ? correct * 100.0 / total : 0;

                if (accuracy >= 80.0)
                {
                    // This delay has no effect after it finishes. Like the save, it is started
                    // without being awaited.
                    await Task.Delay(1500);
                }
            }
            catch (Exception) { }
        }

        private void PlayResultSound(double accuracyPercent)
        {
            var soundManager = Services.SoundManager.Instance;
            // Three sound bands: 80 and above plays the correct sound, 60 up to 80 plays the
            // toggle sound, and below 60 plays the incorrect sound. The 80 matches the colour
            // threshold in ProcessResults.
            if (accuracyPercent >= 80) soundManager?.PlayCorrect();
            else if (accuracyPercent >= 60) soundManager?.PlayLSKToggle();
            else soundManager?.PlayIncorrect();
        }

        #endregion

        #region Animation

        private void StartEntranceAnimation()
        {
            var storyboard = Resources["EntranceAnimation"] as Storyboard;
            storyboard?.Begin();
        }

        #endregion

        #region Button Handlers

        private void OnDoneButtonClick(object sender, RoutedEventArgs e)
        {
            Services.SoundManager.Instance?.PlayLSKToggle();
            HandleNavigateBack();
        }

        private void OnHelpButtonClick(object sender, RoutedEventArgs e)
        {
            Services.SoundManager.Instance?.PlayLSKToggle();
            isHelpPageVisible = true;
            HelpOverlay.Visibility = Visibility.Visible;
        }

        private void OnHelpBackClick(object sender, RoutedEventArgs e)
        {
            Services.SoundManager.Instance?.PlayLSKToggle();
            isHelpPageVisible = false;
            HelpOverlay.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Keyboard

        private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // While help is open, every key is swallowed here except Escape, which closes it.
            // Enter and Space cannot leave the result screen behind the overlay.
            if (isHelpPageVisible)
            {
                if (e.Key == VirtualKey.Escape)
                {
                    isHelpPageVisible = false;
                    HelpOverlay.Visibility = Visibility.Collapsed;
                    e.Handled = true;
                }
                return;
            }

            switch (e.Key)
            {
                case VirtualKey.Enter:
                case VirtualKey.Space:
                    HandleNavigateBack();
                    e.Handled = true;
                    break;
                case VirtualKey.H:
                    // Calls the click handler with null arguments, so that handler must not use
                    // sender or e. It also plays the toggle sound.
                    OnHelpButtonClick(null, null);
                    e.Handled = true;
                    break;
            }
        }

        #endregion

        #region Navigation

        private void HandleNavigateBack()
        {
            onNavigateBack?.Invoke();
        }

        private void HandlePlayAgain()
        {
            onPlayAgain?.Invoke();
        }

        #endregion
    }
}


// #################################################
// FILE: AFOQTTBASPrep/Views/Tests/TBAS/UAVTest/Handler/UAVSceneManager.cs
// #################################################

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

    /// <summary>
    /// Owns one scene at a time, chosen by currentSceneType. Shared systems live as long as the
    /// manager, and scene swaps happen behind a black fade.
    /// </summary>
    public class UAVSceneManager : IDisposable
    {
        #region Fields

        private GraphicsDevice graphicsDevice;
        private SpriteBatch spriteBatch;
        private Microsoft.Xna.Framework.Content.ContentManager content;
        private UAVSceneType currentSceneType;
        private UAVSceneType nextSceneType;
        private bool isTransitioning;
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
        private ColorAnimation fadeAnimation;
        private System.Threading.Tasks.Task backgroundDataTask;

        #endregion

        #region Properties

        /// <summary>
        /// Invoked when user wants to navigate back to the main app (e.g. Menu back button)
        /// </summary>
        public Action OnExitSimulator { get; set; }

        #endregion

        #region Constructor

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
            soundManager = SoundManager.Instance;
            dataService = new UAVDataService();

            // Create fade texture
            fadeTexture = new Texture2D(graphicsDevice, 1, 1);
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
            switch (currentSceneType)
            {
                case UAVSceneType.Menu:
                    // Exit simulator entirely
                    OnExitSimulator?.Invoke();
                    break;
                case UAVSceneType.Game:
                    // The confirmation currently confirms at once, so a back press during a game
                    // goes straight to the menu.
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
            // A second request during a fade is dropped, not queued. A retry or back press made
            // mid-fade is therefore lost.
            if (isTransitioning)
                return;

            isTransitioning = true;
            nextSceneType = newScene;
            transitionProgress = 0;

            // Start fade out
            fadeAnimation = animationSystem.CreateColorAnimation(
                Color.Transparent,
                Color.Black,
                0.25f,
                Animation.Easing.EaseInQuad
            );
        }

        private void CompleteTransition()
        {
            // Runs at the fade's midpoint, while the screen is fully black, so the old scene
            // vanishes and the new one appears unseen. This also clears all particles, because the
            // particle system is shared across scenes.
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
                // No scene is created here. Arriving at Result through a transition draws only the
                // black clear and particles until HandleTestComplete sets resultScene.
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
        /// This switches to the result scene without a fade and without cleaning up the game scene,
        /// so gameScene stays allocated until the next transition. CleanupCurrentScene then sees
        /// Result and disposes only resultScene.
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

        private async void SaveTestDataAsync(List<TargetData> testData)
        {
            // The task is kept so Dispose can wait on it. A second call replaces the reference,
            // and Dispose then waits only for the newer save.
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
            // Progress runs from 0 to 1 over TransitionDuration (0.5 s), so at 60 fps each frame
            // adds about 0.0167 / 0.5 = 0.033 and the fade takes about 30 frames. The fade-out and
            // fade-in animations are 0.25 s each, which matches the 0.5 midpoint.
            transitionProgress += (float)gameTime.ElapsedGameTime.TotalSeconds / TransitionDuration;

            // The scene-type check stops CompleteTransition from running again on later frames,
            // because it sets currentSceneType to nextSceneType. A transition whose target equals
            // the current scene never swaps anything and only fades.
            if (transitionProgress >= 0.5f && currentSceneType != nextSceneType)
            {
                // Midway point - cleanup old scene and prepare new one
                CompleteTransition();
            }

            if (transitionProgress >= 1.0f)
            {
                isTransitioning = false;
                fadeAnimation = null;
            }
        }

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
                // A separate Begin/End pair draws the overlay last, on top of the scene and
                // particles. The 1×1 black texture is stretched to the viewport and tinted by the
                // animated colour.
                spriteBatch.Begin();
                var viewport = graphicsDevice.Viewport;
                spriteBatch.Draw(fadeTexture, new Microsoft.Xna.Framework.Rectangle(0, 0, viewport.Width, viewport.Height), fadeAnimation.CurrentColor);
                spriteBatch.End();
            }
        }

        #endregion

        #region IDisposable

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
