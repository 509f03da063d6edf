/*
 * Holds one lesson's review questions and steps through them one at a time, exposing the current
 * question and position text for binding. SetLessonReview loads a list and resets to the first
 * question, and the Next and Previous commands move the index within bounds. After each change
 * RaiseReviewStateChanged re-announces every computed property and re-queries both commands,
 * because those properties have no change notification of their own. CompleteReviewAsync records
 * completion in order: a local save, a syllabus progress refresh, then a sync call that is not
 * awaited.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AFOQTTBASPrep.ViewModels
{
    public sealed partial class LessonReviewViewModel : ObservableObject
    {
        /// <summary>
        /// Callback supplied by the owner; if it is null, the Back command does nothing.
        /// </summary>
        private readonly Action onNavigateBack;

        public LessonReviewViewModel(Action onNavigateBack)
        {
            this.onNavigateBack = onNavigateBack;

            BackCommand = new RelayCommand(ExecuteBack);
            // The CanExecute delegates are only re-evaluated when RaiseReviewStateChanged calls
            // NotifyCanExecuteChanged, so button enablement lags until then.
            PreviousQuestionCommand = new RelayCommand(
                ExecutePreviousQuestion,
                CanExecutePreviousQuestion);
            NextQuestionCommand = new RelayCommand(
                ExecuteNextQuestion,
                CanExecuteNextQuestion);
        }

        [ObservableProperty]
        private string trackId = string.Empty;

        [ObservableProperty]
        private string lessonId = string.Empty;

        [ObservableProperty]
        private string lessonTitle = string.Empty;

        [ObservableProperty]
        private List<ReviewQuestion> reviewQuestions = new();

        [ObservableProperty]
        private int currentQuestionIndex;

        [ObservableProperty]
        private bool isReviewCompleted;

        /// <summary>
        /// Returns null for an empty list or an out-of-range index, for example index 3 with 3
        /// questions.
        /// </summary>
        public ReviewQuestion? CurrentQuestion =>
            ReviewQuestions.Count > 0 &&
            CurrentQuestionIndex >= 0 &&
            CurrentQuestionIndex < ReviewQuestions.Count
                ? ReviewQuestions[CurrentQuestionIndex]
                : null;

        public bool HasReviewQuestions => ReviewQuestions.Count > 0;

        public bool HasPreviousQuestion => CurrentQuestionIndex > 0;

        /// <summary>
        /// With an empty list, Count - 1 is -1, so this is false at index 0. With 3 questions at
        /// index 2, 2 &lt; 2 is false.
        /// </summary>
        public bool HasNextQuestion => CurrentQuestionIndex < ReviewQuestions.Count - 1;

        /// <summary>
        /// The index is zero-based, so index 1 of 3 questions shows "Question 2 of 3".
        /// </summary>
        public string QuestionNumberDisplay =>
            HasReviewQuestions
                ? $"Question {CurrentQuestionIndex + 1} of {ReviewQuestions.Count}"
                : "Question 0 of 0";

        public string ProgressText =>
            HasReviewQuestions
                ? $"{CurrentQuestionIndex + 1}/{ReviewQuestions.Count}"
                : "0/0";

        public IRelayCommand BackCommand { get; }

        public IRelayCommand NextQuestionCommand { get; }

        public IRelayCommand PreviousQuestionCommand { get; }

        public void SetLessonReview(
            string trackId,
            string lessonId,
            string lessonTitle,
            List<ReviewQuestion> reviewQuestions)
        {
            TrackId = trackId;
            LessonId = lessonId;
            LessonTitle = lessonTitle;
            // A null list becomes an empty one, so the Count checks in the computed properties
            // never hit null.
            ReviewQuestions = reviewQuestions ?? new List<ReviewQuestion>();
            CurrentQuestionIndex = 0;
            IsReviewCompleted = false;
            // The generated setters above notify only their own property, so the derived values
            // and command states need this explicit refresh.
            RaiseReviewStateChanged();
        }

        public async Task CompleteReviewAsync()
        {
            // Without both ids nothing is saved and IsReviewCompleted stays false.
            if (string.IsNullOrWhiteSpace(TrackId) ||
                string.IsNullOrWhiteSpace(LessonId))
            {
                return;
            }

            try
            {
                // Set before the save is awaited, so it stays true even if the save throws.
                IsReviewCompleted = true;
                await UserProgressService.Instance.MarkLessonCompleteAsync(TrackId, LessonId);
                await SyllabusDataService.Instance.RefreshProgressAsync();
                // The task is discarded, so failures of the sync call are not caught by the
                // handler below.
                _ = ProgressSyncManager.Instance.RecordLessonCompletionAsync(TrackId, LessonId);
            }
            catch (Exception ex)
            {
                // Errors only reach debug output; the caller never sees an exception.
                System.Diagnostics.Debug.WriteLine($"Lesson review completion error: {ex.Message}");
            }
        }

        private void ExecuteBack()
        {
            onNavigateBack?.Invoke();
        }

        private void ExecuteNextQuestion()
        {
            // This guard still holds if the method runs while the command's enabled state is
            // stale.
            if (!HasNextQuestion)
            {
                return;
            }

            CurrentQuestionIndex++;
            RaiseReviewStateChanged();
        }

        private void ExecutePreviousQuestion()
        {
            if (!HasPreviousQuestion)
            {
                return;
            }

            CurrentQuestionIndex--;
            RaiseReviewStateChanged();
        }

        private bool CanExecutePreviousQuestion()
        {
            return HasPreviousQuestion;
        }

        private bool CanExecuteNextQuestion()
        {
            return HasNextQuestion;
        }

        /// <summary>
        /// Call this after any change to ReviewQuestions or CurrentQuestionIndex.
        /// </summary>
        private void RaiseReviewStateChanged()
        {
            OnPropertyChanged(nameof(CurrentQuestion));
            OnPropertyChanged(nameof(HasReviewQuestions));
            OnPropertyChanged(nameof(HasPreviousQuestion));
            OnPropertyChanged(nameof(HasNextQuestion));
            OnPropertyChanged(nameof(QuestionNumberDisplay));
            OnPropertyChanged(nameof(ProgressText));
            PreviousQuestionCommand.NotifyCanExecuteChanged();
            NextQuestionCommand.NotifyCanExecuteChanged();
        }
    }
}
