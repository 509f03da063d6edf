/*
 * Shows one lesson from a track and lets the user mark it complete. SetLesson stores the track and
 * lesson, copies their titles, raises the computed visibility properties and starts a last-viewed
 * update that is not awaited. MarkLessonCompleteAsync saves through the progress service, updates
 * the lesson object in place, re-raises the visibilities, refreshes syllabus progress and then
 * starts a sync call without awaiting it.
 */
using System;
using System.Threading.Tasks;
using AFOQTTBASPrep.Models;
using AFOQTTBASPrep.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;

namespace AFOQTTBASPrep.ViewModels
{
    public partial class LessonViewModel : ObservableObject
    {
        [ObservableProperty]
        private SyllabusTrack? currentTrack;

        [ObservableProperty]
        private SyllabusLesson? currentLesson;

        [ObservableProperty]
        private string trackTitle = string.Empty;

        [ObservableProperty]
        private string currentLessonTitle = string.Empty;

        public bool HasReviewQuestions => CurrentLesson?.HasReviewQuestions == true;

        public Visibility ReviewButtonVisibility => HasReviewQuestions ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Visible only for a loaded lesson that is not yet completed. CompletedMessageVisibility
        /// is its opposite, and both are collapsed when no lesson is set.
        /// </summary>
        public Visibility MarkCompleteButtonVisibility => CurrentLesson is not null && !CurrentLesson.IsCompleted
            ? Visibility.Visible
            : Visibility.Collapsed;

        public Visibility CompletedMessageVisibility => CurrentLesson?.IsCompleted == true ? Visibility.Visible : Visibility.Collapsed;

        public void SetLesson(SyllabusTrack track, SyllabusLesson lesson)
        {
            CurrentTrack = track;
            CurrentLesson = lesson;
            TrackTitle = track.Title;
            CurrentLessonTitle = lesson.DisplayTitle;
            OnPropertyChanged(nameof(MarkCompleteButtonVisibility));
            OnPropertyChanged(nameof(CompletedMessageVisibility));
            OnPropertyChanged(nameof(HasReviewQuestions));
            OnPropertyChanged(nameof(ReviewButtonVisibility));
            // Not awaited, so failures of the last-viewed update are not observed here.
            _ = UpdateLastViewedAsync();
        }

        public async Task MarkLessonCompleteAsync()
        {
            // Lessons that are already complete are skipped, so repeated clicks do not save again.
            if (CurrentTrack is null || CurrentLesson is null || CurrentLesson.IsCompleted)
                return;

            // One timestamp is captured so that the completed date and last-viewed date match
            // exactly.
            var completedDate = DateTime.UtcNow;
            await UserProgressService.Instance.MarkLessonCompleteAsync(CurrentTrack.TrackId, CurrentLesson.LessonId);
            // Local flags change only after the save returns, so if the save throws, the lesson
            // still shows as incomplete.
            CurrentLesson.IsCompleted = true;
            CurrentLesson.CompletedDate = completedDate;
            CurrentLesson.LastViewedDate = completedDate;
            OnPropertyChanged(nameof(MarkCompleteButtonVisibility));
            OnPropertyChanged(nameof(CompletedMessageVisibility));
            OnPropertyChanged(nameof(HasReviewQuestions));
            OnPropertyChanged(nameof(ReviewButtonVisibility));

            await SyllabusDataService.Instance.RefreshProgressAsync();
            _ = ProgressSyncManager.Instance.RecordLessonCompletionAsync(CurrentTrack.TrackId, CurrentLesson.LessonId);
        }

        private async Task UpdateLastViewedAsync()
        {
            if (CurrentTrack is null || CurrentLesson is null)
                return;
            await UserProgressService.Instance.UpdateLastViewedAsync(CurrentTrack.TrackId, CurrentLesson.LessonId);
        }
    }
}
