/*
 * Hosts the menu, game and results view models, switches between them through CurrentScene, and
 * wires each child's callbacks to its own transition methods. StartGame loads the current settings
 * into the game, and ShowResults stops the game, starts saving the test data and shows the
 * results. ShowMenu returns to the menu, and NavigateBack cleans up before handing control to the
 * owner. IsTransitioning is checked at the start of every transition so a call made while one is
 * running returns early.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.ViewModels
{
    /// <summary>
    /// Main ViewModel for the UAV Simulator. Manages scene state and child ViewModels.
    /// </summary>
    public partial class UAVSimulatorViewModel : ObservableObject
    {
        // Scene state enum
        public enum SceneState
        {
            /// <summary>
            /// Menu is the first member, so CurrentScene starts as Menu before any transition runs.
            /// </summary>
            Menu,
            Game,
            Results
        }

        // Observable properties
        [ObservableProperty]
        private SceneState currentScene;

        [ObservableProperty]
        private bool isGameActive;

        [ObservableProperty]
        private bool isTransitioning;

        // Child ViewModels
        public UAVMenuViewModel MenuViewModel { get; }
        public UAVGameViewModel GameViewModel { get; }
        public UAVResultViewModel ResultViewModel { get; }

        // Services
        private readonly UAVDataService dataService;
        private readonly SoundManager soundManager;
        private readonly UAVSettings settings;

        // Navigation callback
        private readonly Action onNavigateBack;

        /// <summary>
        /// The children are built here with this instance's methods as callbacks, so play-again on
        /// the results screen reuses StartGame and exit there reuses NavigateBack.
        /// </summary>
        public UAVSimulatorViewModel(Action onNavigateBack)
        {
            this.onNavigateBack = onNavigateBack;

            // Initialize services
            dataService = new UAVDataService();
            soundManager = SoundManager.Instance;
            settings = UAVSettings.Instance;

            // Initialize child ViewModels with callbacks
            MenuViewModel = new UAVMenuViewModel(
                StartGame,
                NavigateBack
            );

            GameViewModel = new UAVGameViewModel(
                ShowResults,
                ShowMenu
            );

            ResultViewModel = new UAVResultViewModel(
                onPlayAgain: StartGame,
                onReturnToMenu: ShowMenu,
                onExit: NavigateBack
            );
        }

        [RelayCommand]
        private void StartGame()
        {
            // The flag is set and cleared within this one synchronous call, so it only blocks
            // transitions started from inside it, such as a callback fired during InitializeGame.
            if (IsTransitioning) return;
            IsTransitioning = true;

            // Initialize game with current settings
            GameViewModel.InitializeGame(
                settings.TotalTestQuestions,
                settings.DifficultyIsHard,
                settings.IsRapidFireMode,
                settings.IsShowCorrectAnswerIfIncorrect
            );

            // Switch to game scene
            CurrentScene = SceneState.Game;
            IsGameActive = true;

            IsTransitioning = false;
        }

        private void ShowResults(UAVGameResults results)
        {
            if (IsTransitioning) return;
            // The save task is discarded, not awaited: results show at once, and a failed save is
            // not observed here.
            IsTransitioning = true;

            // Stop game
            IsGameActive = false;

            // Save test data
            _ = dataService.SaveTestDataAsync(results.TestData);

            // Display results
            ResultViewModel.DisplayResults(results);

            // Switch to results scene
            CurrentScene = SceneState.Results;

            IsTransitioning = false;
        }

        [RelayCommand]
        private void ShowMenu()
        {
            if (IsTransitioning) return;
            IsTransitioning = true;

            // Stop game
            IsGameActive = false;

            // Switch to menu scene
            CurrentScene = SceneState.Menu;

            IsTransitioning = false;
        }

        [RelayCommand]
        private void NavigateBack()
        {
            // NavigateBack checks the flag but never sets it, and Cleanup disposes the data
            // service, so later saves through this instance cannot count on it.
            if (IsTransitioning) return;

            // Cleanup resources
            Cleanup();

            // Navigate back to main menu
            onNavigateBack?.Invoke();
        }

        /// <summary>
        /// Cleanup all resources.
        /// </summary>
        private void Cleanup()
        {
            // Marks the game inactive, then asks the game view model to clean up before the data
            // service is disposed.
            IsGameActive = false;
            GameViewModel?.Cleanup();
            dataService?.Dispose();
        }
    }
}
