/*
 * Backs the UAV test's start menu. It copies the shared UAVSettings singleton into bindable
 * properties and writes every user change straight back to it. Setting commands are ignored while
 * the countdown, help or report-errors overlay is active. Starting runs a six-second countdown
 * before invoking the start callback. Going back either cancels a running countdown or, when no
 * overlay is open, invokes the back callback.
 */
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Models;
using AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;

namespace AFOQTTBASPrep.Views.Tests.TBAS.UAVTest.ViewModels;

public partial class UAVMenuViewModel : ObservableObject
{
    private readonly UAVSettings settings;
    private readonly SoundManager soundManager;
    private readonly Action onStartGame;
    private readonly Action onNavigateBack;
    /// <summary>
    /// Generation counter for countdowns. Each start increments it, and a pending countdown loop
    /// exits after its delay once the number it captured no longer matches.
    /// </summary>
    private int countdownRun;

    [ObservableProperty]
    private bool isCountdownActive;

    [ObservableProperty]
    private int countdownValue = 6;

    [ObservableProperty]
    private bool isHelpVisible;

    [ObservableProperty]
    private bool isReportErrorsVisible;

    [ObservableProperty]
    private string questionsText = "20 Questions";

    [ObservableProperty]
    private bool isDifficultyHard;

    [ObservableProperty]
    private bool isRapidFireMode = true;

    [ObservableProperty]
    private bool isShowCorrectAnswerMode = true;

    [ObservableProperty]
    private double tapToStartOpacity = 1.0;

    public UAVMenuViewModel(Action onStartGame, Action onNavigateBack)
    {
        this.onStartGame = onStartGame;
        this.onNavigateBack = onNavigateBack;
        this.settings = UAVSettings.Instance;
        this.soundManager = SoundManager.Instance;

        // Loaded once at construction, so the menu reflects whatever the singleton held before
        // this view model existed.
        LoadSettings();
    }

    private void LoadSettings()
    {
        IsDifficultyHard = settings.DifficultyIsHard;
        IsRapidFireMode = settings.IsRapidFireMode;
        IsShowCorrectAnswerMode = settings.IsShowCorrectAnswerIfIncorrect;
        QuestionsText = $"{settings.TotalTestQuestions} Questions";
    }

    [RelayCommand]
    private void SetEasyDifficulty()
    {
        // Settings stay locked while a countdown or either overlay is showing.
        if (IsCountdownActive || IsHelpVisible || IsReportErrorsVisible) return;
        // Acts only on an actual change, so pressing Easy when already easy plays no sound.
        if (IsDifficultyHard)
        {
            IsDifficultyHard = false;
            settings.DifficultyIsHard = false;
            soundManager.PlayLSKToggle();
        }
    }

    [RelayCommand]
    private void SetHardDifficulty()
    {
        if (IsCountdownActive || IsHelpVisible || IsReportErrorsVisible) return;
        if (!IsDifficultyHard)
        {
            IsDifficultyHard = true;
            settings.DifficultyIsHard = true;
            soundManager.PlayLSKToggle();
        }
    }

    [RelayCommand]
    private void IncreaseQuestions()
    {
        if (IsCountdownActive || IsHelpVisible || IsReportErrorsVisible) return;
        // Keeps the count within 1 to 48. At 48 an increase does nothing and plays no sound.
        if (settings.TotalTestQuestions < 48)
        {
            settings.TotalTestQuestions++;
            QuestionsText = $"{settings.TotalTestQuestions} Questions";
            soundManager.PlayLSKToggle();
        }
    }

    [RelayCommand]
    private void DecreaseQuestions()
    {
        if (IsCountdownActive || IsHelpVisible || IsReportErrorsVisible) return;
        if (settings.TotalTestQuestions > 1)
        {
            settings.TotalTestQuestions--;
            QuestionsText = $"{settings.TotalTestQuestions} Questions";
            soundManager.PlayLSKToggle();
        }
    }

    [RelayCommand]
    private void ToggleRapidFire()
    {
        if (IsCountdownActive || IsHelpVisible || IsReportErrorsVisible) return;
        IsRapidFireMode = !IsRapidFireMode;
        settings.IsRapidFireMode = IsRapidFireMode;
        soundManager.PlayLSKToggle();
    }

    [RelayCommand]
    private void ToggleShowCorrect()
    {
        if (IsCountdownActive || IsHelpVisible || IsReportErrorsVisible) return;
        IsShowCorrectAnswerMode = !IsShowCorrectAnswerMode;
        settings.IsShowCorrectAnswerIfIncorrect = IsShowCorrectAnswerMode;
        soundManager.PlayLSKToggle();
    }

    [RelayCommand]
    private async void StartGameWithCountdown()
    {
        if (IsCountdownActive || IsHelpVisible || IsReportErrorsVisible) return;

        int run = ++countdownRun;
        IsCountdownActive = true;
        CountdownValue = 6;

        while (CountdownValue > 0)
        {
            await Task.Delay(1000);
            // Returns without starting if back cleared IsCountdownActive or a newer countdown
            // began during this delay.
            if (!IsCountdownActive || run != countdownRun) return;
            CountdownValue--;
            if (CountdownValue > 0)
            {
                soundManager.PlayBeep();
            }
        }

        IsCountdownActive = false;
        onStartGame?.Invoke();
    }

    [RelayCommand]
    private void ShowHelp()
    {
        // Help can open over nothing but the idle menu. Opening it plays no sound, while closing
        // does.
        if (IsCountdownActive || IsReportErrorsVisible) return;
        IsHelpVisible = true;
    }

    [RelayCommand]
    private void HideHelp()
    {
        // Unguarded, so the overlay can always be closed.
        IsHelpVisible = false;
        soundManager.PlayLSKToggle();
    }

    [RelayCommand]
    private void ShowReportErrors()
    {
        if (IsCountdownActive || IsHelpVisible) return;
        IsReportErrorsVisible = true;
        soundManager.PlayLSKToggle();
    }

    [RelayCommand]
    private void HideReportErrors()
    {
        IsReportErrorsVisible = false;
    }

    [RelayCommand]
    private void NavigateBack()
    {
        if (IsCountdownActive)
        {
            // Cancels rather than leaving the menu. The pending loop sees the cleared flag after
            // its current delay and returns.
            IsCountdownActive = false;
            CountdownValue = 6;
            return;
        }

        // While an overlay is open, back does nothing. The overlay must be closed through its hide
        // command first.
        if (!IsHelpVisible && !IsReportErrorsVisible)
        {
            onNavigateBack?.Invoke();
        }
    }
}
